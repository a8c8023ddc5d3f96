/*
 * Exercises OcrEngine end to end: reading the digits Taught learned once, refusing a wrong
 * instruction string, boundary images and hole counts, and glyph file names. It also covers
 * learning progress and iteration counts, stopping a run, reloading weights and rebuilding an
 * outline. Learning runs on a background worker, so those tests install a Windows Forms
 * synchronization context and pump messages until the engine is no longer busy.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class OcrEngineTests
{
    [Fact]
    public void TeachesDigitsAndReadsThemBack()
    {
        OcrEngine eng = Taught.Engine;
        // Reloading the teaching image means the read works on the same boxes the engine learned
        // from.
        Glyphs.Load(eng, Taught.ImageFile);
        Assert.Equal("0123456789", eng.GetOCRString(Glyphs.Fsp(), "0123456789", 10));
        Assert.False(eng.ng_matchpts);
    }

    [Fact]
    public void InitRefusesAWrongInstructionString()
    {
        OcrEngine eng = new OcrEngine();
        eng.Init("wrong", 0);
        Assert.False(eng.initok);
        // After a failed Init the engine reads nothing, and the same engine accepts a later Init
        // with the right string.
        Assert.Equal("", eng.GetOCRString(Glyphs.Fsp(), "", 0));
        eng.Init(Glyphs.INISTR, 0);
        Assert.True(eng.initok);
        eng.Fuschk();
    }

    [Fact]
    public void MakeBoundaryImageShowsTheBoxTheOutlineAndTheHoles()
    {
        OcrEngine eng = Glyphs.NewEngine();
        Glyphs.Load(eng, Glyphs.Render("108"));
        eng.GetOCRString(Glyphs.Fsp(), "", 0);
        Rectangle[] rects = eng.GetCharRectangles();
        int[] order = eng.GetCharRectangleOrder();
        byte[] area = eng.GetArrInspeArea();
        string dir = Glyphs.NewDir();
        PictureBox pbin = new PictureBox(), pbound = new PictureBox(), prest = new PictureBox();
        Label lbl = new Label();
        for (int i = 0; i < 3; i++)
        {
            Rectangle r = rects[order[i]];
            eng.MakeBoundaryImage(r, eng.areasize, true, pbin, pbound, prest, lbl);
            // In reading order 1, 0, 8, the boxes have 0, 1 and 2 holes, matching the loop index.
            Assert.Equal("Holes: " + i, lbl.Text);

            Bitmap bin = (Bitmap)pbin.Image, bound = (Bitmap)pbound.Image;
            // The binary image pads the box by 2 pixels on every side, hence the +4 size and the
            // +2 offset when pixels are compared.
            Assert.Equal(new Size(r.Width + 4, r.Height + 4), bin.Size);
            for (int y = 0; y < r.Height; y++)
                for (int x = 0; x < r.Width; x++)
                    Assert.Equal(area[(r.Y + y) * eng.areasize.Width + r.X + x] == 0 ? 0 : 255,
                                 bin.GetPixel(x + 2, y + 2).R);
            Assert.True(Glyphs.Count(bound, c => c.ToArgb() == Color.Red.ToArgb()) > 40);
            // Blue marks holes, so only 0 and 8 (i > 0) show enough blue.
            Assert.Equal(i > 0, Glyphs.Count(bound, c => c.ToArgb() == Color.Blue.ToArgb()) > 20);
            eng.SaveFont(Path.Combine(dir, Glyphs.AscName("108"[i])));
        }
        Assert.Equal(3, eng.OpenFonts(dir));
    }

    [Fact]
    public void OpenFontsTakesPlainAndAscNamesAndLearningReadsThem()
    {
        OcrEngine eng = Glyphs.NewEngine();
        string dir = Glyphs.NewDir();
        Glyphs.Load(eng, Glyphs.Render("AB7"));
        string[] names = { "A.bmp", "B.bmp", "_ASC37.bmp" };
        // OpenFonts takes plain names and a hex code name (0x37 is '7') alike.
        Glyphs.SaveFonts(eng, 3, dir, i => names[i]);

        Assert.Equal(3, eng.OpenFonts(dir));
        eng.MakeDescriptor();
        eng.SetLearningCompletedCallbackDelegate(w => { });
        Glyphs.Learn(eng, 1000);
        // The read order 7AB differs from the teaching order AB7, so passing needs recognition,
        // not box order.
        Assert.Equal("7AB", Glyphs.Read(eng, "7AB"));
    }

    [Fact]
    public void LearningReportsProgressDrawsTheErrorAndCountsIterations()
    {
        // Frame 2 appears in the labels as Frame 3 (index plus one), while the callback receives
        // 2.
        OcrEngine eng = Glyphs.NewEngine(2);
        eng.OpenFonts(Taught.FontDir);
        eng.MakeDescriptor();
        List<int> frames = new List<int>();
        eng.SetLearningCompletedCallbackDelegate(w => frames.Add(w));
        List<string> labels = new List<string>();
        PictureBox pct = new PictureBox();

        Label lbl = Glyphs.Learn(eng, 100, true, true, pct, labels);
        Assert.Contains("Frame 3 learning.. 50%", labels);
        Assert.StartsWith("Frame 3 completed.\r\nConversion: ", lbl.Text);
        Assert.True(Glyphs.Count((Bitmap)pct.Image, c => c.B == 255 && c.R == 0) > 100);
        Assert.True(eng.current_eps > 0 && eng.current_eps < 100);
        Assert.Equal(100, eng.total_iteration);

        // Without reset the 50 passes add to the earlier 100; with reset the count restarts at 20.
        Glyphs.Learn(eng, 50, false, false);
        Assert.Equal(150, eng.total_iteration);
        Glyphs.Learn(eng, 20, false, true);
        Assert.Equal(20, eng.total_iteration);
        Assert.Equal(new[] { 2, 2, 2 }, frames);
    }

    [Fact]
    public void LearningAbortStopsALongRun()
    {
        OcrEngine eng = Glyphs.NewEngine();
        eng.OpenFonts(Taught.FontDir);
        eng.MakeDescriptor();
        List<int> frames = new List<int>();
        eng.SetLearningCompletedCallbackDelegate(w => frames.Add(w));
        System.Threading.SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Label lbl = new Label();
        PictureBox pct = new PictureBox();
        pct.Image = new Bitmap(100, 100);

        // Ten million passes keep the worker busy well past the roughly 200 pumped milliseconds,
        // so the abort meets a run still in progress.
        eng.LearningStart(10000000, true, true, ref lbl, ref pct);
        for (int i = 0; i < 200; i++)
        {
            Application.DoEvents();
            System.Threading.Thread.Sleep(1);
        }
        Assert.True(eng.LearningBusy());
        eng.LearningAbort();
        Glyphs.Pump(eng);

        Assert.False(eng.LearningBusy());
        Assert.Equal("Frame 1 stopped.", lbl.Text);
        // A cancelled run skips the completion call, so no frame is reported, and progress
        // arriving after the stop request is not shown, which keeps the stopped label.
        Assert.Empty(frames);
    }

    [Fact]
    public void SavedWeightsReadTheSameInAFreshEngine()
    {
        OcrEngine taught = Taught.Engine;
        OcrEngine eng = Glyphs.NewEngine();
        // OpenWeightData returns false when it loads and true for a missing file; loading restores
        // the error value and the 4000 iterations that Taught ran.
        Assert.False(eng.OpenWeightData(Taught.WeightFile));
        Assert.Equal(taught.current_eps, eng.current_eps);
        Assert.Equal(4000, eng.total_iteration);
        Assert.Equal("9876543210", Glyphs.Read(eng, "9876543210"));
        Assert.True(eng.OpenWeightData(Path.Combine(Taught.FontDir, "missing.dat")));
    }

    [Fact]
    public void GetRestorationBitmapRebuildsTheOutline()
    {
        OcrEngine eng = Glyphs.NewEngine();
        // Only the weights are loaded, with no glyph folder, and Recognize still ranks "0" first.
        eng.OpenWeightData(Taught.WeightFile);
        Glyphs.Load(eng, Glyphs.Render("0"));
        eng.GetOCRString(Glyphs.Fsp(), "", 0);
        Rectangle r = eng.GetCharRectangles()[0];
        PictureBox pbin = new PictureBox(), pbound = new PictureBox(), prest = new PictureBox();
        eng.MakeBoundaryImage(r, eng.areasize, true, pbin, pbound, prest, new Label());
        string[] top3 = new string[3];
        double[] pts = new double[3];
        eng.Recognize(ref top3, ref pts);
        Assert.Equal("0", top3[0]);

        Bitmap rest = eng.GetRestorationBitmap(r);
        Assert.Equal(new Size(r.Width + 4, r.Height + 4), rest.Size);
        Bitmap bound = (Bitmap)pbound.Image;
        int near = 0, drawn = 0;
        for (int y = 0; y < rest.Height; y++)
            for (int x = 0; x < rest.Width; x++)
                if (rest.GetPixel(x, y).R < 128)
                {
                    drawn++;
                    for (int dy = -2; dy <= 2; dy++)
                        for (int dx = -2; dx <= 2; dx++)
                            if (x + dx >= 0 && y + dy >= 0 && x + dx < bound.Width && y + dy < bound.Height
                                && bound.GetPixel(x + dx, y + dy).ToArgb() == Color.Red.ToArgb())
                            { near++; dx = dy = 3; }
                }
        Assert.True(drawn > 40);
        // At least 90% of the rebuilt image's dark pixels must lie within 2 pixels of the red
        // outline in the boundary image.
        Assert.True(near > drawn * 9 / 10);
    }
}
