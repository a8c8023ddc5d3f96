/*
 * Image-processing helpers for grey and binary images held as one byte per pixel in row-major
 * arrays, where pixel (x, y) sits at y*Width+x, 0 is black and 255 is white. Bitmaps are turned
 * into such arrays, binarized with a fixed or a local-contrast threshold, optionally inverted, and
 * thickened or thinned with dilation and erosion passes. DetectInspArea then closes small gaps and
 * traces the border of each black region to return its bounding boxes. Other methods turn arrays
 * back into bitmaps, save or open image files and draw labelled boxes. SharedState holds the
 * single ImageProcessor and OCRInit instances that the rest of the program shares.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;

/// <summary>
/// Process-wide constants and the shared instances; DetectInspArea runs its closing passes through
/// ImageProcessing rather than through the calling instance.
/// </summary>
public static class SharedState
{
	/// <summary>
	/// Sizes each per-camera array in PreProcessParam, so with 1 only camera index 0 exists.
	/// </summary>
	public const int MAX_CAMERAS = 1;
    /// <summary>
    /// Values for PreProcessParam.binmode, which defaults to PPPAR_BINMODE_FIXED.
    /// </summary>
    public const int PPPAR_BINMODE_FIXED = 0;
    public const int PPPAR_BINMODE_LOCAL = 1;

    public static OCRInit OcrSettings = new OCRInit();
	public static ImageProcessor ImageProcessing = new ImageProcessor();
}

public class OCRInit
{
    public int linezone = 0;

    public OCRInit() { }
}

/// <summary>
/// Every array here is row-major with one byte per pixel, so each method needs the array length to
/// equal width times height for the size it is given.
/// </summary>
public class ImageProcessor
{
    /// <summary>
    /// Each guarded method returns at once (null, false or no change) unless this equals LL_FORMAL;
    /// it starts at 2 and nothing in this class assigns it again.
    /// </summary>
    private int liclevel = 2;//0, 1, 2  

	public const int MAX_RECT = 1000;
    public const int LL_FORMAL = 2;

    //指定色を白とし、指定色以下を黒、指定色より大きいものは白として、2値化を行う。
    public void Binarize(ref byte[] arrgray8, Size sz, int thresh, 
        ref byte[] masks //2026/01/20 localthreshの出力先
        )
    {
        if (liclevel != LL_FORMAL) return;

        int x, y, i;

        if (masks != null) //2026/01/20 localthreshの出力分は必ず白
        {
            for (y = 0; y < sz.Height; y++)
            {
                for (x = 0; x < sz.Width; x++)
                {
                    i = y * sz.Width + x;
                    // Only a mask value of exactly 1 forces white; any other value goes through
                    // the threshold.
                    if (masks[i] == 1)
                    {
                        arrgray8[i] = 255;                        
                    }
                    else
                    {
                        if (arrgray8[i] < thresh)
                            arrgray8[i] = 0;
                        else
                            arrgray8[i] = 255;
                    }
                }
            }
        }
        else
        {
            for (y = 0; y < sz.Height; y++)
            {
                for (x = 0; x < sz.Width; x++)
                {
                    i = y * sz.Width + x;

                    // With thresh 128, a grey of 127 becomes 0 and a grey of 128 becomes 255.
                    if (arrgray8[i] < thresh) arrgray8[i] = 0;
                    else arrgray8[i] = 255;
                }
            }
        }
    }

    //255値と0値を反転
    public void InvertGray(ref byte[] arrgray8, Size sz)
    {
        // Works on any grey level, not only on binary images: 100 becomes 155, and 0 and 255 swap.
        if (liclevel != LL_FORMAL) return;

        int x, y, i;
        for (y = 0; y < sz.Height; y++)
        {
            for (x = 0; x < sz.Width; x++)
            {
                i = y * sz.Width + x;

                arrgray8[i] = (byte)(255 - arrgray8[i]);
            }
        }
    }

    //局所コントラスト強調による閾値決定。輝度差の絶対値を渡す。
    public void Binarize_Local(ref byte[] arrgray8, Size sz, int compdist, int sens, bool profile, ref byte[] masks)
    {
        if (liclevel != LL_FORMAL) return;

        // Decisions read this untouched copy, so pixels already written in this pass never affect
        // their neighbours.
        byte[] ARR = new byte[arrgray8.Length];

        Array.Copy(arrgray8, ARR, arrgray8.Length);

        if (!profile)
        {
            int x, y, i;

            // B1 and B2 are the pixels compdist rows above and below, B3 and B4 compdist columns
            // left and right, and L1/L4 and L2/L3 the two pairs of opposite diagonal corners.
            int B1 = -sz.Width * compdist;
            int B2 = sz.Width * compdist;
            int B3 = -compdist;
            int B4 = compdist;

            int L1 = -sz.Width * compdist - compdist;
            int L2 = -sz.Width * compdist + compdist;
            int L3 = sz.Width * compdist - compdist;
            int L4 = sz.Width * compdist + compdist;

            try
            {
                // A band compdist pixels wide along every edge is skipped and keeps its grey
                // value; with width 100 and compdist 3, x runs from 3 to 96.
                for (y = compdist; y < sz.Height - compdist; y++)
                {
                    for (x = compdist; x < sz.Width - compdist; x++)
                    {
                        i = y * sz.Width + x;

                        // A pixel turns black when, along at least one axis, both opposite
                        // neighbours are brighter by more than sens. With sens 20, a pixel of 50
                        // between 80 above and 90 below turns black; byte subtraction yields an
                        // int, so a darker neighbour gives a negative difference and never passes.
                        if (ARR[i + B1] - ARR[i] > sens && ARR[i + B2] - ARR[i] > sens
                        || ARR[i + B3] - ARR[i] > sens && ARR[i + B4] - ARR[i] > sens
                        || ARR[i + L1] - ARR[i] > sens && ARR[i + L4] - ARR[i] > sens
                        || ARR[i + L2] - ARR[i] > sens && ARR[i + L3] - ARR[i] > sens
                        )
                            arrgray8[i] = 0;
                        else
                            arrgray8[i] = 255;
                    }
                }
            }
            catch
            {
            }
        }
        else
        {
            int x, y, i, n;

            // Profile mode tests every distance from 1 to compdist instead of only compdist
            // itself. With compdist 3, B1 holds -3, -2, -1 (left), B2 holds 3, 2, 1 (right), B3
            // the same steps as whole rows above and B4 below.
            int[] B1 = new int[compdist];
            int[] B2 = new int[compdist];
            int[] B3 = new int[compdist];
            int[] B4 = new int[compdist];

            for (x = 0; x < compdist; x++)
            {
                B1[x] = -compdist + x;
                B2[x] = -B1[x];
                B3[x] = sz.Width * B1[x];
                B4[x] = -B3[x];
            }

            int[] L1 = new int[compdist];
            int[] L2 = new int[compdist];
            int[] L3 = new int[compdist];
            int[] L4 = new int[compdist];

            // L1 runs up-left, L2 down-right, L3 up-right and L4 down-left, so L1/L2 and L3/L4 are
            // the opposite diagonal pairs.
            for (x = 0; x < compdist; x++)
            {
                L1[x] = B3[x] + B1[x];
                L2[x] = B4[x] + B2[x];
                L3[x] = B3[x] + B2[x];
                L4[x] = B4[x] + B1[x];
            }

            for (y = compdist; y < sz.Height - compdist; y++)
            {
                for (x = compdist; x < sz.Width - compdist; x++)
                {
                    i = y * sz.Width + x;

                    // Leaving a scan with n below compdist means a pixel brighter by more than
                    // sens was found on that side; a pair holds only when both of its sides find
                    // one.
                    for (n = 0; n < compdist; n++)
                    {
                        if (ARR[i + B1[n]] - ARR[i] > sens) break;
                    }

                    if (n < compdist)
                    {
                        for (n = 0; n < compdist; n++)
                        {
                            if (ARR[i + B2[n]] - ARR[i] > sens) break;
                        }
                    }

                    // n reaching compdist means the previous pair did not hold, either side having
                    // found nothing, so the next axis is tried; once a pair holds, n stays below
                    // compdist and the remaining axes are skipped.
                    if (n >= compdist)
                    {
                        for (n = 0; n < compdist; n++)
                        {
                            if (ARR[i + B3[n]] - ARR[i] > sens) break;
                        }

                        if (n < compdist)
                        {
                            for (n = 0; n < compdist; n++)
                            {
                                if (ARR[i + B4[n]] - ARR[i] > sens) break;
                            }
                        }

                        if (n >= compdist)
                        {
                            for (n = 0; n < compdist; n++)
                            {
                                if (ARR[i + L1[n]] - ARR[i] > sens) break;
                            }

                            if (n < compdist)
                            {
                                for (n = 0; n < compdist; n++)
                                {
                                    if (ARR[i + L2[n]] - ARR[i] > sens) break;
                                }
                            }

                            if (n >= compdist)
                            {
                                for (n = 0; n < compdist; n++)
                                {
                                    if (ARR[i + L3[n]] - ARR[i] > sens) break;
                                }

                                if (n < compdist)
                                {
                                    for (n = 0; n < compdist; n++)
                                    {
                                        if (ARR[i + L4[n]] - ARR[i] > sens) break;
                                    }
                                }

                            }
                        }
                    }

                    // n equals compdist only when the last pair tried did not hold, giving white;
                    // any pair that held leaves n below compdist, giving black.
                    if (n == compdist) arrgray8[i] = 255;
                    else arrgray8[i] = 0;

                    //20251225
                    //masksに強制マスクがあったら白する
                    if (masks != null)
                    {
                        // Masks are applied here after the decision; the non-profile branch above
                        // does not read masks.
                        if (masks[i] == 1)
                        {
                            arrgray8[i] = 255;
                        }
                    }
                }
            }
        }
    }

    //2値画像上の8近傍に対してクロージング処理を施した後で、4近傍トレース処理も施す
    private int ClosingForLabelBorder8AndTrace4(ref byte[] arrbin, Size sz)
    {
        int closingresult = 0;

        // Patterns are matched against this copy while new black pixels go into arrbin, so one
        // pass never feeds on its own writes.
        byte[] ARR = new byte[arrbin.Length];

        Array.Copy(arrbin, ARR, arrbin.Length);

        int x, y, i;

        for (y = 1; y < sz.Height - 1; y++)
        {
            for (x = 1; x < sz.Width - 1; x++)
            {
                i = y * sz.Width + x;

                // Each rule starts from a black pixel whose right neighbour is white, and only
                // ever turns white pixels black.
                if (ARR[i] == 0 && ARR[i + 1] == 255)
                {
                    if (ARR[i - 1] == 255)
                    {
                        // A one-pixel-wide black spot with white on both sides is widened by
                        // blackening its right neighbour.
                        arrbin[i + 1] = 0; closingresult++;
                    }
                    // When the pixel and its upper-right neighbour touch only at a corner,
                    // blackening the pixel above joins them edge to edge.
                    if (ARR[i - sz.Width] == 255 && ARR[i - sz.Width + 1] == 0)
                    {
                        arrbin[i - sz.Width] = 0; closingresult++;
                    }
                    // A white upper-left corner enclosed by black above and to the left is filled;
                    // the next rule does the same for the lower-left corner.
                    if (ARR[i - sz.Width - 1] == 255 && ARR[i - sz.Width] == 0 && ARR[i - 1] == 0)
                    {
                        arrbin[i - sz.Width - 1] = 0; closingresult++;
                    }
                    if (ARR[i + sz.Width - 1] == 255 && ARR[i + sz.Width] == 0 && ARR[i - 1] == 0)
                    {
                        arrbin[i + sz.Width - 1] = 0; closingresult++;
                    }
                }
            }
        }

        // Counts writes, so one pixel can count twice; the result is zero only when the pass
        // matched no pattern.
        return closingresult;
    }

    //Bitmap RGB配列に変換したデータより、検査領域矩形配列を切り出す。
    public Rectangle[] DetectInspArea(Size sz, byte[] arrbinplane, ref int[] boundlen)
    {
        // Closes small gaps, then finds the outer border of every black region not touching the
        // edge band and returns its box widened to a multiple of 4, with each box's border length
        // in boundlen. The closing passes write into the caller's arrbinplane.
        if (liclevel != LL_FORMAL) return null;

        int i, x, y, n, boundarylength;
        // Each pass only adds black pixels, so passes repeat until one matches nothing, with 100
        // passes at most.
        for (i = 0; i < 100; i++)
        {
            if (SharedState.ImageProcessing.ClosingForLabelBorder8AndTrace4(ref arrbinplane, sz) == 0)
                break;
        }

        boundarylength = 0;

        int[] arrlblplane = new int[sz.Width * sz.Height];

        Rectangle[] arrrect = new Rectangle[MAX_RECT];

        // boundlen is replaced by a new array, so whatever the caller passed in is dropped.
        boundlen = new int[MAX_RECT];

        Array.Clear(arrlblplane, 0, arrlblplane.Length);

        bool full = false;

        n = 0;
        for (y = 1; y < sz.Height - 1; y++)
        {
            for (x = 1; x < sz.Width - 1; x++)
            {
                i = y * sz.Width + x;

                // A black, not yet labelled pixel with white on its left starts an outer border;
                // with black on the left and white on the right it starts an inner border, a
                // hole's edge.
                if (arrbinplane[i] == 0 && arrlblplane[i] == 0)
                {
                    if (arrbinplane[i - 1] == 255)
                    {
                        // Stops at 999 regions, keeping the last slot free.
                        if (n >= MAX_RECT - 1) { full = true; break; }

                        // A trace that hits the edge band or an isolated pixel returns false and
                        // takes no slot, but pixels it passed stay labelled.
                        if (LabelBorder8(sz, x, y, 7, n, arrbinplane, arrlblplane, ref arrrect[n], ref boundlen[n]) == true)
                        {
                            n++;
                        }
                    }
                    else if (arrbinplane[i + 1] == 255)
                    {
                        // The inner trace only labels pixels; a box it yields lands in slot n,
                        // which the next successful outer trace overwrites or the final resize
                        // drops.
                        LabelBorder8(sz, x, y, 3, n, arrbinplane, arrlblplane, ref arrrect[n], ref boundarylength);
                    }
                }
            }

            if (full) break;
        }

        Array.Resize(ref arrrect, n);
        Array.Resize(ref boundlen, n);

        for (i = 0; i < arrrect.Length; i++)
        {
            // The box grows here after boundlen was recorded, so boundlen describes the traced
            // border, not the widened box.
            ResizeRect_MultipleOf4(ref arrrect[i]);
        }

        return arrrect;
    }

    //矩形拡大（4の倍数の横幅にする）
    private void ResizeRect_MultipleOf4(ref Rectangle rect)
    {
        // Width 13 (mod 1) becomes 16 with X moved left by 1, width 14 becomes 16 with X moved
        // left by 1, and width 15 becomes 16. Height and Y get the same change, so height is not
        // made a multiple of 4.
        int mod = rect.Width % 4;

        if (0 == mod)
            return;
        else if (1 == mod)
        {
            rect.X -= 1;
            rect.Width += 3;
            rect.Y -= 1;
            rect.Height += 3;
        }
        else if (2 == mod)
        {
            rect.X -= 1;
            rect.Width += 2;
            rect.Y -= 1;
            rect.Height += 2;
        }
        else //3
        {
            rect.Width += 1;
            rect.Height += 1;
        }
    }

    //二値画像の論理１領域に対する矩形を求める。
    private bool LabelBorder8(Size sz, int i, int j, int code, int label, byte[] binplane, int[] arrlblplane, ref Rectangle tgtrect, ref int boundarylength)
    {
        // Follows a region's border clockwise with 8-direction codes: 0 down, 1 down-right, 2
        // right, 3 up-right, 4 up, 5 up-left, 6 left, 7 down-left. Labels each border pixel in
        // arrlblplane and returns the padded box, or false if the region reaches the edge band or
        // is a single pixel.
        if (liclevel != LL_FORMAL) return false;

        int x, y, x0, y0, x1, y1;
        // Pixels whose x or y lies within 2 of any image edge count as outside, so a region
        // reaching them is rejected.
        int W = 2;//外周は除く

        // xmin and ymin start at the image size. Each bound is padded by 1 pixel, so a region
        // covering x 10..20 gives X 9 and Width 12.
        int xmax = 0, ymax = 0;
        int xmin = sz.Width, ymin = sz.Height;

        x = i; y = j;
        x0 = i; y0 = j;
        x1 = 0; y1 = 0;

        // Counts white probes since the last border pixel found.
        int nOodori = 0;

        boundarylength = 0;        

        // x1 and y1 start at 0, which never equals a start point with x and y at least 1; the
        // trace ends when the probe comes back to the start pixel.
        for (; (x1 != x || y1 != y); )
		{
			switch (code)
			{
				// From the current pixel the neighbour in direction code is probed: black moves
				// the search two steps back (code minus 2, modulo 8) for the next probe, white
				// turns one step onward (code plus 1).
				case 0:
					y1 = y0 + 1; x1 = x0;
					if (binplane[y1 * sz.Width + x1] == 0) code = 6; else code = 1;
					break;
				case 1:
					y1 = y0 + 1; x1 = x0 + 1;
					if (binplane[y1 * sz.Width + x1] == 0) code = 7; else code = 2;
					break;
				case 2:
					y1 = y0; x1 = x0 + 1;
					if (binplane[y1 * sz.Width + x1] == 0) code = 0; else code = 3;
					break;
				case 3:
					y1 = y0 - 1; x1 = x0 + 1;
					if (binplane[y1 * sz.Width + x1] == 0) code = 1; else code = 4;
					break;
				case 4:
					y1 = y0 - 1; x1 = x0;
					if (binplane[y1 * sz.Width + x1] == 0) code = 2; else code = 5;
					break;
				case 5:
					y1 = y0 - 1; x1 = x0 - 1;
					if (binplane[y1 * sz.Width + x1] == 0) code = 3; else code = 6;
					break;
				case 6:
					y1 = y0; x1 = x0 - 1;
					if (binplane[y1 * sz.Width + x1] == 0) code = 4; else code = 7;
					break;
				case 7:
					y1 = y0 + 1; x1 = x0 - 1;
					if (binplane[y1 * sz.Width + x1] == 0) code = 5; else code = 0;
					break;
            }

            nOodori++;

            // A probe in the edge band rejects the whole region, which also keeps the next probe
            // inside the array.
            if (x1 < W || x1 >= sz.Width - W || y1 < W || y1 >= sz.Height - W) //2はガードリンギングで要排除
                return false;

            //領域外周上で見つかったなら、ラベル付けし矩形更新
            if (binplane[y1 * sz.Width + x1] == 0)
            {
                arrlblplane[y1 * sz.Width + x1] = 1;

                // x1 < xmin + 1 means x1 - 1 < xmin, so each bound keeps a 1-pixel margin beyond
                // the border.
                if (x1 < xmin + 1) xmin = x1 - 1;
                if (x1 > xmax - 1) xmax = x1 + 1;
                if (y1 < ymin + 1) ymin = y1 - 1;
                if (y1 > ymax - 1) ymax = y1 + 1;

                x0 = x1;
                y0 = y1;

                nOodori = 0;

                boundarylength++;
            }
            else
            {
                // Eight white probes in a row mean every neighbour is white, so the region is a
                // single isolated pixel and is rejected.
                if (nOodori >= 8) return false;
            }
        }

        tgtrect.X = xmin;
        tgtrect.Y = ymin;
        tgtrect.Width = xmax - xmin;
        tgtrect.Height = ymax - ymin;

        return true;
	}

    /// <summary>
    /// Copies Scan0 row by row into Width*Height bytes, leaving out the padding at the end of
    /// each row.
    /// </summary>
    public byte[] Bmp8ToByteArray8(Bitmap bmp8)
    {
        if (liclevel != LL_FORMAL) return null;
        
        BitmapData hbmpdat = bmp8.LockBits(new Rectangle(0, 0, bmp8.Width, bmp8.Height), ImageLockMode.ReadOnly, bmp8.PixelFormat);

        byte[] bytearr8 = new byte[bmp8.Width * bmp8.Height];
        for (int y = 0; y < bmp8.Height; y++)
            Marshal.Copy(hbmpdat.Scan0 + y * hbmpdat.Stride, bytearr8, y * bmp8.Width, bmp8.Width);
        bmp8.UnlockBits(hbmpdat);

        return bytearr8;
    }

    public byte[] Bmp24ToByteArray8(Bitmap bmp24)
    {
        if (liclevel != LL_FORMAL) return null;

        BitmapData hbmpdat = bmp24.LockBits(new Rectangle(0, 0, bmp24.Width, bmp24.Height), ImageLockMode.ReadOnly, bmp24.PixelFormat);

        // Copies all rows with their padding; the loop below skips that padding by indexing each
        // row from its stride.
        byte[] bytearr24 = new byte[hbmpdat.Stride * bmp24.Height];
        Marshal.Copy(hbmpdat.Scan0, bytearr24, 0, bytearr24.Length);
        bmp24.UnlockBits(hbmpdat);

        byte[] bytearr8 = new byte[bmp24.Width * bmp24.Height];

        // With width 5 and stride 16, pixel 7 is row 1, column 2, so it reads byte 16 + 6 + 1 =
        // 23.
        for (int i = 0; i < bytearr8.Length; i++)
        {
            // Keeps only byte 1 of each pixel, which is the green channel in GDI+ BGR order, as
            // the grey value. Each row starts at a multiple of the stride, past its padding.
            bytearr8[i] = bytearr24[i / bmp24.Width * hbmpdat.Stride + i % bmp24.Width * 3 + 1];
        }

        return bytearr8;
    }

    public byte[] Bmp32ToByteArray8(Bitmap bmp32)
    {
        if (liclevel != LL_FORMAL) return null;

        BitmapData hbmpdat = bmp32.LockBits(new Rectangle(0, 0, bmp32.Width, bmp32.Height), ImageLockMode.ReadOnly, bmp32.PixelFormat);

        // At 4 bytes per pixel each row fills its stride exactly, so width times 4 bytes per row
        // are read.
        byte[] bytearr32 = new byte[bmp32.Width * bmp32.Height * 4];
        Marshal.Copy(hbmpdat.Scan0, bytearr32, 0, bytearr32.Length);
        bmp32.UnlockBits(hbmpdat);

        byte[] bytearr8 = new byte[bmp32.Width * bmp32.Height];

        for (int i = 0; i < bytearr8.Length; i++)
        {
            // Byte 1 of each 4-byte pixel is the green channel in GDI+ BGRA order.
            bytearr8[i] = bytearr32[i * 4 + 1];
        }
        return bytearr8;
    }

    public byte[] Bmp24ToByteArray24(Bitmap bmp24)
    {
        if (liclevel != LL_FORMAL) return null;

        BitmapData hbmpdat = bmp24.LockBits(new Rectangle(0, 0, bmp24.Width, bmp24.Height), ImageLockMode.ReadOnly, bmp24.PixelFormat);

        // Copies Width*Height*3 bytes from Scan0 as one block, in GDI+ BGR order.
        byte[] bytearr24 = new byte[bmp24.Width * bmp24.Height * 3];
        Marshal.Copy(hbmpdat.Scan0, bytearr24, 0, bytearr24.Length);
        bmp24.UnlockBits(hbmpdat);

        return bytearr24;
    }

    public Bitmap ByteArray8ToBmp24(byte[] bytearr8, int w, int h)
    {
        if (liclevel != LL_FORMAL) return null;

        // Repeats the grey value into B, G and R. Each row is copied to the start of its stride.
        byte[] bits = new byte[bytearr8.Length * 3];
        for (int i = 0; i < bytearr8.Length; i++)
        {
            bits[i * 3] = bytearr8[i];
            bits[i * 3 + 1] = bytearr8[i];
            bits[i * 3 + 2] = bytearr8[i];
        }

        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);

        BitmapData bmpd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
        IntPtr intptrd = bmpd.Scan0;
        // Source rows are w*3 bytes apart in bits and stride bytes apart in the bitmap.
        for (int y = 0; y < h; y++)
            Marshal.Copy(bits, y * w * 3, intptrd + y * bmpd.Stride, w * 3);
        bmp.UnlockBits(bmpd);

        return bmp;
    }

    public Bitmap ByteArray24ToBmp24(byte[] bytearr24, int w, int h)
    {
        if (liclevel != LL_FORMAL) return null;

        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);

        BitmapData bmpd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
        IntPtr intptrd = bmpd.Scan0;
        // Writes bytearr24 into the locked buffer as one block from Scan0, so its layout and
        // length must match that buffer.
        Marshal.Copy(bytearr24, 0, intptrd, bytearr24.Length);
        bmp.UnlockBits(bmpd);

        return bmp;
    }

    public Bitmap ByteArray8ToBmp8(byte[] bytearr8, int w, int h)
    {
        if (liclevel != LL_FORMAL) return null;

        Bitmap bmp = new Bitmap(w, h, PixelFormat.Format8bppIndexed);
        ColorPalette cp = bmp.Palette;
        // A grey ramp palette makes each byte value display as the grey of the same level.
        for (int i = 0; i <= 255; i++)
        {
            cp.Entries[i] = Color.FromArgb(i, i, i);
        }
        bmp.Palette = cp;

        BitmapData bmpd = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, bmp.PixelFormat);
        IntPtr intptrd = bmpd.Scan0;
        // Array rows are w bytes apart, bitmap rows stride bytes apart.
        for (int y = 0; y < h; y++)
            Marshal.Copy(bytearr8, y * w, intptrd + y * bmpd.Stride, w);
        bmp.UnlockBits(bmpd);

        return bmp;
    }

    public void SaveBmp8_WO_GDIGenErr(string fname, Bitmap bitmap8)
    {
        //20101025 bitmap8形式で保存する際にGDIで発生するエラーを防止する処理
        byte[] temparr8 = Bmp8ToByteArray8(bitmap8);
        // The image is saved from a freshly built 8bpp bitmap with a grey palette, so the source
        // bitmap's own palette is not written; the source is left undisposed for the caller.
        Bitmap tempbmp8 = ByteArray8ToBmp8(temparr8, bitmap8.Width, bitmap8.Height);
        tempbmp8.Save(fname);
        tempbmp8.Dispose();
    }

    public void SaveBmp24_WO_GDIGenErr(string fname, Bitmap bitmap24)
    {
        // Saves as is, with no conversion.
        bitmap24.Save(fname); //20141104
    }

    public Bitmap OverlayBitmap(Bitmap basebmp, Bitmap overlaybmp, Point p)
    {
        if (liclevel != LL_FORMAL) return null;

        // Draws directly onto basebmp and returns that same object, not a copy.
        Graphics g = Graphics.FromImage(basebmp);
        g.DrawImage(overlaybmp, p);
        g.Dispose();
        return basebmp;
    }

    public Bitmap CloneBitmap(Bitmap srcbmp)
    {
        if (liclevel != LL_FORMAL) return null;

        return (Bitmap)srcbmp.Clone();
    }

    public void DilationHV(ref byte[] arrbinrect, int w, int h, int times)
    {
        if (liclevel != LL_FORMAL) return;

        byte[] rawval = new byte[arrbinrect.Length];

        // Each of the times passes reads a fresh copy and turns a pixel black if any of its 8
        // neighbours was black, so one black pixel becomes 3 by 3 after one pass and 5 by 5 after
        // two. The outermost rows and columns are never written.
        for (int j = 0; j < times; j++)
        {
            Array.Copy(arrbinrect, rawval, arrbinrect.Length);

            int x, y, i;
            for (y = 1; y < h - 1; y++)
            {
                for (x = 1; x < w - 1; x++)
                {
                    i = y * w + x;

                    if (rawval[i - w] == 0
                    || rawval[i + w] == 0
                    || rawval[i - 1] == 0
                    || rawval[i + 1] == 0
                    || rawval[i - w - 1] == 0
                    || rawval[i - w + 1] == 0
                    || rawval[i + w - 1] == 0
                    || rawval[i + w + 1] == 0
                    )
                        arrbinrect[i] = 0;
                }
            }
        }
    }

    public void DilationH(ref byte[] arrbinrect, int w, int h, int times, ref byte[] masks)
    {
        if (liclevel != LL_FORMAL) return;

        byte[] rawval = new byte[arrbinrect.Length];

        for (int j = 0; j < times; j++)
        {
            Array.Copy(arrbinrect, rawval, arrbinrect.Length);

            int x, y, i;

            // With masks, a mask of 0 lets a pixel grow, a mask of 1 forces it white in every
            // pass, and any other mask value leaves it unchanged.
            if (masks != null)
            {
                for (y = 1; y < h - 1; y++)
                {
                    for (x = 1; x < w - 1; x++)
                    {
                        i = y * w + x;
                    
                        if (masks[i] == 0)
                        {
                            if (rawval[i - 1] == 0
                            ||  rawval[i + 1] == 0)
                                arrbinrect[i] = 0;
                        }
                        else if (masks[i] == 1)
                        {
                            arrbinrect[i] = 255;
                        }
                    }
                }
            }
            else
            {
                for (y = 1; y < h - 1; y++)
                {
                    for (x = 1; x < w - 1; x++)
                    {
                        i = y * w + x;

                        // A pixel turns black if its left or right neighbour was black, so a black
                        // run 3 wide becomes 5 after one pass.
                        if (rawval[i - 1] == 0
                        || rawval[i + 1] == 0)
                            arrbinrect[i] = 0;
                    }
                }
            }
        }
    }

    public void DilationV(ref byte[] arrbinrect, int w, int h, int times, ref byte[] masks)
    {
        if (liclevel != LL_FORMAL) return;

        byte[] rawval = new byte[arrbinrect.Length];

        for (int j = 0; j < times; j++)
        {
            Array.Copy(arrbinrect, rawval, arrbinrect.Length);

            int x, y, i;

            // Same rules as DilationH, but growing along columns through the pixels above and
            // below.
            if (masks != null)
            {
                for (y = 1; y < h - 1; y++)
                {
                    for (x = 1; x < w - 1; x++)
                    {
                        i = y * w + x;

                        if (masks[i] == 0)
                        {
                            if (rawval[i - w] == 0
                            || rawval[i + w] == 0)
                                arrbinrect[i] = 0;
                        }
                        else if (masks[i] == 1)
                        {
                            arrbinrect[i] = 255;
                        }
                    }
                }
            }
            else
            {
                for (y = 1; y < h - 1; y++)
                {
                    for (x = 1; x < w - 1; x++)
                    {
                        i = y * w + x;

                        if (rawval[i - w] == 0
                        || rawval[i + w] == 0)
                            arrbinrect[i] = 0;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Erosion shrinks black horizontally: a pixel turns white if either side neighbour was white,
    /// so a run 5 wide becomes 3 after one pass and a run 2 wide disappears.
    /// </summary>
    public void ErosionH(ref byte[] arrbinrect, int w, int h, int times)
    {
        if (liclevel != LL_FORMAL) return;

        byte[] rawval = new byte[arrbinrect.Length];

        for (int j = 0; j < times; j++)
        {
            Array.Copy(arrbinrect, rawval, arrbinrect.Length);

            int x, y, i;
            for (y = 1; y < h - 1; y++)
            {
                for (x = 1; x < w - 1; x++)
                {
                    i = y * w + x;

                    if (rawval[i - 1] == 255 || rawval[i + 1] == 255)
                        arrbinrect[i] = 255;
                }
            }
        }
    }

    public void ErosionV(ref byte[] arrbinrect, int w, int h, int times)
    {
        if (liclevel != LL_FORMAL) return;

        byte[] rawval = new byte[arrbinrect.Length];

        for (int j = 0; j < times; j++)
        {
            Array.Copy(arrbinrect, rawval, arrbinrect.Length);

            int x, y, i;
            for (y = 1; y < h - 1; y++)
            {
                for (x = 1; x < w - 1; x++)
                {
                    i = y * w + x;

                    // Same as ErosionH along columns, through the pixels above and below.
                    if (rawval[i - w] == 255 || rawval[i + w] == 255)
                        arrbinrect[i] = 255;
                }
            }
        }
    }

    public Bitmap DrawRectangle(Bitmap tgtbmp, int left, int top, int width, int height, Color pencolor, int penwidth, int padding)
    {
        // Builds the rectangle from the coordinates and hands over to the padded overload.
        return DrawRectangle(tgtbmp, new Rectangle(left, top, width, height), pencolor, penwidth, padding);
    }

    public Bitmap DrawRectangle(Bitmap tgtbmp, Rectangle rect, Color pencolor, int penwidth, int padding)
    {
        Pen ps = new Pen(pencolor, penwidth);
        Graphics gps = Graphics.FromImage(tgtbmp);
        // padding grows the box on every side.
        gps.DrawRectangle(ps, rect.Left - padding, rect.Top - padding, rect.Width + padding * 2, rect.Height + padding * 2);
        gps.Dispose();
        ps.Dispose();
        return tgtbmp;
    }

    public Bitmap DrawRectangle(Bitmap bmp, Rectangle rect, Color drawcolor, int drawwidth, string dispstr, int fontsize)
    {
        Graphics gps = Graphics.FromImage(bmp);
        Pen pn = new Pen(drawcolor, drawwidth);
        gps.DrawRectangle(pn, rect);
        // The label is drawn in the box colour, one font height above the box's top edge.
        Font fnt = new Font("MS UI Gothic", fontsize);
        SolidBrush br = new SolidBrush(drawcolor);
        gps.DrawString(dispstr, fnt, br, rect.X, rect.Y - fnt.Height);
        br.Dispose(); fnt.Dispose(); pn.Dispose();
        gps.Dispose();
        return bmp;
    }

    public Bitmap DrawRectangle(Bitmap bmp, Rectangle rect, Color drawcolor, int drawwidth, string dispstr, string dispstr_center, int fontsize)
    {
        Graphics gps = Graphics.FromImage(bmp);
        Pen pn = new Pen(drawcolor, drawwidth);
        gps.DrawRectangle(pn, rect);
        Font fnt = new Font("MS UI Gothic", fontsize);
        SolidBrush br = new SolidBrush(drawcolor);
        gps.DrawString(dispstr, fnt, br, rect.X, rect.Y - fnt.Height);
        // The centre label starts 5 pixels left of the horizontal midpoint and is vertically
        // centred by font height. Integer division truncates.
        gps.DrawString(dispstr_center, fnt, br, rect.X + rect.Width / 2 - 5, rect.Y + (rect.Height - fnt.Height) / 2);
        br.Dispose(); fnt.Dispose(); pn.Dispose();
        gps.Dispose();
        return bmp;
    }

    /// <summary>
    /// The file is copied into a memory stream and closed before the image is decoded; the memory
    /// stream stays with the Bitmap, as GDI+ needs its source for the image's lifetime. An
    /// unsupported pixel format shows a message and returns the bitmap unconverted. 24bpp and
    /// 32bpp ARGB images are reduced to their green channel as 8bpp grey.
    /// </summary>
    public Bitmap OpenImageFile(string fname, bool ConvTo8bpp)
    {
        FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read);
        MemoryStream ms = new MemoryStream();
        fs.CopyTo(ms);
        fs.Close();
        Bitmap bitmap = (Bitmap)Image.FromStream(ms);

        if (ConvTo8bpp == false) return bitmap; //readsettinginit.ini指定による変換不要の場合はそのままbitmap

        if (bitmap.PixelFormat == PixelFormat.Format8bppIndexed) return bitmap; //すでに8bppなら変換不要

        byte[] bytearr8;
        
        // 24bpp and 32bpp ARGB are the only formats converted; other formats such as 32bpp RGB or
        // 16bpp reach the message box.
        if (bitmap.PixelFormat == PixelFormat.Format24bppRgb)
            bytearr8 = Bmp24ToByteArray8(bitmap);
        else if (bitmap.PixelFormat == PixelFormat.Format32bppArgb)
            bytearr8 = Bmp32ToByteArray8(bitmap);
        else
        {
            MessageBox.Show("フォーマットがサポートされていません: " + bitmap.PixelFormat.ToString());
            return bitmap;
        }

        Bitmap bitmap8bpp = ByteArray8ToBmp8(bytearr8, bitmap.Width, bitmap.Height);

        // Only the converted image is returned, built from a copied array, so the decoded original
        // can be released.
        bitmap.Dispose();
        return bitmap8bpp;
    }

    private Point[] BresenhamLine(int x0, int y0, int x1, int y1)
    {
        // dx + dy + 2 is more than the line can need; the array is cut to the points actually
        // visited.
        Point[] arrpt = new Point[Math.Abs(x1 - x0) + Math.Abs(y1 - y0) + 2];

        int i = 0;

        int dx, dy, q, s1, s2;
        dx = Math.Abs(x1 - x0);
        s1 = x0 < x1 ? 1 : -1;
        dy = Math.Abs(y1 - y0);
        s2 = y0 < y1 ? 1 : -1;
        // q is the error term, starting at half the longer span, negated when the line is steeper
        // than it is wide.
        q = (dx > dy ? dx : -dy) / 2;
        int n;
        while (true)
        {
            arrpt[i].X = x0;
            arrpt[i].Y = y0;
            i++;

            if (x0 == x1 && y0 == y1) break;
            n = q;
            // x steps while the error stays above -dx and y steps while it is below dy; both can
            // step in one iteration for a diagonal move.
            if (n > -dx)
            {
                q -= dy;
                x0 += s1;
            }
            if (n < dy)
            {
                q += dx;
                y0 += s2;
            }
        }
        
        // From (0,0) to (4,2) the points are (0,0), (1,0), (2,1), (3,1), (4,2), both ends
        // included, so the 8-slot array is cut to 5; equal ends give one point.
        Array.Resize(ref arrpt, i);
        return arrpt;
    }
}
