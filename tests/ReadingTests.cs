using System.Drawing;
using Xunit;

public class ReadingTests
{
    /// <summary>Digits with a gap at each space, where a filled box w x h is drawn mid-line.</summary>
    private static Bitmap WithMarks(string text, int w, int h)
    {
        Bitmap bmp = Glyphs.Render(text);
        for (int i = text.IndexOf(' '); i >= 0; i = text.IndexOf(' ', i + 1))
            Mark(bmp, i, 40, w, h);
        return bmp;
    }

    /// <summary>A filled box w x h in character position i, centred on y.</summary>
    private static Bitmap Mark(Bitmap bmp, int i, int y, int w, int h)
    {
        using (Graphics g = Graphics.FromImage(bmp))
            g.FillRectangle(Brushes.Black, 20 + i * Glyphs.SIZE + (Glyphs.SIZE - w) / 2, y - h / 2, w, h);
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
        // A hyphen and a lower period left of a line's first character come left to right.
        Bitmap both = Mark(Mark(Glyphs.Render("  5"), 0, 40, 16, 4), 1, 47, 8, 8);
        Assert.Equal("-.5", Read(both, fsp));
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
        // The expected line's wildcard stands on the star, so the line is found and scored.
        Taught.Engine.GetOCRString(fsp, "5*6", 101);
        Assert.True(Taught.Engine.ng_matchpts);
        fsp.shuui_max = 100;
        Assert.Equal("56", Read(WithMarks("5 6", 24, 70), fsp));

        // A short mark that starts a line takes the band of that line, not of the line above.
        fsp.an_min_height = 8; fsp.an_max_height = 16; fsp.shuui_max = 1000;
        Assert.Equal("12\r\n*34", Read(Mark(Glyphs.Render("12\n 34"), 0, 100, 24, 12), fsp));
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
        // An expected line after the last box is just not found.
        Assert.Equal("0123", Glyphs.Read(eng, "0123", "0123\n4567"));
        // A broken partial match ("1" then "1") does not hide the match that follows.
        Glyphs.Read(eng, "1123", "123", 101);
        Assert.True(eng.ng_matchpts);
    }
}
