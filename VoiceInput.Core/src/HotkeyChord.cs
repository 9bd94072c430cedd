namespace VoiceInput.Core;

/// <summary>
/// What <see cref="HotkeyChordTracker.OnKey"/> observed/decided about a single
/// key event: which chord edge (if any) it revealed, and whether the caller
/// should swallow that key instead of letting it through to other applications.
/// </summary>
public readonly record struct HotkeyChordOutcome(HotkeyChordEvent Event, bool Swallow);

/// <summary>
/// Platform-neutral match state for a modifier+key chord: the keys may land in any
/// order and either side (L/R) may be used, so this tracks which keys are currently
/// down rather than their order, and reports one Pressed edge and one Released edge
/// per complete down/up cycle.
/// </summary>
public sealed class HotkeyChordTracker
{
    /// <summary>
    /// Keys of the binding are normalized codes; all incoming events are normalized before
    /// comparison.
    /// </summary>
    private readonly HotkeyBinding _binding;
    private readonly HashSet<int> _boundDown = [];
    /// <summary>
    /// Every held modifier is tracked, bound or not, so an extra modifier such as Shift blocks a
    /// Ctrl+Alt chord from completing.
    /// </summary>
    private readonly HashSet<int> _modifiersDown = [];
    /// <summary>
    /// Non-modifier bound keys whose down was swallowed; their up must be swallowed too so other
    /// applications never see an unmatched key-up.
    /// </summary>
    private readonly HashSet<int> _swallowedDown = [];

    public HotkeyChordTracker(HotkeyBinding binding) => _binding = binding;

    /// <summary>True between a <see cref="HotkeyChordEvent.Pressed"/> edge and its matching <see cref="HotkeyChordEvent.Released"/>.</summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Feed one raw, hook-provided virtual-key event.
    /// <paramref name="isPhysicallyDown"/>, when supplied, lets the caller ask
    /// whether some key is really still physically down at press time; keys the
    /// tracker still holds as down but the OS reports released are dropped before
    /// the chord is checked. Pass null to skip that check.
    /// </summary>
    public HotkeyChordOutcome OnKey(int rawVk, bool isDown, Func<int, bool>? isPhysicallyDown = null)
    {
        int vk = HotkeyBinding.Normalize(rawVk);
        bool modifier = HotkeyBinding.IsModifier(vk);
        if (modifier)
        {
            if (isDown) _modifiersDown.Add(vk);
            else _modifiersDown.Remove(vk);
        }

        // Unbound keys never change the chord, though unbound modifiers were recorded above for
        // the completeness check.
        if (!_binding.Contains(vk)) return default;

        if (!isDown)
        {
            _boundDown.Remove(vk);
            // Swallow the up only if the matching down was swallowed.
            bool swallow = _swallowedDown.Remove(vk);
            if (Active)
            {
                Active = false;
                return new HotkeyChordOutcome(HotkeyChordEvent.Released, swallow);
            }
            return new HotkeyChordOutcome(HotkeyChordEvent.None, swallow);
        }

        // True for auto-repeat of a key already recorded as down.
        bool repeat = !_boundDown.Add(vk);

        // While active, repeats of a swallowed key stay swallowed and nothing new fires, so one
        // cycle yields exactly one Pressed.
        if (Active) return new HotkeyChordOutcome(HotkeyChordEvent.None, _swallowedDown.Contains(vk));

        // Drop keys whose key-up was missed before checking completeness.
        if (isPhysicallyDown is not null) DropStaleKeys(vk, isPhysicallyDown);

        if (!IsComplete())
        {
            // A repeat of a swallowed key after the chord broke keeps being swallowed, so the app
            // still sees nothing for it.
            if (repeat && _swallowedDown.Contains(vk))
            {
                return new HotkeyChordOutcome(HotkeyChordEvent.None, true);
            }
            return default;
        }

        Active = true;
        // Modifiers are never swallowed, so other apps keep a consistent view of modifier state;
        // only the final key is hidden.
        if (!modifier) _swallowedDown.Add(vk);
        return new HotkeyChordOutcome(HotkeyChordEvent.Pressed, !modifier);
    }

    /// <summary>
    /// Periodic recovery for a key-up that was never delivered, called by the owning
    /// watcher on its own cadence. Drops any key the tracker believes is down but the
    /// OS says is no longer, and emits a <see cref="HotkeyChordEvent.Released"/> when
    /// an active chord is thereby broken.
    /// </summary>
    public HotkeyChordOutcome Sync(Func<int, bool> isPhysicallyDown)
    {
        // -1 matches no key, so every tracked key is checked against the OS, swallowed ones too:
        // a key-up that never came is not waited for.
        DropStaleKeys(-1, isPhysicallyDown, keepSwallowed: false);

        if (Active && !_binding.Keys.All(_boundDown.Contains))
        {
            Active = false;
            // Clearing means later key-ups of swallowed keys will pass through.
            _swallowedDown.Clear();
            return new HotkeyChordOutcome(HotkeyChordEvent.Released, false);
        }
        return default;
    }

    /// <summary>
    /// Drop all tracked down/swallowed state, e.g. when the owning watcher loses
    /// hook coverage mid-chord. Reports a Released edge if a chord was active.
    /// </summary>
    public HotkeyChordOutcome Reset()
    {
        bool wasActive = Active;
        Active = false;
        _boundDown.Clear();
        _modifiersDown.Clear();
        _swallowedDown.Clear();
        return new HotkeyChordOutcome(wasActive ? HotkeyChordEvent.Released : HotkeyChordEvent.None, false);
    }

    private bool IsComplete()
    {
        // Complete needs every bound key down and no held modifier outside the binding.
        return _binding.Keys.All(_boundDown.Contains)
               && _modifiersDown.All(_binding.Contains);
    }

    private void DropStaleKeys(int exceptVk, Func<int, bool> isPhysicallyDown, bool keepSwallowed = true)
    {
        foreach (int vk in _boundDown.ToList())
        {
            if (vk == exceptVk) continue;
            // At press time swallowed keys are kept even if reported up, so their eventual key-up
            // is still swallowed.
            if (keepSwallowed && _swallowedDown.Contains(vk)) continue;
            if (!isPhysicallyDown(vk)) _boundDown.Remove(vk);
        }
        // Stale modifiers are dropped from both sets, since a bound modifier lives in each.
        foreach (int vk in _modifiersDown.ToList())
        {
            if (vk == exceptVk || isPhysicallyDown(vk)) continue;
            _modifiersDown.Remove(vk);
            _boundDown.Remove(vk);
        }
    }
}
