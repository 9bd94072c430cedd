/*
 * Maps each property to a short JSON claim key through System.Text.Json attributes, and gives the
 * string properties empty-string defaults.
 */
using System.Text.Json.Serialization;

namespace VoiceInput.Core;

/// <summary>Claims carried by a locally issued license token.</summary>
public sealed class LocalLicensePayload
{
    /// <summary>
    /// The JSON key comes from the attribute, so renaming a property leaves the serialized token
    /// format unchanged.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; set; }

    [JsonPropertyName("sub")]
    public string Subject { get; set; } = "";

    [JsonPropertyName("iat")]
    public long IssuedAt { get; set; }

    [JsonPropertyName("exp")]
    public long ExpiresAt { get; set; }

    [JsonPropertyName("plan")]
    public string Plan { get; set; } = "";

    [JsonPropertyName("local")]
    public bool Local { get; set; }

    [JsonPropertyName("tok")]
    public string TokenFingerprint { get; set; } = "";
}
