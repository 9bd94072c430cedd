namespace VoiceInput.App;

/// <summary>主視窗左欄的分頁。</summary>
public enum MainTab { Home, Mine, Settings, Help, Contact }
