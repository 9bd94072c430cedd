namespace VoiceInput.Core.Account;

/// <summary>刪除帳號資料的進度。</summary>
public enum DeleteProgress { None, Deleting, Failed }
