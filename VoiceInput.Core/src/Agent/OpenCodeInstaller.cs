/*
 * Installs the pinned OpenCode release asset, taking a lock-free fast path when a large-enough
 * program file already exists. Otherwise it serializes on a process-wide semaphore and checks
 * again. It then downloads the zip unless a previous copy matches the SHA-256, verifies the hash
 * and extracts into a unique staging folder. Once the program is confirmed there, the staging
 * folder is moved into the version's install directory. Progress runs from 0 to 0.9 during the
 * download, then 0.92 and 0.97. Leftover zips and other version folders are then removed.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace VoiceInput.Core.Agent;

/// Downloads, verifies and extracts the pinned OpenCode release into the
/// user's local app data. Thread-safe: concurrent calls share one install
/// and never download twice.
public sealed class OpenCodeInstaller
{
    private readonly string _localRoot;
    private readonly OpenCodeAsset _asset;
    private readonly Func<IReadOnlyList<string>, string, long, Action<int>?, CancellationToken, Task> _download;
    /// <summary>
    /// Static, so every installer instance in the process shares one gate.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public OpenCodeInstaller(
        string localRoot,
        OpenCodeAsset? asset = null,
        Func<IReadOnlyList<string>, string, long, Action<int>?, CancellationToken, Task>? download = null)
    {
        _localRoot = localRoot;
        _asset = asset ?? OpenCodeRelease.SelectAssetForThisMachine();
        // The download delegate receives the URLs, the target path, the expected size, a percent
        // callback and the token.
        _download = download ?? ResilientDownload.ToFileAsync;
    }

    public string ExePath => OpenCodeRelease.ExePath(_localRoot, OpenCodeRelease.Version);

    public bool IsInstalled => IsUsableExe(ExePath);

    private const long MinRunnableSize = 1_000_000; // anything smaller is not our runtime

    public static bool IsUsableExe(string path)
    {
        try
        {
            var info = new FileInfo(path);
            // The file must be strictly larger than 1,000,000 bytes.
            return info.Exists && info.Length > MinRunnableSize;
        }
        catch
        {
            // Any failure to inspect the path counts as not installed.
            return false;
        }
    }

    /// Ensures the pinned runtime is installed; returns the program path.
    public async Task<string> EnsureInstalledAsync(IProgress<AgentSetupProgress>? progress, CancellationToken ct)
    {
        if (IsInstalled)
            return ExePath;

        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished installing while this one
            // waited.
            if (IsInstalled)
                return ExePath;

            progress?.Report(new AgentSetupProgress(AgentReadiness.SettingUp, AgentSetupText.Downloading(0, _asset.Size), 0));

            var agentRoot = OpenCodeRelease.AgentRoot(_localRoot);
            var downloads = Path.Combine(agentRoot, "downloads");
            Directory.CreateDirectory(downloads);
            var zipPath = Path.Combine(downloads, _asset.FileName);

            // Keep a previous download if its hash already matches.
            if (!File.Exists(zipPath) || !HashMatches(zipPath, _asset.Sha256))
            {
                TryDelete(zipPath);
                // Download percent maps to bytes and to overall progress: 50 gives half the asset
                // size and 0.45.
                await _download(
                    new[] { _asset.Url },
                    zipPath,
                    _asset.Size,
                    pct => progress?.Report(new AgentSetupProgress(
                        AgentReadiness.SettingUp,
                        AgentSetupText.Downloading((long)(_asset.Size * (pct / 100.0)), _asset.Size),
                        pct / 100.0 * 0.9)),
                    ct).ConfigureAwait(false);
            }

            progress?.Report(new AgentSetupProgress(AgentReadiness.SettingUp, "Checking...", 0.92));
            // Checked again after downloading; a mismatch deletes the zip so the next attempt
            // starts fresh.
            if (!HashMatches(zipPath, _asset.Sha256))
            {
                TryDelete(zipPath);
                throw new InvalidDataException("Agent package hash mismatch for " + _asset.FileName + ".");
            }

            // Staging lives beside the install directory under the same agent root, so the move
            // stays on one volume.
            var staging = Path.Combine(agentRoot, ".stage-" + Guid.NewGuid().ToString("N"));
            try
            {
                ZipFile.ExtractToDirectory(zipPath, staging);
                if (!IsUsableExe(Path.Combine(staging, OpenCodeRelease.ExeName)))
                    throw new InvalidDataException("Agent package did not contain the expected program.");

                var dest = OpenCodeRelease.InstallDirectory(_localRoot, OpenCodeRelease.Version);
                // Any existing install is removed first, because `Directory.Move` fails when the
                // destination exists.
                if (Directory.Exists(dest))
                    Directory.Delete(dest, recursive: true);
                Directory.Move(staging, dest);
            }
            finally
            {
                // After a successful move the staging path no longer exists, so this only cleans
                // up failed attempts.
                TryDeleteDir(staging);
            }

            TryDelete(zipPath);
            CleanupOldVersions(agentRoot, OpenCodeRelease.Version);
            progress?.Report(new AgentSetupProgress(AgentReadiness.SettingUp, "Checking...", 0.97));
            return ExePath;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static bool HashMatches(string path, string sha256Hex)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        // `ToHexString` yields uppercase hex, so the comparison ignores case.
        return string.Equals(Convert.ToHexString(hash), sha256Hex, StringComparison.OrdinalIgnoreCase);
    }

    public static void CleanupOldVersions(string agentRoot, string keepVersion)
    {
        try
        {
            foreach (var dir in Directory.EnumerateDirectories(agentRoot))
            {
                var name = Path.GetFileName(dir);
                // Only version-like folders are candidates; "downloads" and ".stage-" folders are
                // skipped.
                if (!IsVersionFolderName(name))
                    continue;
                if (string.Equals(name, keepVersion, StringComparison.OrdinalIgnoreCase))
                    continue;
                TryDeleteDir(dir);
            }
        }
        catch
        {
            // cleanup is best-effort
        }
    }

    /// <summary>
    /// "1.2.3" qualifies; "v1.2" and "1" do not, because `Version.TryParse` needs at least two
    /// numeric parts.
    /// </summary>
    public static bool IsVersionFolderName(string name) =>
        name.Length > 0 && char.IsDigit(name[0]) && Version.TryParse(name, out _);

    private static void TryDelete(string path)
    {
        // Deletion errors are swallowed so cleanup never fails the install.
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch
        {
        }
    }
}
