namespace VoiceInput.Core;

/// <summary>States for the Settings hotkey capture machine.</summary>
public enum HotkeyCaptureState
{
    /// <summary>No capture is active.</summary>
    Idle,

    /// <summary>Listening for the first non-zero chord.</summary>
    Listening,

    /// <summary>A valid chord was committed this capture cycle.</summary>
    Committed,

    /// <summary>A press was rejected.</summary>
    Rejected,

    /// <summary>The capture was cancelled.</summary>
    Cancelled,
}
