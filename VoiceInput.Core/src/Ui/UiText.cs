/*
 * Holds the app's fixed interface strings and helpers that assemble formatted text from them. Most
 * helpers pass their text through Loc before returning, while the plain constants are used as
 * written; the array fields group related constants or question-and-answer pairs. The mail helpers
 * build on one another: MailDiag produces the diagnostic block, MailBody and FeedbackBody put a
 * hint and a divider above it, and the two mailto builders escape subject and body into a mailto
 * URI. FeedbackDiag adds an optional diagnostic code line to the same block.
 */
namespace VoiceInput.Core.Ui;

public static class UiText
{
    public const string Brand = "語聲";
    public const string BrandFull = "語聲 AI 輸入法";
    public const string WindowTitle = "語聲";
    public const string TabHome = "首頁";
    public const string TabMine = "我的";
    public const string TabSettings = "設定";
    public const string TabHelp = "使用說明";

    public const string NewTag = "新";
    public const string Contact = "聯絡我們";
    public const string DeviceCard = "裝置代碼";
    public const string Copy = "複製";
    public const string Copied = "已複製";
    public const string DeviceHint = "回報問題時，請附上這組代碼";

    public const string HomeSub = "按兩下 Ctrl 說話，講完停一下就送出。";
    public const string PillMic = "麥克風";
    public const string PillHotkey = "熱鍵";
    public const string PillOnline = "已連線";
    public const string PillOffline = "沒有網路";
    public const string PillMicBad = "麥克風 · 去修 ›";
    public const string HotkeyBanner = "按兩下 Ctrl 還沒啟動：可能有其他軟體（部分輸入法、遊戲軟體）也在聽 Ctrl 連按，或被防毒軟體擋下；關掉它們或重開語聲再試。";
    public const string RecommendTitle = "推薦開關";
    public const string SoundRow = "提示音";

    public const string UsageTitle = "我的使用量";
    public const string UsageToday = "今天（這台電腦）";
    public const string UsageWeek = "本週已用";
    public const string UsageMonth = "本月已用";
    public const string UsageLeft = "剩餘";
    public const string UsageUnit = "字";
    public const string UsageUnknown = "—";

    public const string LastTitle = "最近一句";
    public const string LastEmpty = "還沒有。按兩下 Ctrl 說說看。";

    public const string PermTitle = "語聲需要確認麥克風權限";
    public const string PermBody = "Windows 的隱私設定擋住了麥克風。請到「設定 → 隱私權與安全性 → 麥克風」，打開「麥克風存取」與「讓傳統型應用程式存取麥克風」，再回到這裡按「重新檢查」。";
    public const string PermOpen = "打開麥克風隱私設定";
    public const string PermRecheck = "重新檢查";

    public const string MineTitle = "我的";
    public const string MineRecentSub = "只存在這台電腦，最多保留 20 筆或 24 小時";
    public const string UnsentTag = "未送達";
    public const string ShowAll = "顯示全部";
    public const string Collapse = "收合";
    public const string Expand = "展開";

    public const string PlanTitle = "月費方案";
    public const string GuideTitle = "在 iPhone 訂閱";
    public const string GuideBody = "用 iPhone 相機掃描，下載語聲 App。";
    public const string GuideTitleAndroid = "在安卓手機訂閱";
    public const string GuideBodyAndroid = "用安卓手機掃描，下載語聲 App。";
    public const string OpenPlay = "在 Google Play 開啟";
    public const string OpenStore = "在 App Store 開啟";
    public const string CopyLink = "複製連結";
    public const string EnlargeQr = "放大 QR";
    public const string MineUsagePlan = "我的方案";
    public const string UsageLoading = "讀取中…";
    public const string UsageUnavailable = "暫時無法取得";

    public const string WeekTitle = "上週成果";
    public const string WeekTyping = "手打要花";
    public const string WeekSpent = "你只花了";
    public const string WeekSaved = "加入以來累計省下";

    public const string SettingsTitle = "設定";
    public const string SpeakCard = "說話";
    public const string RecKey = "錄音按鍵";
    public const string RecKeyValue = "按兩下 Ctrl（固定）";
    public const string EndModeLabel = "錄音結束方式";
    public const string EndPause = "停頓自動送出";
    public const string EndCtrl = "手動送出（按 Ctrl）";
    public const string EndBoth = "兩種都開";
    public const string EndCtrlNote = "不會自動停頓送出";
    public const string PauseSecLabel = "停頓幾秒送出";

    public const string ScriptLabel = "輸出文字";
    public const string ScriptHant = "繁體";
    public const string ScriptHans = "简体";
    public const string SubtitlesLabel = "講話時顯示字幕";
    public const string SubtitlesSub = "錄音浮條上即時顯示字幕。\n講完停一下，正式結果會放進游標所在的輸入框或對話窗。";
    public const string StyleCard = "排版";
    public const string StyleSub = "說完話之後，文字怎麼整理";
    public const string StyleChat = "聊天";
    public const string StyleNormal = "一般";
    public const string StyleChatDesc = "像平常說話，語氣照留";
    public const string StyleChatEx = "欸欸欸欸欸，你作業寫完了沒啦？";
    public const string StyleNormalDesc = "去掉口頭禪，長話自動分段";
    public const string StyleNormalEx = "欸，你作業寫完了沒啦？";
    public const string PlaceCard = "放字方式";
    public const string AutoStartLabel = "開機自動啟動語聲";
    public const string AutoCheckLabel = "自動檢查更新";
    // 更新卡
    public const string UpdateNewVersion = "新版本 %@";
    public const string UpdateNow = "立即更新";
    public const string UpdateSkip = "略過此版";
    public const string UpdateLater = "稍後";
    public const string UpdateDownloading = "下載中…";
    public const string UpdateFailed = "更新失敗，請稍後再試";
    public const string UpdateWaitRecording = "錄音中不會更新，說完話才會安裝。";
    public const string UpdateManual = "更新沒反應？到%@手動下載";
    public const string UpdateSite = "官網下載頁";
    public const string UpdateManualUrl = "https://sydaro.app/voiceinput/win/";
    public const string PlaceBody = "先直接放進游標；網頁類的 App 改用貼上，0.8 秒後把你原本的剪貼簿還原。游標不在輸入框時，結果先留在浮條上。";

    public const string LangCard = "介面語言";
    public const string LangSub = "畫面和說話都用這個語言";
    // 語言切換
    public const string OutLangCard = "輸出語言";
    public const string OutLangSub = "系統匣圖示的左鍵，依序切換這裡勾選的項目";
    /// <summary>
    /// OutLangCount and OutLangOrderTitle each carry one %@ slot, for the checked count and the
    /// switching order.
    /// </summary>
    public const string OutLangCount = "已勾 %@ 項";
    public const string OutLangOrderTitle = "切換順序：%@";
    public const string OutLangOrigNote = "說什麼寫什麼，不翻譯";
    public const string OutLangNone = "一個都沒勾：不翻譯";
    public const string OutLangOne = "只勾了一種語言：固定輸出這個語言，左鍵不會切換";

    public const string AppearCard = "外觀與啟動";
    public const string AppearSystem = "跟隨系統";
    public const string AppearLight = "淺色";
    public const string AppearDark = "深色";

    public const string PrivacyCard = "隱私與權限";
    public const string RerunRow = "重新跑一次設定引導";
    public const string RerunBtn = "開始 ›";

    public const string HelpTitle = "使用說明";
    public const string HelpSub = "三步就會用。";
    public const string FaqTitle = "常見問題";
    public const string Feedback = "意見回饋";

    public const string DeviceCodeLabel = "裝置代碼";
    public const string DeviceCodeNone = "連線後顯示";
    public const string DeviceCodeCopyHint = "（點一下裝置代碼可複製）";

    public const string SiteText = "sydaro.app/voiceinput";
    public const string SiteUrl = "https://sydaro.app/voiceinput";
    public const string MailTo = "support@sydaro.app";
    public const string MailSubject = "語聲 AI 輸入法 意見回饋";
    public const string MailNoClientTitle = "找不到郵件 App";
    public const string MailNoClientBody = "請用任何信箱寄信到下面這個地址：";
    public const string MailCopyAddr = "複製信箱";
    public const string MailCopyDiag = "複製診斷資訊";
    public const string MailOpenGmail = "用 Gmail 開啟";
    public const string MailOpenOutlook = "用 Outlook.com 開啟";
    public const string MailOpenYahoo = "用 Yahoo 開啟";
    public const string MailHint = "（請在這裡寫下你的意見）";

    public const string OnbWindowTitle = "語聲 — 設定";
    public const string OnbBack = "上一步";
    public const string OnbNext = "下一步";
    public const string OnbSkip = "略過";
    public const string OnbStart = "開始使用";
    /// <summary>
    /// Matches the four onboarding screens described by the Onb1 to Onb4 string groups below, so a
    /// change in step count needs a matching group of strings.
    /// </summary>
    public const int OnbSteps = 4;

    // 把圖示固定到工作列怎麼做（v0.5.8）
    public const string PinGuideTitle = "把語聲圖示固定在右下角";
    public const string PinGuideBody1 = "Windows 會把新圖示收進工作列右下角的「^」裡。點「^」，把語聲的麥克風圖示拖到工作列上，之後隨時看得到語聲的狀態。";
    public const string PinGuideBody2 = "也可以按下面的按鈕，到工作列設定打開「語聲」的開關。Windows 11 在「其他系統匣圖示」，Windows 10 在「選取要在工作列上顯示的圖示」。";
    public const string PinGuideStay = "此版起請不要再換資料夾位置，也不要改檔名，圖示的固定設定才會一直保留。";
    public const string PinGuideOpen = "打開工作列設定";
    public const string PinGuideOk = "知道了";
    public const string Onb1Title = "歡迎使用語聲";
    public const string Onb1Sub = "不用鍵盤，用講的比較快。";
    public const string Onb1KeyGlyph = "Ctrl Ctrl";
    public const string Onb1CardATitle = "按兩下 Ctrl，開始說話";
    public const string Onb1CardABody = "講完停一下，字就自動放進你正在打字的地方。\nLINE、郵件、記事本、瀏覽器都可以。";
    public const string Onb1CardBTitle = "講完就整理好";
    public const string Onb1CardBBody = "標點、去掉「嗯、那個」、中英混著講，都幫你整理好。";
    public const string Onb2Title = "語音會送到雲端辨識";
    public const string Onb2Sub = "跟 iPhone 版同一份同意文字。";
    public const string Onb3Title = "給語聲麥克風權限";
    public const string Onb3Sub = "打勾就能下一步。";
    public const string Onb3Row = "麥克風";
    public const string Onb3RowBody = "聽你說話。只在你按兩下 Ctrl 之後才錄。";
    public const string Onb3Open = "打開麥克風隱私設定";
    public const string Onb3Recheck = "重新檢查";
    public const string Onb3Foot = "授權後按「重新檢查」會自動打勾。Windows 沒有其他權限要開，只要麥克風開著就能用。";
    public const string Onb3NeedMic = "麥克風要開";
    public const string Onb4Title = "試一次";
    public const string Onb4Sub = "一次確認熱鍵、麥克風、辨識、放字都正常。";
    public const string Onb4Hint = "點一下下面的框，按兩下 Ctrl，說「測試一下」。";
    public const string Onb4NoHotkey = "按兩下 Ctrl 沒反應？確認沒有其他軟體也在聽 Ctrl 連按，或重開語聲。";
    public const string Onb4NoSound = "沒收到聲音？確認麥克風權限，或換一支麥克風。";
    public const string Onb4Waiting = "等一下辨識結果…；沒網路會在浮條上說明。";
    public const string Onb4NoText = "辨識好了但字沒進框：點一下框再試一次。";
    public const string Onb4AllOk = "全部正常！設定都在右下角系統匣的語聲圖示裡（關掉視窗語聲還在）。";

    /// <summary>
    /// Gathers the auto-check label with all nine update-card constants, ten entries in all; a new
    /// update string is part of this group only if it is added here too.
    /// </summary>
    public static readonly string[] UpdateTexts = {
        AutoCheckLabel,
        UpdateNewVersion, UpdateNow, UpdateSkip, UpdateLater,
        UpdateDownloading, UpdateFailed, UpdateWaitRecording,
        UpdateManual, UpdateSite
    };
    /// <summary>
    /// This groups the output-language strings into one list.
    /// </summary>
    public static readonly string[] OutLangTexts = {
        OutLangSub, OutLangCount, OutLangOrderTitle, OutLangOrigNote,
        OutLangNone, OutLangOne
    };

    /// <summary>
    /// Only the first two how-to steps are fixed pairs; Step3 builds a third (Title, Body) pair
    /// that depends on the end mode.
    /// </summary>
    public static readonly (string title, string body)[] Steps =
    {
        ("按兩下 Ctrl", "在任何可以打字的地方：LINE、郵件、記事本、瀏覽器。"),
        ("說話", "畫面下方出現錄音條。中英混著講也可以，「嗯、那個」會自動拿掉。"),
    };

    /// <summary>
    /// Each tuple pairs a question with its answer; the five pairs are stored as written and are
    /// not passed through Loc here.
    /// </summary>
    public static readonly (string q, string a)[] Faq =
    {
        ("按兩下 Ctrl 沒反應？", "兩下要快，中間不要按別的鍵。如果有其他軟體也在聽 Ctrl 連按（部分輸入法、遊戲軟體），請先關掉。以系統管理員身分執行的視窗，語聲放不進字，結果會留在浮條上讓你複製。"),
        ("字沒有放進去？", "游標要在可以打字的地方。真的放不進去時，結果仍在首頁「最近一句」，可以按複製。"),
        ("沒有聲音、麥克風開不起來？", "到 Windows「設定 → 隱私權與安全性 → 麥克風」，打開「麥克風存取」與「讓傳統型應用程式存取麥克風」；也可以在首頁的「麥克風」標籤點一下檢查。"),
        ("沒有網路時講的話會怎樣？", "會先存起來，連上網路後自動辨識，結果放進「我的 → 最近的聽寫」，可以複製。也可以按浮條上的「重送」馬上再試。"),
        ("關掉視窗後語聲不見了？", "關掉視窗只會縮到右下角的系統匣，語聲還在執行。點系統匣的語聲圖示就能再開；看不到圖示時，點工作列右下角的「^」展開。要結束請在圖示上按右鍵選「結束」。"),
    };

    /// <summary>
    /// PinGuideStay is kept in its own array, apart from the other pin-guide strings.
    /// </summary>
    public static readonly string[] PinGuideTexts = { PinGuideTitle, PinGuideBody1, PinGuideBody2, PinGuideOpen };
    public static readonly string[] PinGuideStayTexts = { PinGuideStay };
    /// <summary>
    /// Four labels, one for each check named in Onb4Sub: hotkey, microphone, recognition and
    /// placing text at the cursor.
    /// </summary>
    public static readonly string[] Onb4Checks = { "熱鍵", "麥克風", "辨識", "放進游標" };

    /// <summary>
    /// Being expression-bodied, it is recomputed on each read by prefixing the display version with
    /// "v".
    /// </summary>
    public static string SidebarVersion => "v" + AppVersion.Display;

    /// <summary>
    /// Hours 5–10 give the morning greeting and 11–16 the afternoon one. Every other hour,
    /// including 0–4 and any out-of-range value, gives the evening one, so hour 4 yields the
    /// evening text.
    /// </summary>
    public static string Greeting(int hour) => Loc.T(hour >= 5 && hour <= 10 ? "早安" : hour >= 11 && hour <= 16 ? "午安" : "晚上好");
    public static string ShowAllN(int n) => Loc.F("顯示全部（%@ 筆）", n);
    /// <summary>
    /// The plan name is itself looked up through Loc.T before insertion: a subscribed user sees the
    /// monthly-plan title, and anyone else sees the free-plan name.
    /// </summary>
    public static string PlanNow(bool subscribed) => Loc.F("目前：%@。訂閱請在 iPhone 或安卓手機的語聲 App 購買。", Loc.T(subscribed ? PlanTitle : "免費方案"));
    /// <summary>
    /// Both numbers use the N0 format, which writes whole numbers with the current culture's group
    /// separator; 12345 and 50000 give "12,345 / 50,000" under an English culture.
    /// </summary>
    public static string UsageUsedOf(long used, long limit) => Loc.F("%@ / %@ 字", used.ToString("N0"), limit.ToString("N0"));
    public static string UsageRefill(string date) => Loc.F("%@ 補滿", date);
    public static string UsageLeftN(long n) => Loc.F("剩 %@ 字", n.ToString("N0"));
    public static string WeekUp(long pct) => Loc.F("比前一週 ↑%@%", pct);
    /// <summary>
    /// Values of 60 and above split into hours and leftover minutes, and the minute part is dropped
    /// when it is zero: 120 gives 2 hours and 135 gives 2 hours 15 minutes. Anything under 60,
    /// negatives included, stays in minutes.
    /// </summary>
    public static string Minutes(long m) => m >= 60 ? (m % 60 == 0 ? Loc.F("%@ 小時", m / 60) : Loc.F("%@ 小時 %@ 分", m / 60, m % 60)) : Loc.F("%@ 分鐘", m);
    /// <summary>
    /// The number is embedded in the string before lookup, so each seconds value is a distinct
    /// lookup string.
    /// </summary>
    public static string Sec(int n) => Loc.T($"{n} 秒");
    /// <summary>
    /// Pause mode says a second double Ctrl sends at once. Ctrl mode has no pause timer and ignores
    /// sec. Any other mode value falls to the last branch, which keeps the pause timer but sends
    /// with a single Ctrl press.
    /// </summary>
    public static (string Title, string Body) Step3(Core.Settings.EndMode m, int sec) => m == Core.Settings.EndMode.Pause ? (Loc.T("停一下"), Loc.F("停 %@ 秒自動送出，字放進游標處。想馬上送：再按兩下 Ctrl。不要了：按 Esc。", sec)) : m == Core.Settings.EndMode.Ctrl ? (Loc.T("按一下 Ctrl"), Loc.T("說完按一下 Ctrl 就送出，字放進游標處。不要了：按 Esc。")) : (Loc.T("停一下"), Loc.F("停 %@ 秒自動送出，字放進游標處。想馬上送：按一下 Ctrl。不要了：按 Esc。", sec));
    /// <summary>
    /// Puts the product name for the current language, a full-width space, the localized version
    /// label and the display version on one line.
    /// </summary>
    public static string VersionLine => $"{MailText.Product(Loc.Current)}　{Loc.T("版本")} {AppVersion.Display}";

    public static string MailSubjectFor(string code) => MailText.Subject(code);
    /// <summary>
    /// Builds five CRLF-separated lines (product and version, device code, model, system,
    /// language), with each label and colon localized for code. OrNone replaces any field that is
    /// null, empty or whitespace with the not-available text.
    /// </summary>
    public static string MailDiag(string deviceCode, string osVersion, string model = "", string langName = "繁體中文", string code = "zh") =>
        $"App{MailText.Colon(code)}{MailText.Product(code)} {AppVersion.Display}\r\n{MailText.LabelDevice(code)}{MailText.Colon(code)}{OrNone(deviceCode, MailText.NotAvailable(code))}\r\n{MailText.LabelModel(code)}{MailText.Colon(code)}{OrNone(model, MailText.NotAvailable(code))}\r\n{MailText.LabelSystem(code)}{MailText.Colon(code)}{OrNone(osVersion, MailText.NotAvailable(code))}\r\n{MailText.LabelLang(code)}{MailText.Colon(code)}{OrNone(langName, MailText.NotAvailable(code))}";
    /// <summary>
    /// Places the hint first, then three CRLFs that leave two blank lines for the user's message,
    /// then the divider and the diagnostic block.
    /// </summary>
    public static string MailBody(string deviceCode, string osVersion, string model = "", string langName = "繁體中文", string code = "zh") =>
        MailText.Hint(code) + "\r\n\r\n\r\n" + MailText.Divider(code) + "\r\n" + MailDiag(deviceCode, osVersion, model, langName, code);
    /// <summary>
    /// Subject and body are each escaped with Uri.EscapeDataString, so spaces, CRLFs and non-ASCII
    /// text become percent-encoded and cannot break the query string; the address itself is
    /// appended unescaped.
    /// </summary>
    public static string MailtoUri(string deviceCode, string osVersion, string model = "", string langName = "繁體中文", string code = "zh") =>
        "mailto:" + MailTo + "?subject=" + Uri.EscapeDataString(MailSubjectFor(code)) + "&body=" + Uri.EscapeDataString(MailBody(deviceCode, osVersion, model, langName, code));

    /// <summary>
    /// A null info falls back to FeedbackInfo.Empty. The diagnostic-code line is added only when
    /// diagCode has non-whitespace content, and the code is trimmed first, so " ab12 " becomes
    /// "ab12".
    /// </summary>
    public static string FeedbackDiag(string code = "zh", FeedbackInfo? info = null, string? diagCode = null)
    {
        info ??= FeedbackInfo.Empty;
        var d = MailDiag(info.DeviceCode, info.OsVersion, info.Model, info.LangName, code);
        return string.IsNullOrWhiteSpace(diagCode) ? d : d + "\r\n" + MailText.LabelDiag(code) + MailText.Colon(code) + diagCode.Trim();
    }
    /// <summary>
    /// Uses the same layout as MailBody, but with FeedbackDiag's block, so the optional diagnostic
    /// code appears at the end.
    /// </summary>
    public static string FeedbackBody(string code = "zh", FeedbackInfo? info = null, string? diagCode = null) =>
        MailText.Hint(code) + "\r\n\r\n\r\n" + MailText.Divider(code) + "\r\n" + FeedbackDiag(code, info, diagCode);
    /// <summary>
    /// Mirrors MailtoUri with the same subject but the feedback body.
    /// </summary>
    public static string FeedbackMailtoUri(string code = "zh", FeedbackInfo? info = null, string? diagCode = null) =>
        "mailto:" + MailTo + "?subject=" + Uri.EscapeDataString(MailSubjectFor(code)) + "&body=" + Uri.EscapeDataString(FeedbackBody(code, info, diagCode));

    /// <summary>
    /// Null counts as missing too, since string.IsNullOrWhiteSpace returns true for null.
    /// </summary>
    internal static string OrNone(string s, string none) => string.IsNullOrWhiteSpace(s) ? none : s;
}
