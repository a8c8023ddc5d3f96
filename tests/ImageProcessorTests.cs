/*
 * Checks the shared ImageProcessor. The tests cover loading files as grey or colour, packing
 * bitmaps into byte arrays and back, and saving 8bpp files. They also cover drawing boxes with
 * labels, finding inspection areas, overlaying, cloning and dilating. Each test builds its own
 * small images in code or in a fresh temporary folder, so none depends on another.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

public class ImageProcessorTests
{
    private static readonly ImageProcessor ip = SharedState.ImageProcessing;

    private static byte[] Bytes(int n)
    {
        byte[] arr = new byte[n];
        // The byte cast wraps, so i=40 gives 280-256=24; neighbouring bytes still differ, so a
        // shifted or padded row shows up in a round trip.
        for (int i = 0; i < n; i++) arr[i] = (byte)(i * 7);
        return arr;
    }

    [Fact]
    public void OpenImageFileTurns24bppIntoGreyFromGreen()
    {
        // A width of 6 leaves padding at the end of each row.
        Bitmap bmp = new Bitmap(6, 4, PixelFormat.Format24bppRgb);
        bmp.SetPixel(1, 2, Color.FromArgb(10, 200, 30));
        string path = Path.Combine(Glyphs.NewDir(), "c.png");
        bmp.Save(path);

        Bitmap grey = ip.OpenImageFile(path, true);
        Assert.Equal(PixelFormat.Format8bppIndexed, grey.PixelFormat);
        Assert.Equal(200, grey.GetPixel(1, 2).G);
        // The array has no row padding: pixel (1,2) of a width-6 image sits at 2*6+1=13.
        Assert.Equal(200, ip.Bmp8ToByteArray8(grey)[2 * 6 + 1]);
        Assert.Equal(PixelFormat.Format24bppRgb, ip.OpenImageFile(path, false).PixelFormat);
    }

    [Fact]
    public void ByteArraysRoundTripThroughTheirBitmaps()
    {
        byte[] a8 = Bytes(6 * 3), a24 = Bytes(8 * 3 * 3);
        Assert.Equal(a8, ip.Bmp8ToByteArray8(ip.ByteArray8ToBmp8(a8, 6, 3)));
        Assert.Equal(a24, ip.Bmp24ToByteArray24(ip.ByteArray24ToBmp24(a24, 8, 3)));
        Assert.Equal(a8, ip.Bmp24ToByteArray8(ip.ByteArray8ToBmp24(a8, 6, 3)));

        Bitmap b32 = new Bitmap(4, 1, PixelFormat.Format32bppArgb);
        b32.SetPixel(3, 0, Color.FromArgb(255, 1, 99, 3));
        // Pixel 3 has green 99 and every other pixel is zero, so the 8-bit array takes the green
        // channel: 0, 0, 0, 99.
        Assert.Equal(new byte[] { 0, 0, 0, 99 }, ip.Bmp32ToByteArray8(b32));
    }

    [Fact]
    public void SaveBmp8WritesAFileThatLoadsAgain()
    {
        byte[] a8 = Bytes(8 * 4);
        string path = Path.Combine(Glyphs.NewDir(), "g.bmp");
        ip.SaveBmp8_WO_GDIGenErr(path, ip.ByteArray8ToBmp8(a8, 8, 4));
        Assert.Equal(a8, ip.Bmp8ToByteArray8(ip.OpenImageFile(path, true)));
    }

    private static Bitmap White()
    {
        Bitmap bmp = new Bitmap(120, 80, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(bmp)) g.Clear(Color.White);
        return bmp;
    }

    private static int Inked(Bitmap bmp, Rectangle area)
    {
        int n = 0;
        for (int y = area.Top; y < area.Bottom; y++)
            for (int x = area.Left; x < area.Right; x++)
                if (bmp.GetPixel(x, y).ToArgb() != Color.White.ToArgb()) n++;
        return n;
    }

    [Fact]
    public void DrawRectangleOverloadsDrawTheBoxAndTheirLabels()
    {
        // Padded box in the colour and width asked for.
        Bitmap b1 = ip.DrawRectangle(White(), 40, 40, 20, 10, Color.Red, 3, 2);
        // With these arguments the left side covers x 37 to 39 and the right side lies at x 62,
        // outside the 40 to 60 span of the box.
        Assert.Equal(Color.Red.ToArgb(), b1.GetPixel(37, 45).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), b1.GetPixel(39, 45).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), b1.GetPixel(62, 45).ToArgb());

        Rectangle r = new Rectangle(40, 40, 40, 30);
        Bitmap b2 = ip.DrawRectangle(White(), r, Color.Red, 1, 2);
        // Here the left side lands at 40-2=38 and the bottom at 40+30+2=72, two pixels outside the
        // rectangle.
        Assert.Equal(Color.Red.ToArgb(), b2.GetPixel(38, 50).ToArgb());
        Assert.Equal(Color.Red.ToArgb(), b2.GetPixel(50, 72).ToArgb());

        // The label overload draws on the rectangle itself, puts its text in the band above and
        // leaves the inside blank; the overload with a second text also inks the inside.
        Bitmap b3 = ip.DrawRectangle(White(), r, Color.Green, 1, "A1", 12);
        Assert.Equal(Color.Green.ToArgb(), b3.GetPixel(40, 50).ToArgb());
        Assert.True(Inked(b3, new Rectangle(40, 10, 40, 29)) > 5);
        Assert.Equal(0, Inked(b3, new Rectangle(42, 42, 36, 26)));

        Bitmap b4 = ip.DrawRectangle(White(), r, Color.Green, 1, "A1", "B", 12);
        Assert.True(Inked(b4, new Rectangle(40, 10, 40, 29)) > 5);
        Assert.True(Inked(b4, new Rectangle(42, 42, 36, 26)) > 5);
    }

    [Theory]
    [InlineData(6, 6, 1)]
    [InlineData(2, 6, 0)]   // two white columns on the left
    [InlineData(6, 2, 0)]   // two white rows above
    [InlineData(11, 6, 0)]  // two white columns on the right
    [InlineData(6, 11, 0)]  // two white rows below
    public void DetectInspAreaRejectsBoxesWithinTwoPixelsOfAnyEdge(int left, int top, int boxes)
    {
        byte[] arr = new byte[16 * 16];
        for (int i = 0; i < arr.Length; i++)
            arr[i] = (byte)(i % 16 >= left && i % 16 < left + 3 && i / 16 >= top && i / 16 < top + 3 ? 0 : 255);
        int[] boundlen = null;
        Assert.Equal(boxes, ip.DetectInspArea(new Size(16, 16), arr, ref boundlen).Length);
    }

    [Fact]
    public void OverlayCloneAndDilationHV()
    {
        Bitmap overlay = new Bitmap(4, 4, PixelFormat.Format24bppRgb);
        using (Graphics g = Graphics.FromImage(overlay)) g.Clear(Color.Red);
        Bitmap bmp = ip.OverlayBitmap(White(), overlay, new Point(10, 20));
        Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(13, 23).ToArgb());
        // The 4x4 overlay at (10,20) covers x 10 to 13, so x 14 is still white.
        Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(14, 23).ToArgb());

        Bitmap clone = ip.CloneBitmap(bmp);
        clone.SetPixel(13, 23, Color.White);
        // Writing to the clone leaves the source unchanged.
        Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(13, 23).ToArgb());

        byte[] arr = new byte[7 * 7];
        for (int i = 0; i < arr.Length; i++) arr[i] = 255;
        arr[3 * 7 + 3] = 0;
        ip.DilationHV(ref arr, 7, 7, 2);
        // A radius of 2 grows the black pixel at (3,3) into the 5x5 square from (1,1) to (5,5);
        // row 0 is three away and stays white.
        Assert.Equal(0, arr[1 * 7 + 1]);
        Assert.Equal(0, arr[5 * 7 + 5]);
        Assert.Equal(255, arr[0 * 7 + 3]);
    }
}
