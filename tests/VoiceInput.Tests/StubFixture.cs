using Microsoft.AspNetCore.Builder;
using VoiceInput.Stubs;

namespace VoiceInput.Tests;

/// <summary>The stand-in server, started in-process on 127.0.0.1, port 0, once per test class.</summary>
public sealed class StubFixture : IAsyncLifetime
{
    public WebApplication App { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync() => (App, BaseUrl) = await StubServer.StartAsync();
    public async Task DisposeAsync() => await App.DisposeAsync();
}
