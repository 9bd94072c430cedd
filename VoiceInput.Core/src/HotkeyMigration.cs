/*
 * Resolves the stored Dictate, Translate and Game chat hotkeys into bindings, compares each
 * resolved key list and label with the stored values, then writes all seven fields back and
 * returns whether any of them differed.
 */
using System.Linq;

namespace VoiceInput.Core;

/// <summary>
/// Rewrites persisted hotkey settings as explicit key lists and labels per role;
/// returns whether anything changed.
/// </summary>
public static class HotkeyMigration
{
    public static bool Apply(AppSettings settings)
    {
        var (binding, translate) = HotkeyBinding.ResolvePair(settings.HotkeyKeys, settings.HotkeyId, settings.TranslateHotkeyKeys);
        int[] keys = binding.Keys.ToArray();
        int[] translateKeys = translate.Keys.ToArray();
        // A binding with no legacy preset id is stored as "Custom".
        string presetId = binding.LegacyPresetId ?? "Custom";
        // Game chat resolution is given the already resolved Dictate and Translate bindings; a
        // null result is stored as an empty key array and an empty label.
        HotkeyBinding? gameChat = HotkeyBinding.ResolveGameChat(
            settings.GameChatHotkeyKeys, binding, translate);
        int[] gameChatKeys = gameChat?.Keys.ToArray() ?? [];
        string gameChatLabel = gameChat?.Label ?? "";
        // This must be computed before the writes below; a null stored list counts as a change, so
        // null GameChatHotkeyKeys with no game chat binding becomes [] and returns true.
        bool changed = settings.HotkeyKeys is null
                       || !settings.HotkeyKeys.SequenceEqual(keys)
                       || settings.HotkeyId != presetId
                       || settings.HotkeyLabel != binding.Label
                       || settings.TranslateHotkeyKeys is null
                       || !settings.TranslateHotkeyKeys.SequenceEqual(translateKeys)
                       || settings.TranslateHotkeyLabel != translate.Label
                       || settings.GameChatHotkeyKeys is null
                       || !settings.GameChatHotkeyKeys.SequenceEqual(gameChatKeys)
                       || settings.GameChatHotkeyLabel != gameChatLabel;
        // All fields are written whether or not they differed.
        settings.HotkeyKeys = keys;
        settings.HotkeyId = presetId;
        settings.HotkeyLabel = binding.Label;
        settings.TranslateHotkeyKeys = translateKeys;
        settings.TranslateHotkeyLabel = translate.Label;
        settings.GameChatHotkeyKeys = gameChatKeys;
        settings.GameChatHotkeyLabel = gameChatLabel;
        return changed;
    }
}
