/*
 * Covers the diagnostic report: it is prepared from canned inputs, sent to the stub, and its short
 * code is kept; a repeat send returns the same code as a duplicate, and filtering removes user
 * text from log lines. Session builds a DiagSession over a settings-backed DiagState, with a fixed
 * clock and one log line whose prev= value the test chooses.
 */
using System.Text.Json;
using VoiceInput.Core;
using VoiceInput.Core.Diag;
using VoiceInput.Core.Settings;

namespace VoiceInput.Tests;

public class DiagTests(StubFixture fx) : IClassFixture<StubFixture>
{
    static DiagSession Session(string baseUrl, string line, out DiagState state, out HttpClient http)
    {
        var s = new SettingsStore(Path.Combine(Kit.TempDir(), "settings.json"));
        long now = 1_700_000_000_000;
        // Time is fixed, so state and session see the same instant.
        state = new DiagState(s, () => now);
        http = new HttpClient();
        var client = new DiagClient(http, DeviceIdentity.Create("dev-" + Guid.NewGuid().ToString("N")), baseUrl);
        return new DiagSession(state, client,
            () => new DiagInputs("1.2", 12, "Surface Pro 9", "Windows 11", "zh", "abcd1234", ["2024-05-01 12:00:00.000 app start prev=" + line + " gap_s=0"], now),
            () => now);
    }

    [Fact]
    public async Task ReportIsSentToTheServerAndItsCodeKept()
    {
        var session = Session(fx.BaseUrl, "clean", out var state, out var http);
        var usage = JsonDocument.Parse(await http.GetStringAsync(fx.BaseUrl + "/usage")).RootElement;
        // A usage answer from the stub is what makes the report button visible.
        state.OnUsage(200, UsageInfo.FromJson(usage));
        Assert.True(state.ButtonVisible);

        var body = session.Prepare();
        var r = await session.SendAsync(body);
        Assert.Equal(DiagOutcome.Ok, r.Outcome);
        Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", r.Code);
        Assert.Equal(r.Code, state.RecentCode());
        // The same bytes again get the first code back.
        var again = await session.SendAsync(body);
        // Dup is true and the code is the first one, so the server recognizes the same body and
        // does not create a new report.
        Assert.Equal((DiagOutcome.Ok, r.Code, true), (again.Outcome, again.Code, again.Dup));
    }

    [Theory]
    [InlineData("2024-05-01 12:00:00.000 app /home/alice/notes start=1")]
    [InlineData("2024-05-01 12:00:00.000 error http=500 Alice wrote hello")]
    public void UserTextNeverLeavesInALine(string raw)
        => Assert.DoesNotContain("alice", DiagFilter.Filter(raw).Line ?? "", StringComparison.OrdinalIgnoreCase);

    [Fact]
    public async Task OfflineKeepsTheBodyForTheNextOpen()
    {
        // Nothing listens on port 1 of loopback, so the send fails as offline.
        var session = Session("http://127.0.0.1:1", "crash", out var state, out _);
        var body = session.Prepare();
        Assert.Equal(DiagOutcome.Offline, (await session.SendAsync(body)).Outcome);
        // The prepared body is kept and handed back as the same instance, ready to send on the
        // next open.
        Assert.Same(body, session.Prepare());
        Assert.Null(state.RecentCode());
    }
}
