namespace VoiceInput.Core.Agent;

/// <summary>
/// Finds the Git Bash shell that the agent runtime needs.
/// </summary>
public static class GitBashLocator
{
    public const string EnvVar = "OPENCODE_GIT_BASH_PATH";

    /// <summary>
    /// Resolution order: the explicit env var, then Git for Windows installed anywhere on PATH, then
    /// the conventional install locations — Program Files and the per-user install. Returns null when
    /// nothing is found.
    /// </summary>
    public static string? Find(
        Func<string, string?>? getEnv = null,
        Func<string, bool>? fileExists = null)
    {
        getEnv ??= Environment.GetEnvironmentVariable;
        fileExists ??= File.Exists;

        // An override that points to a missing file is skipped and the search continues.
        var overridePath = getEnv(EnvVar);
        if (!string.IsNullOrWhiteSpace(overridePath) && fileExists(overridePath))
        {
            return overridePath;
        }

        foreach (var candidate in Candidates(getEnv))
        {
            if (fileExists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Candidates are yielded lazily, so Find stops probing at the first existing file.
    /// </summary>
    private static IEnumerable<string> Candidates(Func<string, string?> getEnv)
    {
        var path = getEnv("PATH") ?? "";
        // Windows PATH is split on semicolons; entries may be quoted, hence the extra quote trim.
        foreach (var dir in path.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var entry = dir.Trim('"');
            if (entry.Length == 0)
            {
                continue;
            }

            // Git for Windows puts bash.exe in its bin/ dir but the git.exe on PATH is cmd/git.exe.
            yield return Path.GetFullPath(Path.Combine(entry, "..", "bin", "bash.exe"));
        }

        // ProgramW6432 is listed because a 32-bit process sees ProgramFiles as the x86 folder.
        foreach (var root in new[]
                 {
                     getEnv("ProgramFiles"),
                     getEnv("ProgramW6432"),
                     getEnv("ProgramFiles(x86)")
                 })
        {
            if (!string.IsNullOrWhiteSpace(root))
            {
                yield return Path.Combine(root, "Git", "bin", "bash.exe");
            }
        }

        var local = getEnv("LOCALAPPDATA");
        if (!string.IsNullOrWhiteSpace(local))
        {
            yield return Path.Combine(local, "Programs", "Git", "bin", "bash.exe");
        }
    }
}
