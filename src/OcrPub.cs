using System.Drawing.Imaging;

public static class OcrPub
{
    /// <summary>
    /// Counts used by OCR retry and dilate/erode passes.
    /// </summary>
    public const int NUM_DILERO = 9;
    public const int NUM_RETRY_THRESH = 6;
}

/// <summary>
/// Box-size bands that DetectCharRect uses to class each box, and the reading switches of
/// GetOCRString.
/// </summary>
public class FilterSortParam
{
    public int min_width, min_height, max_width, max_height;
    public int an_min_width, an_min_height, an_max_width, an_max_height;
    public int shuui_min, shuui_max;
    public int period_min_width, period_min_height, period_max_width, period_max_height;
    public int hyphen_min_width, hyphen_min_height, hyphen_max_width, hyphen_max_height;
    public bool search_periodhyphen;
    public bool search_string;
}

/// <summary>
/// Binarization and dilation/erosion settings for OcrEngine.PreProcess, per camera where it is
/// an array.
/// </summary>
public class PreProcessParam
{
    public int binmode = SharedState.PPPAR_BINMODE_FIXED;
    public int[] fixed_thresh = new int[SharedState.MAX_CAMERAS];
    public int[] local_sens = new int[SharedState.MAX_CAMERAS];
    public int[] local_width = new int[SharedState.MAX_CAMERAS];
    public bool invert_bw;
    public byte[] masks;
    public int[] cbodilero = new int[OcrPub.NUM_DILERO];
}
