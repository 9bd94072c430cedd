/*
 * Gets, sets and deletes named values in the startup Run registry key.
 */
using Microsoft.Win32;

namespace VoiceInput.Core.Startup;

/// <summary>開機自動啟動登錄值的存取。</summary>
public interface IRunKeyStore
{
    string? Get(string name);
    void Set(string name, string value);
    void Delete(string name);
}
