namespace VoiceInput.Core.Ui;

/// <summary>Windows 麥克風隱私權（CapabilityAccessManager ConsentStore）的判定。</summary>
public static class MicAccess
{
    /// <summary>全域（HKLM）、使用者（HKCU）、傳統型 App（NonPackaged）任一為 "Deny" 就擋；讀不到（null）不擋。</summary>
    public static bool Allowed(string? hklm, string? hkcu, string? nonPackaged) =>
        !new[] { hklm, hkcu, nonPackaged }.Any(v => string.Equals(v?.Trim(), "Deny", StringComparison.OrdinalIgnoreCase));
}
