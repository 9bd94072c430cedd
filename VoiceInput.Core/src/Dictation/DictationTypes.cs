namespace VoiceInput.Core.Dictation;

public interface IDictationLog
{
    void Write(string line);
}

/// <summary>
/// The raw UI Automation facts of the focused control, as <see cref="Delivery.FocusClassifier.Classify"/>
/// takes them, plus whether the control accepts several lines.
/// </summary>
public sealed record FocusFieldInfo(string? ControlType, bool IsPassword, bool HasValuePattern,
    bool ValueWritable, bool HasTextPattern, bool IsMultiline);

public interface IFocusFieldProbe
{
    FocusFieldInfo Probe();
}

public interface IOverlay
{
    void Show(OverlayView view);
    void Hide();
}

public enum OverlayKind { Warming, Recording, Thinking, Done, Error }

public enum Phase { Idle, Recording, Thinking, Done, Error }

/// <summary>
/// The seam that runs cloud transcription for one recording.
/// </summary>
public delegate Task<TranscribeResult> TranscribeFunc(ReadOnlyMemory<byte> audio, RecIdent ident, CancellationToken ct);
