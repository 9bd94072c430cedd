/*
 * Keeps the sync metadata JSON in one local file: reads give null when it is missing or
 * unreadable, saves replace it through a temporary file, and delete ignores failures.
 */
namespace VoiceInput.Core.Sync;

/// <summary>同步後設資料存成設定旁的一個檔（只在本機，不同步）。</summary>
public sealed class FileSyncMetaStore : ISyncMetaStore
{
    private readonly string _file;
    public FileSyncMetaStore(string file) => _file = file;

    public string? Load()
    {
        try { return File.Exists(_file) ? File.ReadAllText(_file) : null; }
        catch { return null; }
    }

    public void Save(string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        // 先寫暫存檔再換入，當機不會留下半份。
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, json);
        // overwrite: true lets the move replace an existing file.
        File.Move(tmp, _file, overwrite: true);
    }

    public void Delete()
    {
        try { File.Delete(_file); } catch { }
    }
}
