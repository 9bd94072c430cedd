namespace VoiceInput.Core.Dictation;

public interface IDictationLog
{
    void Write(string line);
}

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
