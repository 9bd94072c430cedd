/*
 * Builds the borrowed-subscription display state from a parsed CloudAccountStatus. DecideSource
 * picks which account a subscription is borrowed from, and From and UsageLogLine both rely on it.
 * From then falls back through the Google borrow state, the Apple pool state, or not borrowing,
 * and finally may override the result to "nothing to borrow". BorrowErrorPolicy separately
 * classifies error codes so callers can hide or reinterpret them.
 */
using System.Text.Json;

namespace VoiceInput.Core.Account;

public sealed record BorrowDisplay(
    bool ShowGoogleLogin,
    bool ShowAppleLogin,
    BorrowSourceKind Source,
    BorrowStatus Status,
    string MessageKey,
    string? HintKey,
    bool Subscribed,
    string PlanKey,
    long? RemainingUnits,
    long? LimitUnits,
    DateTimeOffset? ExpiresAt,
    bool Developer,
    bool Stale,
    string? DetailKey = null)
{
    /// <summary>
    /// Active is only assigned in From when DecideSource found a source, so this is true exactly
    /// when a source kind exists.
    /// </summary>
    public bool IsBorrowing => Status == BorrowStatus.Active;

    /// <summary>
    /// BorrowSource takes precedence, then UnlockSource, then the GoogleBorrow flag; e.g.
    /// BorrowSource "x" with UnlockSource "apple_account" yields (Apple, "unlock_source"). The Why
    /// string is what UsageLogLine logs.
    /// </summary>
    public static (BorrowSourceKind Kind, string Why) DecideSource(CloudAccountStatus s)
    {
        BorrowSourceKind k = s.BorrowSource switch
        {
            "apple_account" => BorrowSourceKind.Apple,
            "google_account" => BorrowSourceKind.Google,
            _ => BorrowSourceKind.None
        };
        if (k != BorrowSourceKind.None) return (k, "borrow_source");
        if (s.UnlockSource == "apple_account") return (BorrowSourceKind.Apple, "unlock_source");
        if (s.UnlockSource == "google_account") return (BorrowSourceKind.Google, "unlock_source");
        if (s.GoogleBorrow) return (BorrowSourceKind.Google, "google_borrow");
        return (BorrowSourceKind.None, "none");
    }

    public static string UsageLogLine(CloudAccountStatus s)
    {
        // Maps the pool state onto a fixed set of tokens for the log; null or any unlisted value
        // becomes "other".
        string ps = s.AccountPoolState switch
        {
            "" => "empty",
            "none" => "none",
            "valid" => "valid",
            "invalid" => "invalid",
            _ => "other"
        };
        string src = DecideSource(s).Why;
        return $"usage ok linked={(s.AccountLinked ? 1 : 0)} pool={(s.AccountPool ? 1 : 0)} " +
            $"poolstate={ps} sub={(s.Subscribed ? 1 : 0)} src={src}";
    }

    public static BorrowDisplay From(
        CloudAccountStatus s,
        bool stale = false,
        bool nothingToBorrow = false,
        bool loggedIn = false,
        bool appleLogin = false)
    {
        bool showGoogle = s.GoogleLogin;
        bool showApple = s.AccountLogin;
        // An unparsed status yields Unknown with both login options hidden, keeping only the stale
        // flag.
        if (!s.Parsed)
        {
            return new BorrowDisplay(false, false, BorrowSourceKind.None, BorrowStatus.Unknown,
                "", null, false, "", null, null, null, false, stale);
        }
        var (kind, _) = DecideSource(s);
        BorrowStatus status;
        string msg;
        string? detail = null;
        string? hint = null;
        if (kind != BorrowSourceKind.None)
        {
            status = BorrowStatus.Active;
            msg = kind == BorrowSourceKind.Apple ? "已用 iPhone 訂閱解鎖" : "已用 Android 手機的訂閱解鎖";
        }
        else if (s.GoogleLinked && s.GoogleBorrowState is not ("" or "none" or "active"))
        {
            (status, msg) = (s.GoogleBorrowState ?? "") switch
            {
                "standby_apple" => (BorrowStatus.Standby, "目前使用 Apple 帳號的訂閱，Google 借用待命。"),
                "own_subscription" => (BorrowStatus.Standby, "這台電腦已有自己的訂閱，借用暫停待命。"),
                "lender_unlinked" => (BorrowStatus.LenderUnlinked, "那支手機已取消備份，請重新登入借用。"),
                "pool_invalid" => (BorrowStatus.PoolInvalid, "Android 手機上的訂閱目前無效。請在手機開一次語聲，再回來重試。"),
                "self_holder" => (BorrowStatus.SelfHolder, "這個裝置就是提供訂閱的裝置，不需要借用。"),
                "error" => (BorrowStatus.Error, "暫時查不到借用狀態，稍後再試（不影響使用）。"),
                _ => (BorrowStatus.Error, "暫時查不到借用狀態，稍後再試（不影響使用）。")
            };
        }
        else if (s.AccountLinked)
        {
            (status, msg) = (s.AccountPoolState ?? "") switch
            {
                "invalid" => (BorrowStatus.PoolInvalid, "iPhone 上的訂閱目前無效。請在 iPhone 開一次語聲，再回來重試。"),
                "none" => (BorrowStatus.NothingToBorrow, "這個 Apple 帳號下沒有可借用的訂閱。"),
                _ => (BorrowStatus.Standby, "這台電腦已有自己的訂閱，借用暫停待命。")
            };
        }
        else
        {
            status = BorrowStatus.NotBorrowing;
            msg = "目前沒有借用訂閱。";
        }
        // Applies only with no source, no own subscription and some login or link. With the
        // default nothingToBorrow=false, Standby, PoolInvalid and the other states are kept;
        // passing true forces NothingToBorrow for any of them.
        if (kind == BorrowSourceKind.None && !s.Subscribed
            && (loggedIn || s.AccountLinked || s.GoogleLinked)
            && (nothingToBorrow || status is BorrowStatus.NotBorrowing or BorrowStatus.NothingToBorrow))
        {
            status = BorrowStatus.NothingToBorrow;
            msg = "這個帳號還沒有可借用的訂閱";
            // Points to the iPhone app when an Apple login is in use or the Apple account is
            // linked, otherwise to the Google route.
            detail = appleLogin || s.AccountLinked
                ? "請在 iPhone 的語聲 App 訂閱"
                : "請在手機用同一個 Google 帳號登入並訂閱";
        }
        if (showApple || showGoogle)
        {
            hint = "可用 Apple 或 Google 帳號登入，共享你在手機上的訂閱。";
        }
        // Remaining and limit units are filled only when subscribed, and expiry only when
        // SubExpiresAtMs is positive.
        return new BorrowDisplay(
            showGoogle, showApple, kind, status, msg, hint,
            s.Subscribed, s.PlanKey,
            s.Subscribed ? s.PaidRemainingUnits : null,
            s.Subscribed ? s.PaidLimitUnits : null,
            s.Subscribed && s.SubExpiresAtMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(s.SubExpiresAtMs) : null,
            s.Developer,
            stale,
            detail);
    }
}

public static class BorrowErrorPolicy
{
    /// <summary>
    /// Not-found errors are hidden, and IsNothingToBorrow treats them, along with the two claim and
    /// borrow codes, as an empty borrow.
    /// </summary>
    public static bool ShouldShow(string? error) => error != "not_found" && error != "http_404";

    public static bool IsNothingToBorrow(string? error) =>
        error is "nothing_to_claim" or "nothing_to_borrow" or "not_found" or "http_404";
}
