namespace VoiceInput.Core.Device;

/// <summary>
/// Three-way result for a secret read (design 6.1, F2 two-state fallback).
///
/// Keeping NotFound separate from Error is what stops a transient keychain or
/// plugin failure from being treated as a brand-new anonymous identity.
/// </summary>
public readonly record struct SecretRead(SecretReadStatus Status, string? Value = null);
