namespace VoiceInput.Core;

/// <summary>
/// Maps plan + foreverFounder to a signed-in account display label.
/// Server remains authoritative for hosted entitlement; the local flag is used only when
/// signed-in hosted sync is unavailable and local licensing already grants lifetime-class access.
/// </summary>
public static class AccountLabel
{
    public const string FounderOnly = "Forever Founder's - Unlimited local";
    public const string FounderBadge = "Forever Founder's";

    /// <summary>
    /// Returns a human-readable tier+badge string, or empty when <paramref name="plan"/> is unknown.
    /// </summary>
    /// <param name="plan">Hosted/account plan from the signed-in entitlement sync.</param>
    /// <param name="foreverFounder">
    /// null = signed-out or legacy-cache fallback.
    /// Pass the local flag only when <paramref name="localEntitled"/> is true and
    /// <paramref name="plan"/> is not a paid plan (pro/lifetime). When the hosted signed-in entitlement
    /// returns foreverFounder explicitly, pass that value instead.
    /// Server-returned plan always wins over local licensing.
    /// </param>
    /// <param name="localEntitled">True when local licensing currently grants lifetime-class access.</param>
    public static string Build(string plan, bool? foreverFounder, bool localEntitled)
    {
        // Null or blank plan becomes empty, which falls through to the default arms below, so an
        // unknown plan yields FounderOnly when founder status applies and an empty label
        // otherwise.
        var p = plan?.Trim().ToLowerInvariant() ?? "";

        // An explicit server value, true or false, always wins; the local licence is consulted
        // only when foreverFounder is null, and never on top of a paid plan.
        var effective = foreverFounder ??
            (localEntitled && !LocalLicense.IsPaidLocalPlan(p));

        if (effective)
        {
            // Free and beta plans carry no tier prefix here, so a free founder shows only the
            // founder label.
            return p switch
            {
                "pro" => "Pro - " + FounderBadge,
                "lifetime" => "Lifetime - " + FounderBadge,
                _ => FounderOnly
            };
        }

        // Unknown plans return empty so callers can hide the label rather than show a guessed
        // tier.
        return p switch
        {
            "pro" => "Pro",
            "free" => "Free",
            "beta" => "Beta",
            "lifetime" => "Lifetime",
            _ => ""
        };
    }
}
