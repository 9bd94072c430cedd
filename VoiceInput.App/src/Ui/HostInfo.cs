using Microsoft.Win32;

namespace VoiceInput.App.Ui;

/// <summary>The "computer model" line for the diagnostic report — copied from 語聲Mac
/// (HostInfo.swift): the firmware's product line (e.g. "ROG Zephyrus G14 GA402" — brand
/// + platform id), with OS details when there is one. On Windows the hardware line is
/// the registry's HARDWARE\DESCRIPTION\System\BIOS SystemProductName, with
/// SystemManufacturer added when it isn't already part of it; OEM boilerplate ("O.E.M.",
/// "To be filled by O.E.M.", "System Product Name") counts as absent.</summary>
public static class HostInfo
{
    public static string OsName()
    {
        var v = Environment.OSVersion.Version;
        // The version API still answers 10.0.x on Win 11 — the build number tells them apart.
        return $"Windows {(v.Build >= 22000 ? 11 : 10)} (build {v.Build})";
    }

    public static string ComputerModel()
    {
        // Empty strings count as junk too, so a missing registry value is treated the same as OEM
        // filler.
        static bool Junk(string s) => s.Length == 0
            || s.Contains("O.E.M", StringComparison.OrdinalIgnoreCase)
            || s.Contains("To be filled", StringComparison.OrdinalIgnoreCase)
            || s.Contains("System Product Name", StringComparison.OrdinalIgnoreCase);

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            var maker = ((key?.GetValue("SystemManufacturer") as string) ?? "").Trim();
            var product = ((key?.GetValue("SystemProductName") as string) ?? "").Trim();
            // A product name that is junk returns an empty string even when the manufacturer is
            // valid; a brand on its own is not reported.
            if (Junk(product)) return "";
            // Avoids doubling the brand, e.g. maker "ASUS" with product "ASUS TUF A15" stays "ASUS
            // TUF A15". An empty maker is also handled by the Junk check.
            return Junk(maker) || product.StartsWith(maker, StringComparison.OrdinalIgnoreCase)
                ? product : maker + " " + product;
        }
        catch { return ""; }
    }
}
