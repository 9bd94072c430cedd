using System.Windows;

namespace VoiceInput.App;

/// <summary>A single user-visible warning: text + optional action button.</summary>
internal sealed record Warning(string Text, string? Button = null, Action? Action = null);
