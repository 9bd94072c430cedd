/*
 * Reads, writes and deletes named string values under the current user's Run key, opening the key
 * anew for each call.
 */
using Microsoft.Win32;
using VoiceInput.Core.Startup;

namespace VoiceInput.Platform.Startup;

/// <summary>HKCU\Software\Microsoft\Windows\CurrentVersion\Run 的字串值。</summary>
public sealed class RunKeyStore : IRunKeyStore
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public string? Get(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Gives null when the key or the value is missing, or when the value is not a string.
        return key?.GetValue(name) as string;
    }

    public void Set(string name, string value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        // CreateSubKey opens the key, or creates it if it is missing, before the value is written.
        key.SetValue(name, value, RegistryValueKind.String);
    }

    public void Delete(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // A missing key or value is simply ignored.
        key?.DeleteValue(name, throwOnMissingValue: false);
    }
}
