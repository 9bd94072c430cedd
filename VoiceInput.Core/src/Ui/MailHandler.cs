/*
 * Decides whether a mailto link has a handler that can open, using values the caller reads from
 * the registry and a file-existence callback. The check itself never touches the registry or the
 * disk. The command chosen for the ProgId or for mailto is expanded, its executable path is
 * extracted, and only a full path is checked for existence.
 */
namespace VoiceInput.Core.Ui;

/// <summary>mailto 處理器能否開啟的判定（註冊表讀取由平台殼注入）。</summary>
public static class MailHandler
{
    /// <summary>
    /// UserChoice 的 ProgId 優先，其命令缺時退回 mailto 本身的命令。
    /// 封裝 App（AppX…）沒有命令字串，由系統啟動，算可開；命令的執行檔有完整路徑時須存在。
    /// </summary>
    public static bool HasMailClient(string? progId, Func<string, string?> commandOf, string? mailtoCmd, Func<string, bool> exists)
    {
        if (!string.IsNullOrWhiteSpace(progId) && progId.StartsWith("AppX", StringComparison.OrdinalIgnoreCase)) return true;
        // The ProgId's own command wins; the mailto command is used only when the ProgId is blank
        // or its lookup gives no command.
        var cmd = string.IsNullOrWhiteSpace(progId) ? null : commandOf(progId);
        if (string.IsNullOrWhiteSpace(cmd)) cmd = mailtoCmd;
        if (string.IsNullOrWhiteSpace(cmd)) return false;
        // Environment variables are expanded first so a command such as %ProgramFiles%\App\app.exe
        // yields a full path that exists() can check.
        var exe = ExeOf(Environment.ExpandEnvironmentVariables(cmd.Trim()));
        if (exe.Length == 0) return false;
        // 只有檔名（如 rundll32.exe）時由 PATH 解析，無從檢查
        return exe.IndexOfAny(['\\', '/', ':']) < 0 || exists(exe);
    }

    /// <summary>命令字串的執行檔：引號內的路徑，或到 ".exe" 為止，或第一個空白前。</summary>
    private static string ExeOf(string cmd)
    {
        if (cmd.StartsWith('"'))
        {
            var end = cmd.IndexOf('"', 1);
            // A lone opening quote or empty quotes give an empty string, which the caller treats
            // as no handler.
            return end > 1 ? cmd[1..end] : "";
        }
        // Unquoted paths can contain spaces, so cutting after .exe keeps C:\Program
        // Files\App\app.exe -m %1 whole.
        var i = cmd.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (i > 0) return cmd[..(i + 4)];
        var sp = cmd.IndexOf(' ');
        return sp > 0 ? cmd[..sp] : cmd;
    }
}
