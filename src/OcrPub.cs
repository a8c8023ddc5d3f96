using System.Drawing.Imaging;

public static class OcrPub
{
    /// <summary>
    /// Counts used by OCR retry and dilate/erode passes.
    /// </summary>
    public const int NUM_DILERO = 9;
    public const int NUM_RETRY_THRESH = 6;
}
