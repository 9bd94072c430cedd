/*
 * Enumerations for settings choices: stopping, transcription backend, compute device, text
 * insertion, cloud dictation style, hotkey activation and statistics ranges.
 */
namespace VoiceInput.Core;

public enum StopMode
{
    /// <summary>
    /// Manual is listed first, so it is the zero value an unset StopMode takes.
    /// </summary>
    Manual,
    AutoSilence,
}

public enum TranscriptionMode
{
    Cloud,
    Local,
}

public enum LocalComputeDevice
{
    Gpu,
    Cpu,
}

public enum InsertMode
{
    Paste,
    Type,
}

public enum CloudDictationStyle
{
    Normal,
    Live,
}

public enum DictateActivationMode
{
    Toggle,
    Hold,
}

/// <summary>Usage statistics aggregation ranges.</summary>
public enum UsageStatsRange
{
    Daily,
    Weekly,
    Monthly,
    YearToDate,
    AllTime,
}
