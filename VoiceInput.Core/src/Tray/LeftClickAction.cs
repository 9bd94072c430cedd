using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Tray;

/// <summary>系統匣圖示左鍵的動作。</summary>
public enum LeftClickAction { OpenMain, Cycle, ShowMenu, BusyHint }
