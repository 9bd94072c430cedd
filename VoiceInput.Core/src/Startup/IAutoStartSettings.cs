/*
 * Two flags: whether auto-start is wanted and whether it is registered.
 */
namespace VoiceInput.Core.Startup;

public interface IAutoStartSettings
{
    bool AutoStart { get; set; }
    bool AutoStartRegistered { get; set; }
}
