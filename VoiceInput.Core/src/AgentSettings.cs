/*
 * Reads and writes agent settings held on AppSettings. A blank working directory falls back to the
 * user profile. Per-backend options are stored as raw JSON elements keyed by backend id, turned
 * into a typed object on read and serialized back on write.
 */
using System.Text.Json;
using VoiceInput.Core.Agent;

namespace VoiceInput.Core;

/// <summary>Typed helpers for the agent backend selector and per-backend options.</summary>
public static class AgentSettings
{
    public const string DefaultBackendId = "opencode";

    /// <summary>Where the overlay agent pane runs tools. Empty/whitespace uses the user profile.</summary>
    public static string ResolveWorkingDirectory(string? configured)
    {
        // Whitespace-only input such as "   " trims to empty, so it resolves to the user profile
        // rather than to a blank path.
        var c = configured?.Trim() ?? "";
        return c.Length > 0 ? c : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    }

    public static string ResolveWorkingDirectory(AppSettings settings) =>
        ResolveWorkingDirectory(settings.AgentWorkingDirectory);

    public static T GetBackendOptions<T>(AppSettings settings, string backendId) where T : new()
    {
        // Any miss returns a fresh default instance instead of throwing: no dictionary, no entry
        // for the id, a non-object value, a null result or malformed JSON.
        if (settings.AgentBackendOptions is { } all &&
            all.TryGetValue(backendId, out var element) &&
            element.ValueKind == JsonValueKind.Object)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(element) ?? new T();
            }
            catch (JsonException)
            {
                return new T();
            }
        }
        return new T();
    }

    public static void SetBackendOptions<T>(AppSettings settings, string backendId, T options)
    {
        settings.AgentBackendOptions ??= new(StringComparer.OrdinalIgnoreCase);
        settings.AgentBackendOptions[backendId] = JsonSerializer.SerializeToElement(options);
    }

    public static OpenCodeBackendOptions GetOpenCodeOptions(AppSettings settings) =>
        GetBackendOptions<OpenCodeBackendOptions>(settings, DefaultBackendId);
}
