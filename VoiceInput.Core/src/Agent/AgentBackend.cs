namespace VoiceInput.Core.Agent;

/// <summary>The single install-and-readiness state the UI binds to.</summary>
public enum AgentReadiness
{
    /// <summary>
    /// Only Ready lets a non-empty utterance reach the agent; every other value routes to NotReady.
    /// </summary>
    NotReady,
    SettingUp,
    Ready,
    Failed,
}

/// <summary>What a spoken dictation utterance becomes.</summary>
public enum AgentRoute
{
    /// <summary>
    /// Routing depends on two inputs: whether the utterance is empty and whether readiness is
    /// Ready.
    /// </summary>
    Ignore,        // empty
    SendToAgent,   // non-empty and Ready
    NotReady,      // non-empty but readiness is not Ready: send nothing
}

/// <summary>Top-level state for the agent route (distinct from
/// <see cref="AgentReadiness"/>).</summary>
public enum AgentStatus
{
    Off,
    SettingUp,
    Ready,
    /// <summary>
    /// Status adds Off and SignInNeeded, which have no counterpart in readiness, so the two enums
    /// cannot be converted one-to-one.
    /// </summary>
    SignInNeeded,
    Failed,
}

/// <summary>How the user answered a permission request.</summary>
public enum AgentPermissionDecision
{
    AllowOnce,
    AllowAlways,
    Reject,
}

/// <summary>
/// Abstraction over a concrete coding-agent runtime (OpenCode today).
/// </summary>
public interface IAgentBackend : IAsyncDisposable
{
    string Id { get; }
    string DisplayName { get; }

    /// <summary>Raised for every event the backend reports.</summary>
    event Action<AgentEvent>? EventReceived;

    /// <summary>Resolve, verify, download, and extract anything needed to run.</summary>
    Task EnsureReadyAsync(IProgress<AgentSetupProgress>? progress, CancellationToken ct);

    /// <summary>Start serving.</summary>
    Task StartAsync(AgentBackendContext context, CancellationToken ct);

    /// <summary>
    /// Stops serving; a later StartAsync is required before SendAsync.
    /// </summary>
    Task StopAsync(CancellationToken ct);

    /// <summary>Send one user prompt. <see cref="EventReceived"/> carries the response.</summary>
    Task SendAsync(string prompt, CancellationToken ct);

    /// <summary>Answer a permission request.</summary>
    Task RespondToPermissionAsync(string permissionId, AgentPermissionDecision decision, CancellationToken ct = default);

    /// <summary>Answer a structured question.</summary>
    Task RespondToQuestionAsync(string requestId, IReadOnlyList<IReadOnlyList<string>> answers, bool rejected, CancellationToken ct = default);

    /// <summary>Answer a form/input request.</summary>
    Task RespondToFormAsync(string formId, IReadOnlyDictionary<string, object> answer, bool rejected, CancellationToken ct = default);

    /// <summary>Stop the current generation.</summary>
    Task AbortAsync(CancellationToken ct = default);

    /// <summary>Start a fresh session.</summary>
    Task ResetSessionAsync(CancellationToken ct = default);

    /// <summary>
    /// Reports runtime health on demand, separately from the readiness state the UI binds to.
    /// </summary>
    Task<AgentHealth> HealthAsync(CancellationToken ct = default);
}
