using System.Text;
using VoiceInput.Core.Account;

namespace VoiceInput.Core.Device;

/// <summary>
/// Device id storage: the primary through <see cref="ISecretStore"/>, the backup a plain file beside
/// the settings. Missing primary reads NotFound; a store that throws reads Error.
/// </summary>
public sealed class DeviceIdStorage : IDeviceIdStorage
{
    public const string SecretName = "device.id";
    private readonly ISecretStore _secrets;
    private readonly string _backupFile;

    public DeviceIdStorage(ISecretStore secrets, string backupFile)
    {
        _secrets = secrets; _backupFile = backupFile;
    }

    public SecretRead ReadPrimary()
    {
        try
        {
            var b = _secrets.Load(SecretName);
            return b is null ? new SecretRead(SecretReadStatus.NotFound) : new SecretRead(SecretReadStatus.Found, Encoding.UTF8.GetString(b));
        }
        catch { return new SecretRead(SecretReadStatus.Error); }
    }

    public bool WritePrimary(string id) => _secrets.Save(SecretName, Encoding.UTF8.GetBytes(id));

    public string? ReadBackup() => File.Exists(_backupFile) ? File.ReadAllText(_backupFile).Trim() : null;

    public bool WriteBackup(string id)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_backupFile))!);
            var tmp = _backupFile + ".tmp";
            File.WriteAllText(tmp, id);
            File.Move(tmp, _backupFile, overwrite: true);
            return true;
        }
        catch { return false; }
    }
}
