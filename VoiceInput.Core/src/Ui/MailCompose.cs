namespace VoiceInput.Core.Ui;

/// <summary>
/// 組網頁郵件（Gmail / Outlook / Yahoo）的撰寫連結，預填收件人、主旨與內文。
/// 各欄位以百分比編碼（空白 → %20、非 ASCII → UTF-8 % 編碼），不含 ? & = # + % 會被誤判；
/// 換行統一成 \n 再編碼，讀端看到一致結果。
/// </summary>
public static class MailCompose
{
    /// <summary>以百分比編碼把字串編進 URL。空白 → %20（而非 '+'）、非 ASCII → UTF-8 逐 byte % 編碼。</summary>
    public static string Enc(string? s) => Uri.EscapeDataString((s ?? "").Replace("\r\n", "\n").Replace("\r", "\n"));

    /// <summary>組出目標網頁郵件的 compose URL。body 照收不進主旨的欄位。</summary>
    public static string Url(WebMail w, string to, string subject, string body) => w switch
    {
        WebMail.Gmail => $"https://mail.google.com/mail/?view=cm&fs=1&to={Enc(to)}&su={Enc(subject)}&body={Enc(body)}",
        WebMail.Outlook => $"https://outlook.live.com/mail/0/deeplink/compose?to={Enc(to)}&subject={Enc(subject)}&body={Enc(body)}",
        _ => $"https://compose.mail.yahoo.com/?to={Enc(to)}&subject={Enc(subject)}&body={Enc(body)}",
    };
}
