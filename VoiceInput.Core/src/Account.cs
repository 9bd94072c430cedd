/*
 * Keeps the device's subscription account for voice input: a local JSON file holds the session
 * token, device id and the last server-signed status, and HTTP calls to the server update them.
 * The server's status arrives as a base64 payload with an Ed25519 signature, which is checked
 * against a built-in public key and must echo the nonce of the request that asked for it. GetGate
 * turns the verified status, the local clock and the newest server time seen into a gate value.
 * Every change to the stored state is written straight back to disk through Save.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace VoiceInput.Core;

public sealed class Account
{
    public static readonly Uri CabinetUrl = new("https://voice-service.example/voice/account/");
    public static readonly Uri DefaultEndpoint = new("https://voice-service.example/voice/api/app.php");
    /// <summary>
    /// Length of the window after the first unverified GetGate call during which dictation stays
    /// open while a signed status is awaited.
    /// </summary>
    public static readonly TimeSpan FirstAnswerGrace = TimeSpan.FromDays(3);

    public const string ServerKey = "1DSQsyLyXC247Lb4LvOVTD+3/pQHEf2E37G39vY1WY4=";
    public const string NoConnection = "Сервер не ответил. Проверьте интернет и попробуйте ещё раз.";

    private readonly string file;
    private readonly Uri endpoint;
    private readonly HttpClient http;
    private readonly Ed25519PublicKeyParameters serverKey;
    private readonly string version;
    private readonly string deviceName;
    private readonly Func<DateTimeOffset> clock;
    private readonly Action<string> log;
    private readonly Stored stored;
    /// <summary>
    /// In-flight refresh shared by concurrent Refresh callers; null when none is running.
    /// </summary>
    private Task<bool>? running;

    public Account(string dataDir, string version, string deviceName, string machineSecret, Action<string> log,
                   Uri? endpoint = null, HttpClient? http = null, string? serverKey = null, Func<DateTimeOffset>? clock = null)
    {
        file = Path.Combine(dataDir, "account.json");
        this.endpoint = endpoint ?? DefaultEndpoint;
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        this.serverKey = new Ed25519PublicKeyParameters(Convert.FromBase64String(serverKey ?? ServerKey));
        this.version = version;
        this.deviceName = deviceName;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.log = log;
        // A missing or unreadable file starts a fresh state with a random device id. A non-blank
        // machine secret then replaces that id with the hardware id.
        stored = Load() ?? new Stored { Device = Guid.NewGuid().ToString() };
        var device = HardwareId(machineSecret);
        // A different device id, such as a file carried over from another machine, drops the token
        // and email so the session does not move with it. The signed payload stays, but the Access
        // getter rejects one that names an email once the token is gone.
        if (device is not null && stored.Device != device)
        {
            if (stored.Token is not null)
            {
                stored.Token = null;
                stored.Email = null;
            }
            stored.Device = device;
            Save();
        }
        else if (!File.Exists(file)) Save();
    }

    /// <summary>
    /// Returns 64 lowercase hex characters: SHA-256 over a fixed prefix plus the trimmed secret.
    /// Returns null for a blank secret, so the constructor keeps the random id.
    /// </summary>
    public static string? HardwareId(string machineSecret)
    {
        return string.IsNullOrWhiteSpace(machineSecret)
            ? null
            : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("voice-input|" + machineSecret.Trim())));
    }

    /// <summary>
    /// Prefers the first run of six digits. Otherwise it joins every ASCII digit, so "12 34 56"
    /// gives "123456" and text with no digits gives an empty string.
    /// </summary>
    public static string CodeDigits(string text)
    {
        var match = Regex.Match(text, @"\d{6}");
        return match.Success ? match.Value : new string(text.Where(char.IsAsciiDigit).ToArray());
    }

    public string? Email => stored.Email;
    public bool SignedIn => stored.Token is not null;
    public string DeviceId => stored.Device;

    /// <summary>
    /// Re-verifies the stored signature on each read. It refuses a payload whose email differs from
    /// the signed-in email, or one that names an email while no token is held.
    /// </summary>
    public Access? Access
    {
        get
        {
            if (stored.Payload is null || stored.Sig is null) return null;
            var access = Verify(stored.Payload, stored.Sig);
            if (access is null) return null;
            if (stored.Email is not null && access.Email is not null && stored.Email != access.Email) return null;
            if (stored.Token is null && access.Email is not null) return null;
            return access;
        }
    }

    /// <summary>
    /// Times are Unix seconds.
    /// </summary>
    public Gate GetGate(DateTimeOffset? at = null)
    {
        var now = (at ?? clock()).ToUnixTimeSeconds();
        var access = Access;
        if (access is null)
        {
            // With no valid status, the first call stamps WaitingSince. Example: 100000 s later is
            // under the 259200 s grace, so the result is Open; at 300000 s, or a negative gap
            // after the clock moved back, it is Checking.
            if (stored.WaitingSince is null)
            {
                stored.WaitingSince = now;
                Save();
            }
            var elapsed = now - (stored.WaitingSince ?? now);
            return elapsed >= 0 && elapsed < FirstAnswerGrace.TotalSeconds ? Gate.Open : Gate.Checking;
        }
        if (now > access.ValidUntil) return Gate.Offline;
        // A local clock more than one day (86400 s) behind the newest signed server time counts as
        // tampered and gives Offline.
        if (stored.LatestServerTime is { } latest && now < latest - 86400) return Gate.Offline;
        if (access.AllowsDictation) return Gate.Open;
        return SignedIn ? Gate.Subscribe : Gate.SignIn;
    }

    /// <summary>
    /// Returns null on success, otherwise the server's error text or the no-connection message.
    /// </summary>
    public async Task<string?> RequestCode(string email)
    {
        var r = await Call(new Dictionary<string, object?> { ["action"] = "code", ["email"] = email.Trim() });
        if (r is not { } answer) return NoConnection;
        return Bool(answer, "ok") ? null : Text(answer, "error") ?? NoConnection;
    }

    public async Task<string?> Login(string email, string code)
    {
        var nonce = Guid.NewGuid().ToString();
        var r = await Call(new Dictionary<string, object?>
        {
            ["action"] = "login", ["email"] = email.Trim(), ["code"] = code, ["device"] = stored.Device,
            ["nonce"] = nonce, ["name"] = deviceName, ["platform"] = "windows", ["version"] = version,
        });
        if (r is not { } answer) return NoConnection;
        // A missing token fails the login even when ok is true.
        if (!Bool(answer, "ok") || Text(answer, "token") is not { } token)
            return Text(answer, "error") ?? NoConnection;
        stored.Token = token;
        stored.Email = Text(answer, "email") ?? email.Trim();
        Save();
        // A status sent with the login answer is used directly; if it is missing or rejected, a
        // separate status request is made.
        if (!Accept(answer.TryGetProperty("status", out var status) ? status : null, nonce)) await Refresh();
        log("вход в аккаунт выполнен");
        return null;
    }

    /// <summary>
    /// Concurrent callers await the same task. The finally clears the slot only if it still holds
    /// this task, since Logout may have emptied it meanwhile.
    /// </summary>
    public async Task<bool> Refresh()
    {
        if (running is { } current) return await current;
        var task = RefreshOnce();
        running = task;
        try { return await task; }
        finally { if (running == task) running = null; }
    }

    private async Task<bool> RefreshOnce()
    {
        // Without a token the anonymous "state" action is used; with one, "status" also reports
        // device and version.
        var token = stored.Token;
        var nonce = Guid.NewGuid().ToString();
        var body = token is null
            ? new Dictionary<string, object?> { ["action"] = "state", ["nonce"] = nonce }
            : new Dictionary<string, object?> { ["action"] = "status", ["token"] = token, ["device"] = stored.Device,
                                                ["version"] = version, ["nonce"] = nonce };
        if (await Call(body) is not { } r) return false;
        // If the token changed while the request ran, the answer belongs to the old session and is
        // dropped, yet the call still counts as done.
        if (stored.Token != token) return true;
        if (Text(r, "code") == "signed_out")
        {
            log("сервер отключил это устройство от аккаунта");
            SignOutLocally();
            // Retries as an anonymous state request now that the token is cleared.
            return await RefreshOnce();
        }
        return Accept(r.TryGetProperty("status", out var status) ? status : null, nonce);
    }

    public async Task Logout()
    {
        if (stored.Token is { } token)
            await Call(new Dictionary<string, object?> { ["action"] = "logout", ["token"] = token });
        // Detaches any refresh still using the old token, so the Refresh below starts a fresh
        // anonymous request.
        running = null;
        log("выход из аккаунта");
        SignOutLocally();
        await Refresh();
    }

    private void SignOutLocally()
    {
        stored.Token = null;
        stored.Email = null;
        stored.Payload = null;
        stored.Sig = null;
        stored.WaitingSince = null;
        Save();
    }

    /// <summary>
    /// The signature and the matching nonce together stop a replayed or foreign status from being
    /// stored.
    /// </summary>
    private bool Accept(JsonElement? status, string nonce)
    {
        if (status is not { ValueKind: JsonValueKind.Object } good || Text(good, "payload") is not { } payload
            || Text(good, "sig") is not { } sig || Verify(payload, sig) is not { } access || access.Nonce != nonce)
        {
            log("сервер прислал ответ без верной подписи или не на этот запрос — не принят");
            return false;
        }
        // For the same email, an answer older than the stored one is kept out but still reported
        // as accepted. LatestServerTime only grows.
        if (Access is { } current && current.Email == access.Email && access.Now < current.Now) return true;
        stored.Payload = payload;
        stored.Sig = sig;
        stored.LatestServerTime = Math.Max(stored.LatestServerTime ?? 0, access.Now);
        Save();
        return true;
    }

    /// <summary>
    /// Returns null on a non-200 code, a root that is not an object, or a network, timeout or parse
    /// error. Clone keeps the element valid after the document is disposed.
    /// </summary>
    private async Task<JsonElement?> Call(Dictionary<string, object?> body)
    {
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            using var response = await http.PostAsync(endpoint, content);
            var text = await response.Content.ReadAsStringAsync();
            if (response.StatusCode != HttpStatusCode.OK)
            {
                log($"сервер подписки ответил с ошибкой {(int)response.StatusCode}");
                return null;
            }
            using var document = JsonDocument.Parse(text);
            return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The signature covers the raw decoded bytes, so they are verified before any JSON parsing.
    /// Bad base64, a bad signature, or a missing status, now or valid_until gives null.
    /// </summary>
    private Access? Verify(string payload, string sig)
    {
        try
        {
            var bytes = Convert.FromBase64String(payload);
            var signature = Convert.FromBase64String(sig);
            var ed = new Ed25519Signer();
            ed.Init(false, serverKey);
            ed.BlockUpdate(bytes, 0, bytes.Length);
            if (!ed.VerifySignature(signature)) return null;
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            if (Text(root, "status") is not { } status || Number(root, "now") is not { } now
                || Number(root, "valid_until") is not { } validUntil) return null;
            return new Access(status, Text(root, "email"), Number(root, "until"), Bool(root, "trial"),
                              now, validUntil, Text(root, "nonce"));
        }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException) { return null; }
    }

    private static string? Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    }

    private static long? Number(JsonElement element, string name)
    {
        // Also null when the number does not fit in an Int64.
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number
            && value.TryGetInt64(out var number) ? number : null;
    }

    /// <summary>
    /// Only a literal JSON true counts; "true" as a string or 1 is false.
    /// </summary>
    private static bool Bool(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    private Stored? Load()
    {
        try { return File.Exists(file) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(file)) : null; }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Writing to a temporary file and then moving it over the old one means a failed write leaves
    /// the previous file in place. Errors are logged, not thrown.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var temp = file + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(stored));
            File.Move(temp, file, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log("файл аккаунта не сохранился: " + ex.Message);
        }
    }

    private sealed class Stored
    {
        [JsonPropertyName("token")] public string? Token { get; set; }
        [JsonPropertyName("email")] public string? Email { get; set; }
        [JsonPropertyName("device")] public string Device { get; set; } = "";
        [JsonPropertyName("payload")] public string? Payload { get; set; }
        [JsonPropertyName("sig")] public string? Sig { get; set; }
        [JsonPropertyName("latestServerTime")] public long? LatestServerTime { get; set; }
        [JsonPropertyName("waitingSince")] public long? WaitingSince { get; set; }
    }
}

public sealed record Access(string Status, string? Email, long? Until, bool Trial, long Now, long ValidUntil, string? Nonce)
{
    public bool IsFree => Status == "free";
    /// <summary>
    /// Statuses not listed here, and a null status, block dictation in GetGate.
    /// </summary>
    public bool AllowsDictation => Status is "free" or "trial" or "active" or "past_due";
}
