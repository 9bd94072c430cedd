namespace VoiceInput.Core.Recent;

/// The panel's 清除全部 refuses while a transcription is waiting/resending or any item is busy.
public static class RecentGuard
{
    /// <summary>
    /// Any single flag blocks clearing.
    /// </summary>
    public static bool ClearBlocked(bool waiting, bool resending, bool anyItemBusy)
        => waiting || resending || anyItemBusy;
}
