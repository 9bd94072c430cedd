namespace VoiceInput.Core.Diag;

public static class ContactEntry
{
    /// <summary>
    /// This sets the sidebar contact entry to open the contact page.
    /// </summary>
    public const ContactSidebarAction SidebarAction = ContactSidebarAction.OpenContactPage;
    public const bool HelpPageHasFeedbackButton = false;
}

public enum ContactSidebarAction { OpenContactPage, OpenMailDirectly }

public enum DiagOutcome { Ok, RateLimited, Offline, Failed, DiagOff }
