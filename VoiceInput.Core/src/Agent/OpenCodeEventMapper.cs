/*
 * Turns raw or parsed JSON bus events into normalized agent events, after unwrapping the global
 * `payload` envelope, dropping other sessions' events and dispatching on `type`. Each text part
 * keeps its accumulated text and an assistant flag that comes from message roles. Snapshots,
 * deltas and late role information all extend that one state, so only the unseen tail is reported.
 * Tool steps are suppressed while their status and title stay the same. `BeginTurn` must run
 * before deltas or a completion are reported; the first idle afterwards emits `AgentCompleted`
 * with `AssistantText()`, unless an error was already reported for the turn.
 */
using System.Text.Json;

namespace VoiceInput.Core.Agent;

/// Maps one opencode bus event to zero or more normalized agent events,
/// remembering text-part roles and what was already emitted so output can
/// never appear twice.
public sealed class OpenCodeEventMapper
{
    /// <summary>
    /// When set, events that name a different session are dropped; events that name none still pass
    /// and are reported under this id.
    /// </summary>
    public string? SessionId { get; set; }

    /// <summary>
    /// True from `BeginTurn` until the first idle event or `CancelTurn`.
    /// </summary>
    public bool TurnActive => _turnActive;

    private bool _turnActive;
    /// <summary>
    /// Set by the first error reported in a turn; it suppresses later errors and the completion
    /// event until the next `BeginTurn`.
    /// </summary>
    private bool _turnFailed;

    /// Starts tracking a fresh turn: reports once from here, whatever came
    /// before.
    public void BeginTurn()
    {
        _turnActive = true;
        _turnFailed = false;
        // `_roles` is deliberately kept, so roles learned from earlier events still classify parts
        // that stream in this turn.
        _texts.Clear();
        _textOrder.Clear();
        _toolSeen.Clear();
    }

    /// Forgets the current turn without echoing for this client.
    public void CancelTurn()
    {
        // Text state and `_turnFailed` are left alone; with the turn inactive, later deltas and
        // idle events report nothing until the next `BeginTurn`.
        _turnActive = false;
        _activeQuestions.Clear();
        _activeForms.Clear();
    }

    /// The assistant text gathered this turn: every non-empty assistant
    /// text part, trimmed, in arrival order and separated by a blank line.
    public string AssistantText()
    {
        var sb = new System.Text.StringBuilder();
        // `_textOrder` gives arrival order, because enumerating a Dictionary does not promise
        // insertion order. Example: parts "Hi ", "  " and " there" give "Hi\n\nthere".
        foreach (var partId in _textOrder)
        {
            if (!_texts.TryGetValue(partId, out var state) || !state.IsAssistant)
                continue;
            // Empty or blank parts add no blank-line separator. Each remaining part is trimmed on
            // its own.
            if (string.IsNullOrWhiteSpace(state.Text))
                continue;
            if (sb.Length > 0)
                sb.Append("\n\n");
            sb.Append(state.Text.Trim());
        }
        return sb.ToString();
    }

    /// <summary>
    /// Message id to its latest role, kept across turns.
    /// </summary>
    private readonly Dictionary<string, string> _roles = new(StringComparer.Ordinal);
    /// <summary>
    /// Part id to its accumulated text, for text parts only.
    /// </summary>
    private readonly Dictionary<string, TextPartState> _texts = new(StringComparer.Ordinal);
    /// <summary>
    /// Step id to the last emitted "status|title" signature.
    /// </summary>
    private readonly Dictionary<string, string> _toolSeen = new(StringComparer.Ordinal);
    /// <summary>
    /// Part ids in the order they were first tracked.
    /// </summary>
    private readonly List<string> _textOrder = new();
    /// <summary>
    /// Ids of questions announced and not yet replied to or rejected. This class only adds and
    /// removes them.
    /// </summary>
    private readonly HashSet<string> _activeQuestions = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of forms announced and not yet replied to or cancelled.
    /// </summary>
    private readonly HashSet<string> _activeForms = new(StringComparer.Ordinal);

    private sealed class TextPartState
    {
        /// <summary>
        /// The message id is fixed when the part is first seen; later updates for the same part do
        /// not change it.
        /// </summary>
        public TextPartState(string? messageId) => MessageId = messageId;

        /// Everything seen for the part so far.
        public string Text { get; set; } = "";

        public string? MessageId { get; }
        /// <summary>
        /// Set at creation from an already known role, or later by `OnMessageUpdated`. Only ever
        /// turned on, never back off.
        /// </summary>
        public bool IsAssistant { get; set; }
    }

    /// One raw bus event (JSON text) -> normalized events. Unknown or
    /// malformed events map to nothing.
    public IReadOnlyList<AgentEvent> Map(string json)
    {
        // Only JSON parse errors are caught here; invalid JSON yields an empty list.
        try
        {
            // The document is disposed when this method returns, so the returned events carry only
            // strings copied out of it.
            using var doc = JsonDocument.Parse(json);
            return Map(doc.RootElement);
        }
        catch (JsonException)
        {
            return Array.Empty<AgentEvent>();
        }
    }

    /// One already-parsed bus event -> normalized events.
    public IReadOnlyList<AgentEvent> Map(JsonElement root)
    {
        // Global bus events arrive wrapped: {directory, payload:{...}}.
        // Unwrap it so both shapes map the same way.
        if (root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("payload", out var payload) &&
            payload.ValueKind == JsonValueKind.Object)
        {
            root = payload;
        }

        // Without a string `type` and an object `properties` there is nothing to map.
        var type = Str(root, "type");
        if (type is null)
            return Array.Empty<AgentEvent>();
        if (!root.TryGetProperty("properties", out var p) || p.ValueKind != JsonValueKind.Object)
            return Array.Empty<AgentEvent>();

        // The session id lives in different places per event family:
        // message.part.* and session.* carry it at properties.sessionID,
        // message.updated nests it in properties.info, and permission.asked
        // keeps it on properties.sessionID too.
        var sessionId = Str(p, "sessionID")
                        ?? (p.TryGetProperty("info", out var info) ? Str(info, "sessionID") : null)
                        ?? (p.TryGetProperty("part", out var part) ? Str(part, "sessionID") : null);
        // Drop events from other sessions.
        if (SessionId != null && sessionId != null && sessionId != SessionId)
            return Array.Empty<AgentEvent>();

        // Reported session id: the event's own id, else the configured one, else an empty string.
        var sid = sessionId ?? SessionId ?? "";
        var output = new List<AgentEvent>();

        // Event types not listed here produce an empty list.
        switch (type)
        {
            case "message.updated":
                OnMessageUpdated(p, sid, output);
                break;
            case "message.part.updated":
                if (p.TryGetProperty("part", out var partElement))
                    OnPartUpdated(partElement, sid, output);
                break;
            case "message.part.delta":
                OnPartDelta(p, sid, output);
                break;
            case "permission.asked":
                output.Add(MapPermission(p, sid));
                break;
            case "question.asked":
            case "question.v2.asked":
                // Any exception while reading the batch skips it; events already in `output` from
                // this call stay.
                try
                {
                    OnQuestionAsked(p, sid, output);
                }
                catch (Exception)
                {
                    // Best-effort: a malformed question batch is skipped.
                }
                break;
            case "question.v2.rejected":
            case "question.replied":
            case "question.rejected":
            case "question.v2.replied":
                OnQuestionTerminal(p);
                break;
            case "form.created":
                try
                {
                    OnFormCreated(p, sid, output);
                }
                catch (Exception)
                {
                    // Best-effort: a malformed form is skipped.
                }
                break;
            case "form.cancelled":
            case "form.replied":
                OnFormTerminal(p);
                break;
            case "session.error":
                OnSessionError(p, sid, output);
                break;
            case "session.idle":
                OnIdle(sid, output);
                break;
            case "session.status":
                // `session.status` with type idle is treated like `session.idle`. If both arrive,
                // `OnIdle` still reports only once per turn.
                if (p.TryGetProperty("status", out var status) && Str(status, "type") == "idle")
                    OnIdle(sid, output);
                break;
        }
        return output;
    }

    private void OnMessageUpdated(JsonElement p, string sid, List<AgentEvent> output)
    {
        if (!p.TryGetProperty("info", out var info))
            return;
        var id = Str(info, "id");
        var role = Str(info, "role");
        if (id is null || role is null)
            return;

        // Checked before the write so the backfill below runs only when the message is first seen.
        var firstTimeKnown = !_roles.ContainsKey(id);
        _roles[id] = role;

        // The assistant message can arrive (in the event stream) after its
        // text parts started streaming. Re-evaluate parts that streamed
        // before it was marked assistant.
        if (firstTimeKnown && role == "assistant")
        {
            // Parts that streamed before their message was known as assistant are promoted. Their
            // whole text so far goes out as one delta; for example, a part holding "Hello" emits
            // "Hello".
            foreach (var partId in _textOrder)
            {
                if (_texts.TryGetValue(partId, out var known) && known.MessageId == id && !known.IsAssistant)
                {
                    known.IsAssistant = true;
                    if (_turnActive && known.Text.Length > 0)
                        output.Add(new AgentTextDelta(sid, known.Text));
                }
            }
        }

        // Only assistant messages with an object `error` report a failure.
        if (role == "assistant" && info.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            AddError(error, sid, output);
    }

    private void OnPartUpdated(JsonElement part, string sid, List<AgentEvent> output)
    {
        var partId = Str(part, "id");
        var messageId = Str(part, "messageID");
        var type = Str(part, "type");
        if (partId is null || type is null)
            return;

        if (type == "text")
        {
            // Synthetic text marks injected notices and system prompts, not
            // the assistant's own words.
            if (part.TryGetProperty("synthetic", out var synthetic) &&
                synthetic.ValueKind == JsonValueKind.True)
                return;

            // Snapshot cases: with state "Hel", "Hello" emits the delta "lo"; an equal snapshot
            // emits nothing; "He" or "Bye" replaces the state silently.
            var now = Str(part, "text") ?? "";
            // Parts are tracked even when not yet known as assistant, so a later `message.updated`
            // can promote them.
            var state = Track(partId, messageId);
            if (now.Length > state.Text.Length &&
                now.StartsWith(state.Text, StringComparison.Ordinal))
            {
                // Grown snapshot: stream the new tail.
                var delta = now[state.Text.Length..];
                state.Text = now;
                if (state.IsAssistant && _turnActive)
                    output.Add(new AgentTextDelta(sid, delta));
            }
            else if (!now.StartsWith(state.Text, StringComparison.Ordinal))
            {
                // Replaced, not extended: adopt the snapshot without
                // reporting.
                state.Text = now;
            }
            return;
        }

        if (type == "tool")
        {
            var step = MapTool(part, sid);
            if (step is null)
                return;
            // Repeated updates with the same status and title are skipped, while a status change
            // such as running to done emits the step again.
            var signature = step.Status + "|" + step.Title;
            if (_toolSeen.TryGetValue(step.StepId, out var seen) && seen == signature)
                return;
            _toolSeen[step.StepId] = signature;
            output.Add(step);
        }
    }

    private void OnPartDelta(JsonElement p, string sid, List<AgentEvent> output)
    {
        // Deltas only extend text parts already known from
        // message.part.updated; deltas for other fields are ignored.
        var partId = Str(p, "partID");
        var delta = Str(p, "delta");
        if (partId is null || string.IsNullOrEmpty(delta) || Str(p, "field") is not (null or "text"))
            return;
        if (!_texts.TryGetValue(partId, out var state))
            return;
        state.Text += delta;
        if (state.IsAssistant && _turnActive)
            output.Add(new AgentTextDelta(sid, delta));
    }

    private TextPartState Track(string partId, string? messageId)
    {
        if (!_texts.TryGetValue(partId, out var state))
        {
            state = new TextPartState(messageId);
            // Assistant only if the message's role already arrived as "assistant".
            state.IsAssistant = messageId != null &&
                                _roles.TryGetValue(messageId, out var role) && role == "assistant";
            _texts[partId] = state;
            _textOrder.Add(partId);
        }
        return state;
    }

    private void OnSessionError(JsonElement p, string sid, List<AgentEvent> output)
    {
        if (p.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            AddError(error, sid, output);
    }

    private void AddError(JsonElement error, string sid, List<AgentEvent> output)
    {
        // The abort echo of our own Cancel action is not an error to show.
        if ((Str(error, "name") ?? "") == "MessageAbortedError")
            return;
        // Only the first error per turn is reported. This check does not depend on `TurnActive`.
        if (_turnFailed)
            return;
        _turnFailed = true;
        output.Add(new AgentError(sid, FriendlyError(error)));
    }

    private void OnIdle(string sid, List<AgentEvent> output)
    {
        if (!_turnActive) // one report per turn
            return;
        _turnActive = false;
        // A failed turn ends without `AgentCompleted`.
        if (!_turnFailed)
            output.Add(new AgentCompleted(sid, AssistantText()));
    }

    /// Public so it is testable without synthesizing bus events.
    public static string FriendlyError(JsonElement error)
    {
        // Unknown names fall back to `data.message`, capped at 200 characters, or to a generic
        // sentence when that is blank.
        var name = Str(error, "name") ?? "";
        string? raw = null;
        if (error.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            raw = Str(data, "message");

        return name switch
        {
            "ProviderAuthError" => "The agent couldn't sign in to its model. Sign in to Peltevel again.",
            "MessageOutputLengthError" => "The reply was too long and got cut off.",
            "ContextOverflowError" => "This conversation is too long. Start a new conversation.",
            _ => !string.IsNullOrWhiteSpace(raw)
                ? "The agent ran into a problem: " + Shorten(raw!, 200)
                : "The agent ran into a problem."
        };
    }

    /// Called for `question.asked` and the `question.v2.asked` alias. The
    /// JSON must contain `id` and a non-empty `questions` array.
    private void OnQuestionAsked(JsonElement p, string sid, List<AgentEvent> output)
    {
        var id = Str(p, "id");
        // A question batch needs an id, a `questions` array and at least one item with question
        // text.
        if (string.IsNullOrWhiteSpace(id))
            return;
        if (!p.TryGetProperty("questions", out var questionsElement) ||
            questionsElement.ValueKind != JsonValueKind.Array)
            return;

        var questions = new List<AgentQuestion>();
        foreach (var item in questionsElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            var question = Str(item, "question");
            if (string.IsNullOrWhiteSpace(question))
                continue;

            var header = Str(item, "header");
            // Multiple selection only when `multiple` is literally true.
            var multiple = item.TryGetProperty("multiple", out var multipleElement) &&
                           multipleElement.ValueKind == JsonValueKind.True;
            // Only an explicit `false` disables free-text; missing => yes.
            var allowCustom = !(item.TryGetProperty("custom", out var customElement) &&
                                customElement.ValueKind == JsonValueKind.False);

            IReadOnlyList<AgentOption>? options = null;
            if (item.TryGetProperty("options", out var optionsElement) &&
                optionsElement.ValueKind == JsonValueKind.Array)
            {
                var parsed = new List<AgentOption>();
                foreach (var optionElement in optionsElement.EnumerateArray())
                {
                    if (optionElement.ValueKind != JsonValueKind.Object)
                        continue;
                    var label = Str(optionElement, "label");
                    var description = Str(optionElement, "description");
                    if (string.IsNullOrWhiteSpace(label))
                        continue;
                    // Questions use the label as both the value and the display text.
                    parsed.Add(new AgentOption(label, label, description));
                }
                if (parsed.Count > 0)
                    options = parsed;
            }

            questions.Add(new AgentQuestion(question, header, options, multiple, allowCustom));
        }

        // A batch with no usable questions emits nothing and its id is not tracked.
        if (questions.Count > 0)
        {
            _activeQuestions.Add(id);
            output.Add(new AgentQuestions(sid, id, questions));
        }
    }

    /// Terminal question events carry the request id at
    /// properties.requestID or properties.id.
    private void OnQuestionTerminal(JsonElement p)
    {
        // `requestID` is preferred; `id` is the fallback.
        var requestId = Str(p, "requestID") ?? Str(p, "id");
        if (!string.IsNullOrWhiteSpace(requestId))
            _activeQuestions.Remove(requestId);
    }

    /// Called for `form.created`; the form object is nested under
    /// properties.form with the id at properties.form.id.
    private void OnFormCreated(JsonElement p, string sid, List<AgentEvent> output)
    {
        if (!p.TryGetProperty("form", out var form) || form.ValueKind != JsonValueKind.Object)
            return;
        var id = Str(form, "id");
        var title = Str(form, "title");
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title))
            return;
        if (!form.TryGetProperty("fields", out var fieldsElement) ||
            fieldsElement.ValueKind != JsonValueKind.Array)
            return;

        var fields = new List<AgentFormField>();
        foreach (var item in fieldsElement.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
                continue;
            var key = Str(item, "key");
            var type = Str(item, "type");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(type))
                continue;

            var fieldTitle = Str(item, "title");
            var description = Str(item, "description");
            var placeholder = Str(item, "placeholder");
            // Either true or null, never false: only an explicit true is passed on.
            bool? required = item.TryGetProperty("required", out var req) &&
                             req.ValueKind == JsonValueKind.True
                ? true
                : null;

            IReadOnlyList<AgentOption>? options = null;
            if (item.TryGetProperty("options", out var optionsElement) &&
                optionsElement.ValueKind == JsonValueKind.Array)
            {
                var parsed = new List<AgentOption>();
                foreach (var optionElement in optionsElement.EnumerateArray())
                {
                    if (optionElement.ValueKind != JsonValueKind.Object)
                        continue;
                    var value = Str(optionElement, "value");
                    // The label falls back to the value; an option needs a non-blank value.
                    var label = Str(optionElement, "label") ?? value;
                    var optionDescription = Str(optionElement, "description");
                    if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(label))
                        continue;
                    parsed.Add(new AgentOption(value, label, optionDescription));
                }
                if (parsed.Count > 0)
                    options = parsed;
            }

            fields.Add(new AgentFormField(key, type, fieldTitle, description, required, options, placeholder));
        }

        if (fields.Count > 0)
        {
            _activeForms.Add(id);
            output.Add(new AgentForm(sid, id, title, fields));
        }
    }

    private void OnFormTerminal(JsonElement p)
    {
        if (!p.TryGetProperty("form", out var form) || form.ValueKind != JsonValueKind.Object)
            return;
        var id = Str(form, "id");
        if (!string.IsNullOrWhiteSpace(id))
            _activeForms.Remove(id);
    }

    public static AgentPermissionRequest MapPermission(JsonElement p, string sid)
    {
        // Known permission kinds get fixed titles; any other kind becomes "Allow <kind>?".
        var id = Str(p, "id") ?? "";
        var permission = Str(p, "permission") ?? "";
        var title = permission switch
        {
            "bash" => "Run a command?",
            "edit" => "Change a file?",
            "external_directory" => "Use a folder outside the working folder?",
            "webfetch" => "Open a web page?",
            "read" => "Read a file?",
            _ => "Allow " + permission + "?"
        };

        string? detail = null;
        if (p.TryGetProperty("metadata", out var metadata) && metadata.ValueKind == JsonValueKind.Object)
            detail = Str(metadata, "command") ?? Str(metadata, "filepath") ?? Str(metadata, "filePath") ?? Str(metadata, "url");
        if (detail is null && p.TryGetProperty("patterns", out var patterns) && patterns.ValueKind == JsonValueKind.Array)
        {
            var items = patterns.EnumerateArray()
                .Where(e => e.ValueKind == JsonValueKind.String)
                .Select(e => e.GetString()!)
                .ToList();
            detail = items.Count == 0 ? null : string.Join(", ", items);
        }
        return new AgentPermissionRequest(sid, id, title, detail is null ? null : Shorten(detail, 300));
    }

    public static AgentToolStep? MapTool(JsonElement part, string sid)
    {
        var tool = Str(part, "tool") ?? "tool";
        // The step id falls back from `callID` to the part id, then to an empty string.
        var callId = Str(part, "callID") ?? Str(part, "id") ?? "";
        if (!part.TryGetProperty("state", out var state))
            return null;

        // A missing or unrecognized status maps to "pending".
        var status = Str(state, "status") switch
        {
            "completed" => "done",
            "error" => "failed",
            "running" => "running",
            _ => "pending"
        };

        // If `input` is missing it stays an undefined element, and `Pick` then returns null.
        state.TryGetProperty("input", out var input);
        var title = ToolSummary(tool, input, Str(state, "title"));

        // A failed step carries its error as detail.
        var failure = status == "failed" ? Str(state, "error") : null;
        return new AgentToolStep(sid, callId, title, status, failure is null ? null : Shorten(failure, 200));
    }

    public static string ToolSummary(string tool, JsonElement input, string? title)
    {
        // Returns the first listed input property that is a non-empty string.
        string? Pick(params string[] names)
        {
            if (input.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var name in names)
            {
                var v = Str(input, name);
                if (v is { Length: > 0 })
                    return v;
            }
            return null;
        }

        string FileName(string path)
        {
            // Trailing separators are trimmed first, so "src/app/" gives "app". A path such as "/"
            // has no name left, so the path is returned as is.
            var trimmed = path.TrimEnd('/', '\\');
            var name = System.IO.Path.GetFileName(trimmed);
            return name.Length == 0 ? path : name;
        }

        // Known tools with their key input get a short sentence. Otherwise the step's own title is
        // used, then the tool name; `list` without a path still reads "List files".
        string? sentence = tool switch
        {
            "bash" => Pick("command") is { } c ? "Run: " + OneLine(c) : null,
            "read" => Pick("filePath", "path") is { } p ? "Read " + FileName(p) : null,
            "edit" or "patch" or "multiedit" => Pick("filePath", "path") is { } p ? "Edit " + FileName(p) : null,
            "write" => Pick("filePath", "path") is { } p ? "Write " + FileName(p) : null,
            "glob" or "grep" => Pick("pattern") is { } q ? "Search " + OneLine(q) : null,
            "list" => Pick("path") is { } p ? "List " + FileName(p) : "List files",
            "webfetch" => Pick("url") is { } u ? "Open " + u : null,
            "todowrite" or "todoread" => "Update plan",
            _ => null
        };
        // The title is capped at 90 characters.
        return Shorten(sentence ?? (string.IsNullOrWhiteSpace(title) ? tool : OneLine(title!)), 90);
    }

    /// <summary>
    /// Splitting on a null separator splits on whitespace, so "ls\n  -la" becomes "ls -la".
    /// </summary>
    private static string OneLine(string s) =>
        string.Join(" ", s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// The result is at most `max` long: "abcdefghijklm" with max 10 becomes "abcdefg...".
    /// </summary>
    private static string Shorten(string s, int max) =>
        s.Length <= max ? s : s[..(max - 3)].TrimEnd() + "...";

    /// <summary>
    /// Only string values count; numbers, booleans, null and missing properties all give null.
    /// </summary>
    private static string? Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
}
