using Microsoft.AspNetCore.Builder;

namespace VoiceInput.Stubs;

/// <summary>The stand-in's dictation endpoints.</summary>
public static class DictationApi
{
    public static void Map(WebApplication app, StubState state)
    {
    }
}
