using Microsoft.AspNetCore.Builder;

namespace VoiceInput.Stubs;

/// <summary>The stand-in's account endpoints.</summary>
public static class AccountApi
{
    public static void Map(WebApplication app, StubState state)
    {
    }
}
