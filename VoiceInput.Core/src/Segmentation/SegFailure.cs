namespace VoiceInput.Core.Segmentation;

/// <summary>
/// Failure of one segment call: the kind, plus the HTTP status and error detail
/// the server returned.
/// </summary>
public sealed record SegFailure(SegFailKind Kind, int Http = 0, string Error = null)
{
    // Upload/wait failures are retryable; all other kinds are not.
    public bool Retryable => Kind is SegFailKind.Timeout
        || Kind == SegFailKind.Grey || Kind == SegFailKind.Network;
}
