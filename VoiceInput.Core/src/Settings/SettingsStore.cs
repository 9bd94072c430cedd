/*
 * Stores user preferences as one JSON object, loaded once into memory and rewritten whole on each
 * change. Typed properties read through Get, which returns the caller's default whenever a key is
 * absent or holds the wrong JSON kind. They write through Put/PutMany, which update the in-memory
 * object, write it to a temporary file, move that over the settings file and then raise Changed.
 * All access to the shared object happens under one lock. The custom-language values are read as a
 * snapshot that prefers tr.sel/tr.cur2 and otherwise derives them from legacy keys; writing them
 * also stamps tr.ver.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VoiceInput.Core.Startup;
using VoiceInput.Core.Update;
using VoiceInput.Core.Ui;

namespace VoiceInput.Core.Settings;

/// <summary>
/// 設定儲存，整份存成一個 settings.json；寫入先寫暫存檔再取代。
/// </summary>
public sealed class SettingsStore : IAutoStartSettings, IUpdateSettings
{
    /// <summary>
    /// Guards _cache and the file; Load is only called while it is held.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _file;
    /// <summary>
    /// Once set, reads are served from memory, and later edits to the file by another process are
    /// not seen.
    /// </summary>
    private JsonObject? _cache;

    /// <summary>預設的 OIDC Desktop Client ID。</summary>
    public const string DefaultGoogleClientId =
        "YOUR_GOOGLE_CLIENT_ID.apps.googleusercontent.com";

    /// <summary>自訂語 key 的版號，寫入 tr.ver。</summary>
    public const int TrVersion = 59;

    /// <summary>
    /// The directory does not need to exist yet; PutMany creates it on the first write.
    /// </summary>
    public SettingsStore(string file) => _file = file;

    /// <summary>
    /// Raised after each Put/PutMany that reaches the write step, even if the file write failed,
    /// and raised outside the lock.
    /// </summary>
    public event Action? Changed;

    private JsonObject Load()
    {
        if (_cache != null) return _cache;
        // A missing file, corrupt text or a non-object root all start from an empty object, and
        // every getter then returns its default. A file that exists but cannot be read right now
        // gives an empty object that is not cached, so it is read again next time.
        try
        { _cache = File.Exists(_file)
            ? JsonNode.Parse(File.ReadAllText(_file)) as JsonObject ?? new JsonObject()
            : new JsonObject(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new JsonObject(); }
        catch { _cache = new JsonObject(); }
        return _cache;
    }

    /// <summary>
    /// Any exception from Load, the indexer or the parser is swallowed and yields def. So does a
    /// parse that returns ok=false, such as a string stored under a bool key.
    /// </summary>
    private T Get<T>(string key, T def, Func<JsonNode, (bool ok, T val)> parse)
    {
        lock (_lock)
        {
            try
            {
                var n = Load()[key];
                if (n != null)
                {
                    var (ok, v) = parse(n);
                    if (ok) return v;
                }
            }
            catch { }
            return def;
        }
    }

    private void Put(string key, JsonNode? value) => PutMany((key, value));

    /// <summary>一次寫入多個 key，只發一次 Changed。</summary>
    private void PutMany(params (string key, JsonNode? value)[] kvs)
    {
        lock (_lock)
        {
            // After an IO failure, Load returns a fresh object that is not cached, and the
            // reference comparison below detects this. The whole update is then dropped and
            // Changed is not raised.
            var obj = Load();
            // A file that could not be read is not written over.
            if (obj != _cache) return;
            // Values are cloned because a System.Text.Json node can have only one parent. A null
            // value stores JSON null; it does not remove the key.
            foreach (var (key, value) in kvs) obj[key] = value?.DeepClone();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                // A failed write to the side file leaves the existing settings file untouched.
                // Failures are ignored, but the in-memory object already holds the new values, so
                // this process keeps seeing them.
                var tmp = _file + ".tmp";
                File.WriteAllText(tmp, obj.ToJsonString());
                File.Move(tmp, _file, true);
            }
            catch { }
        }
        Changed?.Invoke();
    }

    // ---------- toggles ----------

    private bool Bool(string key, bool def) => Get(key, def, n =>
        n is JsonValue v && v.TryGetValue<bool>(out var b) ? (true, b) : (false, def));

    private string Str(string key, string def) => Get(key, def, n =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? (true, s) : (false, def));

    public bool Consent { get => Bool("consent", false); set => Put("consent", value); }
    public bool Onboarded { get => Bool("onboarded", false); set => Put("onboarded", value); }

    /// <summary>釘工具列一次性提示是否已顯示過。</summary>
    public bool TrayPinGuideShown { get => Bool("tray.pinGuideShown", false); set => Put("tray.pinGuideShown", value); }

    /// <summary>提示音開關。預設開。</summary>
    public bool Sound { get => Bool("sound", true); set => Put("sound", value); }

    /// <summary>即時字幕（半透明浮窗）總開關。預設開。</summary>
    public bool Subtitles { get => Bool("subtitles", true); set => Put("subtitles", value); }

    // ---------- Google Sign-In ----------

    /// <summary>OIDC Desktop Client ID。空值落到預設常數；存原值，讀取時 trim。</summary>
    public string GoogleClientId
    {
        get { var s = Str("google_client_id", "").Trim(); return s.Length > 0 ? s : DefaultGoogleClientId; }
        set => Put("google_client_id", value ?? "");
    }

    // ---------- 開機自動啟動 ----------

    /// <summary>開機自動啟動的使用者偏好。預設開。</summary>
    public bool AutoStart { get => Bool("autostart.on", true); set => Put("autostart.on", value); }

    /// <summary>是否已註冊過開機自動啟動。預設 false。</summary>
    public bool AutoStartRegistered { get => Bool("autostart.registered", false); set => Put("autostart.registered", value); }

    // ---------- 更新 ----------

    /// <summary>自動檢查更新開關；<see cref="IUpdateSettings"/> 實作。預設開。</summary>
    public bool AutoCheck { get => Bool("update.auto", true); set => Put("update.auto", value); }

    /// <summary>
    /// Values pass through double and are truncated by the cast, so 12.9 reads as 12; missing or
    /// non-numeric values read as 0.
    /// </summary>
    private long Long(string key) => Get(key, 0L, n => TryNum(n, out var d) ? (true, (long)d) : (false, 0));

    public long LastCheckMs { get => Long("update.lastCheckMs"); set => Put("update.lastCheckMs", value); }
    /// <summary>
    /// The int properties narrow the stored long with a plain cast to int.
    /// </summary>
    public int SkippedBuild { get => (int)Long("update.skippedBuild"); set => Put("update.skippedBuild", value); }
    public long SnoozeUntilMs { get => Long("update.snoozeUntilMs"); set => Put("update.snoozeUntilMs", value); }
    public int SnoozeBuild { get => (int)Long("update.snoozeBuild"); set => Put("update.snoozeBuild", value); }
    public long MaxSerial { get => Long("update.maxSerial"); set => Put("update.maxSerial", value); }
    public string MaxSerialHash { get => Str("update.maxSerialHash", ""); set => Put("update.maxSerialHash", value ?? ""); }
    public bool Paused { get => Bool("paused", false); set => Put("paused", value); }

    // ---------- 會員功能提示 ----------

    public bool MyPageSeen { get => Bool("myPageSeen", false); set => Put("myPageSeen", value); }
    public bool ContactSeen { get => Bool("contactSeen", false); set => Put("contactSeen", value); }

    // ---------- 診斷狀態旗標 ----------

    /// <summary>已存的診斷狀態，值原樣讀出。</summary>
    public bool DiagOpenCache => Bool("diag.open", false);
    public long DiagOpenAtMs => Long("diag.openAtMs");
    public string DiagCode => Str("diag.code", "");
    public long DiagCodeAtMs => Long("diag.codeAtMs");

    /// <summary>
    /// Both keys go through one PutMany, so the flag and its time are written together and Changed
    /// fires once.
    /// </summary>
    public void SetDiagOpen(bool open, long atMs)
    { PutMany(("diag.open", open), ("diag.openAtMs", atMs)); }

    public void SetDiagCode(string code, long atMs)
    { PutMany(("diag.code", code ?? ""), ("diag.codeAtMs", atMs)); }

    // ---------- 結束模式 ----------

    public EndMode EndMode
    {
        // Any other stored string, or a missing key, reads as Both.
        get => Str("endMode", "both") switch { "pause" => EndMode.Pause, "ctrl" => EndMode.Ctrl, _ => EndMode.Both };
        set => Put("endMode", value switch { EndMode.Pause => "pause", EndMode.Ctrl => "ctrl", _ => "both" });
    }

    /// <summary>停頓時間只有 1／2／3 秒三檔。
    /// 先讀成數字，再就近吸附到 1..3 秒；讀不到才用預設值。</summary>
    public int PauseSec
    {
        // Reads snap any stored number, so a hand-edited 0 or 7 becomes 1 or 3, and NaN becomes 3.
        // The setter stores the snapped value as a double.
        get => Get("pauseSec", 2, n => TryNum(n, out var d) ? (true, NearestPause(d)) : (false, 2));
        set => Put("pauseSec", (double)NearestPause(value));
    }

    /// <summary>接受 int／long／double；其餘（字串、物件）回 false。</summary>
    private static bool TryNum(JsonNode? n, out double d)
    {
        d = 0;
        if (n is not JsonValue v) return false;
        // double is tried first; int and long are fallbacks for values whose held form does not
        // convert to double.
        if (v.TryGetValue<double>(out d)) return true;
        if (v.TryGetValue<int>(out var i)) { d = i; return true; }
        if (v.TryGetValue<long>(out var l)) { d = l; return true; }
        return false;
    }

    /// <summary>就近吸附到 1..3 秒。1.5 歸 2、2.5 歸 3。</summary>
    public static int NearestPause(double d) => d < 1.5 ? 1 : d < 2.5 ? 2 : 3;

    // ---------- 輸出選項 ----------

    /// <summary>簡／繁。預設繁體；值為 "hans"／"hant"。</summary>
    public ScriptKind Script
    {
        // Only the exact string "hans" selects simplified; anything else, including a missing key,
        // reads as Hant.
        get => Str("script", "hant") == "hans" ? ScriptKind.Hans : ScriptKind.Hant;
        set => Put("script", value == ScriptKind.Hans ? "hans" : "hant");
    }

    /// <summary>輸入語言。預設 "system"。</summary>
    public string Language { get => Str("language", "system"); set => Put("language", value); }

    /// <summary>由輸入語言解析出的語言代碼。</summary>
    public string LanguageCode => Loc.Resolve(Language, null);

    /// <summary>輸出語言選單的標頭（非翻譯狀態）。</summary>
    public string ScriptHeader => ScriptHeaderFor(false);

    /// <summary>輸出語言選單的標頭，依語言代碼、簡繁與是否翻譯中。</summary>
    public string ScriptHeaderFor(bool translating) =>
        Tr.ScriptHeader(LanguageCode, Script == ScriptKind.Hans, translating);

    /// <summary>舊版自訂語言 key。tr.sel 尚未寫入時用來推出選取。</summary>
    public string? LegacyTrChecked => StrOrNull("tr.checked");
    public string? LegacyTrCur => StrOrNull("tr.cur");

    private string? StrOrNull(string key) => Get(key, (string?)null, n =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? (true, s) : (false, (string?)null));

    // tr.sel 已存在就以新 key 為準；否則由舊 key 推出。
    private (string sel, string cur) TrSnapshot()
    {
        // When tr.sel exists it is normalized on every read, and tr.cur2 defaults to empty.
        // Otherwise both values come from Tr.FromLegacy, using the legacy keys and the resolved
        // input language, and nothing is written.
        var csv = StrOrNull("tr.sel");
        if (csv != null)
            return (VoiceInput.Core.Ui.Tr.ToCsv(VoiceInput.Core.Ui.Tr.Normalize(csv)),
                StrOrNull("tr.cur2") ?? "");
        var (sel, cur) = VoiceInput.Core.Ui.Tr.FromLegacy(LegacyTrChecked, LegacyTrCur, LanguageCode);
        return (VoiceInput.Core.Ui.Tr.ToCsv(sel), cur);
    }

    /// <summary>寫入 tr.sel／tr.cur2（未給的沿用目前快照），並標上 tr.ver。</summary>
    private void PersistTr(string? sel = null, string? cur = null)
    {
        // Values not passed in come from the snapshot. Setting only one of them therefore rewrites
        // the other as read, and on a store without tr.sel this is the first time legacy-derived
        // values are written.
        var snap = TrSnapshot();
        PutMany(("tr.sel", VoiceInput.Core.Ui.Tr.ToCsv(
                VoiceInput.Core.Ui.Tr.Normalize(sel ?? snap.sel))),
            ("tr.cur2", cur ?? snap.cur),
            ("tr.ver", TrVersion));
    }

    /// <summary>自訂語選取（CSV）與當前值。讀走快照。</summary>
    public string TrSelCsv { get => TrSnapshot().sel; set => PersistTr(sel: value); }
    public string TrCur { get => TrSnapshot().cur; set => PersistTr(cur: value); }

    /// <summary>寫入標準化後的選取，當前值依新選取調整。</summary>
    public void SetTrSel(IEnumerable<string> sel)
    {
        // The CSV round trip lets Normalize work on any sequence. The current value is then
        // recomputed against the normalized selection, not the stored one.
        var norm = VoiceInput.Core.Ui.Tr.Normalize(
            VoiceInput.Core.Ui.Tr.ToCsv(sel));
        var snap = TrSnapshot();
        PersistTr(sel: VoiceInput.Core.Ui.Tr.ToCsv(norm),
            cur: VoiceInput.Core.Ui.Tr.CurAfterSelChange(snap.cur, norm));
    }

    /// <summary>啟動遷移：tr.sel 尚未寫入時，把由舊 key 推出的值寫成新 key。</summary>
    public void MigrateTrIfNeeded()
    {
        // After the first write tr.sel exists, so later calls do nothing and the legacy keys are
        // no longer consulted.
        if (StrOrNull("tr.sel") == null) PersistTr();
    }

    /// <summary>辨識輸出指定的語言編碼。開關關 → ""。</summary>
    public string OutputLang(bool trOn)
    {
        // With translation off, the snapshot is not read at all.
        if (!trOn) return "";
        var snap = TrSnapshot();
        return VoiceInput.Core.Ui.Tr.OutputCode(
            VoiceInput.Core.Ui.Tr.Effective(snap.cur, VoiceInput.Core.Ui.Tr.Normalize(snap.sel)));
    }

    /// <summary>輸出風格。值為 "normal"／"chat"，預設 normal。</summary>
    public StyleKind Style
    {
        get => Str("style", "normal") == "chat" ? StyleKind.Chat : StyleKind.Normal;
        set => Put("style", value == StyleKind.Chat ? "chat" : "normal");
    }

    /// <summary>輸出風格的字串值。</summary>
    public string StyleHeader => Style == StyleKind.Chat ? "chat" : "normal";

    // ---------- 外觀 ----------

    /// <summary>主題覆蓋：跟隨系統／淺色／深色。未設定過時跟隨系統。</summary>
    public AppearanceKind Appearance
    {
        get
        {
            // appearanceSet is the gate: while it is false, the stored appearance string is
            // ignored.
            if (!Bool("appearanceSet", false)) return AppearanceKind.System;
            return Str("appearance", "system") switch
            {
                "light" => AppearanceKind.Light,
                "dark" => AppearanceKind.Dark,
                _ => AppearanceKind.System,
            };
        }
        set
        {
            // Each Put writes the file and raises Changed, so one assignment causes two writes and
            // two events. Between them, a reader can see the new flag paired with the old theme.
            if (value == AppearanceKind.System)
            {
                Put("appearance", "system");
                Put("appearanceSet", false);
                return;
            }
            Put("appearanceSet", true);
            Put("appearance", value == AppearanceKind.Light ? "light" : "dark");
        }
    }

    // ---------- 今日用量 ----------

    /// <summary>今天累計的用量；記錄的日期不是今天則回 0。</summary>
    public int TodayUnits(DateTime now)
    {
        // The day comes from the time passed in, so the caller decides between local time and UTC.
        // A stored day from any other date makes the count 0.
        var day = now.ToString("yyyy-MM-dd");
        if (Str("today.day", "") != day) return 0;
        // Negative stored counts read as 0, and fractions are truncated.
        return Get("today.units", 0, n => TryNum(n, out var d) ? (true, (int)Math.Max(0, d)) : (false, 0));
    }

    /// <summary>累加今天的用量；非正數不記。</summary>
    public void AddToday(int units, DateTime now)
    {
        if (units <= 0) return;
        // Reading through TodayUnits means a new day starts from 0 instead of adding to the
        // previous day's total. The day and the count are two separate Puts, each raising Changed.
        var cur = TodayUnits(now);
        Put("today.day", now.ToString("yyyy-MM-dd"));
        Put("today.units", cur + units);
    }
}
