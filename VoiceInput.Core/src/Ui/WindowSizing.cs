/*
 * Computes the default window size and, for a given viewport, whether scroll bars are needed and
 * how large the content area must be.
 */
namespace VoiceInput.Core.Ui;

// 視窗尺寸與捲動邏輯
public static class WindowSizing
{
    public const double MinContentW = 860;
    public const double MinContentH = 640;
    public const double ScrollBar = 17;

    // 開窗預設尺寸：內容最小值加上外框，但不超過工作區；回傳 Width/Height 同時是初始與最小。
    public static (double Width, double Height, double MinWidth, double MinHeight) Window(
        double workW, double workH, double chromeW, double chromeH)
    {
        // Math.Max(…, 1) keeps a zero or negative work area from producing a non-positive size. A
        // 1366×728 work area with 16×39 chrome gives 876×679.
        double w = Math.Min(MinContentW + chromeW, Math.Max(workW, 1));
        double h = Math.Min(MinContentH + chromeH, Math.Max(workH, 1));
        return (w, h, w, h);
    }

    // 窗比內容最小值小就出捲軸；一邊的捲軸會吃掉另一邊的空間，所以再檢查一次
    public static (double ClampW, double ClampH, bool ScrollX, bool ScrollY) Root(double viewW, double viewH)
    {
        var sx = viewW < MinContentW;
        var sy = viewH < MinContentH;
        // For an 870×600 view, the height overflows, and then 870−17=853 is below 860, so a
        // horizontal bar is needed too. The content becomes 860×640 with both bars shown.
        if (sy && !sx)
        {
            sx = viewW - ScrollBar < MinContentW;
        }
        if (sx && !sy)
        {
            sy = viewH - ScrollBar < MinContentH;
        }

        var w = viewW - (sy ? ScrollBar : 0);
        var h = viewH - (sx ? ScrollBar : 0);
        return (Math.Max(MinContentW, w), Math.Max(MinContentH, h), sx, sy);
    }
}
