namespace VoiceInput.Core;

/// <summary>
/// The pure, platform-neutral half of Options-window hotkey capture: it accumulates raw
/// virtual-key codes while keys go down and come up, decides when the chord is finished,
/// and turns the result into something understandable when it is not.
/// <para>
/// Deliberately free of any keyboard hook, so capture logic is unit-testable on any
/// platform; the caller owns the actual hook and feeds raw key events in here via
/// <see cref="OnKey"/>.</para>
/// </summary>
public sealed class HotkeyCaptureSession
{
    /// <summary>
    /// Called once, on the final key-up, with the accumulated keys in press order.
    /// </summary>
    private readonly Func<IEnumerable<int>, HotkeyValidation> _validate;
    /// <summary>
    /// Distinct normalized keys in first-press order, capped at three; it is never cleared, so
    /// releasing one key and pressing another still adds to the chord.
    /// </summary>
    private readonly List<int> _pressed = [];
    /// <summary>
    /// Keys currently held; the chord finishes only when this empties.
    /// </summary>
    private readonly HashSet<int> _down = [];
    /// <summary>
    /// Set once a fourth distinct key goes down and never reset, so the whole session is rejected.
    /// </summary>
    private bool _tooMany;

    /// <param name="validate">
    /// Decides whether a set of keys may be committed as a binding. The default
    /// validates the keys as Dictate against the default Translate binding.
    /// </param>
    public HotkeyCaptureSession(Func<IEnumerable<int>, HotkeyValidation>? validate = null) =>
        _validate = validate
            ?? (keys => HotkeyBindingRules.Validate(keys, HotkeyRole.Dictate));

    /// <summary>Initially <see cref="HotkeyCaptureState.Listening"/>.</summary>
    public HotkeyCaptureState State { get; private set; } = HotkeyCaptureState.Listening;

    /// <summary>Human-readable status line for UI to display; safe to show verbatim.</summary>
    public string Message { get; private set; } = "Press the keys you want to use";

    /// <summary>
    /// The bound combo once <see cref="State"/> is <see cref="HotkeyCaptureState.Committed"/>;
    /// otherwise <see langword="null"/>.
    /// </summary>
    public HotkeyBinding? Result { get; private set; }

    /// <summary>
    /// <see langword="true"/> once the session has reached a terminal
    /// <see cref="State"/> (committed, cancelled, or rejected).
    /// </summary>
    public bool IsFinished => State is HotkeyCaptureState.Committed or HotkeyCaptureState.Cancelled or HotkeyCaptureState.Rejected;

    /// <summary>
    /// <see langword="true"/> while at least one key is still held down.
    /// </summary>
    public bool AnyKeyDown => _down.Count > 0;

    /// <summary>
    /// Feed one raw, hook-provided virtual-key event with its raw
    /// left/right/either variant intact. <see cref="OnKey"/> collapses it
    /// to the side-free canonical code internally via
    /// <see cref="HotkeyBinding.Normalize"/>; passing an already-normalized
    /// code back in is harmless.
    /// </summary>
    public void OnKey(int rawVk, bool isDown)
    {
        // After a terminal state all further events are ignored, including the key-ups of the
        // chord that ended it.
        if (IsFinished) return;

        int vk = HotkeyBinding.Normalize(rawVk);
        if (isDown)
        {
            // Ignore auto-repeat; a key past the cap only marks the chord as too long.
            if (!_down.Add(vk)) return;
            if (!_pressed.Contains(vk))
            {
                // Past three keys the extra key is not recorded but still counted as down, so its
                // release is still required before finishing.
                if (_pressed.Count >= HotkeyBinding.MaxKeys) _tooMany = true;
                else _pressed.Add(vk);
            }
            Message = _tooMany ? "Use up to 3 keys" : "Press keys: " + HotkeyBinding.LabelForKeys(_pressed);
            return;
        }

        // A key-up for a key never seen down is ignored, which keeps a key held before capture
        // started from finishing it early.
        if (!_down.Remove(vk) || _down.Count > 0) return;
        Finish();
    }

    /// <summary>
    /// Abort capture without committing: no-op once already
    /// <see cref="IsFinished"/>.
    /// </summary>
    public void Cancel()
    {
        if (IsFinished) return;
        State = HotkeyCaptureState.Cancelled;
        Message = "Bind cancelled";
    }

    /// <summary>
    /// Runs once, when the last held key is released.
    /// </summary>
    private void Finish()
    {
        // Esc on its own cancels; a burst past the cap is rejected.
        if (_pressed is [0x1B] && !_tooMany)
        {
            State = HotkeyCaptureState.Cancelled;
            Message = "Bind cancelled";
            return;
        }

        if (_tooMany)
        {
            State = HotkeyCaptureState.Rejected;
            Message = "Use up to 3 keys.";
            return;
        }

        // Validation sees only the capped key list; the too-many case has already returned.
        HotkeyValidation validation = _validate(_pressed);
        if (!validation.IsValid)
        {
            State = HotkeyCaptureState.Rejected;
            Message = validation.Message;
            return;
        }

        State = HotkeyCaptureState.Committed;
        Result = validation.Binding;
        // Result is non-null here because a valid validation always carries a binding.
        Message = "Bound: " + validation.Binding!.Label;
    }
}
