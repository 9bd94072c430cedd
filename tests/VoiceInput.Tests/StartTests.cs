/*
 * Tests drive three startup pieces through fakes instead of the shell, a file and a clock.
 * TrayRegistrar adds the tray icon by GUID, falls back to window-handle identity, and removes only
 * what it added. RunFlag reads the previous run's marker to report how that run ended and how many
 * seconds ago. UnhandledLog reduces an unhandled exception to its kind and class name, so that no
 * message text reaches the log.
 */
using VoiceInput.Core.Diag;
using VoiceInput.Core.Tray;
using Xunit;

namespace VoiceInput.Tests;

/// <summary>The Core rules under the start: tray registration, crash marker, unhandled-exception line.</summary>
public class StartTests
{
    /// <summary>
    /// FakeShell answers each Add from the adds list in turn and returns false once the list is
    /// used up. It records every call as "add X" or "del X".
    /// </summary>
    sealed class FakeShell(params bool[] adds) : ITrayShell
    {
        int _i;
        public List<string> Calls { get; } = new();
        public bool Add(TrayIdentity id) { Calls.Add("add " + id); return _i < adds.Length && adds[_i++]; }
        public bool Delete(TrayIdentity id) { Calls.Add("del " + id); return true; }
    }

    [Theory]
    [InlineData(new[] { true }, TrayIdentity.Guid)]
    [InlineData(new[] { false, true }, TrayIdentity.Guid)]
    [InlineData(new[] { false, false, true }, TrayIdentity.HwndUid)]
    [InlineData(new[] { false, false, false }, TrayIdentity.None)]
    public void Tray_registers_by_guid_then_falls_back_and_unregisters_only_what_it_added(bool[] adds, TrayIdentity expected)
    {
        var shell = new FakeShell(adds);
        var logs = new List<string>();
        var reg = new TrayRegistrar(shell, logs.Add);
        // The rows show the GUID add tried again after one failure. "false, true" still ends on
        // Guid, and "false, false, true" ends on HwndUid.
        Assert.Equal(expected != TrayIdentity.None, reg.Register());
        Assert.Equal(expected, reg.Current);
        // Every Add is preceded by a Delete of the same identity.
        for (int i = 0; i < shell.Calls.Count; i++)
            if (shell.Calls[i].StartsWith("add")) Assert.Equal("del" + shell.Calls[i][3..], shell.Calls[i - 1]);
        shell.Calls.Clear();
        reg.Unregister();
        // Unregister deletes only the identity that was added, and makes no call when none was.
        Assert.Equal(expected == TrayIdentity.None ? [] : new[] { "del " + expected }, shell.Calls);
        Assert.False(reg.Added);
        if (expected == TrayIdentity.None) Assert.Contains(logs, l => l.StartsWith("tray add failed both"));
    }

    [Theory]
    [InlineData(null, "app start prev=first gap_s=0")]
    [InlineData("running 900", "app start prev=crash gap_s=100")]
    [InlineData("clean 990", "app start prev=clean gap_s=10")]
    [InlineData("clean 1200", "app start prev=clean gap_s=0")]
    [InlineData("notes: clean 990", "app start prev=unknown gap_s=0")]
    [InlineData("unreadable", "app start prev=unknown gap_s=0")]
    public void RunFlag_tells_how_the_last_run_ended(string? stored, string line)
    {
        string? file = stored;
        long now = 1000;
        // The reader throws for "unreadable" to act as a locked file. The writer and the clock are
        // plain lambdas, so the test sees every write.
        var flag = new RunFlag(() => file == "unreadable" ? throw new IOException("locked") : file, s => file = s, () => now);
        // With now = 1000, "running 900" means the last run never marked clean, giving crash and
        // gap 100. "clean 1200" lies in the future, so the gap is 0. Text that does not begin with
        // a known word is unknown.
        Assert.Equal(line, flag.Start());
        Assert.Equal("running 1000", file);
        now = 1100;
        flag.MarkClean();
        now = 2000;
        // Touch after MarkClean leaves the clean stamp at 1100 instead of moving it to 2000.
        flag.Touch();                       // a closed run stays clean
        Assert.Equal("clean 1100", file);
        // A new flag at 2000 reads "clean 1100" and reports a gap of 2000 - 1100 = 900.
        Assert.Equal("app start prev=clean gap_s=900", new RunFlag(() => file, s => file = s, () => now).Start());
    }

    [Theory]
    [InlineData("dispatcher", "token=abc123 secret", "err stage=unhandled kind=dispatcher cls=InvalidOperationException")]
    [InlineData("task", null, "err stage=unhandled kind=task cls=TimeoutException")]
    [InlineData("user text here", null, "err stage=unhandled kind=other cls=InvalidOperationException")]
    [InlineData("domain", "not an exception", "err stage=unhandled kind=domain cls=Other")]
    [InlineData("domain", "odd", "err stage=unhandled kind=domain cls=Other")]
    public void UnhandledLog_keeps_only_kind_and_class(string kind, string? message, string line)
    {
        // The task row wraps a TimeoutException in an AggregateException, and the class reported
        // is the inner one. An object that is not an exception, and a generic exception type, both
        // report Other. A kind outside the known set becomes "other".
        object e = kind == "task" ? new AggregateException(new TimeoutException("id_token=xyz"))
            : message == "not an exception" ? message
            : message == "odd" ? new Odd<int>()
            : new InvalidOperationException(message);
        var got = UnhandledLog.Line(kind, e);
        Assert.Equal(line, got);
        // Token-like text in a message never reaches the line.
        Assert.DoesNotContain("token", got);
    }

    /// <summary>
    /// This generic exception type is the case that must be reported as Other.
    /// </summary>
    sealed class Odd<T> : Exception;
}
