/*
 * Device ID storage with a primary and a backup location. The enums record which source supplied
 * the ID and the outcome of a primary read.
 */
namespace VoiceInput.Core.Device;

public enum DeviceIdSource { Primary, Backup, BackupRestoredToPrimary, New, TemporaryNotSaved }

/// <summary>裝置 ID 的主要與備份存放處。</summary>
public interface IDeviceIdStorage
{
    SecretRead ReadPrimary();
    bool WritePrimary(string id);
    string? ReadBackup();
    bool WriteBackup(string id);
}

public enum SecretReadStatus { Found, NotFound, Error }
