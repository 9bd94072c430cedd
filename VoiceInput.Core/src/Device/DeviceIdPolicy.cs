using System.Security.Cryptography;
using System.Text;

namespace VoiceInput.Core.Device;

/// <summary>
/// Stable device identity (design 6.1, F2 two-state fallback). The raw id is the
/// idempotency key on the device; the cloud code is a one-way hash of it that is
/// safe to show to the user and to paste into a bug report.
///
/// Secret read and backup read differ in failure mode: an unreadable secret is a
/// temporary problem and must read as TemporaryNotSaved, never destroy the identity
/// or the log history.
/// </summary>
public static class DeviceIdPolicy
{
    public const int Length = 16;

    /// <summary>
    /// Accepts either hex case; callers lower-case the value after it passes, so "ABCD…" and
    /// "abcd…" name the same device.
    /// </summary>
    public static bool IsValid(string? s)
    {
        // Fixed-length hex is the only accepted form: anything else was
        // not produced by Generate and must not become a device key.
        if (s is null || s.Length != Length) return false;
        foreach (var c in s)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    public static string Generate()
    {
        // 8 random bytes give 16 hex chars, which matches Length, so Generate always satisfies
        // IsValid.
        return Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }

    /// <summary>12 hex chars, sha256("voiceinput-v1:" + id) first 6 bytes.</summary>
    public static string CloudCode(string id)
    {
        // Changing the prefix would mint a new code for the same device, so it
        // is load-bearing.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("voiceinput-v1:" + id));
        // 32 bytes become 64 hex chars, trimmed to 12, i.e. the first 6 bytes.
        return Convert.ToHexString(digest).ToLowerInvariant()[..12];
    }

    /// <summary>Log-safe form: source plus the first four characters only.</summary>
    public static string LogForm(string id, DeviceIdSource src) =>
        $"{src} {id[..4]}…";

    public static (string Id, DeviceIdSource Source) Resolve(
        IDeviceIdStorage st, Func<string>? generate = null)
    {
        generate ??= Generate;

        // Primary and backup are read independently so a corrupt/unreadable backup
        // can never disturb a good primary value.
        var primary = Safe(st.ReadPrimary);
        string? backup = null;
        try { backup = st.ReadBackup(); } catch { }
        var backupValid = IsValid(backup);
        // Lower-cased so the later equality check with the lower-cased primary does not see a
        // case-only difference as a mismatch.
        if (backupValid) backup = backup!.ToLowerInvariant();

        // A Found read holding a malformed value is not trusted; it falls to the Error path below,
        // not to minting.
        if (primary.Status == SecretReadStatus.Found && IsValid(primary.Value))
        {
            var id = primary.Value.ToLowerInvariant();
            // Only heal a missing or differing backup; an equal one needs no write,
            // and skipping the write keeps a read-only install read-only.
            if (!backupValid || backup != id)
            {
                try { st.WriteBackup(id); }
                catch { } // best-effort: failing to refresh the backup never fails the id
            }
            return (id, DeviceIdSource.Primary);
        }

        // Only a genuine NotFound licenses minting or restoring an identity. An
        // Error (transient plugin/keychain failure) must not silently change the
        // device, so it falls through to TemporaryNotSaved.
        if (primary.Status == SecretReadStatus.NotFound)
        {
            if (backupValid)
            {
                try { st.WritePrimary(backup!); }
                catch { }
                // The restored id is returned even if the primary write failed, so the device
                // keeps its identity this session.
                return (backup!, DeviceIdSource.BackupRestoredToPrimary);
            }
            var fresh = generate().ToLowerInvariant();
            var saved = false;
            try { saved = st.WritePrimary(fresh); }
            catch { }
            try { saved |= st.WriteBackup(fresh); }
            catch { }
            // An id that neither write stored is only temporary.
            return (fresh, saved ? DeviceIdSource.New : DeviceIdSource.TemporaryNotSaved);
        }

        // Transient here: an existing (unreadable) device must not become a new one.
        if (backupValid) return (backup!, DeviceIdSource.Backup);
        // Not persisted: the next start tries the primary again, since its failure may have been
        // transient.
        return (generate().ToLowerInvariant(), DeviceIdSource.TemporaryNotSaved);
    }

    private static SecretRead Safe(Func<SecretRead> f)
    {
        try { return f(); }
        catch { return new SecretRead(SecretReadStatus.Error); }
    }
}
