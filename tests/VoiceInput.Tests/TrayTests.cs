/*
 * Tests check the tray menu model and the left-click decision as functions of the paused state,
 * the dictation phase, the pending count and the output-language selection.
 */
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Tray;

namespace VoiceInput.Tests;

public class TrayTests
{
    static TrayItem Row(List<TrayItem> items, string id) => Assert.Single(items, i => i.Id == id);

    [Fact]
    public void MenuAndLeftClickFollowRecordingPausedAndUnsent()
    {
        // While recording with the selection busy, resend and the output-language submenu are
        // disabled. The submenu lists each selected item, a separator with an empty id and the
        // settings command, with the current item checked.
        var rec = TrayMenu.Build(false, Phase.Recording, 12, null, 2, true, new(["orig", "en"], "en", Busy: true));
        Assert.False(Row(rec, TrayMenu.CmdResend).Enabled);
        var outLang = Row(rec, "outlang");
        Assert.False(outLang.Enabled);
        Assert.Equal(["outlang:orig", "outlang:en", "", TrayMenu.CmdOutSettings], outLang.Children!.Select(c => c.Id));
        Assert.True(outLang.Children!.Single(c => c.Id == "outlang:en").Checked);
        Assert.False(Row(rec, TrayMenu.CmdPause).Checked);

        // When paused and idle, resend is enabled and pause is checked. The repaste and
        // output-language rows are left out.
        var paused = TrayMenu.Build(true, Phase.Idle, 0, null, 1, false);
        Assert.True(Row(paused, TrayMenu.CmdResend).Enabled);
        Assert.True(Row(paused, TrayMenu.CmdPause).Checked);
        Assert.DoesNotContain(paused, i => i.Id is TrayMenu.CmdRepaste or "outlang");
        // With 0 as the fifth argument, no resend row appears at all.
        Assert.DoesNotContain(TrayMenu.Build(false, Phase.Idle, 0, null, 0, true), i => i.Id == TrayMenu.CmdResend);
        Assert.Equal(TrayState.Paused, TrayLabel.StateOf(true, Phase.Idle));
        // The recording phase outranks the paused flag in the tray state.
        Assert.Equal(TrayState.Recording, TrayLabel.StateOf(true, Phase.Recording));

        // Left click cycles when more than one item is selected and shows a hint when busy. With a
        // single item it shows the menu, and with the first flag false it opens the main window.
        Assert.Equal(LeftClickAction.Cycle, TrayCycle.Decide(true, false, "orig,en"));
        Assert.Equal(LeftClickAction.BusyHint, TrayCycle.Decide(true, true, "orig,en"));
        Assert.Equal(LeftClickAction.ShowMenu, TrayCycle.Decide(true, true, "en"));
        Assert.Equal(LeftClickAction.OpenMain, TrayCycle.Decide(false, false, "orig,en"));
    }
}
