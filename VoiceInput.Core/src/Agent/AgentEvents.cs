using System.Collections.Generic;
using System.Text.Json;

namespace VoiceInput.Core.Agent;

/// <summary>Structured event flowing out of an agent backend session.</summary>
public abstract record AgentEvent(string SessionId);

/// <summary>
/// Path and Model are nullable, so a backend can report a session start before either is known;
/// consumers must handle both being absent.
/// </summary>
public sealed record AgentStarted(string SessionId, string? Path, string? Model) : AgentEvent(SessionId);

/// <summary>
/// A turn identifier emitted while the backend is still streaming. Adapters that stream
/// events as they arrive use it to stamp the final append for each chunk with the real
/// server turn id instead of falling back to a synthetic one — which would otherwise
/// bucket the timeline into a separate "assistant N" turn and render a synthetic node.
/// </summary>
public sealed record AgentTurnId(string SessionId, string TurnId) : AgentEvent(SessionId);

/// <summary>
/// Status is a free-form string passed through from the backend, not an enum.
/// </summary>
public sealed record AgentTurnCompleted(string SessionId, string Status) : AgentEvent(SessionId);

/// <summary>
/// Deltas carry only the newly streamed fragment; the matching AgentMessageCompleted carries the
/// full text, so a consumer should not append both.
/// </summary>
public sealed record AgentMessageDelta(string SessionId, string Text) : AgentEvent(SessionId);

public sealed record AgentMessageCompleted(string SessionId, string Text) : AgentEvent(SessionId);

/// <summary>
/// Thought deltas follow the same rule as message deltas: fragments here, the whole reasoning text
/// in AgentThoughtCompleted.
/// </summary>
public sealed record AgentThoughtDelta(string SessionId, string Text) : AgentEvent(SessionId);

public sealed record AgentThoughtCompleted(string SessionId, string Text) : AgentEvent(SessionId);

public sealed record AgentTool(string SessionId, string Id, string Name, string? Input) : AgentEvent(SessionId);

/// <summary>
/// Id matches the Id of the earlier AgentTool event, which is how a result is paired with its call;
/// IsError marks a failed call whose Output may still carry the error text.
/// </summary>
public sealed record AgentToolResult(string SessionId, string Id, string? Output, bool IsError) : AgentEvent(SessionId);

/// <summary>
/// Not an AgentEvent and has no SessionId; it keeps the raw JSON of the denied tool call and its
/// result as they arrived.
/// </summary>
public sealed record PermissionDenial(JsonElement ToolCall, JsonElement Result);

// ===== Orchestration events =====

/// <summary>Informational progress row the agent is emitting (in-flight tool steps, product-specific events).</summary>
public sealed record AgentToolStep(string SessionId, string StepId, string Title, string Status, string? Detail = null)
    : AgentEvent(SessionId);

/// <summary>The backend is asking the host to grant a pending permission (for example a file write).</summary>
public sealed record AgentPermissionRequest(string SessionId, string PermissionId, string Title, string? Detail = null)
    : AgentEvent(SessionId);

/// <summary>One selectable option in an <see cref="AgentQuestion"/>.</summary>
public sealed record AgentOption(string Value, string Label, string? Description = null);

/// <summary>One structured question the agent is asking.</summary>
public sealed record AgentQuestion(
    string Question,
    string? Header = null,
    IReadOnlyList<AgentOption>? Options = null,
    bool AllowMultiple = false,
    bool AllowCustom = true);

/// <summary>a set of structured questions the agent wants the user to answer before continuing.</summary>
public sealed record AgentQuestions(string SessionId, string RequestId, IReadOnlyList<AgentQuestion> Questions)
    : AgentEvent(SessionId);

/// <summary>One JSON Schema-described field inside an <see cref="AgentForm"/>.</summary>
public sealed record AgentFormField(
    string Key,
    string Type,
    string? Title = null,
    string? Description = null,
    bool? Required = null,
    IReadOnlyList<AgentOption>? Options = null,
    string? Placeholder = null);
