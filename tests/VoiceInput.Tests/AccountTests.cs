/*
 * These tests drive the account layer against the in-process stub server from StubFixture: Google
 * sign-in and its state and verifier checks, token refresh and revocation, sign-out, Apple's
 * polling sign-in, the borrowed subscription, and device ID recovery. FollowBrowser stands in for
 * the system browser by fetching the sign-in URL in the background, so the stub's redirects finish
 * the login without a user. Kit points a GoogleSession at the stub's endpoints with no-wait
 * delays, and Controller joins a session, Apple session, sync engine and cloud client into one
 * AccountController. Each test passes its own device ID string to the shared stub.
 */
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using VoiceInput.Core;
using VoiceInput.Core.Account;
using VoiceInput.Core.Device;
using VoiceInput.Core.Sync;
using VoiceInput.Core.Terms;
using VoiceInput.Stubs;

namespace VoiceInput.Tests;

/// <summary>A browser that follows the URL (redirects included) in the background, optionally altered.</summary>
sealed class FollowBrowser : IBrowserLauncher
{
    /// <summary>
    /// When Alter returns null the URL is never fetched, so a sign-in that waits on the browser
    /// never gets its callback; otherwise it may rewrite query parameters before the fetch.
    /// </summary>
    public Func<string, string?>? Alter;
    public bool Open(string url)
    {
        var u = Alter is null ? url : Alter(url);
        // Open returns true at once and the fetch runs detached; any HTTP failure is swallowed, so
        // only the session's own result or timeout reports what went wrong.
        if (u != null) _ = Task.Run(async () => { try { using var h = new HttpClient(); await h.GetAsync(u); } catch { } });
        return true;
    }
}

/// <summary>
/// MonotonicMs follows real time, but WallMs is settable, so a test can move wall time forward an
/// hour without waiting.
/// </summary>
sealed class FakeClock : IClock
{
    public long MonotonicMs => Environment.TickCount64;
    public long WallMs { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}

static class Kit
{
    public static readonly HttpClient Http = new();
    /// <summary>
    /// Every call creates a new uniquely named directory under the temp folder.
    /// </summary>
    public static string TempDir() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vi-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Delay is replaced by an already completed task, so any wait the session makes through it
    /// returns at once; timeoutMs becomes LoginTimeout.
    /// </summary>
    public static GoogleSession Google(string url, CloudAccountHttp cloud, ISecretStore store, IBrowserLauncher? browser = null,
                                       IClock? clock = null, int timeoutMs = 10000) =>
        new(Http, store, browser ?? new FollowBrowser(), clock, options: new GoogleSignInOptions
        {
            AuthEndpoint = url + "/google/auth", TokenEndpoint = url + "/google/token", RevokeEndpoint = url + "/google/revoke",
            Cloud = new CloudTokenExchange(cloud), Client = () => new GoogleClientConfig("stub-client"),
            LoginTimeout = TimeSpan.FromMilliseconds(timeoutMs), Delay = (_, _) => Task.CompletedTask,
        });

    /// <summary>One signed-in device with its own word list and sync engine (debounce never fires by itself).</summary>
    public static async Task<(GoogleSession Session, TermsStore Terms, DictSyncEngine Engine, string Dir)> Device(
        string url, string file, Func<ISyncSource, ISyncSource>? wrap = null)
    {
        // A random 16-character hex device ID per call, so each Device looks like a separate
        // device to the stub.
        var cloud = new CloudAccountHttp(Http, () => Guid.NewGuid().ToString("N")[..16], url);
        var s = Google(url, cloud, new MemorySecretStore());
        Assert.Equal(GoogleSignInError.None, await s.SignInAsync());
        var dir = TempDir();
        var terms = new TermsStore(Path.Combine(dir, "terms.json"));
        ISyncSource src = new TermsSyncSource(terms);
        // Sync is allowed only while the session is signed in with Drive granted. The Delay waits
        // until cancelled, so a debounced sync never starts on its own. wrap lets a test put its
        // own layer around the terms source.
        var e = new DictSyncEngine(new DriveAppData(Http, s, url), wrap?.Invoke(src) ?? src, new FileSyncMetaStore(Path.Combine(dir, "sync.json")),
            SystemClock.Instance, () => s.State == GoogleSignInState.SignedIn && s.DriveGranted,
            options: new DictSyncOptions { FileName = file, Delay = (_, ct) => Task.Delay(Timeout.Infinite, ct) });
        e.SetEnabled(true);
        return (s, terms, e, dir);
    }
}

public class AccountTests(StubFixture f) : IClassFixture<StubFixture>
{
    /// <summary>
    /// The device ID is fixed by the caller, so two controllers with different strings are two
    /// devices to the stub.
    /// </summary>
    private CloudAccountHttp Cloud(string dev) => new(Kit.Http, () => dev, f.BaseUrl);

    /// <summary>The account controller of one device, joined as App.cs joins it.</summary>
    private AccountController Controller(string dev)
    {
        var cloud = Cloud(dev);
        var session = Kit.Google(f.BaseUrl, cloud, new MemorySecretStore());
        var dir = Kit.TempDir();
        var sync = new DictSyncEngine(new DriveAppData(Kit.Http, session, f.BaseUrl),
            new TermsSyncSource(new TermsStore(Path.Combine(dir, "terms.json"))), new FileSyncMetaStore(Path.Combine(dir, "sync.json")),
            SystemClock.Instance, () => session.DriveGranted);
        // The Google and Apple sessions and the controller all share one CloudAccountHttp. Here
        // the sync gate checks only DriveGranted.
        return new AccountController(new GoogleAccountService(session, cloud), new AppleSession(cloud, new FollowBrowser()), sync, cloud);
    }

    [Fact]
    public async Task Job9_GoogleSignInThroughController_ShowsAccountLinked()
    {
        var ctl = Controller("job9device000001");

        await ctl.SignInGoogleAsync();

        var s = ctl.Snapshot();
        Assert.Equal(GoogleSignInState.SignedIn, s.GoogleState);
        Assert.True(s.DriveGranted);
        Assert.True(s.Status.GoogleLinked);
        var ui = AccountUiModel.Build(s);
        Assert.True(ui.GoogleSignedIn);
        Assert.Null(ui.Error);
    }

    [Fact]
    public async Task Borrow_PcCountsAsSubscribedUntilItSignsOut()
    {
        // The phone on the same Google account is subscribed: billing is unpaid, so only this in-process call sets it.
        var stub = f.App.Services.GetRequiredService<StubState>();
        // The phone signs in first so the stub has its device entry before Subscribed is set on
        // it.
        await Controller("borrowphone00001").SignInGoogleAsync();
        stub.Devices["borrowphone00001"].Subscribed = true;
        var pc = Controller("borrowpc00000001");
        await pc.SignInGoogleAsync();
        Assert.True(pc.Snapshot().Status.Subscribed);
        Assert.Equal(BorrowStatus.Active, BorrowDisplay.From(pc.Snapshot().Status).Status);

        // Past the free units, the borrowing PC is still transcribed.
        stub.Devices["borrowpc00000001"].Units = DictationApi.FreeUnits;
        // One second of tone run through the rig's test encoder gives a small but valid-looking
        // m4a.
        var m4a = new DictationRig.M4aEncoder().Encode(DictationRig.Pcm(1, true)).Data!;
        var client = new TranscribeClient(Kit.Http, f.BaseUrl, () => "borrowpc00000001");
        Assert.Equal(TranscribeOutcome.Ok, (await client.TranscribeAsync(m4a, new RecIdent(), default)).Outcome);

        await pc.SignOutGoogleAsync();
        Assert.False(pc.Snapshot().Status.Subscribed);
        // Once the PC signs out the borrow ends, and the same audio gets 402 Payment Required.
        Assert.Equal(402, (await client.TranscribeAsync(m4a, new RecIdent(), default)).HttpStatus);
    }

    [Theory]
    [InlineData("state", GoogleSignInError.StateMismatch)]
    [InlineData("code_challenge", GoogleSignInError.TokenExchangeFailed)]
    public async Task SignIn_RefusesForeignStateAndWrongVerifier(string param, GoogleSignInError expected)
    {
        var store = new MemorySecretStore();
        // The parameter's value becomes 43 'A's, the length of an S256 code challenge, so it is
        // well formed but wrong. A changed state gives StateMismatch; a changed code_challenge no
        // longer matches the verifier at token exchange.
        var browser = new FollowBrowser { Alter = u => Regex.Replace(u, param + "=[^&]*", param + "=" + new string('A', 43)) };
        // The short timeout keeps the test quick if no callback ever arrives.
        var s = Kit.Google(f.BaseUrl, Cloud("pkcedevice000001"), store, browser, timeoutMs: 1500);

        Assert.Equal(expected, await s.SignInAsync());
        Assert.Equal(GoogleSignInState.Error, s.State);
        // A failed sign-in leaves nothing in the secret store.
        Assert.Empty(store.Names);
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRefreshed_RevokedGrantAsksToSignInAgain()
    {
        var clock = new FakeClock();
        var store = new MemorySecretStore();
        var s = Kit.Google(f.BaseUrl, Cloud("refreshdevice001"), store, clock: clock);
        await s.SignInAsync();
        var first = await s.GetAccessTokenAsync();
        // A second call before expiry returns the same token.
        Assert.Equal(first, await s.GetAccessTokenAsync());

        // Wall time moves an hour ahead, and the test expects a new token, so the old one counts
        // as expired.
        clock.WallMs += 3_600_000;
        var second = await s.GetAccessTokenAsync();
        Assert.NotNull(second);
        Assert.NotEqual(first, second);

        // The token is revoked at the stub directly, without the session knowing.
        await Kit.Http.PostAsync(f.BaseUrl + "/google/revoke", new FormUrlEncodedContent(new Dictionary<string, string> { ["token"] = second! }));
        clock.WallMs += 3_600_000;
        // Refresh now fails: the call returns null, asks for sign-in again, leaves the signed-in
        // state and clears the stored secrets.
        Assert.Null(await s.GetAccessTokenAsync());
        Assert.Equal(GoogleSignInError.ReauthRequired, s.LastError);
        Assert.NotEqual(GoogleSignInState.SignedIn, s.State);
        Assert.Empty(store.Names);
    }

    [Fact]
    public async Task SignOut_RevokesAtGoogleAndClearsSecrets()
    {
        var store = new MemorySecretStore();
        var s = Kit.Google(f.BaseUrl, Cloud("signoutdevice001"), store);
        await s.SignInAsync();
        var token = await s.GetAccessTokenAsync();

        await s.SignOutAsync(revoke: true);

        Assert.Equal(GoogleSignInState.SignedOut, s.State);
        Assert.Empty(store.Names);
        // The token taken before sign-out is refused with 401 by the stub's Drive endpoint, which
        // shows it was revoked at the server.
        var req = new HttpRequestMessage(HttpMethod.Get, f.BaseUrl + "/drive/v3/files?spaces=appDataFolder");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(401, (int)(await Kit.Http.SendAsync(req)).StatusCode);
    }

    [Fact]
    public async Task Apple_SignInPollsUntilReady_ThenDeleteUnlinks()
    {
        // A 20 ms poll interval lets the test see the ready status quickly.
        var a = new AppleSession(Cloud("appledevice00001"), new FollowBrowser(),
            options: new AppleLoginOptions { PollInterval = TimeSpan.FromMilliseconds(20) });
        var r = await a.SignInAsync();
        Assert.True(r.LoggedIn);
        Assert.Equal(AppleLoginState.SignedIn, a.State);

        Assert.Equal((true, AppleLoginError.None), await a.DeleteAccountAsync());
        // After deletion the cloud status no longer shows a linked account.
        Assert.False((await a.RefreshStatusAsync()).AccountLinked);
    }

    [Theory]
    [InlineData(false, AppleLoginError.Timeout, AppleLoginState.Error)]
    [InlineData(true, AppleLoginError.Cancelled, AppleLoginState.SignedOut)]
    public async Task Apple_PollEndsOnTimeoutOrCancel(bool cancel, AppleLoginError error, AppleLoginState state)
    {
        // The browser never completes the Apple page, so the poll only ever sees "pending".
        var a = new AppleSession(Cloud("applepolldevice1"), new FollowBrowser { Alter = _ => null },
            options: new AppleLoginOptions { PollInterval = TimeSpan.FromMilliseconds(20), TotalTime = TimeSpan.FromMilliseconds(600) });
        // Sign-in starts without being awaited, so Cancel can land while it is still polling.
        var run = a.SignInAsync();
        // 150 ms is well inside the 600 ms total. Cancel ends in SignedOut, while running out of
        // time ends in Error.
        if (cancel) { await Task.Delay(150); a.Cancel(); }
        var r = await run;
        Assert.Equal(error, r.Error);
        Assert.Equal(state, a.State);
    }

    [Fact]
    public void DeviceId_IsHealedFromTheBackupAndHealsTheBackup()
    {
        var secrets = new MemorySecretStore();
        var file = Path.Combine(Kit.TempDir(), "device.id");
        var st = new DeviceIdStorage(secrets, file);
        // Empty storage with no secret and no backup file gives a new ID.
        var (id, src) = DeviceIdPolicy.Resolve(st);
        Assert.Equal(DeviceIdSource.New, src);

        // With the primary secret gone, the ID is read back from the backup file and written to
        // the primary again.
        secrets.Delete(DeviceIdStorage.SecretName);
        Assert.Equal((id, DeviceIdSource.BackupRestoredToPrimary), DeviceIdPolicy.Resolve(st));
        // A backup with bad contents loses to the primary, and the next line checks that the
        // backup was rewritten with the real ID.
        File.WriteAllText(file, "not an id");
        Assert.Equal((id, DeviceIdSource.Primary), DeviceIdPolicy.Resolve(st));
        Assert.Equal(id, File.ReadAllText(file));
        // Job 6: the device code shown in the main window stays the same across starts.
        Assert.Matches("^[0-9a-f]{12}$", DeviceIdPolicy.CloudCode(id));
    }
}
