/*
 * Holds an access check's outcome: validity, email, plan, founder flag.
 */
namespace VoiceInput.Core;

public sealed record AccessVerificationResult(
    bool Valid,
    string Email = "",
    string Plan = "",
    bool? ForeverFounder = null);
