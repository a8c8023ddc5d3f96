using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Test helpers: renders text as the camera would see it and drives OcrEngine as the inspection
/// program does.
/// </summary>
static class Glyphs
{
    public const string INISTR = "ise25seFesIeERsk+Dk";

    public static string NewDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ocrtest_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Black text on white, 24bpp, width a multiple of 4; lines split by '\n'.</summary>
    public static Bitmap Render(string text, int fontsize = 40)
    {
        string[] lines = text.Split('\n');
        int maxlen = 0;
        foreach (string l in lines) maxlen = Math.Max(maxlen, l.Length);
        using (Font f = new Font("DejaVu Sans", fontsize, GraphicsUnit.Pixel))
        {
            int w = (40 + maxlen * fontsize + 3) / 4 * 4;
            int h = 30 + lines.Length * fontsize * 3 / 2;
            Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
                for (int i = 0; i < lines.Length; i++)
                {
                    float x = 20;
                    foreach (char c in lines[i])
                    {
                        g.DrawString(c.ToString(), f, Brushes.Black, x, 15 + i * fontsize * 3 / 2);
                        x += fontsize;
                    }
                }
            }
            return bmp;
        }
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

    /// <summary>Loads an image file into the engine and binarizes it with a fixed threshold.</summary>
    public static void Load(OcrEngine eng, string path, PreProcessParam pp = null)
    {
        Bitmap bmp = SharedState.ImageProcessing.OpenImageFile(path, true);
        byte[] arr = SharedState.ImageProcessing.Bmp8ToByteArray8(bmp);
        eng.SetInspAreaArr(arr, bmp.Size, Point.Empty);
        eng.PreProcess(new Rectangle(Point.Empty, bmp.Size), pp ?? Fixed(), 0, 0);
    }

    /// <summary>Saves each found box, in reading order, as the glyph of the next character of text.</summary>
    public static void SaveFonts(OcrEngine eng, string text, string fontdir)
    {
        PictureBox p1 = new PictureBox(), p2 = new PictureBox(), p3 = new PictureBox();
        Label lbl = new Label();
        Rectangle[] rects = eng.GetCharRectangles();
        int[] order = eng.GetCharRectangleOrder();
        string chars = text.Replace("\n", "");
        for (int i = 0; i < chars.Length; i++)
        {
            eng.MakeBoundaryImage(rects[order[i]], eng.areasize, true, p1, p2, p3, lbl);
            eng.SaveFont(Path.Combine(fontdir, "_ASC" + ((int)chars[i]).ToString("X2") + ".bmp"));
        }
    }

    public static Label Learn(OcrEngine eng, int repeat, bool randomize = true, bool reset = true)
    {
        Label lbl = new Label();
        PictureBox pct = new PictureBox();
        pct.Size = new Size(200, 100);
        pct.Image = new Bitmap(200, 100);
        eng.LearningStart(repeat, randomize, reset, ref lbl, ref pct);
        while (eng.LearningBusy())
        {
            Application.DoEvents();
            Thread.Sleep(1);
        }
        Application.DoEvents();
        return lbl;
    }
}
