/*
 * Tests cover SettingsStore writing to a JSON file and the one-time migration of older
 * output-language keys. They also cover the Tr helpers that normalize, toggle, cycle, hint and
 * label the selected output languages. Most checks read the file back through a new store, so they
 * prove each setter persisted and not just changed memory.
 */
using VoiceInput.Core.Settings;
using VoiceInput.Core.Tray;
using VoiceInput.Core.Ui;

namespace VoiceInput.Tests;

public class SettingsTests
{
    static string TempFile() => Path.Combine(Kit.TempDir(), "settings.json");

    [Fact]
    public void SettingsChangedAreReadBackByANewStoreAndOutputLanguageRoundTrips()
    {
        var f = TempFile();
        var s = new SettingsStore(f);
        s.EndMode = EndMode.Ctrl; s.PauseSec = 3; s.Script = ScriptKind.Hans; s.Appearance = AppearanceKind.Dark;
        s.AutoCheck = false; s.Subtitles = false;
        // Each Toggle flips one item in or out of the selection, and the value read back below is
        // "orig,en".
        s.SetTrSel(Tr.Toggle("en", Tr.Toggle("orig", Tr.Normalize(s.TrSelCsv))));
        s.TrCur = "en";

        // A second store on the same file shows that every setter above wrote through to disk.
        var r = new SettingsStore(f);
        Assert.Equal((EndMode.Ctrl, 3, ScriptKind.Hans, AppearanceKind.Dark, false, false),
            (r.EndMode, r.PauseSec, r.Script, r.Appearance, r.AutoCheck, r.Subtitles));
        Assert.Equal("orig,en", r.TrSelCsv);
        Assert.Equal("en", r.OutputLang(true));
        // With the argument false the output is "" even though TrCur is "en".
        Assert.Equal("", r.OutputLang(false));
        // From "en" in "orig,en" the cycle wraps to "orig", whose output code is "". A fresh store
        // reads that back, so the cycled value is saved.
        r.TrCur = TrayCycle.Next(r.TrSelCsv, r.TrCur);   // tray left-click
        Assert.Equal("", new SettingsStore(f).OutputLang(true));
        // Unchecking the current item moves the output to what is left.
        r.TrCur = "en";
        // Removing "en" while it is current leaves "orig", so the output falls back to "".
        r.SetTrSel(Tr.Toggle("en", Tr.Normalize(r.TrSelCsv)));
        Assert.Equal(("orig", ""), (r.TrSelCsv, r.OutputLang(true)));
    }

    [Fact]
    public void LegacyOutputKeysMigrateOnce()
    {
        var f = TempFile();
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        // The old file holds a "language", a checked list with a stray space and an unknown "xx",
        // and a current item.
        File.WriteAllText(f, """{"language":"ja","tr.checked":"ja, en,xx","tr.cur":"en"}""");
        var s = new SettingsStore(f);
        // "ja" matches the stored language and becomes "orig", and "xx" is dropped.
        Assert.Equal(("orig,en", "en"), (s.TrSelCsv, s.OutputLang(true)));   // own language = original
        s.MigrateTrIfNeeded();
        s.Language = "en";
        // After migration, changing Language no longer rewrites the stored selection.
        Assert.Equal("orig,en", new SettingsStore(f).TrSelCsv);
    }

    [Theory]
    [InlineData(" en, xx ,orig,en,ja", "orig,en,ja")]
    [InlineData("zh-Hans,zh", "zh,zh-Hans")]
    [InlineData(null, "")]
    public void NormalizeKeepsKnownItemsOnceInItemOrder(string? csv, string expected)
        => Assert.Equal(expected, Tr.ToCsv(Tr.Normalize(csv)));

    [Fact]
    public void ToggleHintsEffectiveAndNext()
    {
        var sel = Tr.Normalize("orig,en");
        Assert.Equal("orig,en,ja", Tr.ToCsv(Tr.Toggle("ja", sel)));
        Assert.Equal("en", Tr.ToCsv(Tr.Toggle("orig", sel)));
        Assert.Equal(OutHint.NoneChecked, Tr.Hint([]));
        Assert.Equal(OutHint.OnlyOneLanguage, Tr.Hint(["en"]));
        Assert.Equal(OutHint.Order, Tr.Hint(sel));
        // An item that is not selected, or an empty selection, resolves to "orig".
        Assert.Equal("orig", Tr.Effective("ko", sel));
        Assert.Equal("orig", Tr.Effective("en", []));
        Assert.Equal("orig", Tr.Next(sel, "en"));
        // "ko" is not in the selection, and Next from it gives "en".
        Assert.Equal("en", Tr.Next(sel, "ko"));
        Assert.Equal(("zh-Hant", ""), (Tr.OutputCode("zh"), Tr.OutputCode("orig")));
    }

    [Theory]
    [InlineData("orig", "zh", "原文")]
    [InlineData("orig", "en", "Orig")]
    [InlineData("zh-Hans", "ko", "간")]
    [InlineData("ja", "zh", "JA")]
    [InlineData("xx", "zh", null)]
    public void ShortCodesMatchTheTrayChip(string item, string ui, string? expected)
    {
        Assert.Equal(expected, Tr.ShortCode(item, ui));
        // Except for "ja", the chip code must differ from what TrayBlock.Text renders at width 16.
        if (expected != null && item != "ja") Assert.NotEqual(expected, TrayBlock.Text(expected, 16));
    }

    [Theory]
    [InlineData("zh", false, "hant")]
    [InlineData("zh", true, "hans")]
    [InlineData("zh-Hans", false, "hans")]
    public void ScriptHeaderFollowsTheChoiceAndTheSimplifiedUi(string ui, bool hans, string expected)
        => Assert.Equal(expected, Tr.ScriptHeader(ui, hans, translating: false));
}
