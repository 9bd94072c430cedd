namespace VoiceInput.Core.Account;

/// <summary>主視窗「用別人的金鑰」一行的狀態。</summary>
public enum BorrowStatus
{
    /// <summary>未向伺服器確認 → 「用量 查詢中」。</summary>
    Unknown,
    /// <summary>伺服器明確回 borrow=none:沒借任何人的額度。</summary>
    NotBorrowing,
    /// <summary>目前這把 key 就是借來的(有效)。</summary>
    Active,
    /// <summary>這把 key 借自的池已被取消。</summary>
    PoolInvalid,
    /// <summary>沒得借。</summary>
    NothingToBorrow,
    /// <summary>在 standby(等被借)。</summary>
    Standby,
    /// <summary>出借方關掉了分享。</summary>
    LenderUnlinked,
    /// <summary>你自己這把就在池裡,不能借自己。</summary>
    SelfHolder,
    /// <summary>error(網路/timeout/auth/bad response)。</summary>
    Error,
}
