/*
 * Appends timestamped UTF-8 lines, without a byte-order mark, to one file. A per-instance lock
 * serializes the trim and append steps.
 */
using System.IO;
using System.Text;
using VoiceInput.Core.Dictation;

namespace VoiceInput.App;

/// <summary>辨識事件寫到記錄檔（超過 512KB 時留尾 256KB）。鎖內呼叫、失敗吞掉。</summary>
public sealed class FileLog : IDictationLog
{
    public string Path { get; }
    private readonly object _lock = new();
    public FileLog(string path) => Path = path;

    public void Write(string line)
    {
        try
        {
            lock (_lock)
            {
                var dir = System.IO.Path.GetDirectoryName(Path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var fi = new FileInfo(Path);
                // The size check runs before each append, so the file can end a little over 512
                // KB. For example, a 600 KB file is cut to its last 262,144 bytes, and then the
                // new line is appended.
                if (fi.Exists && fi.Length > 512 * 1024)
                {
                    var bytes = File.ReadAllBytes(Path);
                    File.WriteAllBytes(Path, bytes[(bytes.Length - 256 * 1024)..]);
                }
                File.AppendAllText(Path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {line}{Environment.NewLine}", new UTF8Encoding(false));
            }
        }
        catch { }
    }
}
