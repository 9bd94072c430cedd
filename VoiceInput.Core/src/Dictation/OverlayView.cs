namespace VoiceInput.Core.Dictation;

/// <summary>推送到錄音氣泡的一份視圖內容。</summary>
public sealed record OverlayView(
    OverlayKind Kind,
    string Text = "",
    double Level = 0,
    bool Urgent = false,
    string Hint = "",
    string Caption = "");
