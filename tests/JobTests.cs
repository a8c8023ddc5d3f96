using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class JobTests
{
    [Fact]
    public void TeachesDigitsAndReadsThemBack()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        string dir = Glyphs.NewDir(), fontdir = Path.Combine(dir, "font");
        Directory.CreateDirectory(fontdir);
        string img = Path.Combine(dir, "digits.bmp");
        Glyphs.Render("0123456789").Save(img);

        OcrEngine eng = new OcrEngine();
        eng.Init(Glyphs.INISTR, 0);
        Glyphs.Load(eng, img);
        eng.GetOCRString(Glyphs.Fsp(), "", 0);
        Glyphs.SaveFonts(eng, "0123456789", fontdir);

        Assert.Equal(10, eng.OpenFonts(fontdir));
        eng.MakeDescriptor();
        Glyphs.Learn(eng, 2000);

        Glyphs.Load(eng, img);
        Assert.Equal("0123456789", eng.GetOCRString(Glyphs.Fsp(), "0123456789", 10));
        Assert.False(eng.ng_matchpts);
    }
}
