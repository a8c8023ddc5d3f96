using System.Drawing;
using Xunit;

public class ReadingTests
{
    /// <summary>Digits with a gap at each space, where a filled box w x h is drawn mid-line.</summary>
    private static Bitmap WithMarks(string text, int w, int h)
    {
        Bitmap bmp = Glyphs.Render(text);
        using (Graphics g = Graphics.FromImage(bmp))
            for (int i = text.IndexOf(' '); i >= 0; i = text.IndexOf(' ', i + 1))
                g.FillRectangle(Brushes.Black, 20 + i * Glyphs.SIZE + (Glyphs.SIZE - w) / 2, 40 - h / 2, w, h);
        return bmp;
    }

    private static string Read(Bitmap bmp, FilterSortParam fsp)
    {
        OcrEngine eng = Taught.Engine;
        Glyphs.Load(eng, bmp);
        return eng.GetOCRString(fsp, "", 0);
    }

    [Fact]
    public void TwoLinesComeInReadingOrderJoinedByCrLf()
    {
        Assert.Equal("4096\r\n1357", Glyphs.Read(Taught.Engine, "4096\n1357"));
    }

    [Fact]
    public void PeriodAndHyphenBoxesOnlyWithSearchPeriodHyphen()
    {
        FilterSortParam fsp = Glyphs.Fsp();
        fsp.period_min_width = 4; fsp.period_min_height = 4; fsp.period_max_width = 14; fsp.period_max_height = 14;
        fsp.hyphen_min_width = 15; fsp.hyphen_min_height = 2; fsp.hyphen_max_width = 30; fsp.hyphen_max_height = 10;
        Bitmap periods = WithMarks("1 2", 8, 8), hyphens = WithMarks("3 4", 16, 4);

        fsp.search_periodhyphen = true;
        Assert.Equal("1.2", Read(periods, fsp));
        Assert.Equal("3-4", Read(hyphens, fsp));
        fsp.search_periodhyphen = false;
        Assert.Equal("12", Read(periods, fsp));
    }

    [Fact]
    public void ArnashBoxReadsAsStar()
    {
        FilterSortParam fsp = Glyphs.Fsp();
        fsp.an_min_width = 20; fsp.an_min_height = 61; fsp.an_max_width = 40; fsp.an_max_height = 80;
        fsp.shuui_min = 0; fsp.shuui_max = 1000;
        Assert.Equal("5*6", Read(WithMarks("5 6", 24, 70), fsp));
        fsp.shuui_max = 100;
        Assert.Equal("56", Read(WithMarks("5 6", 24, 70), fsp));
    }

    [Fact]
    public void StarInTheExpectedTextRepairsItsLine()
    {
        OcrEngine eng = Taught.Engine;
        Assert.Equal("1*4", Glyphs.Read(eng, "1234\n5678", "1*4"));
        Assert.Equal("1234\r\n5678", Glyphs.Read(eng, "1234\n5678", "9*9"));
    }

    [Fact]
    public void NgMatchptsWhenAnExpectedCharacterScoresUnderGoukakuten()
    {
        OcrEngine eng = Taught.Engine;
        Assert.Equal("0123", Glyphs.Read(eng, "0123", "12", 101));
        Assert.True(eng.ng_matchpts);
        Glyphs.Read(eng, "0123", "56", 101);
        Assert.False(eng.ng_matchpts);
    }
}
