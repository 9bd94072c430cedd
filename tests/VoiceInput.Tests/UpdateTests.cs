/*
 * Tests run the updater end to end against a loopback feed. The manifest is signed with an ECDSA
 * P-256 key over its exact JSON bytes, states the setup file's SHA-256 and size, and carries a
 * serial compared with the highest serial kept in settings. The fake launcher records each launch
 * along with the setup bytes on disk at that moment, and the exit callback counts exit requests.
 * Together they show whether a verified installer ran and the app asked to quit.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using VoiceInput.Core;
using VoiceInput.Core.Settings;
using VoiceInput.Core.Update;

namespace VoiceInput.Tests;

public class UpdateTests
{
    sealed class Launcher : IInstallerLauncher
    {
        public List<(string Path, string Args, byte[] Bytes)> Calls = [];
        /// <summary>
        /// Reading the file inside Launch captures exactly the bytes that were handed to the
        /// installer.
        /// </summary>
        public bool Launch(string setupPath, string arguments) { Calls.Add((setupPath, arguments, File.ReadAllBytes(setupPath))); return true; }
    }

    /// <summary>A loopback update feed serving whatever the test puts in <c>Files</c>.</summary>
    sealed class Feed : IAsyncDisposable
    {
        public readonly Dictionary<string, byte[]> Files = [];
        public WebApplication App = null!;
        public string Base = "";
        public static async Task<Feed> StartAsync()
        {
            var f = new Feed();
            // Port 0 lets the OS choose a free port, and the address actually bound is read back
            // below.
            f.App = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0"]).Build();
            f.App.MapGet("/feed/{name}", (string name) =>
                f.Files.TryGetValue(name, out var b) ? Results.Bytes(b) : Results.NotFound());
            await f.App.StartAsync();
            f.Base = f.App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/feed/";
            return f;
        }
        public ValueTask DisposeAsync() => App.DisposeAsync();
    }

    static readonly byte[] Setup = Encoding.ASCII.GetBytes("MZ stand-in setup " + new string('x', 5000));
    /// <summary>
    /// The serial is the current UTC date as yyyyMMdd with 01 appended.
    /// </summary>
    static long TodaySerial => long.Parse(DateTime.UtcNow.ToString("yyyyMMdd")) * 100 + 1;

    /// <summary>Publishes a signed manifest for build 150 into the feed.</summary>
    static void Publish(Feed feed, ECDsa key, long serial, byte[] setup, ECDsa? signer = null)
    {
        // The manifest always states the hash and size of the genuine Setup, while the feed serves
        // the setup argument. A changed setup therefore fails verification after download.
        feed.Files["renvaria-1.5.exe"] = setup;
        var json = Encoding.UTF8.GetBytes($$"""
            {"version":"1.5","build":150,"serial":{{serial}},"published_at":"{{DateTime.UtcNow.AddHours(-1):yyyy-MM-ddTHH:mm:ssZ}}",
             "download_url":"{{feed.Base}}renvaria-1.5.exe","sha256":"{{UpdateRules.Sha256Hex(Setup)}}","size":{{Setup.Length}},"release_notes":"n"}
            """);
        feed.Files["latest.json"] = json;
        // The signature is base64 of the fixed-length r||s form over the exact JSON bytes. Passing
        // signer signs with a key the service does not trust.
        feed.Files["latest.json.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            (signer ?? key).SignData(json, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)));
    }

    static (UpdateService Svc, SettingsStore S, Launcher L, List<int> Exits) Service(Feed feed, ECDsa key)
    {
        var dir = Kit.TempDir();
        var s = new SettingsStore(Path.Combine(dir, "settings.json"));
        // The service trusts only the public part of the given key, exported as
        // SubjectPublicKeyInfo in base64.
        var cfg = new UpdateConfig(feed.Base, ["127.0.0.1"], true, [Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())]);
        var l = new Launcher(); var exits = new List<int>();
        var svc = new UpdateService(cfg, s, new HttpUpdateTransport(new HttpClient()), SystemClock.Instance, l,
            () => false, Path.Combine(dir, "update"), 120, requestExit: () => exits.Add(1));
        return (svc, s, l, exits);
    }

    [Fact]
    public async Task SignedFeedIsOfferedDownloadedVerifiedAndLaunched()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await using var feed = await Feed.StartAsync();
        Publish(feed, key, TodaySerial, Setup);
        var (svc, s, l, exits) = Service(feed, key);

        Assert.Equal(CheckResult.Offered, await svc.CheckIfDueAsync());
        Assert.Equal(150, svc.VisibleOffer!.Build);
        // A second check right after an offer is NotDue, so a check records when it ran.
        Assert.Equal(CheckResult.NotDue, await svc.CheckIfDueAsync());
        await svc.StartUpdateAsync();

        var call = Assert.Single(l.Calls);
        Assert.EndsWith("renvaria-1.5.exe", call.Path);
        Assert.Equal(UpdateService.InstallerArgs, call.Args);
        Assert.Equal(Setup, call.Bytes);
        Assert.Single(exits);
        // Once the installer has launched, nothing is left pending and no second launch happens.
        Assert.False(svc.TryInstallPending());
        Assert.Single(l.Calls);
        // After the update, the highest stored serial equals the manifest's serial.
        Assert.Equal(TodaySerial, s.MaxSerial);
    }

    [Theory]
    [InlineData("signature")]
    [InlineData("rollback")]
    [InlineData("setup")]
    [InlineData("size")]
    public async Task TamperedFeedIsRefused(string fault)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await using var feed = await Feed.StartAsync();
        // "setup" reverses the bytes, which keeps the size but breaks the hash. "size" drops the
        // last byte.
        var setup = fault switch { "setup" => Setup.Reverse().ToArray(), "size" => Setup[..^1], _ => Setup };
        Publish(feed, key, TodaySerial, setup, fault == "signature" ? other : null);
        var (svc, s, l, _) = Service(feed, key);
        // A stored serial above the manifest's makes the manifest count as a rollback.
        if (fault == "rollback") s.MaxSerial = TodaySerial + 1;

        var r = await svc.CheckIfDueAsync();
        // The signature and serial are checked when the feed is checked, while the hash and size
        // are checked only after download. Those feeds are offered, and the update then fails
        // without launching.
        if (fault is "setup" or "size")
        {
            Assert.Equal(CheckResult.Offered, r);
            await svc.StartUpdateAsync();
            Assert.Equal(UpdateState.Failed, svc.State);
        }
        else Assert.Equal(CheckResult.Rejected, r);
        Assert.Empty(l.Calls);
    }
}
