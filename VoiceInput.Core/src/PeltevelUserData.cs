/*
 * Lists the per-user folders and files the app writes under the roaming and local application-data
 * folders, including the older VoiceInput locations, and removes them on request. HasRemovableData
 * and DeleteAll walk the same two lists plus any matching WAV files in the temp folder, so adding
 * or dropping a location means editing those lists. Every deletion swallows its own errors, so one
 * locked or missing path does not stop the rest.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VoiceInput.Core;

/// <summary>
/// Paths cleared when local data is deleted: account + runtime bits under %APPDATA% and %LOCALAPPDATA%.
/// </summary>
public static class PeltevelUserData
{
    public static string RoamingDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peltevel");

    /// <summary>Machine-local: models, CUDA, downloads, logs.</summary>
    public static string LocalDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Peltevel");

    private static string LegacyRoamingDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VoiceInput");

    private static string LegacyLocalDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VoiceInput");

    /// <summary>
    /// The local roots themselves are not listed, only chosen subfolders, so anything else kept
    /// directly under them survives DeleteAll.
    /// </summary>
    public static IReadOnlyList<string> DataDirectories { get; } = new[]
    {
        RoamingDirectory,
        Path.Combine(LocalDirectory, "models"),
        Path.Combine(LocalDirectory, "cuda"),
        Path.Combine(LocalDirectory, "whisper-cuda"),
        Path.Combine(LocalDirectory, "downloads"),
        Path.Combine(LocalDirectory, "logs"),
        LegacyRoamingDirectory,
        Path.Combine(LegacyLocalDirectory, "models"),
        Path.Combine(LegacyLocalDirectory, "cuda"),
        Path.Combine(LegacyLocalDirectory, "whisper-cuda"),
    };

    /// <summary>
    /// These sit directly in the local roots, which are never deleted whole, so they need their own
    /// entries.
    /// </summary>
    public static IReadOnlyList<string> DataFiles { get; } = new[]
    {
        Path.Combine(LocalDirectory, "latency.csv"),
        Path.Combine(LegacyLocalDirectory, "latency.csv"),
    };

    public static bool HasRemovableData()
    {
        return DataDirectories.Any(Directory.Exists)
            || DataFiles.Any(File.Exists)
            || TempWavs().Any();
    }

    public static void DeleteAll()
    {
        foreach (var file in DataFiles)
        {
            TryDeleteFile(file);
        }

        foreach (var dir in DataDirectories)
        {
            TryDeleteDirectory(dir);
        }

        // Temp recordings are listed fresh at this point; a file that disappears before its turn
        // is skipped by the existence check in TryDeleteFile.
        foreach (var wav in TempWavs())
        {
            TryDeleteFile(wav);
        }
    }

    private static IEnumerable<string> TempWavs()
    {
        string[] dirs;
        try
        {
            dirs = new[] { Path.GetTempPath() };
        }
        catch
        {
            yield break;
        }

        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            // C# forbids yield return inside a try that has a catch clause, so the listing is
            // captured into an array first and yielded afterwards.
            string[] files;
            try
            {
                // Searches only the top level of the temp folder, not its subfolders.
                files = Directory.GetFiles(dir, "peltevel-*.wav");
            }
            catch
            {
                continue;
            }

            foreach (var file in files)
            {
                yield return file;
            }
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // best-effort
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        }
        catch
        {
            // best-effort
        }
    }
}
