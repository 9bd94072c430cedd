using System.Runtime.InteropServices;

namespace VoiceInput.Core.Agent;

/// <summary>One OpenCode release archive we know how to verify and install.
/// Hash-pinned to the GitHub release.</summary>
public sealed record OpenCodeAsset(string FileName, long Size, string Sha256)
{
    /// <summary>Where the archive is downloaded from at runtime.</summary>
    public string Url => $"https://github.com/anomalyco/opencode/releases/download/v{OpenCodeRelease.Version}/{FileName}";
}

/// <summary>
/// Pinned release of the agent: each asset's size and SHA-256 must match the file published under
/// this Version, so changing Version means updating all three assets together.
/// </summary>
public static class OpenCodeRelease
{
    public const string Version = "1.19.5";
    public const string ExeName = "opencode.exe";

    public static readonly OpenCodeAsset WindowsX64 = new(
        "opencode-windows-x64.zip",
        81_738_227,
        "09a6e693157f0887e504f2cf4357a8cbddc5ead5d0dffb9a269dcc47c48640f5");

    public static readonly OpenCodeAsset WindowsX64Baseline = new(
        "opencode-windows-x64-baseline.zip",
        81_738_223,
        "e4dac5cd38a182a24e7b3e18853f01d08cdb137e50b3bd1397c1a89e54d28c63");

    public static readonly OpenCodeAsset WindowsArm64 = new(
        "opencode-windows-arm64.zip",
        75_773_358,
        "5d49139bd917511ff35a3c06065c9f47918346668f05ea020e778286f302fbb7");

    /// <summary>Choose which archive to run on this machine.
    ///
    /// The `baseline` build is used on x64 machines without AVX2.</summary>
    public static OpenCodeAsset SelectAsset(Architecture arch, bool avx2)
    {
        if (arch == Architecture.Arm64)
            return WindowsArm64;
        // Any non-Arm64 architecture falls through to an x64 build, choosing baseline only when
        // AVX2 is absent.
        return avx2 ? WindowsX64 : WindowsX64Baseline;
    }

    /// <summary>
    /// Uses the OS architecture rather than the process architecture, so an x64 process emulated on
    /// Arm64 still gets the Arm64 archive.
    /// </summary>
    public static OpenCodeAsset SelectAssetForThisMachine() =>
        SelectAsset(RuntimeInformation.OSArchitecture, System.Runtime.Intrinsics.X86.Avx2.IsSupported);

    /// <summary>Directory under the local root that holds everything the agent needs.</summary>
    public static string AgentRoot(string localRoot) => Path.Combine(localRoot, "agent");

    /// <summary>
    /// Each version installs into its own folder under the agent root, e.g. agent\1.19.5, so
    /// installs of different versions do not overwrite each other.
    /// </summary>
    public static string InstallDirectory(string localRoot, string version = Version) =>
        Path.Combine(AgentRoot(localRoot), version);

    public static string ExePath(string localRoot, string version = Version) =>
        Path.Combine(InstallDirectory(localRoot, version), ExeName);

    /// <summary>
    /// The home folder sits beside the versioned folders, so it is shared across versions rather
    /// than tied to one install.
    /// </summary>
    public static string HomeDirectory(string localRoot) => Path.Combine(AgentRoot(localRoot), "home");
}
