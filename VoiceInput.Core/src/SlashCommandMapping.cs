/*
 * Holds one pairing of a spoken phrase with a command string, both defaulting to empty strings.
 */
namespace VoiceInput.Core;

public sealed class SlashCommandMapping
{
    public string Spoken { get; set; } = "";
    public string Command { get; set; } = "";

    public SlashCommandMapping()
    {
    }

    public SlashCommandMapping(string spoken, string command)
    {
        Spoken = spoken;
        Command = command;
    }
}
