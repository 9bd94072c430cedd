/*
 * Checks that the chosen language translates UI strings and that each non-Chinese language file is
 * embedded with valid entries. Loc is global, so the language is set back to zh afterwards.
 */
using VoiceInput.Core.Ui;

namespace VoiceInput.Tests;

public class LocTests
{
    [Fact]
    public void ChosenLanguageTranslatesPageStrings()
    {
        try
        {
            Loc.Set("en");
            Assert.Equal("Settings", Loc.T(UiText.SettingsTitle));
            // The FAQ entries are translated as well, so the English question differs from its
            // key.
            Assert.NotEqual(UiText.Faq[0].q, Loc.T(UiText.Faq[0].q));   // Help's questions
            Assert.Equal("Show all (7)", UiText.ShowAllN(7));
            Loc.Set("ja");
            Assert.Equal("すべて表示（7 件）", UiText.ShowAllN(7));
            Assert.Contains("\n", Loc.T(UiText.SubtitlesSub));
        }
        finally { Loc.Set("zh"); }
        // With zh the key text is returned as it is.
        Assert.Equal(UiText.SettingsTitle, Loc.T(UiText.SettingsTitle));
    }

    [Fact]
    public void EveryLanguageFileIsEmbeddedAndEveryEntryIsSafe()
    {
        var problems = new List<string>();
        // zh is skipped because the keys are already in Chinese.
        foreach (var code in Loc.Codes.Where(c => c != "zh"))
        {
            Assert.True(Loc.EntryCount(code) > 0, $"lang.{code}.json missing");
            foreach (var (zh, tr) in Loc.MacEntries(code))
                problems.AddRange(Loc.ValidateEntry(zh, tr).Select(p => $"{code} {zh}: {p}"));
        }
        Assert.Empty(problems);
    }
}
