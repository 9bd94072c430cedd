namespace VoiceInput.Core.Delivery;

/// <summary>Where a dictation result landed.</summary>
public sealed record DeliverResult(
    DeliverKind Kind,
    HeldReason? Reason = null,
    string Method = "");
