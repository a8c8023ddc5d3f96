/*
 * Checks PreProcess on small grey arrays, each run in a fresh engine: the fixed threshold,
 * inversion and masks, the local mode, and the four dilation and erosion passes chosen through
 * cbodilero.
 */
using System.Drawing;
using Xunit;

public class PreProcessTests
{
    private static byte[] Run(byte[] arr, int w, PreProcessParam pp)
    {
        return Glyphs.PreProcess(Glyphs.NewEngine(), arr, new Size(w, arr.Length / w), pp);
    }

    private static byte[] Fill(int w, int h, byte v)
    {
        byte[] arr = new byte[w * h];
        for (int i = 0; i < arr.Length; i++) arr[i] = v;
        return arr;
    }

    [Fact]
    public void FixedThresholdInvertAndMasks()
    {
        PreProcessParam pp = new PreProcessParam();
        pp.fixed_thresh[0] = 150;
        // Threshold 150 turns 149 black and 150 white, so values at or above the threshold become
        // white.
        Assert.Equal(new byte[] { 0, 255, 255, 0 }, Run(new byte[] { 149, 150, 200, 0 }, 4, pp));

        pp.invert_bw = true;
        Assert.Equal(new byte[] { 255, 0 }, Run(new byte[] { 100, 200 }, 2, pp));

        // Mask 1 forces white; any other value leaves the threshold.
        pp.invert_bw = false;
        pp.masks = new byte[] { 1, 0, 2, 1 };
        // Masks 0 and 2 leave pixels 1 and 2 black, while mask 1 turns the black pixel 0 white.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Run(new byte[] { 0, 0, 0, 255 }, 4, pp));
    }

    [Fact]
    public void LocalModeFollowsContrastNotBrightness()
    {
        // Left half dark grey with a darker stroke, right half white with a light grey stroke.
        const int w = 16, h = 9;
        byte[] arr = new byte[w * h];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                arr[y * w + x] = (byte)(x == 4 ? 20 : x == 12 ? 150 : x < 8 ? 100 : 255);

        PreProcessParam pp = new PreProcessParam();
        pp.binmode = SharedState.PPPAR_BINMODE_LOCAL;
        pp.local_width[0] = 2;
        pp.local_sens[0] = 50;
        byte[] local = Run((byte[])arr.Clone(), w, pp);
        int row = 4 * w;
        // In columns 2 to 13 of row 4, only the strokes at x 4 and x 12 turn black; the flat dark
        // grey at 100 stays white.
        Assert.Equal(new byte[] { 255, 255, 0, 255, 255, 255, 255, 255, 255, 255, 0, 255 },
                     new System.ArraySegment<byte>(local, row + 2, 12));

        pp.masks = new byte[w * h];
        pp.masks[row + 4] = 1;
        // A mask of 1 whitens the stroke in local mode as well.
        Assert.Equal(255, Run((byte[])arr.Clone(), w, pp)[row + 4]);

        PreProcessParam fixd = Glyphs.Fixed();
        byte[] fixedres = Run(arr, w, fixd);
        // Fixed 128 instead blackens the dark grey at x 2 and whitens the light stroke at x 12.
        Assert.Equal(0, fixedres[row + 2]);
        Assert.Equal(255, fixedres[row + 12]);
    }

    [Theory]
    [InlineData(1, true, false)]  // dilation V: grows up and down
    [InlineData(2, false, true)]  // dilation H: grows left and right
    [InlineData(3, false, true)]  // erosion V: the top and bottom rows go
    [InlineData(4, true, false)]  // erosion H: the left and right columns go
    public void DilationAndErosionPassesWorkAsNamed(int mode, bool above, bool beside)
    {
        const int w = 9;
        byte[] arr = Fill(w, w, 255);
        if (mode <= 2) arr[4 * w + 4] = 0;
        else
            for (int y = 3; y <= 5; y++)
                for (int x = 3; x <= 5; x++) arr[y * w + x] = 0;

        PreProcessParam pp = Glyphs.Fixed();
        // Only slot 2 of cbodilero is set, and the centre pixel must stay black in every mode.
        pp.cbodilero[2] = mode;
        byte[] res = Run(arr, w, pp);
        Assert.Equal(0, res[4 * w + 4]);
        Assert.Equal(above, res[3 * w + 4] == 0);
        Assert.Equal(beside, res[4 * w + 3] == 0);
    }
}
