/*
 * Downloads and installs the GPU runtime for local Whisper dictation as two independent sets.
 * Three NVIDIA DLLs come from two NVIDIA archives and go into InstallDirectory. Five Whisper.net
 * CUDA host DLLs come from the NuGet package's build/win-x64 folder and go into
 * runtimes\cuda\win-x64 under WhisperCudaRoot. A set counts as present only when every one of its
 * files exists, and those checks drive the size estimate, which archives DownloadAsync fetches,
 * and the cleanup after a failure.
 */
using System.IO.Compression;

namespace VoiceInput.Core;

/// <summary>
/// Provisions the NVIDIA CUDA runtime for on-device dictation.
///
/// Downloads NVIDIA's component archives and the CUDA Whisper.net runtime package, and installs
/// the exact file names Whisper.net probes.
///
///   %LOCALAPPDATA%\Peltevel\cuda\ — minimal NVIDIA redistributables
///   %LOCALAPPDATA%\Peltevel\whisper-cuda\runtimes\cuda\win-x64\ — host DLLs (whisper.dll, ggml-*.dll) from nupkg build/win-x64
/// </summary>
public static class CudaRuntimeManager
{
    public static string InstallDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Peltevel", "cuda");

    public static string WhisperCudaRoot { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Peltevel", "whisper-cuda");

    public static string LibraryProbePath { get; } = Path.Combine(WhisperCudaRoot, "probe");

    private static string WhisperCudaNativeDirectory =>
        Path.Combine(WhisperCudaRoot, "runtimes", "cuda", "win-x64");

    private const string WhisperCudaPackageVersion = "1.9.0";

    private static readonly string[] NvidiaFiles = { "cudart64_13.dll", "cublas64_13.dll", "cublasLt64_13.dll" };

    private static readonly string[] WhisperCudaFiles = {
        "whisper.dll", "ggml-whisper.dll", "ggml-base-whisper.dll",
        "ggml-cpu-whisper.dll", "ggml-cuda-whisper.dll"
    };

    private static readonly (string FileName, string Url)[] NvidiaArchives = {
        ("cuda_cudart.zip",
            "https://developer.download.nvidia.com/compute/cuda/redist/cuda_cudart/windows-x86_64/cuda_cudart-windows-x86_64-13.0.96-archive.zip"),
        ("libcublas.zip",
            "https://developer.download.nvidia.com/compute/cuda/redist/libcublas/windows-x86_64/libcublas-windows-x86_64-13.0.2.14-archive.zip"),
    };

    private const string WhisperCudaNupkgUrl =
        "https://api.nuget.org/v3-flatcontainer/whisper.net.runtime.cuda.windows/1.9.0/whisper.net.runtime.cuda.windows.1.9.0.nupkg";

    public static int RemainingMegabytes
    {
        get
        {
            // Estimates the megabytes still to fetch: 400 when any NVIDIA file is missing, plus 75
            // when any Whisper file is missing, so the result is 0, 75, 400 or 475.
            int mb = 0;
            if (!IsNvidiaAvailable()) mb += 400;
            if (!IsWhisperCudaAvailable()) mb += 75;
            return mb;
        }
    }

    public static string SizeLabel
    {
        get
        {
            int mb = RemainingMegabytes;
            // Traced: 475 or 400 give "about 500 MB" and 75 gives "about 75 MB". A result of 0
            // means everything is installed and falls through to the full-download label.
            if (mb >= 300) return mb >= 400 ? "about 500 MB" : "about 400 MB";
            if (mb > 0) return "about 75 MB";
            return "about 500 MB";
        }
    }

    public static bool IsAvailable() => IsNvidiaAvailable() && IsWhisperCudaAvailable();

    public static bool IsNvidiaAvailable() =>
        NvidiaFiles.All(file => File.Exists(Path.Combine(InstallDirectory, file)));

    public static bool IsWhisperCudaAvailable() =>
        WhisperCudaFiles.All(file => File.Exists(Path.Combine(WhisperCudaNativeDirectory, file)));

    public static bool HasNvidiaDriver()
    {
        try
        {
            // Loading nvcuda through the OS loader finds the driver wherever the search path puts
            // it, and the system-directory check is a fallback; any exception counts as no driver.
            if (System.Runtime.InteropServices.NativeLibrary.TryLoad("nvcuda", out _))
                return true;
            var systemDir = Environment.SystemDirectory;
            return File.Exists(Path.Combine(systemDir, "nvcuda.dll"));
        }
        catch
        {
            return false;
        }
    }

    public static bool EnsureFromDisk() => IsAvailable();

    /// <summary>Downloads NVIDIA runtime and CUDA Whisper native DLLs. Safe to call when already present.</summary>
    public static async Task DownloadAsync(Action<int>? progress = null, CancellationToken ct = default)
    {
        // Reports 100% and returns early when both sets are already on disk, so repeated calls do
        // no network work.
        if (EnsureFromDisk())
        {
            progress?.Invoke(100);
            return;
        }

        Directory.CreateDirectory(InstallDirectory);
        Directory.CreateDirectory(WhisperCudaNativeDirectory);

        var downloads = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Peltevel", "downloads");
        Directory.CreateDirectory(downloads);

        try
        {
            var needNvidia = !IsNvidiaAvailable();
            var needWhisper = !IsWhisperCudaAvailable();
            // Only missing sets are queued, and each archive carries an expected byte size that is
            // passed to the downloader and used to weight progress.
            var archives = new List<(string fileName, string url, long expectedBytes)>();
            if (needNvidia)
            {
                archives.Add((NvidiaArchives[0].FileName, NvidiaArchives[0].Url, 2_800_000L));
                archives.Add((NvidiaArchives[1].FileName, NvidiaArchives[1].Url, 401_000_000L));
            }
            if (needWhisper)
                archives.Add(("whisper.net.runtime.cuda.windows.1.9.0.nupkg", WhisperCudaNupkgUrl, 65_500_000L));

            var expectedBytes = archives.Sum(file => file.expectedBytes);
            long totalRead = 0;

            foreach (var (fileName, url, expected) in archives)
            {
                var archivePath = Path.Combine(downloads, fileName);
                await ResilientDownload.ToFileAsync([url], archivePath, expected,
                    percent =>
                    {
                        // Progress is the bytes finished across all archives divided by the
                        // expected total, scaled to 95 so the last 5% is left for extraction and
                        // the final 100. For example, fetching only the 65.5 MB package at 50%
                        // gives 32.75 of 65.5 MB, which is reported as 48.
                        var archiveDone = totalRead + expected * Math.Clamp(percent, 0, 100) / 100.0;
                        var expectedSoFar = expectedBytes > 0 ? expectedBytes : Math.Max(archiveDone, 1);
                        progress?.Invoke((int)Math.Clamp(Math.Round(95.0 * archiveDone / expectedSoFar), 0, 95));
                    }, ct);

                // Advances by the larger of the expected and actual sizes, so the next archive
                // starts from at least its expected offset; the clamp to 95 absorbs any overshoot.
                totalRead += Math.Max(expected, new FileInfo(archivePath).Length);

                if (fileName.EndsWith(".nupkg", StringComparison.OrdinalIgnoreCase))
                    ExtractWhisperCudaNupkg(archivePath, WhisperCudaNativeDirectory);
                else
                    ExtractNamedDlls(archivePath, InstallDirectory, NvidiaFiles);
                // The archive is removed once its DLLs are extracted, and a failed delete is
                // ignored.
                TryDelete(archivePath);
            }

            // Checks again after extraction, because an archive that lacks a required entry would
            // otherwise pass unnoticed.
            if (needNvidia && !IsNvidiaAvailable())
                throw new InvalidOperationException("The GPU download was incomplete.");
            if (needWhisper && !IsWhisperCudaAvailable())
                throw new InvalidOperationException("The GPU download was incomplete.");

            progress?.Invoke(100);
        }
        catch
        {
            // On any failure, a set is wiped only if it is still incomplete, so a set that
            // finished before the error stays installed; the exception is then rethrown.
            if (!IsNvidiaAvailable())
                foreach (var name in NvidiaFiles)
                    TryDelete(Path.Combine(InstallDirectory, name));
            if (!IsWhisperCudaAvailable())
                foreach (var name in WhisperCudaFiles)
                    TryDelete(Path.Combine(WhisperCudaNativeDirectory, name));
            throw;
        }
    }

    /// <summary>
    /// Yields only the NVIDIA install directory, not the Whisper native directory.
    /// </summary>
    public static IEnumerable<string> ProbeDirectories()
    {
        yield return InstallDirectory;
    }

    private static void ExtractNamedDlls(string zipPath, string destination, string[] requiredFiles)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            var fileName = Path.GetFileName(entry.FullName);
            // Entries are matched by file name alone, which flattens any folder structure.
            // Zero-length entries such as folder markers are skipped, and existing files are
            // overwritten.
            if (!requiredFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase) || entry.Length == 0)
                continue;
            entry.ExtractToFile(Path.Combine(destination, fileName), overwrite: true);
        }
    }

    private static void ExtractWhisperCudaNupkg(string nupkgPath, string destination)
    {
        using var archive = ZipFile.OpenRead(nupkgPath);
        foreach (var entry in archive.Entries)
        {
            // Package build output is nested under build/win-x64/ — extract only host DLLs.
            var normalizedPath = entry.FullName.Replace('\\', '/');
            // Backslashes are normalized first so the folder test also matches entries written
            // with Windows separators.
            if (!normalizedPath.Contains("build/win-x64/", StringComparison.OrdinalIgnoreCase))
                continue;

            var fileName = Path.GetFileName(entry.FullName);
            if (!WhisperCudaFiles.Contains(fileName, StringComparer.OrdinalIgnoreCase) || entry.Length == 0)
                continue;
            entry.ExtractToFile(Path.Combine(destination, fileName), overwrite: true);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
