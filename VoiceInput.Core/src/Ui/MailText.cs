/*
 * Builds each part of the feedback email in the user's interface language. Most parts translate a
 * shared UI or diagnostics string through Loc.TIn. The colon differs by language, and the divider
 * and the not-available text are fixed.
 */
namespace VoiceInput.Core.Ui;

/// <summary>意見回饋郵件的各段文字，依介面語言（code）翻譯；缺譯文時退回原句。</summary>
public static class MailText
{
    /// <summary>
    /// Each label reuses an existing UI or diagnostics string, so the email matches the wording
    /// shown on screen.
    /// </summary>
    public static string Product(string code) => Loc.TIn(code, UiText.BrandFull);
    public static string Subject(string code) => Loc.TIn(code, UiText.MailSubject);
    /// <summary>中日文用全形冒號，其餘用 ": "。</summary>
    public static string Colon(string code) => code is "zh" or "zh-Hans" or "ja" ? "：" : ": ";
    public static string LabelDevice(string code) => Loc.TIn(code, UiText.DeviceCodeLabel);
    public static string LabelModel(string code) => Loc.TIn(code, Diag.DiagText.ComputerModel);
    public static string LabelSystem(string code) => Loc.TIn(code, Diag.DiagText.OsVersion);
    public static string LabelLang(string code) => Loc.TIn(code, UiText.LangCard);
    public static string LabelDiag(string code) => Loc.TIn(code, Diag.DiagText.CodeLabel);
    public static string NotAvailable(string code) => UiText.UsageUnknown;
    public static string Hint(string code) => Loc.TIn(code, UiText.MailHint);
    public static string Divider(string code) => "— — — — — — — — — —";
}
