namespace VoiceInput.Core.Agent;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

/// <summary>
/// Builds the opencode.json passed to the sidecar: the provider points at the Gemini relay with
/// the client's access token as API key, and the permission block holds the deny-hard /
/// ask-unless-allowlisted policy. Pure.
/// </summary>
public static class OpenCodeConfig
{
    public const string RelayPath = "/api/agent/gemini/v1beta";

    public static string RelayBaseUrl(string apiBaseUrl) =>
        (string.IsNullOrWhiteSpace(apiBaseUrl) ? "https://relay.example" : apiBaseUrl.Trim()).TrimEnd('/')
        + RelayPath;

    public static string NormalizeModel(string model)
    {
        var trimmed = model?.Trim() ?? "";
        if (trimmed.Length == 0) return "google/gemini-3.8-flash";
        // A bare name such as "gemini-x" becomes "google/gemini-x"; a name that already has a
        // slash is kept and checked below.
        if (!trimmed.Contains('/')) trimmed = "google/" + trimmed;
        // Any provider prefix other than "google/" falls back to the default, as does a bare
        // "google/" left with no model name.
        return trimmed.StartsWith("google/", StringComparison.OrdinalIgnoreCase) && trimmed.Length > "google/".Length
            ? trimmed
            : "google/gemini-3.8-flash";
    }

    /// <summary>
    /// Bash rule object for this mode. Rules are written in this order: the mode default "*",
    /// then the exact skill-command allows, then the hard denies last.
    /// </summary>
    public static JsonObject BashRules(string defaultAction, IEnumerable<string>? allowPatterns = null)
    {
        var bash = new JsonObject { ["*"] = defaultAction };
        // A null allow list adds nothing, leaving only the mode default and the hard denies.
        foreach (var pattern in allowPatterns ?? [])
            bash[pattern] = "allow";
        // Hard denies are written last, so a deny replaces any earlier "*" or allow entry with the
        // same key; a JsonObject keeps one value per key.
        foreach (var pattern in HardDenyBashPatterns)
            bash[pattern] = "deny";
        return bash;
    }

    public sealed record ComputerUseRules(string ExePath, string ScreensDirectory, bool ReadsWithoutAsking);

    /// <summary>
    /// These patterns are denied in every mode, including auto-approve. "?" stands for a single
    /// character, such as a drive letter.
    /// </summary>
    public static IReadOnlyList<string> HardDenyBashPatterns { get; } =
    [
        "rm -rf / *", "rm -fr / *", "rm -rf --no-preserve-root *", "rm -rf ~ *", "rm -rf ~/ *",
        "rm -rf /? *", "rm -rf /?/ *", "rm -rf ?: *", "rm -rf ?:/ *", "format ?: *", "format.com *",
        "del /s ?:/ *", "del /s /q ?:/ *", "del /q /s ?:/ *", "del /f /s /q ?:/ *",
        "rd /s ?:/ *", "rd /s /q ?:/ *", "rmdir /s ?:/ *", "rmdir /s /q ?:/ *",
        "Remove-Item -Recurse ?:/ *", "Remove-Item -Recurse -Force ?:/ *", "Remove-Item -Force -Recurse ?:/ *",
        "Remove-Item ?:/ -Recurse *", "Remove-Item -Path ?:/ -Recurse *", "Remove-Item -LiteralPath ?:/ -Recurse *",
        "powershell* Remove-Item* ?:/ *", "pwsh* Remove-Item* ?:/ *",
        "diskpart *", "*diskpart.exe *", "mkfs*", "dd if=* of=/dev/*", "Format-Volume *", "Clear-Disk *",
        "shutdown *", "*shutdown.exe *", "Stop-Computer *", "Restart-Computer *"
    ];

    /// <summary>
    /// The output is compact JSON and is built again on every call, so a token or model change
    /// needs a rebuild.
    /// </summary>
    public static string BuildConfigJson(
        string apiBaseUrl,
        string accessToken,
        string model,
        bool autoApprove,
        ComputerUseRules? computerUse = null)
    {
        var edit = autoApprove ? "allow" : "ask";
        // The read-only screen commands are added only when asking is the default; under
        // auto-approve "*" already allows them.
        var readonlyAllows = computerUse is { ReadsWithoutAsking: true } && !autoApprove
            ? ComputerUseSkill.ReadOnlyBashPatterns(computerUse.ExePath)
            : null;
        // With computer use and no auto-approve, the screenshots directory is allowed outside the
        // session directory; everything else follows the mode default.
        JsonNode externalDirectory = edit;
        // Auto-approve allows every external directory, so the per-directory object is built only
        // in ask mode.
        if (computerUse is not null && !autoApprove)
        {
            externalDirectory = new JsonObject
            {
                ["*"] = edit,
                // glob path-patterns use forward slashes
                [computerUse.ScreensDirectory.Replace('\\', '/') + "/*"] = "allow",
            };
        }

        var config = new JsonObject
        {
            ["$schema"] = "https://opencode.ai/config.json",
            ["model"] = NormalizeModel(model),
            ["autoupdate"] = false,
            ["share"] = "disabled",
            ["enabled_providers"] = new JsonArray("google"),
            ["provider"] = new JsonObject
            {
                ["google"] = new JsonObject
                {
                    ["options"] = new JsonObject
                    {
                        ["baseURL"] = RelayBaseUrl(apiBaseUrl),
                        ["apiKey"] = accessToken ?? "",
                    },
                    ["models"] = new JsonObject
                    {
                        ["gemini-3.8-flash"] = new JsonObject
                        {
                            ["name"] = "Gemini 3.8 Flash",
                            ["attachment"] = true,
                            ["reasoning"] = true,
                            ["tool_call"] = true,
                            ["modalities"] = new JsonObject
                            {
                                ["input"] = new JsonArray("text", "image", "pdf"),
                                ["output"] = new JsonArray("text"),
                            },
                            ["limit"] = new JsonObject { ["context"] = 1048576, ["output"] = 65536 },
                        },
                    },
                },
            },
            ["permission"] = new JsonObject
            {
                // mode default → skill-command allows → hard denies
                ["bash"] = BashRules(edit, readonlyAllows),
                // write/patch = native edit via the same gate
                ["edit"] = edit,
                ["external_directory"] = externalDirectory,
            },
        };
        // Deliberately no "skills" key; computerUse.ExePath is used above so the agent's
        // read-only bash commands match the allowed patterns.
        return config.ToJsonString(new JsonSerializerOptions { WriteIndented = false });
    }
}
