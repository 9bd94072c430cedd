using System.Text.RegularExpressions;

namespace VoiceInput.Core;

/// <summary>
/// Уборка текста перед вставкой.
/// </summary>
public static partial class Cleaner
{
    private static readonly string[] Hallucinations =
    [
        "субтитры сделал", "субтитры создавал", "субтитры подготовил", "субтитры делал",
        "редактор субтитров", "продолжение следует", "спасибо за просмотр",
        "подписывайтесь на канал",
    ];

    /// <summary>
    /// Убирает пометки вроде [музыка] и *пауза*, сливает пробелы.
    /// Возвращает пустую строку, если вставить нечего.
    /// </summary>
    public static string Clean(string raw)
    {
        // Marks are replaced with a space, not removed, so words on both sides stay apart.
        var text = Marks().Replace(raw, " ");
        text = Spaces().Replace(text, " ").Trim();
        var lower = text.ToLowerInvariant();
        // Whisper выдумывает короткие титры на фоновом шуме.
        if (lower.Contains("sampleauthor"))
        {
            return "";
        }
        // Short texts only: a long dictation that merely opens with such a phrase is kept.
        if (text.Length < 60 && Hallucinations.Any(lower.StartsWith))
        {
            return "";
        }
        return text;
    }

    [GeneratedRegex(@"\[[^\]]*\]|\*[^*]*\*")]
    private static partial Regex Marks();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();
}
