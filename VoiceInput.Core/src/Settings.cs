using System.Text.Json;

namespace VoiceInput.Core;

/// <summary>Настройки пользователя.</summary>
public sealed class Settings
{
    public bool SoundsOn { get; set; } = true;
    public bool FloatOnTop { get; set; }
    public bool IslandOnTop { get; set; }
    public bool IslandInIdle { get; set; } = true;
    public bool MicChecked { get; set; }
    public bool LoginSkipped { get; set; }
    public bool LoginStepSeen { get; set; }
    /// <summary>Версия, которую пользователь решил пропустить (если после неё вышла новее).</summary>
    public string? SkippedVersion { get; set; }
    public DateTime? LastUpdateCheck { get; set; }
    public string? InstallId { get; set; }
    /// <summary>Сочетание записи: код костной клавиши и её имя в словах.</summary>
    public int Key { get; set; } = 162;          // 162 = Ctrl
    public string KeyName { get; set; } = "";

    public DictationKey DictationKey => new(Key, KeyName);

    /// <summary>GPU-устройство движка; -1 — считать на центральном процессоре.</summary>
    public int EngineDevice { get; set; } = -1;

    /// <summary>Кем был собран сохранённый движок; при смене нужно перекачать свой.</summary>
    public string? EngineSignature { get; set; }

    /// <summary>
    /// A missing, unreadable or malformed file yields defaults rather than an exception, so a
    /// broken file resets every preference.
    /// </summary>
    public static Settings Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) { }
        return new Settings();
    }

    /// <summary>
    /// Write failures are swallowed, so the caller never learns the settings were not saved.
    /// </summary>
    public void Save(string path)
    {
        try
        {
            // path must contain a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it over the target keeps a crash
            // mid-write from leaving a truncated settings file.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, Format));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private static readonly JsonSerializerOptions Format = new() { WriteIndented = true };
}
