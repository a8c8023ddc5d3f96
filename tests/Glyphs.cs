using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Windows Forms and the shared ImageProcessor are used from one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test helpers: renders text as the camera would see it and drives OcrEngine as the inspection
/// program does.
/// </summary>
static class Glyphs
{
    public const string INISTR = "ise25seFesIeERsk+Dk";
    public const int SIZE = 40;

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ocrtest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static OcrEngine NewEngine(int frame = 0)
    {
        OcrEngine eng = new OcrEngine();
        eng.Init(INISTR, frame);
        return eng;
    }

    /// <summary>
    /// Black text on white, 24bpp, width a multiple of 4; lines split by '\n', one character
    /// every SIZE pixels, so a space leaves a gap of SIZE.
    /// </summary>
    public static Bitmap Render(string text)
    {
        string[] lines = text.Split('\n');
        int maxlen = 0;
        foreach (string l in lines) maxlen = Math.Max(maxlen, l.Length);
        Bitmap bmp = new Bitmap((40 + maxlen * SIZE + 3) / 4 * 4, 30 + lines.Length * SIZE * 3 / 2, PixelFormat.Format24bppRgb);
        using (Font f = new Font("DejaVu Sans", SIZE, GraphicsUnit.Pixel))
        using (Graphics g = Graphics.FromImage(bmp))
        {
            g.Clear(Color.White);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            for (int i = 0; i < lines.Length; i++)
                for (int j = 0; j < lines[i].Length; j++)
                    g.DrawString(lines[i].Substring(j, 1), f, Brushes.Black, 20 + j * SIZE, 15 + i * SIZE * 3 / 2);
        }
        return bmp;
    }

    public static FilterSortParam Fsp()
    {
        FilterSortParam fsp = new FilterSortParam();
        fsp.min_width = 8; fsp.min_height = 20; fsp.max_width = 60; fsp.max_height = 60;
        return fsp;
    }

    public static PreProcessParam Fixed()
    {
        PreProcessParam pp = new PreProcessParam();
        pp.fixed_thresh[0] = 128;
        return pp;
    }

    /// <summary>Hands a grey area to the engine and preprocesses it; returns the result.</summary>
    public static byte[] PreProcess(OcrEngine eng, byte[] arr, Size sz, PreProcessParam pp)
    {
        eng.SetInspAreaArr(arr, sz, Point.Empty);
        eng.PreProcess(new Rectangle(Point.Empty, sz), pp, 0, 0);
        return eng.GetArrInspeArea();
    }

    /// <summary>Loads an image file into the engine and binarizes it with a fixed threshold.</summary>
    public static void Load(OcrEngine eng, string path)
    {
        Bitmap bmp = SharedState.ImageProcessing.OpenImageFile(path, true);
        PreProcess(eng, SharedState.ImageProcessing.Bmp8ToByteArray8(bmp), bmp.Size, Fixed());
    }

    /// <summary>Hands a rendered 24bpp image to the engine and binarizes it with a fixed threshold.</summary>
    public static void Load(OcrEngine eng, Bitmap bmp24)
    {
        PreProcess(eng, SharedState.ImageProcessing.Bmp24ToByteArray8(bmp24), bmp24.Size, Fixed());
    }

    public static string Read(OcrEngine eng, string text, string expected = "", int goukakuten = 0)
    {
        Load(eng, Render(text));
        return eng.GetOCRString(Fsp(), expected, goukakuten);
    }

    /// <summary>
    /// Finds the boxes of the loaded image and saves each, in reading order, as a glyph named
    /// by names(i).
    /// </summary>
    public static void SaveFonts(OcrEngine eng, int count, string fontdir, Func<int, string> names)
    {
        eng.GetOCRString(Fsp(), "", 0);
        PictureBox p1 = new PictureBox(), p2 = new PictureBox(), p3 = new PictureBox();
        Label lbl = new Label();
        Rectangle[] rects = eng.GetCharRectangles();
        int[] order = eng.GetCharRectangleOrder();
        Assert.Equal(count, rects.Length);
        for (int i = 0; i < count; i++)
        {
            eng.MakeBoundaryImage(rects[order[i]], eng.areasize, true, p1, p2, p3, lbl);
            eng.SaveFont(Path.Combine(fontdir, names(i)));
        }
    }

    public static string AscName(char c)
    {
        return "_ASC" + ((int)c).ToString("X2") + ".bmp";
    }

    /// <summary>Learning as the inspection program's UI thread runs it: pumps messages while busy.</summary>
    public static Label Learn(OcrEngine eng, int repeat, bool randomize = true, bool reset = true,
                              PictureBox pct = null, List<string> labels = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Label lbl = new Label();
        if (labels != null) lbl.TextChanged += (s, e) => labels.Add(lbl.Text);
        if (pct == null) pct = new PictureBox();
        pct.Size = new Size(200, 100);
        pct.Image = new Bitmap(200, 100);
        eng.LearningStart(repeat, randomize, reset, ref lbl, ref pct);
        Pump(eng);
        return lbl;
    }

    public static void Pump(OcrEngine eng)
    {
        DateTime end = DateTime.Now.AddSeconds(60);
        while (eng.LearningBusy() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(1);
        }
        Application.DoEvents();
    }

    public static int Count(Bitmap bmp, Func<Color, bool> pred)
    {
        int n = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                if (pred(bmp.GetPixel(x, y))) n++;
        return n;
    }
}

/// <summary>
/// Teaching, done once and shared by the tests that read: a line of digits rendered and saved,
/// loaded as the caller loads it, its boxes saved as glyphs, learned, and the weights saved.
/// </summary>
static class Taught
{
    public static readonly string FontDir = Glyphs.NewDir();
    public static readonly string ImageFile = Path.Combine(FontDir, "digits.png");
    public static readonly string WeightFile = Path.Combine(FontDir, "weights.dat");
    public static readonly OcrEngine Engine = Teach();

    private static OcrEngine Teach()
    {
        Glyphs.Render("0123456789").Save(ImageFile);
        OcrEngine eng = Glyphs.NewEngine();
        Glyphs.Load(eng, ImageFile);
        Glyphs.SaveFonts(eng, 10, FontDir, i => Glyphs.AscName((char)('0' + i)));
        eng.OpenFonts(FontDir);
        eng.MakeDescriptor();
        eng.SetLearningCompletedCallbackDelegate(w => { });
        Glyphs.Learn(eng, 4000);
        eng.SaveWeightData(WeightFile);
        return eng;
    }
}
