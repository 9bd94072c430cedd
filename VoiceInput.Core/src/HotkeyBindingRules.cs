namespace VoiceInput.Core;

/// <summary>
/// Why a candidate hotkey combination is or isn't allowed. Shared by Options-window
/// capture and advanced fixed-combo entry so validation lives in one place.
/// </summary>
public static class HotkeyBindingRules
{
    /// <summary>
    /// Combos Windows already owns. Each entry also matches the same keys in a
    /// different order.
    /// </summary>
    static readonly (int[] Keys, string Why)[] Reserved =
    [
        ([17, 18, 46], "Ctrl + Alt + Delete is reserved by Windows."),
        ([17, 16, 27], "Ctrl + Shift + Esc opens Task Manager."),
        ([17, 27], "Ctrl + Esc opens the Start menu."),
        ([18, 9], "Alt + Tab switches windows."),
        ([18, 16, 9], "Alt + Shift + Tab switches windows."),
        ([17, 18, 9], "Ctrl + Alt + Tab is reserved by Windows."),
        ([18, 27], "Alt + Esc switches windows."),
        ([18, 115], "Alt + F4 closes the active window."),
        ([18, 32], "Alt + Space opens the window menu."),
        ([16, 121], "Shift + F10 opens the context menu."),
        ([91, 19], "Windows + Pause is reserved by Windows."),
        ([91, 44], "Windows + Print Screen is reserved by Windows."),
        ([91, 112], "Windows + F1 is reserved by Windows.")
    ];

    /// <summary>
    /// Keys that are fed live into whatever is focused, so binding one of them
    /// without a modifier steals it from the user.
    /// </summary>
    public static bool IsTypingKey(int vk) =>
        (vk >= 0x30 && vk <= 0x39) || // 0-9
        (vk >= 0x41 && vk <= 0x5A) || // A-Z
        (vk >= 0x60 && vk <= 0x6F) || // numpad
        (vk >= 0xBA && vk <= 0xC0) || // ; = , - . /
        (vk >= 0xDB && vk <= 0xDF) || vk == 0xE2 || // [ \ ] ' ` and the OEM_102 key
        vk is 0x08 or 0x09 or 0x0C or 0x0D or 0x1B or 0x20 or 0x21 or 0x22 or 0x23 or 0x24
            or 0x25 or 0x26 or 0x27 or 0x28 or 0x2D or 0x2E or 0x5D; // editing + arrows

    /// <summary>
    /// Function keys and other single taps that carry no meaning in normal typing,
    /// so a single one can never press a hotkey by accident.
    /// </summary>
    public static bool IsStandaloneKey(int vk) =>
        vk is >= 0x70 and <= 0x87 // F1-F24
           or 0x13 or 0x2C or 0x91 // Pause, PrintScreen, ScrollLock
           or >= 0xA6 and <= 0xB7; // browser and media keys

    /// <summary>
    /// Whether a single, normalized key may be part of a binding at all: a modifier,
    /// a typing key or a standalone key.
    /// </summary>
    public static bool IsSupportedKey(int vk) =>
        HotkeyBinding.IsModifier(vk) || IsTypingKey(vk) || IsStandaloneKey(vk);

    /// <summary>Human-readable binding purpose used by validation messages.</summary>
    public static string RoleDisplayName(HotkeyRole role) => role switch
    {
        HotkeyRole.Translate => "Translate",
        HotkeyRole.GameChat => "Game chat",
        HotkeyRole.Agent => "Agent",
        _ => "Dictate"
    };

    /// <summary>
    /// Convenience entry for the common "bind one hotkey for <paramref name="role"/>"
    /// case. When <paramref name="other"/> is given it is treated as the Translate
    /// binding for a Dictate contender and as the Dictate binding otherwise; without it
    /// a Dictate contender is checked against the default Translate binding.
    /// </summary>
    public static HotkeyValidation Validate(IEnumerable<int> rawKeys,
        HotkeyRole role = HotkeyRole.Dictate, HotkeyBinding? other = null)
    {
        // The paired entry is labelled with the opposite role, so a Translate or Agent contender
        // given a binding reports a clash as "Dictate".
        List<(HotkeyBinding Binding, string Role)> occupied = [];
        if (other is not null)
        {
            string otherRole = role == HotkeyRole.Dictate ? "Translate" : "Dictate";
            occupied.Add((other, otherRole));
        }
        else if (role == HotkeyRole.Dictate)
        {
            // Only a Dictate contender gets an implicit neighbour; other roles with no binding
            // given are checked against nothing.
            occupied.Add((HotkeyBinding.DefaultTranslate, "Translate"));
        }

        return ValidateAgainst(rawKeys, role, occupied);
    }

    /// <summary>
    /// Full-fidelity validation against an arbitrary set of already-occupied
    /// bindings: blank/too-many/unsupported-key checks, modifier-only combos,
    /// reserved Windows combos, the typing-key guard, and a conflict check
    /// against every supplied binding. <paramref name="role"/> names the
    /// binding being edited.
    /// </summary>
    public static HotkeyValidation ValidateAgainst(IEnumerable<int> rawKeys,
        HotkeyRole role, IEnumerable<(HotkeyBinding Binding, string Role)> occupied)
    {
        // Keys are normalized before de-duplication, so left and right Ctrl count as one key and a
        // chord like LCtrl+RCtrl+A is two keys, not three.
        List<int> keys = [];
        foreach (int raw in rawKeys)
        {
            int vk = HotkeyBinding.Normalize(raw);
            if (!keys.Contains(vk)) keys.Add(vk);
        }

        // An empty input, or one that collapses to nothing after normalization, fails here before
        // any other check.
        if (keys.Count == 0) return HotkeyValidation.Fail("Press the keys you want to use.");
        // The cap applies after de-duplication, so repeated or side-variant presses of one key
        // never push a combo over three.
        if (keys.Count > HotkeyBinding.MaxKeys) return HotkeyValidation.Fail("Use up to 3 keys.");

        // The first unsupported key wins; later keys are not reported.
        foreach (int vk in keys)
            if (!IsSupportedKey(vk))
                return HotkeyValidation.Fail(HotkeyBinding.KeyName(vk) + " can't be used. Pick another combo.");

        // The candidate is built only from supported, de-duplicated keys, so every later check
        // sees at most three distinct normalized codes.
        var candidate = HotkeyBinding.FromKeys(keys);
        string label = candidate.Label;

        // Ctrl+Win only makes sense as the Dictate chord; bound to anything else it
        // would steal plain Ctrl+Win shortcuts the whole time this app is running.
        if (role != HotkeyRole.Dictate && candidate.IsCtrlWin)
            return HotkeyValidation.Fail("Ctrl + Windows is only for Dictate. Pick another combo.");

        // Conflicts are checked before reserved combos, so a combo that is both occupied and
        // reserved reports the conflict.
        foreach ((HotkeyBinding binding, string bindingRole) in occupied)
            if (candidate.Equals(binding))
                return HotkeyValidation.Fail(label + " is used for " + bindingRole + ". Pick another combo.");

        // SameKeys matches regardless of order, so Alt + Ctrl + Delete is rejected just like Ctrl
        // + Alt + Delete.
        foreach ((int[] combo, string why) in Reserved)
            if (candidate.SameKeys(combo))
                return HotkeyValidation.Fail(why + " Pick another combo.");

        var modifiers = candidate.Modifiers.ToList();
        var normal = candidate.NormalKeys.ToList();

        // Reached only after the role guard above, so a Ctrl+Win candidate here is always for
        // Dictate when it returns Ok.
        if (normal.Count == 0)
        {
            // Ctrl+Win is the one modifier-only chord with a real job: Dictate.
            if (candidate.IsCtrlWin && role == HotkeyRole.Dictate)
                return HotkeyValidation.Ok(candidate);
            return HotkeyValidation.Fail("Modifier keys alone can't be used. Add another key.");
        }

        // Any combo with a typing key in it needs a modifier that keeps it out of normal typing.
        if (normal.Where(IsTypingKey).ToList() is { Count: > 0 })
        {
            // These are the normalized side-free codes for Ctrl, Alt and Win, so either physical
            // side matches.
            bool hasCtrl = modifiers.Contains(HotkeyBinding.VkControl), hasAlt = modifiers.Contains(HotkeyBinding.VkAlt);
            bool hasWin = modifiers.Contains(HotkeyBinding.VkWin);

            // A bare typing key, e.g. A or Enter, is rejected first, before any modifier rule.
            if (modifiers.Count == 0)
                return HotkeyValidation.Fail(label + " would break typing. Add Ctrl or Alt, or use an F-key.");
            // Any Win combo with a typing key is refused even if Ctrl or Alt is also present.
            if (hasWin)
                return HotkeyValidation.Fail(label + " is used by Windows. Pick another combo.");
            // Only Shift is left here, which just changes what the key types.
            if (!hasCtrl && !hasAlt)
                return HotkeyValidation.Fail(label + " types capital letters. Add Ctrl or Alt.");
            // Ctrl alone plus a typing key is refused; Ctrl+Shift+key and Ctrl+Alt+key pass.
            if (hasCtrl && !hasAlt && modifiers.Count == 1)
                return HotkeyValidation.Fail(label + " is a common shortcut. Add Alt or Shift, or use an F-key.");
        }

        // Combos made only of standalone keys, or with modifiers plus standalone keys, skip the
        // typing guard and are allowed.
        return HotkeyValidation.Ok(candidate);
    }
}
