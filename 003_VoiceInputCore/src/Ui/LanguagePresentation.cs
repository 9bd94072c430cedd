using System.Text.Json;
using VoiceInput.Core.Settings;

namespace VoiceInput.Core.Ui;

public enum WebMail { Gmail, Outlook, Yahoo }

/// <summary>輸出語言勾選的提示。</summary>
public enum OutHint { NoneChecked, OnlyOneLanguage, Order }
