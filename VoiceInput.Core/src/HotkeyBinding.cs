/*
 * Models a keyboard shortcut of up to three Windows virtual-key codes, stored in a fixed order,
 * and resolves the dictate, translate and game-chat shortcuts from saved settings. FromKeys is the
 * single canonicalizing entry point: it folds left/right modifier codes together, drops duplicates
 * and sorts modifiers ahead of other keys. ResolvePair checks candidates with HotkeyBindingRules
 * and falls back to defaults. The result is always a usable dictate and translate pair. Labels,
 * the modifier mask and the legacy preset ids are all derived from the same ordered key list.
 */
using System.Collections.Generic;
using System.Linq;

namespace VoiceInput.Core {
public sealed class HotkeyBinding {
    public static HotkeyBinding Default { get; } = new HotkeyBinding(new[] { VkControl, VkWin });
    public static HotkeyBinding DefaultTranslate { get; } = new HotkeyBinding(new[] { VkAlt, 84 });
    public static HotkeyBinding DefaultAgent { get; } = new HotkeyBinding(new[] { VkControl, VkAlt, 32 });

    /// <summary>
    /// Values are Windows virtual-key codes, and the Mod constants match the Win32 MOD_ALT,
    /// MOD_CONTROL, MOD_SHIFT and MOD_WIN flags.
    /// </summary>
    public const int VkShift = 0x10, VkControl = 0x11, VkAlt = 0x12, VkWin = 0x5B;
    public const int MaxKeys = 3;
    public const int ModAlt = 1, ModControl = 2, ModShift = 4, ModWin = 8;

    /// <summary>
    /// Outside the three default properties, instances come only from FromKeys, so Keys is already
    /// normalized, deduplicated and ordered.
    /// </summary>
    private HotkeyBinding(IReadOnlyList<int> keys) { Keys = keys; }

    /// <summary>Ordered list: modifiers first (Ctrl, Alt, Shift, Win), then non-modifiers, max 3.</summary>
    public IReadOnlyList<int> Keys { get; }

    /// <summary>
    /// Ctrl+Win is the dictate default, so there is nothing to reset to.
    /// </summary>
    public bool CanReset => !IsCtrlWin;
    public bool CanResetTranslate => !Equals(DefaultTranslate);
    /// <summary>
    /// Relies on the canonical order, so Ctrl comes first even if the user pressed Win first.
    /// </summary>
    public bool IsCtrlWin => Keys.Count == 2 && Keys[0] == VkControl && Keys[1] == VkWin;

    public IEnumerable<int> Modifiers => Keys.Where(IsModifier);
    public IEnumerable<int> NormalKeys => Keys.Where(k => !IsModifier(k));

    public int ModifierMask {
        get {
            int m = 0;
            foreach (var k in Keys) {
                // Non-modifier keys add nothing; Ctrl+Alt+Space gives 2 | 1 = 3.
                m |= k switch {
                    VkControl => ModControl,
                    VkAlt => ModAlt,
                    VkShift => ModShift,
                    VkWin => ModWin,
                    _ => 0,
                };
            }

            return m;
        }
    }

    /// <summary>
    /// A single non-modifier plus ModifierMask is all the binding can express; two normal keys make
    /// this false.
    /// </summary>
    public bool CanUseRegisterHotKey => NormalKeys.Count() == 1;
    /// <summary>
    /// Returns 0 when the binding has only modifiers.
    /// </summary>
    public int SingleNormalKey => NormalKeys.FirstOrDefault();

    /// <summary>
    /// Keys hold only generic codes, so a side-specific code such as 0xA2 must be passed through
    /// Normalize first or it never matches.
    /// </summary>
    public bool Contains(int normalizedVk) => Keys.Contains(normalizedVk);

    public string Label => string.Join(" + ", Keys.Select(KeyName));
    public override string ToString() => Label;

    /// <summary>
    /// Equality ignores order, so Ctrl+Alt and Alt+Ctrl compare equal.
    /// </summary>
    public override bool Equals(object? obj) => obj is HotkeyBinding other && SameKeys(other.Keys);

    /// <summary>
    /// Hashes the sorted keys to stay consistent with the order-free Equals; for Ctrl+Win, 17*31+17
    /// = 544, then 544*31+91 = 16955.
    /// </summary>
    public override int GetHashCode() {
        var h = VkControl;
        foreach (var k in Keys.OrderBy(x => x)) h = (h * 31) + k;
        return h;
    }

    public bool SameKeys(IEnumerable<int> others) {
        var a = Keys.OrderBy(x => x).ToArray();
        var b = others.OrderBy(x => x).ToArray();
        return a.SequenceEqual(b);
    }

    public static bool IsModifier(int vk) => vk is VkShift or VkControl or VkAlt or VkWin;

    /// <summary>
    /// Maps left and right Shift, Ctrl and Alt, and the right Windows key, to the generic codes the
    /// binding stores.
    /// </summary>
    public static int Normalize(int vk) => vk switch {
        0xA0 or 0xA1 => VkShift,
        0xA2 or 0xA3 => VkControl,
        0xA4 or 0xA5 => VkAlt,
        0x5C => VkWin,
        _ => vk,
    };

    private static readonly int[] ModifierOrder = { VkControl, VkAlt, VkShift, VkWin };

    public static HotkeyBinding? FromKeys(IEnumerable<int>? raw) {
        if (raw is null) return null;
        var normalized = new List<int>();
        foreach (var vk in raw) {
            var n = Normalize(vk);
            // Any code outside 1..0xFE after normalization rejects the whole input rather than
            // being skipped.
            if (n <= 0 || n > 0xFE) return null;
            if (!normalized.Contains(n)) normalized.Add(n);
        }

        // Counting happens after deduplication, so left and right Ctrl together count once.
        if (normalized.Count == 0 || normalized.Count > MaxKeys) return null;

        var ordered = new List<int>();
        foreach (var m in ModifierOrder) {
            if (normalized.Contains(m)) ordered.Add(m);
        }

        // Non-modifiers keep first-seen order; raw {0x56, 0xA4, 0xA5} becomes [0x56, 0x12], then
        // [Alt, 0x56].
        ordered.AddRange(normalized.Where(k => !IsModifier(k)));
        return new HotkeyBinding(ordered);
    }

    public static HotkeyBinding? FromLegacyPresetId(string? id) => id switch {
        "CtrlWin" => FromKeys(new[] { VkControl, VkWin }),
        "AltV" => FromKeys(new[] { VkAlt, 0x56 }),
        "CtrlAltV" => FromKeys(new[] { VkControl, VkAlt, 0x56 }),
        "CtrlAltSpace" => FromKeys(new[] { VkControl, VkAlt, 0x20 }),
        "CtrlShiftSpace" => FromKeys(new[] { VkControl, VkShift, 0x20 }),
        "CtrlAltZ" => FromKeys(new[] { VkControl, VkAlt, 0x5A }),
        "F9" => FromKeys(new[] { 0x78 }),
        _ => null,
    };

    /// <summary>
    /// Returns the first preset whose keys match this binding in any order, or null when none does.
    /// The ! is safe here because every listed id has a case in FromLegacyPresetId.
    /// </summary>
    public string? LegacyPresetId {
        get {
            foreach (var id in LegacyPresetIds) {
                if (FromLegacyPresetId(id)!.Equals(this)) return id;
            }

            return null;
        }
    }

    public static HotkeyBinding Resolve(IEnumerable<int>? savedKeys, string? legacyPresetId)
        => ResolvePair(savedKeys, legacyPresetId, null).Dictate;

    /// <summary>
    /// Resolves the dictate + translate pair, guaranteeing both are individually valid
    /// and mutually distinct (matching <see cref="HotkeyBindingRules"/>).
    /// Any invalid or conflicting candidate falls back independently to its default.
    /// </summary>
    public static (HotkeyBinding Dictate, HotkeyBinding Translate) ResolvePair(
        IEnumerable<int>? dictateKeys, string? legacyPresetId, IEnumerable<int>? translateKeys) {
        // Translate is checked on its own first, because dictate is validated against it.
        var translate = FromKeys(translateKeys);
        if (translate is not null && !HotkeyBindingRules.Validate(translate.Keys, HotkeyRole.Translate, null).IsValid) {
            translate = null;
        }

        var dictate = FromKeys(dictateKeys);
        // A dictate that conflicts with the resolved translate, or with DefaultTranslate when none
        // exists, is replaced by the legacy preset or Default.
        if (dictate is null || !HotkeyBindingRules.Validate(dictate.Keys, HotkeyRole.Dictate, translate ?? DefaultTranslate).IsValid) {
            dictate = FromLegacyPresetId(legacyPresetId) ?? Default;
        }

        // A translate equal to the final dictate also falls back, so the pair never shares keys.
        if (translate is null || translate.Equals(dictate)) {
            translate = DefaultTranslate;
        }

        return (dictate, translate);
    }

    /// <summary>
    /// Both settings accessors recompute the whole pair, so dictate and translate come from the
    /// same conflict resolution.
    /// </summary>
    public static HotkeyBinding FromSettings(AppSettings settings)
        => ResolvePair(settings.HotkeyKeys, settings.HotkeyId, settings.TranslateHotkeyKeys).Dictate;

    public static HotkeyBinding TranslateFromSettings(AppSettings settings)
        => ResolvePair(settings.HotkeyKeys, settings.HotkeyId, settings.TranslateHotkeyKeys).Translate;

    public static HotkeyBinding? GameChatFromSettings(AppSettings settings) {
        var pair = ResolvePair(settings.HotkeyKeys, settings.HotkeyId, settings.TranslateHotkeyKeys);
        return ResolveGameChat(settings.GameChatHotkeyKeys, pair.Dictate, pair.Translate);
    }

    /// <summary>
    /// Unlike the pair, there is no default game-chat key. Missing or rejected input gives null,
    /// meaning the shortcut is disabled.
    /// </summary>
    public static HotkeyBinding? ResolveGameChat(IEnumerable<int>? gameChatKeys, HotkeyBinding dictate, HotkeyBinding translate) {
        var candidate = FromKeys(gameChatKeys);
        if (candidate is null) return null;
        var result = HotkeyBindingRules.ValidateAgainst(candidate.Keys, HotkeyRole.GameChat,
            [(dictate, "Dictate"), (translate, "Translate")]);
        return result.IsValid ? candidate : null;
    }

    public static readonly string[] LegacyPresetIds = ["CtrlWin", "AltV", "CtrlAltV", "CtrlAltSpace", "CtrlShiftSpace", "CtrlAltZ", "F9"];

    /// <summary>
    /// Digits and letters print as their own character. 0x60..0x69 become "Num 0".."Num 9",
    /// 0x70..0x87 become F1..F24 (0x7B gives F12), and anything unlisted becomes "Key 0x" plus two
    /// hex digits.
    /// </summary>
    public static string KeyName(int vk) => vk switch {
        VkControl => "Ctrl",
        VkAlt => "Alt",
        VkShift => "Shift",
        VkWin => "Windows",
        0x08 => "Backspace",
        0x09 => "Tab",
        0x0D => "Enter",
        0x13 => "Pause",
        0x1B => "Esc",
        0x20 => "Space",
        0x21 => "Page Up",
        0x22 => "Page Down",
        0x23 => "End",
        0x24 => "Home",
        0x25 => "Left",
        0x26 => "Up",
        0x27 => "Right",
        0x28 => "Down",
        0x2C => "Print Screen",
        0x2D => "Insert",
        0x2E => "Delete",
        0x5D => "Menu",
        0x6A => "Num *",
        0x6B => "Num +",
        0x6D => "Num -",
        0x6E => "Num .",
        0x6F => "Num /",
        0x91 => "Scroll Lock",
        0xA6 => "Browser Back",
        0xA7 => "Browser Forward",
        0xA8 => "Browser Refresh",
        0xA9 => "Browser Stop",
        0xAA => "Browser Search",
        0xAB => "Browser Favorites",
        0xAC => "Browser Home",
        0xAD => "Volume Mute",
        0xAE => "Volume Down",
        0xAF => "Volume Up",
        0xB0 => "Next Track",
        0xB1 => "Previous Track",
        0xB2 => "Stop Media",
        0xB3 => "Play/Pause",
        0xB4 => "Launch Mail",
        0xB5 => "Launch Media",
        0xB6 => "Launch App 1",
        0xB7 => "Launch App 2",
        0xBA => ";",
        0xBB => "=",
        0xBC => ",",
        0xBD => "-",
        0xBE => ".",
        0xBF => "/",
        0xC0 => "`",
        0xDB => "[",
        0xDC => "\\",
        0xDD => "]",
        0xDE => "'",
        0xE2 => "\\",
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Num " + (vk - 0x60),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x70 + 1),
        _ => "Key 0x" + vk.ToString("X2"),
    };

    /// <summary>
    /// Four raw keys are taken so that an over-long list still fails the MaxKeys check. On failure,
    /// every key is shown in its given order, normalized but neither deduplicated nor reordered.
    /// </summary>
    public static string LabelForKeys(IEnumerable<int> keys) {
        var binding = FromKeys(keys.Take(4));
        return binding?.Label ?? string.Join(" + ", keys.Select(k => KeyName(Normalize(k))));
    }
}

/// <summary>Immutable result of validating one candidate hotkey binding for a given role.</summary>
public readonly record struct HotkeyValidation(bool IsValid, string Message, HotkeyBinding? Binding) {
    /// <summary>
    /// Success carries the binding and an empty message; Fail carries only the message.
    /// </summary>
    public static HotkeyValidation Ok(HotkeyBinding binding) => new(true, string.Empty, binding);
    public static HotkeyValidation Fail(string message) => new(false, message, null);
}


}
