namespace VoiceInput.Core.Delivery;

/// <summary>
/// What the ball and the result card show for each delivery outcome (design 6.2).
/// These are pure text contracts: this class pins the wording.
/// </summary>
public static class DeliverText
{
    // The three held-state titles from design 6.2 — each must say what happened
    // and where the text went (alternative result: none of these may be a formal error).
    public const string TitleNotEditable = "游標不在輸入框，先幫你留著（也已複製）";
    public const string TitleUnsure = "沒能確定貼上成功，結果已存到剪貼簿";
    public const string TitlePassword = "這是密碼欄，沒有貼上，結果已存到剪貼簿";

    public const string DefaultHint = "點輸入框後按「貼上」或 Ctrl+V";
    public const string StillNotEditable = "還是不在輸入框：先點一下要打字的地方，再按「貼上」";
    public const string NoteElevated = "對方程式以系統管理員身分執行，語聲無法代貼，請按 Ctrl+V";

    public const string Paste = "貼上";
    public const string Copy = "複製";
    public const string Copied = "已複製";
    public const string Sent = "已送出";
    public const string ResentPasted = "重送成功，已貼上";

    /// <summary>
    /// Every reason that is neither NotEditable nor Password, including Elevated, uses the unsure
    /// title.
    /// </summary>
    public static string Title(HeldReason r) => r switch
    {
        HeldReason.NotEditable => TitleNotEditable,
        HeldReason.Password => TitlePassword,
        _ => TitleUnsure,
    };

    /// <summary>The note shown when nothing more specific applies (design 6.2).</summary>
    public static string? DefaultNote(HeldReason r) => r switch
    {
        HeldReason.Elevated => NoteElevated,
        _ => null,
    };
}
