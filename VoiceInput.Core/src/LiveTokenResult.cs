/*
 * Immutable record grouping a live token with its WsUrl and Mode strings.
 */
namespace VoiceInput.Core;

public sealed record LiveTokenResult(string Token, string WsUrl, string Mode);
