/*
 * Runs an OpenCode server as a child process and drives it over HTTP. StartAsync picks an
 * executable, sets up or removes the computer-use skill, builds the config and starts the process.
 * Attach then creates the HttpClient and starts a background loop that reads the server-sent event
 * stream. Each payload is logged as a diagnostic and mapped into agent events by one shared
 * mapper, which a lock guards because the loop and callers touch it from different threads.
 * Prompts and replies to permissions, questions and forms are POSTs on the same client, and the
 * session is created lazily under a semaphore, so Attach or StartAsync must run before any of
 * them.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VoiceInput.Core.Agent;

/// <summary>
/// Drives OpenCode's local HTTP server: event stream, session and prompts.
/// </summary>
public sealed class OpenCodeBackend : IAgentBackend, IAsyncDisposable
{
    /// <summary>
    /// Upper bound for the reconnect backoff in EventLoopAsync: doubling from 250 ms gives 250,
    /// 500, 1000, 2000, 4000, then 5000 ms for every later wait.
    /// </summary>
    private static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(5);

    private readonly string _localRoot;
    private readonly OpenCodeInstaller _installer;
    private readonly AgentProcessManager _process = new();
    private readonly OpenCodeEventMapper _mapper = new();
    /// <summary>
    /// Guards every read and write of _mapper, because Dispatch runs on the event loop's thread
    /// while SendAsync, AbortAsync and IsBusy run on the callers' threads.
    /// </summary>
    private readonly object _mapperLock = new();
    /// <summary>
    /// A 1-slot gate that serializes creating and clearing the session, so two concurrent sends
    /// can't each create a session.
    /// </summary>
    private readonly SemaphoreSlim _sessionGate = new(1, 1);

    private string? _exePath;
    private HttpClient? _http;
    private CancellationTokenSource? _eventsCts;
    private Task? _eventsTask;
    /// <summary>
    /// Completed by the event loop when the stream's headers arrive. Attach replaces it so each new
    /// server starts uncompleted. Continuations run asynchronously, so a waiter in SendAsync
    /// doesn't resume inline on the event loop's thread.
    /// </summary>
    private TaskCompletionSource _eventsConnected = NewSignal();
    private string? _sessionId;

    public OpenCodeBackend(string localRoot, OpenCodeInstaller? installer = null)
    {
        _localRoot = localRoot;
        _installer = installer ?? new OpenCodeInstaller(localRoot);
        // The lambda reads UnexpectedExit when the process exits, not when it is constructed, so
        // subscribers added after construction are still notified.
        _process.UnexpectedExit += code => UnexpectedExit?.Invoke(code);
    }

    public string Id => OpenCodeBackendOptions.BackendId;
    public string DisplayName => "OpenCode";

    public event Action<AgentEvent>? EventReceived;
    public event Action<int?>? UnexpectedExit;

    /// <summary>Git for Windows' <c>bash.exe</c>, when it is installed.</summary>
    public string? GitBashPath { get; private set; }

    public AgentProcessManager Process => _process;

    /// <summary>The session that the panel is attached to, if there is one.</summary>
    public string? SessionId => _sessionId;

    /// <summary>A turn is in flight; a message sent now would race it.</summary>
    public bool IsBusy
    {
        get
        {
            lock (_mapperLock) return _mapper.TurnActive;
        }
    }

    /// <summary>
    /// Caches the installed executable path for StartAsync. If this never ran, StartAsync installs
    /// on demand, without progress reporting.
    /// </summary>
    public async Task EnsureReadyAsync(IProgress<AgentSetupProgress>? progress, CancellationToken ct)
        => _exePath = await _installer.EnsureInstalledAsync(progress, ct).ConfigureAwait(false);

    public async Task StartAsync(AgentBackendContext context, CancellationToken ct)
    {
        // Stops the event loop of any earlier start before a new server takes its place.
        StopEvents();
        var options = ReadOptions(context);

        // A configured path wins only when it is non-blank and the installer accepts it. Otherwise
        // the path cached by EnsureReadyAsync is used, or else a fresh install.
        var exe = !string.IsNullOrWhiteSpace(options.OpenCodePath) && OpenCodeInstaller.IsUsableExe(options.OpenCodePath)
            ? options.OpenCodePath
            : _exePath ?? await _installer.EnsureInstalledAsync(null, ct).ConfigureAwait(false);

        GitBashPath = GitBashLocator.Find();

        var home = OpenCodeRelease.HomeDirectory(_localRoot);
        OpenCodeConfig.ComputerUseRules? computerUse = null;
        var computerUseExe = ComputerUseExe();
        // The skill is installed only when the option is on and the running executable qualifies.
        // Otherwise it is uninstalled, so a skill from an earlier start doesn't linger.
        // needsGitBash is true when no bash.exe was found.
        if (options.ComputerUse && computerUseExe is not null)
        {
            ComputerUseSkill.Install(home, computerUseExe, needsGitBash: GitBashPath is null);
            computerUse = new OpenCodeConfig.ComputerUseRules(
                computerUseExe, ComputerUseSkill.ScreensDirectory(), options.ComputerUseReadsWithoutAsking);
        }
        else
        {
            ComputerUseSkill.Uninstall(home);
        }

        var config = OpenCodeConfig.BuildConfigJson(
            context.ApiBaseUrl, context.AccessToken, options.Model, context.AutoApprove, computerUse);
        // A working directory that doesn't exist falls back to whatever AgentSettings resolves for
        // an empty string.
        var workingDirectory = Directory.Exists(context.WorkingDirectory)
            ? context.WorkingDirectory
            : AgentSettings.ResolveWorkingDirectory("");

        await _process.StartAsync(
            new AgentProcessStartInfo(exe, workingDirectory, config, home, GitBashPath), ct).ConfigureAwait(false);
        // Runs only after the process has started, using the address and auth header the process
        // manager reported. A null address throws instead of attaching.
        Attach(
            _process.BaseUri ?? throw new InvalidOperationException("Agent server did not report an address."),
            _process.AuthHeader);
    }

    /// <summary>
    /// The app's own executable, when it is the packaged Windows app.
    /// </summary>
    private static string? ComputerUseExe()
    {
        var path = Environment.ProcessPath;
        // Only the Windows app named Peltevel.exe, and only when the file exists, counts.
        return path is not null && OperatingSystem.IsWindows()
            && string.Equals(Path.GetFileName(path), "Peltevel.exe", StringComparison.OrdinalIgnoreCase)
            && File.Exists(path) ? path : null;
    }

    /// <summary>Talk to an OpenCode server that is already running. Used by the self-test.</summary>
    public void Attach(Uri baseUri, AuthenticationHeaderValue? auth)
    {
        // Attach can be called repeatedly: it stops the earlier loop and disposes the earlier
        // client before building new ones.
        StopEvents();
        _http?.Dispose();
        // The timeout is infinite because this same client holds the long-lived event stream open,
        // and any finite timeout would cut it off.
        _http = new HttpClient { BaseAddress = baseUri, Timeout = Timeout.InfiniteTimeSpan };
        _http.DefaultRequestHeaders.Authorization = auth;

        // A new server doesn't know the old session, so the id is cleared here and in the mapper,
        // and any active turn is cancelled.
        _sessionId = null;
        lock (_mapperLock)
        {
            _mapper.SessionId = null;
            _mapper.CancelTurn();
        }
        _eventsConnected = NewSignal();

        // The token is captured before Task.Run, so the loop keeps it after StopEvents has nulled
        // the field.
        _eventsCts = new CancellationTokenSource();
        var token = _eventsCts.Token;
        _eventsTask = Task.Run(() => EventLoopAsync(token));
    }

    public async Task StopAsync(CancellationToken ct)
    {
        StopEvents();
        await _process.StopAsync().ConfigureAwait(false);
    }

    public async Task SendAsync(string prompt, CancellationToken ct)
    {
        var http = _http ?? throw new InvalidOperationException("The agent is not running.");
        // The session is created or reused before the wait for the stream, and the wait is capped
        // at 3 seconds. Task.WhenAny doesn't throw when the delay is cancelled, so cancellation
        // surfaces at the POST below.
        var sessionId = await EnsureSessionAsync(ct).ConfigureAwait(false);

        // Events published while nobody is listening are gone, so make sure the stream is up first.
        await Task.WhenAny(_eventsConnected.Task, Task.Delay(TimeSpan.FromSeconds(3), ct)).ConfigureAwait(false);

        // Marks the turn active before posting, so IsBusy reports true from here on and a failure
        // path below can cancel it.
        lock (_mapperLock) _mapper.BeginTurn();

        var body = new JsonObject
        {
            ["parts"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = prompt })
        };

        try
        {
            // The response body is not read on success; the turn's output arrives only through the
            // event stream.
            using var response = await PostJsonAsync(
                http, $"session/{Uri.EscapeDataString(sessionId)}/prompt_async", body, ct).ConfigureAwait(false);
            // A non-success status doesn't throw. It ends the turn and raises an AgentError with
            // the status and up to 200 characters of the body, e.g. "The agent couldn't take that
            // request (400). bad model".
            if (!response.IsSuccessStatusCode)
            {
                var detail = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                FailTurn(sessionId, $"The agent couldn't take that request ({(int)response.StatusCode}).{detail}");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the turn locally so IsBusy clears, then propagates to the caller.
            lock (_mapperLock) _mapper.CancelTurn();
            throw;
        }
        catch (HttpRequestException ex)
        {
            // A network failure reaches subscribers as an AgentError rather than as an exception
            // to the caller.
            FailTurn(sessionId, $"The agent isn't responding: {ex.Message}");
        }
    }

    public async Task RespondToPermissionAsync(string permissionId, AgentPermissionDecision decision, CancellationToken ct = default)
    {
        var http = _http ?? throw new InvalidOperationException("The agent is not running.");
        // Every decision other than AllowAlways and Reject maps to "once".
        var reply = decision switch
        {
            AgentPermissionDecision.AllowAlways => "always",
            AgentPermissionDecision.Reject => "reject",
            _ => "once"
        };
        var body = new JsonObject { ["reply"] = reply };
        using var response = await PostJsonAsync(
            http, $"permission/{Uri.EscapeDataString(permissionId)}/reply", body, ct).ConfigureAwait(false);
        // Unlike SendAsync, a refused reply throws HttpRequestException to the caller.
        response.EnsureSuccessStatusCode();
    }

    public async Task RespondToQuestionAsync(string requestId, IReadOnlyList<IReadOnlyList<string>>? answers, bool rejected, CancellationToken ct = default)
    {
        var http = _http ?? throw new InvalidOperationException("The agent is not running.");
        // A rejection goes to its own endpoint with an empty JSON body and ignores answers.
        var path = rejected
            ? $"question/{Uri.EscapeDataString(requestId)}/reject"
            : $"question/{Uri.EscapeDataString(requestId)}/reply";

        JsonObject? body = null;
        if (!rejected)
        {
            body = new JsonObject();
            // Each group becomes an inner array, e.g. [["Yes"],["A","B"]]. Null or empty answers
            // send {} with no answers key.
            if (answers is not null && answers.Count > 0)
            {
                var arr = new JsonArray();
                foreach (var group in answers)
                {
                    var inner = new JsonArray();
                    foreach (var label in group) inner.Add(label);
                    arr.Add(inner);
                }
                body["answers"] = arr;
            }
        }

        // Diagnostics are raised before the request and again on success or failure, so the log
        // shows each question reply's outcome.
        Raise(new AgentDiagnostic("Question", $"POST {path}"));
        try
        {
            using var response = await PostJsonAsync(http, path, body ?? new JsonObject(), ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var error = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                var reason = $"HTTP {(int)response.StatusCode}{error}";
                Raise(new AgentDiagnostic("Question", $"ERROR: {reason}"));
                // The catch filter lets this HttpRequestException pass without a second
                // diagnostic. Any other exception is logged and then rethrown.
                throw new HttpRequestException($"Question reply failed: {reason}");
            }
            Raise(new AgentDiagnostic("Question", "Reply success"));
        }
        catch (Exception ex) when (ex is not HttpRequestException)
        {
            Raise(new AgentDiagnostic("Question", $"Exception: {ex.GetType().Name}: {ex.Message}"));
            throw;
        }
    }

    public async Task RespondToFormAsync(string formId, IReadOnlyDictionary<string, object?>? answer, bool rejected, CancellationToken ct = default)
    {
        var http = _http ?? throw new InvalidOperationException("The agent is not running.");
        string path;
        JsonObject body;
        if (rejected)
        {
            // A rejected form goes to the cancel endpoint with an empty body, and the answer is
            // ignored.
            path = $"form/{Uri.EscapeDataString(formId)}/cancel";
            body = new JsonObject();
        }
        else
        {
            path = $"form/{Uri.EscapeDataString(formId)}/reply";
            body = new JsonObject();
            // A null or empty answer sends {} without an answer key.
            if (answer is not null && answer.Count > 0)
            {
                var obj = new JsonObject();
                foreach (var kv in answer)
                {
                    // JsonObject wants a JsonNode. Picking the right variant here keeps
                    // numbers numeric and arrays arrays.
                    JsonNode? value = kv.Value switch
                    {
                        null => null,
                        string s => s,
                        int i => i,
                        long l => l,
                        double d => d,
                        bool b => b,
                        // Always serialize string[] as a JSON array, not a comma-joined string.
                        string[] arr => new JsonArray(arr.Select(x => (JsonValue)JsonValue.Create(x)!).ToArray()),
                        IEnumerable<string> seq => new JsonArray(seq.Select(x => (JsonValue)JsonValue.Create(x)!).ToArray()),
                        _ => JsonValue.Create(kv.Value!.ToString()),
                    };
                    // A null value is stored as JSON null, so its key is still sent. Types not
                    // listed in the switch, such as decimal or float, are sent as their ToString()
                    // text, a JSON string rather than a number.
                    obj[kv.Key] = value;
                }
                body["answer"] = obj;
            }
        }
        using var response = await PostJsonAsync(http, path, body, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    public async Task AbortAsync(CancellationToken ct = default)
    {
        // The fields are copied into locals first. The turn is cancelled locally before any
        // request, so IsBusy turns false even when there is no client or no session and the method
        // returns early.
        var http = _http;
        var sessionId = _sessionId;
        lock (_mapperLock) _mapper.CancelTurn();
        if (http is null || sessionId is null) return;
        using var response = await http.PostAsync(
            $"session/{Uri.EscapeDataString(sessionId)}/abort", content: null, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Abort any in-flight turn and forget the session. The next prompt creates a brand-new one,
    /// so a hung or oversized conversation can be recovered without restarting the app.
    /// </summary>
    public async Task ResetSessionAsync(CancellationToken ct = default)
    {
        // Aborts only while a turn is active. An HTTP failure is swallowed so the reset still
        // proceeds; any other exception propagates.
        if (IsBusy)
        {
            try { await AbortAsync(ct).ConfigureAwait(false); }
            catch (HttpRequestException) { }
        }

        // Clears the id under the gate, so the reset can't interleave with EnsureSessionAsync
        // creating a session.
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            _sessionId = null;
            lock (_mapperLock) _mapper.SessionId = null;
        }
        finally { _sessionGate.Release(); }

        // When attached, a fresh session is created at once; otherwise the next SendAsync creates
        // one.
        if (_http is not null)
        {
            await EnsureSessionAsync(ct).ConfigureAwait(false);
        }
    }

    public async Task<AgentHealth> HealthAsync(CancellationToken ct = default)
    {
        // A failed health check reports "Not responding" while the process is still running, and
        // "Not running" otherwise.
        if (!await _process.IsHealthyAsync(ct).ConfigureAwait(false))
        {
            return new AgentHealth(false, _process.IsRunning ? "Not responding" : "Not running");
        }
        return new AgentHealth(true, "Ready");
    }

    public async ValueTask DisposeAsync()
    {
        // The event loop is stopped and the client disposed before the process, and _http is
        // nulled so the loop exits on its next pass.
        StopEvents();
        _http?.Dispose();
        _http = null;
        await _process.DisposeAsync().ConfigureAwait(false);
    }

    internal void Raise(AgentEvent e)
    {
        // Exceptions from subscribers are swallowed. A throwing handler also skips any handlers
        // after it in the invocation list, but only for this one event.
        try { EventReceived?.Invoke(e); }
        catch { /* a bad subscriber mustn't take the event loop or the caller down with it */ }
    }

    // ------------------------------------------------------------------
    // Session & HTTP
    // ------------------------------------------------------------------

    private async Task<string> EnsureSessionAsync(CancellationToken ct)
    {
        // Concurrent callers queue here. The first one creates the session, and the rest find
        // _sessionId set and return it.
        await _sessionGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_sessionId is { } existing) return existing;

            var http = _http ?? throw new InvalidOperationException("The agent is not running.");
            using var response = await PostJsonAsync(
                http, "session", new JsonObject { ["title"] = "Peltevel" }, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var detail = await ReadErrorAsync(response, ct).ConfigureAwait(false);
                throw new HttpRequestException(
                    $"Could not start a conversation ({(int)response.StatusCode}).{detail}");
            }
            // The id is the "id" property of the returned JSON; a missing or empty id throws. A
            // body that isn't JSON throws JsonException from Parse.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var id = document.RootElement.TryGetProperty("id", out var idElement) ? idElement.GetString() : null;
            if (string.IsNullOrEmpty(id))
            {
                throw new HttpRequestException("Could not start a conversation.");
            }

            _sessionId = id;
            // The mapper gets the id as well, and Dispatch drops every event while the mapper's id
            // is null.
            lock (_mapperLock) _mapper.SessionId = id;
            return id;
        }
        finally { _sessionGate.Release(); }
    }

    /// <summary>
    /// Ends the turn and reports the failure through EventReceived instead of throwing.
    /// </summary>
    private void FailTurn(string sessionId, string message)
    {
        lock (_mapperLock) _mapper.CancelTurn();
        Raise(new AgentError(sessionId, message));
    }

    // ------------------------------------------------------------------
    // Event stream
    // ------------------------------------------------------------------

    private async Task EventLoopAsync(CancellationToken ct)
    {
        // The backoff starts at 250 ms and doubles after each failure or ended stream, up to
        // MaxReconnectDelay. It resets on every successful connect.
        var delay = TimeSpan.FromMilliseconds(250);
        var reconnectCount = 0;
        while (!ct.IsCancellationRequested)
        {
            var http = _http;
            // _http is read again on each pass, so the loop exits once DisposeAsync has nulled it.
            if (http is null) return;

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, "event");
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/event-stream"));

                // ResponseHeadersRead makes SendAsync return as soon as the headers arrive instead
                // of buffering an endless body.
                using var response = await http
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();

                await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using var reader = new StreamReader(stream, Encoding.UTF8);

                // TrySetResult, because on a reconnect the signal is already completed.
                _eventsConnected.TrySetResult();
                Raise(new AgentDiagnostic("SSE", "Connection established"));
                delay = TimeSpan.FromMilliseconds(250);
                reconnectCount = 0;

                // Blocks until the server closes the stream or ct is cancelled. A normal end falls
                // through to the delay and a reconnect.
                await ReadSseAsync(reader, Dispatch, ct).ConfigureAwait(false);
                Raise(new AgentDiagnostic("SSE", "Stream ended"));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token exits. Any other
                // OperationCanceledException is treated like an error and retried.
                break;
            }
            catch (Exception ex)
            {
                // The server may not be up yet; keep trying until it is.
                reconnectCount++;
                Raise(new AgentDiagnostic("SSE", $"Error: {ex.GetType().Name}: {ex.Message}"));
            }

            try { await Task.Delay(delay, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            // E.g. after a 4 s wait the next would be 8 s, capped to 5 s.
            delay = TimeSpan.FromTicks(Math.Min(delay.Ticks * 2, MaxReconnectDelay.Ticks));
        }
    }

    /// <summary>
    /// Pick the <c>data:</c> payloads out of an SSE stream. `StreamReader.ReadLineAsync` splits on any
    /// of `\n`, `\r` and `\r\n`, so a blank line still marks the end of an event.
    /// </summary>
    public static async Task ReadSseAsync(TextReader reader, Action<string> onData, CancellationToken ct)
    {
        // Collects the data lines of the event being read until a blank line ends it.
        var data = new StringBuilder();
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
            // ReadLineAsync returns null at end of stream.
            if (line is null) break;

            // A blank line delivers the collected event. Blank lines with nothing collected
            // deliver nothing, so repeated blank lines are harmless.
            if (line.Length == 0)
            {
                if (data.Length > 0)
                {
                    onData(data.ToString());
                    data.Clear();
                }
                continue;
            }
            // Other fields, such as event: or id:, and comment lines starting with ':' are
            // ignored.
            if (line.StartsWith("data:", StringComparison.Ordinal))
            {
                if (data.Length > 0) data.Append('\n');
                // One space after the colon is dropped and several data lines are joined with
                // '\n'. E.g. "data: {\"a\":1}" gives {"a":1}, and "data:x" gives x.
                data.Append(line.AsSpan(line.Length > 5 && line[5] == ' ' ? 6 : 5));
            }
        }
        // An event that isn't closed by a blank line is still delivered when the stream ends.
        if (data.Length > 0) onData(data.ToString());
    }

    private void Dispatch(string json)
    {
        // Surface what actually arrives: a truncated transcript is almost always an event that
        // reached us but was never mapped, and the log is the only place to see which one.
        string? type = null;
        // Parsing here only feeds the log. Malformed JSON is swallowed and still handed to the
        // mapper below.
        try
        {
            using var document = JsonDocument.Parse(json);
            // A top-level type wins. Otherwise payload.type is logged as a wrapped event.
            if (document.RootElement.TryGetProperty("type", out var t))
            {
                type = t.GetString();
                Raise(new AgentDiagnostic("SSE", $"Event: {type}"));
            }
            else if (document.RootElement.TryGetProperty("payload", out var p) &&
                     p.TryGetProperty("type", out var inner))
            {
                type = inner.GetString();
                Raise(new AgentDiagnostic("SSE", $"Event (wrapped): {type}"));
            }
        }
        catch { }

        IReadOnlyList<AgentEvent> mapped;
        // Maps under the lock but raises outside it, so subscribers never run while holding
        // _mapperLock.
        lock (_mapperLock)
        {
            // No session yet, so nothing is wanted.
            if (_mapper.SessionId is null) return;
            mapped = _mapper.Map(json);
        }
        foreach (var e in mapped)
        {
            Raise(e);
        }
    }

    private void StopEvents()
    {
        // Cancel on a CTS that is already disposed throws, and that is swallowed here. The loop
        // task is not awaited; it exits on its own once it sees the cancellation.
        try { _eventsCts?.Cancel(); } catch { }
        _eventsCts?.Dispose();
        _eventsCts = null;
        _eventsTask = null;
    }

    // ------------------------------------------------------------------

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Serializes the body as UTF-8 JSON with the application/json content type. Paths are relative
    /// to the client's BaseAddress.
    /// </summary>
    private static Task<HttpResponseMessage> PostJsonAsync(HttpClient http, string path, JsonNode body, CancellationToken ct)
        => http.PostAsync(path, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), ct);

    /// <summary>OpenCode explains a refused request in the body; surface it rather than a bare status code.</summary>
    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var text = (await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false)).Trim();
            // The leading space lets callers append the result right after a sentence. E.g. a
            // 250-character body gives " " plus its first 200 characters plus "...", and an empty
            // body gives "".
            return text.Length == 0 ? "" : " " + (text.Length > 200 ? text[..200] + "..." : text);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Reads only the <c>opencode</c> key out of the context, so one backend can't be configured
    /// with another's settings.
    /// </summary>
    private static OpenCodeBackendOptions ReadOptions(AgentBackendContext context)
    {
        // A missing key, a non-object value, a JSON null or JSON that doesn't fit the options all
        // yield the defaults.
        if (context.Options.TryGetValue(OpenCodeBackendOptions.BackendId, out var element)
            && element.ValueKind == JsonValueKind.Object)
        {
            try
            {
                return element.Deserialize<OpenCodeBackendOptions>() ?? new();
            }
            catch (JsonException)
            {
            }
        }
        return new();
    }
}

/// <summary>
/// Settings for this backend, deserialized by ReadOptions from the context entry keyed by
/// BackendId. Properties missing there keep the defaults below.
/// </summary>
public sealed class OpenCodeBackendOptions
{
    public const string BackendId = "opencode";
    public const string DefaultModel = "google/gemini-3.8-flash";

    /// <summary>
    /// Blank means StartAsync uses the installer's executable instead.
    /// </summary>
    public string OpenCodePath { get; set; } = "";
    /// <summary>`providerId/modelId`, as OpenCode names it.</summary>
    public string Model { get; set; } = DefaultModel;
    /// <summary>Give it <see cref="ComputerUseSkill"/>, the only way it can press a button.</summary>
    public bool ComputerUse { get; set; } = true;
    /// <summary>Let it read the screen without a permission prompt for every glance.</summary>
    public bool ComputerUseReadsWithoutAsking { get; set; } = true;
}
