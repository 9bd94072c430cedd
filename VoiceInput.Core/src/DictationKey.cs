using System.Collections.Generic;

namespace VoiceInput.Core;

/// <summary>
/// Клавиша, выбранная для диктовки.
///
/// <para>Код — виртуальный код Windows. Названия клавиш — парные: именительный падеж
/// («<see cref="Title"/>») и винительный («<see cref="Accusative"/>») — для служебных сообщений.</para>
/// </summary>
public sealed record DictationKey(int Code, string Name = "")
{
    /// <summary>По умолчанию — Левый Ctrl.</summary>
    public static readonly DictationKey Default = new(0xA2, "");

    /// <summary>Виртуальный код «Левый Ctrl».</summary>
    public const int LeftControl = 0xA2;

    /// <summary>Виртуальный код CapsLock.</summary>
    public const int CapsLock = 0x14;

    // ── модификаторы: название именительным и винительным падежом ─────────────
    private static readonly Dictionary<int, Modifier> Modifiers = new()
    {
        [0xA2] = new("Левый Ctrl",  "левый Ctrl"),  [0xA3] = new("Правый Ctrl",  "правый Ctrl"),    // VK_LCONTROL / VK_RCONTROL
        [0xA0] = new("Левый Shift", "левый Shift"), [0xA1] = new("Правый Shift", "правый Shift"),   // VK_LSHIFT / VK_RSHIFT
        [0xA4] = new("Левый Alt",   "левый Alt"),   [0xA5] = new("Правый Alt",   "правый Alt"),     // VK_LMENU / VK_RMENU
        [0x5B] = new("Левая Win",   "левую клавишу Win"), [0x5C] = new("Правая Win", "правую клавишу Win"),  // VK_LWIN / VK_RWIN
    };

    /// <summary>
    /// Built once when the type is first used. Title, TypesCharacter and Chosen all read it, so a
    /// code added here loses its stored Name and stops counting as a typing key.
    /// </summary>
    private static readonly Dictionary<int, string> Special = BuildSpecial();

    /// <summary>
    /// Keys listed here are named by the table, not by the stored Name. Chosen stores an empty Name
    /// for them.
    /// </summary>
    private static Dictionary<int, string> BuildSpecial()
    {
        // A code that is both a modifier and in this table still takes its title from Modifiers,
        // because Title checks Modifiers first.
        var s = new Dictionary<int, string>
        {
            [0x1B] = "Esc",        [0x0D] = "Enter",      [0x09] = "Tab",        [0x20] = "Пробел",   [0x08] = "Backspace",
            [0x2E] = "Delete",     [0x2D] = "Insert",     [0x24] = "Home",       [0x23] = "End",      [0x21] = "Page Up",
            [0x22] = "Page Down",  [0x25] = "←",          [0x27] = "→",          [0x26] = "↑",        [0x28] = "↓",
            [0x2C] = "Print Screen", [0x91] = "Scroll Lock", [0x13] = "Pause",   [0x90] = "Num Lock", [0x5D] = "Меню",
        };
        // The loop fills codes 0x70 through 0x87 with F1 to F24: i = 1 gives 0x70 "F1", i = 24
        // gives 0x87 "F24". Because these keys are in Special, TypesCharacter is false for them
        // and Chosen drops any printed character.
        for (var i = 1; i <= 24; i++) s[0x70 + i - 1] = $"F{i}";
        // Codes found in no table fall through to the stored Name in Title. If Name is empty, the
        // title is "Клавиша <code>", for example "Клавиша 81".
        return s;
    }

    // ── мультимедиа-клавиши ─────────
    private static readonly Dictionary<int, string> Media = new()
    {
        [0xAD] = "Выключить звук", [0xAE] = "Тише", [0xAF] = "Громче",            // VOLUME_MUTE / DOWN / UP
        [0xB0] = "Следующий трек", [0xB1] = "Предыдущий трек", [0xB2] = "Стоп", [0xB3] = "Пуск/пауза",  // MEDIA_*
        [0xA6] = "Браузер: назад", [0xA7] = "Браузер: вперёд", [0xA8] = "Браузер: обновить",
        [0xA9] = "Браузер: стоп",  [0xAA] = "Браузер: поиск",  [0xAB] = "Браузер: избранное", [0xAC] = "Браузер: домой",
        [0xB4] = "Почта",          [0xB5] = "Плеер",           [0xB6] = "Приложение 1",       [0xB7] = "Приложение 2",
    };

    // ── название модификатора именительным и винительным падежом ────
    private sealed record Modifier(string Title, string Accusative);

    /// <summary>Человекочитаемое название именительным падежом — это «клавиша …» в сообщениях.</summary>
    public string Title => Modifiers.TryGetValue(Code, out var m) ? m.Title
                         : Special.TryGetValue(Code, out var s) ? s
                         : Media.TryGetValue(Code, out var md) ? md
                         : Name.Length > 0 ? Name
                         : $"Клавиша {Code}";

    /// <summary>Винительный падеж: «левый Ctrl», «клавишу Пробел».</summary>
    public string Accusative => Modifiers.TryGetValue(Code, out var m) ? m.Accusative : $"клавишу {Title}";

    /// <summary>Ctrl/Shift/Alt/Win.</summary>
    public bool IsModifier => Modifiers.ContainsKey(Code);

    /// <summary>Любая клавиша, кроме модификаторов.</summary>
    public bool Swallowed => !IsModifier;

    /// <summary>Служебные, F-ряд и мультимедиа — кнопки, у них нет печатного символа.</summary>
    public bool TypesCharacter => !IsModifier && !Special.ContainsKey(Code) && !Media.ContainsKey(Code);

    /// <summary>Клавиши Win и Alt.</summary>
    public bool NeedsMask => Code is 0x5B or 0x5C or 0xA4 or 0xA5;

    /// <summary>Допустим любой код от 1 до 254, кроме <c>CapsLock</c>.</summary>
    public static bool Allowed(int code) => code != CapsLock && code is > 0 and < 0xFF;

    /// <summary>«Левый Ctrl», «Левая Win», «Пробел», «F9», «Q» — то, что видит пользователь в настройках.</summary>
    public static DictationKey Chosen(int code, char? printed) =>
        new(code, Modifiers.ContainsKey(code) || Special.ContainsKey(code) || Media.ContainsKey(code) ? "" :
                  printed is { } c && !char.IsControl(c) && !char.IsWhiteSpace(c) ? char.ToUpperInvariant(c).ToString() : "");
}
