using System.Text.Json;
using System.Text.Json.Serialization;
using VoiceInput.Core.Agent;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core;

public sealed class AppSettings
{
    /// <summary>Schema version for phrase/punctuation transform settings.</summary>
    public const int CurrentSettingsVersion = 1;

    /// <summary>Schema version for stop-mode defaults.</summary>
    public const int CurrentStopModeSettingsVersion = 1;

    /// <summary>Schema version for launch-session auto-start visibility.</summary>
    public const int CurrentAutoStartSettingsVersion = 1;

    /// <summary>
    /// Zero after loading an old file means the migration for that area has not run yet; compare
    /// against the matching Current constant.
    /// </summary>
    public int SettingsVersion { get; set; }
    public int StopModeSettingsVersion { get; set; }
    public int AutoStartSettingsVersion { get; set; }

    /// <summary>
    /// Null = unknown (signed out or legacy cache): use <see cref="AccountPlan"/> / local licence only,
    /// so a cached foreverFounder without explicit true cannot escalate a free cached account.
    /// true / false when hosted entitlement returns foreverFounder explicitly.
    /// Server plan (including free) remains authoritative for tier.
    /// </summary>
    public bool? AccountForeverFounder { get; set; }

    /// <summary>
    /// The plain token is never written to disk; only the encrypted copy below is persisted.
    /// </summary>
    [JsonIgnore]
    public string AccessToken { get; set; } = "";

    public string EncryptedAccessToken { get; set; } = "";

    /// <summary>
    /// Kept out of JSON like the access token; the encrypted field is the persisted form.
    /// </summary>
    [JsonIgnore]
    public string LocalLicense { get; set; } = "";

    public string EncryptedLocalLicense { get; set; } = "";

    public string AccountEmail { get; set; } = "";

    public string AccountPlan { get; set; } = "";

    public string ApiBaseUrl { get; set; } = "https://app.example";

    public string Language { get; set; } = "";

    public string SpellingPrompt { get; set; } = "";

    public string MicrophoneName { get; set; } = "";

    public InsertMode InsertMode { get; set; }

    public DictateActivationMode DictateActivationMode { get; set; }

    public bool ShowFloatingMicrophoneButton { get; set; }

    public TranscriptionMode TranscriptionMode { get; set; }

    /// <summary>Dictionary or Answer when using cloud dictation.</summary>
    public CloudDictationStyle CloudDictationStyle { get; set; }

    public bool LiveSmartEnabled { get; set; }

    /// <summary>CPU, NVIDIA CUDA, or Auto (try the graphics card first, fall back to CPU).</summary>
    public LocalComputeDevice LocalComputeDevice { get; set; }

    /// <summary>
    /// HotkeyId, HotkeyKeys and HotkeyLabel describe one binding and should be updated together;
    /// the label is display text only.
    /// </summary>
    public string HotkeyId { get; set; } = "CtrlWin";

    public int[] HotkeyKeys { get; set; } = Array.Empty<int>();

    public string HotkeyLabel { get; set; } = "Ctrl + Windows";

    public string[] GeminiLanguageCodes { get; set; } = Array.Empty<string>();

    public bool GamepadDictateEnabled { get; set; }

    public GamepadKind GamepadKind { get; set; }

    /// <summary>
    /// Negative index means no gamepad button is bound; GamepadBindConflict treats any negative
    /// button as never conflicting.
    /// </summary>
    public int GamepadButtonIndex { get; set; } = -1;

    /// <summary>
    /// Modifier entries that are negative or equal the primary button are ignored when comparing
    /// combos.
    /// </summary>
    public int[] GamepadButtonModifiers { get; set; } = Array.Empty<int>();

    public string GamepadButtonLabel { get; set; } = "";

    public int GamepadConfirmButtonIndex { get; set; } = -1;

    public int[] GamepadConfirmButtonModifiers { get; set; } = Array.Empty<int>();

    public string GamepadConfirmButtonLabel { get; set; } = "";

    public bool GamepadGameChatConfirmBeforeSend { get; set; }

    public int GamepadGameChatButtonIndex { get; set; } = -1;

    public int[] GamepadGameChatButtonModifiers { get; set; } = Array.Empty<int>();

    public string GamepadGameChatButtonLabel { get; set; } = "";

    public int GamepadCancelButtonIndex { get; set; } = -1;

    public int[] GamepadCancelButtonModifiers { get; set; } = Array.Empty<int>();

    public string GamepadCancelButtonLabel { get; set; } = "";

    public bool SlashCommandsEnabled { get; set; } = true;

    public bool SlashCommandsInDictation { get; set; }

    /// <summary>User-defined wake-word mappings handled before dictation or slash commands.</summary>
    public SlashCommandMapping[] SlashCommandMappings { get; set; }

    /// <summary>Marks defaults as user-reviewed so intentional empty lists survive migrations.</summary>
    public int PhraseMappingsVersion { get; set; }

    public bool ConfirmBeforeSend { get; set; } = true;

    public bool ShowFirstUseHint { get; set; }

    public bool AutoStart { get; set; } = true;

    public bool ShowFloatingWidget { get; set; } = true;

    public string GamepadDeviceId { get; set; } = "";

    public string GamepadDeviceName { get; set; } = "";

    /// <summary>
    /// Negative coordinates mean no saved overlay position.
    /// </summary>
    public int OverlayX { get; set; } = -1;

    public int OverlayY { get; set; } = -1;

    public bool AutoCheckForUpdates { get; set; } = true;

    public StopMode StopMode { get; set; } = StopMode.AutoSilence;

    /// <summary>
    /// Seconds used by the AutoSilence stop mode.
    /// </summary>
    public double AutoStopSeconds { get; set; } = 5d;

    /// <summary>Master switch for the overlay agent pane.</summary>
    public bool EnableAgent { get; set; }

    /// <summary>Agent pane enabled state (dashboard toggle).</summary>
    public bool AgentEnabled { get; set; }

    /// <summary>Auto-approve read operations. Writes/deletes still require confirmation.</summary>
    public bool AgentAutoApprove { get; set; }

    /// <summary>Start the agent automatically on launch.</summary>
    public bool AgentAutoStart { get; set; }

    /// <summary>
    /// An empty key array leaves the label as the only description of the default binding.
    /// </summary>
    public int[] AgentHotkeyKeys { get; set; } = Array.Empty<int>();

    public string AgentHotkeyLabel { get; set; } = "Ctrl + Alt + Space";

    /// <summary>Directory the agent uses for file/bash tools. Empty = user profile.</summary>
    public string AgentWorkingDirectory { get; set; } = "";

    /// <summary>Speak agent replies aloud.</summary>
    public bool AgentSpeakReplies { get; set; } = true;

    /// <summary>Which backend the overlay agent uses. Defaults to the embedded OpenCode HTTP backend.</summary>
    public string AgentBackend { get; set; } = "opencode";

    /// <summary>
    /// Per-backend options keyed by backend id. Values are the backend's own JSON payload so
    /// new backends can ship options without changing this shared settings model. Read with
    /// <see cref="AgentSettings.GetBackendOptions{T}"/> and write with
    /// <see cref="AgentSettings.SetBackendOptions{T}"/>; unknown keys are preserved on round-trip.
    /// </summary>
    public Dictionary<string, JsonElement> AgentBackendOptions { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public int[] TranslateHotkeyKeys { get; set; } = Array.Empty<int>();

    public string TranslateHotkeyLabel { get; set; } = "Alt + T";

    public int[] GameChatHotkeyKeys { get; set; } = Array.Empty<int>();

    public string GameChatHotkeyLabel { get; set; } = "";
}
