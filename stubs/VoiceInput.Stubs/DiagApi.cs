using Microsoft.AspNetCore.Builder;

namespace VoiceInput.Stubs;

/// <summary>The stand-in's diag endpoints.</summary>
public static class DiagApi
{
    public static void Map(WebApplication app, StubState state)
    {
    }
}
