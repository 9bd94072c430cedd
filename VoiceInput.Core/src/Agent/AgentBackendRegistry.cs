namespace VoiceInput.Core.Agent;

/// <summary>
/// Maps admin backend ids to <see cref="IAgentBackend"/> implementations.
/// OpenCode is the default; unknown ids fall back to OpenCode at runtime.
/// </summary>
public sealed class AgentBackendRegistry
{
    private readonly Dictionary<string, Func<IAgentBackend>> _factories =
        new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyCollection<string> Ids => _factories.Keys;

    public void Register(string id, Func<IAgentBackend> factory)
    {
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("Backend id is required.", nameof(id));
        // Registering an id that already exists replaces its factory.
        _factories[id.Trim()] = factory ?? throw new ArgumentNullException(nameof(factory));
    }

    public bool IsRegistered(string? id) =>
        !string.IsNullOrWhiteSpace(id) && _factories.ContainsKey(id.Trim());

    /// <summary>
    /// Unknown or empty ids resolve to "opencode"; Create returns null if "opencode" itself was
    /// never registered.
    /// </summary>
    public string ResolveId(string? id) =>
        IsRegistered(id) ? id!.Trim() : "opencode";

    public IAgentBackend? Create(string? id)
    {
        var key = ResolveId(id);
        // Each call invokes the factory, so the instance returned is whatever that factory
        // produces.
        return _factories.TryGetValue(key, out var factory) ? factory() : null;
    }
}

/// <summary>Process launch parameters computed by an <see cref="IAgentBackend"/> before spawn.</summary>
public sealed record AgentProcessStartInfo(
    string ExePath,
    string WorkingDirectory,
    string ConfigJson,
    string HomeDirectory,
    string? GitBashPath);
