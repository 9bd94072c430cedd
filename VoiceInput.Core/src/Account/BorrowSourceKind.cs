namespace VoiceInput.Core.Account;

/// <summary>借用額度的帳號來源。</summary>
public enum BorrowSourceKind { None, Apple, Google }
