/*
 * Types for delivering dictated text to a target window. The outcome can be pasted, pasted without
 * confirmation, or held. Held text is shown on a result card together with its HeldReason.
 */
namespace VoiceInput.Core.Delivery;

public enum DeliverKind { Pasted, PastedUnconfirmed, Held }

public enum FocusKind { Editable, NotEditable, Unknown, Password }

public enum HeldReason { NotEditable, Password, Elevated, PasteFailed }

/// <summary>無法直接貼上時顯示結果的卡片。</summary>
public interface IResultCard
{
    void ShowHeld(string text, HeldReason reason, string? note = null);
    void ShowResend(string title, string note);
    void Hide();
}

/// <summary>把文字送到目標視窗。</summary>
public interface ITextDeliverer
{
    void CaptureTarget();
    Task<DeliverResult> DeliverAsync(string text, CancellationToken ct = default);
}
