/*
 * Holds fixed base addresses for the service API, the account and pricing pages and release
 * downloads, as compile-time constants.
 */
namespace VoiceInput.Core;

/// <summary>Shared, non-secret defaults.</summary>
public static class VoiceInputDefaults
{
    public const string ProductionApiBaseUrl = "https://voiceapp.example";
    public const string AccountUrl = "https://voiceapp.example/account";
    public const string PricingUrl = "https://voiceapp.example/pricing";
    public const string ReleasesBaseUrl = "https://releases.voiceapp.example";
}
