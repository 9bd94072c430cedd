using System.Text.Json;

namespace VoiceInput.Core.Agent;

/// <summary>
/// Progress reported while setting up an agent runtime.
/// <see cref="Fraction"/> is 0..1 when known.
/// </summary>
public sealed record AgentSetupProgress(AgentReadiness State, string Message, double? Fraction = null);

/// <summary>
/// A health probe result. <see cref="IsHealthy"/> means the backend answered; <see cref="Message"/> describes problems.
/// </summary>
public sealed record AgentHealth(bool IsHealthy, string Message);

/// <summary>
/// Options carries raw JSON elements so backend-specific settings pass through without fixed types.
/// </summary>
public sealed record AgentBackendContext(
    string WorkingDirectory,
    string ApiBaseUrl,
    string AccessToken,
    bool AutoApprove,
    IReadOnlyDictionary<string, JsonElement> Options);

/// <summary>
/// Text holds only the newly streamed piece, not the accumulated text.
/// </summary>
public sealed record AgentTextDelta(string SessionId, string Text) : AgentEvent(SessionId);
