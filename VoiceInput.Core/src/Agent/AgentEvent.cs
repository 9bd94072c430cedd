namespace VoiceInput.Core.Agent;

/// <summary>
/// A structured form that the agent needs the user to fill in. The adapter
/// either renders these fields directly or replies with an explicit unsupported
/// response; it must not invent a free-form answer.
/// </summary>
public sealed record AgentForm(
  string SessionId,
  string FormId,
  string Title,
  IReadOnlyList<AgentFormField> Fields
) : AgentEvent(SessionId);

/// <summary>
/// A turn finished. <paramref name="FinalText"/> is the agent's textual answer — the
/// coordinator types it into the input box.
/// </summary>
public sealed record AgentCompleted(string SessionId, string FinalText) : AgentEvent(SessionId);

/// <summary>
/// The agent failed (could not run, or Codex reported an error). The UI turns this
/// into a readable diagnostic; the coordinator does not type anything.
/// </summary>
public sealed record AgentError(string SessionId, string Message) : AgentEvent(SessionId);

/// <summary>
/// A protocol-level diagnostic that is not session-correlated, e.g. a malformed
/// frame from the Codex server or an unroutable request — so neither can be
/// attributed to a specific session.
/// </summary>
public sealed record AgentDiagnostic(string Category, string Message) : AgentEvent("");
