namespace VoiceInput.App;

/// <summary>浮條與結果卡的位置：游標所在螢幕工作區的底部置中（實體像素）。</summary>
public static class Placement
{
    /// <param name="l">工作區左（像素），t/r/b 同。</param>
    /// <param name="scale">該螢幕 DPI / 96。</param>
    /// <param name="w">視窗寬（邏輯單位），h 同；gap 為離工作區底邊的距離（邏輯單位）。</param>
    public static (int X, int Y, int W, int H) Bottom(int l, int t, int r, int b, double scale, double w, double h, double gap)
    {
        int pw = (int)Math.Round(w * scale), ph = (int)Math.Round(h * scale);
        int x = l + (r - l - pw) / 2;
        // 工作區太矮時貼齊頂邊，不跑出螢幕
        int y = Math.Max(t, b - ph - (int)Math.Round(gap * scale));
        return (x, y, pw, ph);
    }
}
