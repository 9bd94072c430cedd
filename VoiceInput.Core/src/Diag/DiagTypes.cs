/*
 * Fixed contact-entry choices: the sidebar opens the contact page rather than mail, and the help
 * page has no feedback button. Also defines the diagnostic send outcomes.
 */
namespace VoiceInput.Core.Diag;

public static class ContactEntry
{
    public const ContactSidebarAction SidebarAction = ContactSidebarAction.OpenContactPage;
    public const bool HelpPageHasFeedbackButton = false;
}

public enum ContactSidebarAction { OpenContactPage, OpenMailDirectly }

public enum DiagOutcome { Ok, RateLimited, Offline, Failed, DiagOff }

/// <summary>一次傳送的結果：Code 為顯示用代碼（失敗時為空），Dup 表示伺服器看過這份報告，Status 為 HTTP 狀態（沒有回應為 0）。</summary>
public sealed record DiagResult(DiagOutcome Outcome, string Code, bool Dup, int Status);
