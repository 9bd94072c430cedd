/*
 * Settings choices for appearance, end mode, script and writing style.
 */
namespace VoiceInput.Core.Settings;

public enum AppearanceKind { System, Light, Dark }

public enum EndMode { Pause, Ctrl, Both }

public enum ScriptKind { Hant, Hans }

public enum StyleKind { Chat, Normal }
