namespace VoiceInput.Core.Tray;

/// <summary>系統匣圖示狀態。</summary>
public enum TrayState { Idle, Recording, Thinking, Paused }
