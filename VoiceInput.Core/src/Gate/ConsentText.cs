/*
 * Fixed Chinese strings for the cloud-recognition consent screen and its settings toggle. They
 * cover the headline, two body paragraphs, the privacy link label and target, decline and accept
 * buttons, and both toggle states.
 */
namespace VoiceInput.Core.Gate;

/// <summary>雲端辨識同意畫面的文字。</summary>
public static class ConsentText
{
    public const string Headline = "語音會送到雲端辨識";
    public const string Body = "允許語聲將你的語音、辨識文字、詞庫和修改的句子傳送至第三方 AI 服務處理。";
    public const string Body2 = "你的語音和辨識文字，我們的伺服器處理完就刪除；合作的 AI 服務商可能依其條款保存一段時間。";
    public const string PrivacyLink = "完整隱私權政策 ›";
    public const string PrivacyUrl = "https://voiceinput.example/privacy";
    public const string Note = "不同意就不會錄音或傳送，語音輸入無法使用。之後可以到主視窗的「設定」重新選擇。";
    public const string Decline = "不同意";
    public const string Accept = "同意並繼續";
    public const string ToggleOn = "已同意 · 改成不同意";
    public const string ToggleOff = "未同意 · 改成同意";
    public const string SettingRow = "語音送雲端辨識";
}
