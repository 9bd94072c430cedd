namespace VoiceInput.Core.Tray;

/// <summary>系統匣圖示的識別方式。</summary>
public enum TrayIdentity { None, Guid, HwndUid }
