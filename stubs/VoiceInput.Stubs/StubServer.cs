using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;

namespace VoiceInput.Stubs;

/// <summary>One device of the stand-in's own API, keyed by its X-Device-Id.</summary>
public sealed class StubDevice
{
    public required string Id { get; init; }
    /// <summary>Units counted from what was transcribed for this device.</summary>
    public int Units;
    /// <summary>Billing answers unpaid; only a test's own call sets this.</summary>
    public bool Subscribed;
    /// <summary>What each transcription counted, and when (this month's units, the week report).</summary>
    public readonly List<(DateTimeOffset At, int Units, double Sec)> Counted = new();
    /// <summary>Replies already given, by recording id: a repeated id gets the same reply, counted once.</summary>
    public readonly Dictionary<string, string> Replies = new();
    /// <summary>Bodies received on POST /trace.</summary>
    public readonly List<string> Traces = new();
}

/// <summary>The stand-in's in-memory state, shared by every endpoint group.</summary>
public sealed class StubState
{
    public readonly ConcurrentDictionary<string, StubDevice> Devices = new();
    /// <summary>Each endpoint group adds its fields to the <c>GET /usage</c> reply.</summary>
    public readonly List<Action<StubDevice, Dictionary<string, object?>>> UsageParts = new();
    /// <summary>Whether a device borrows the subscription of another device (the account endpoints set it).</summary>
    public Func<StubDevice, bool> Borrowing = _ => false;

    /// <summary>Subscribed, or borrowing a subscription until it releases: counts as subscribed in the usage block and the quota.</summary>
    public bool Paid(StubDevice dev) => dev.Subscribed || Borrowing(dev);

    /// <summary>The usage fields of one device, as <c>GET /usage</c> and the transcription replies carry them (caller holds the device's lock).</summary>
    public Dictionary<string, object?> Usage(StubDevice dev)
    {
        var u = new Dictionary<string, object?>();
        foreach (var part in UsageParts) part(dev, u);
        return u;
    }

    public StubDevice Device(HttpContext c)
    {
        var id = c.Request.Headers["X-Device-Id"].ToString();
        if (id.Length == 0) id = "anonymous";
        return Devices.GetOrAdd(id, k => new StubDevice { Id = k });
    }
}

public static class StubServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new StubState();
        // In-process tests reach the state here; no endpoint changes units or the plan.
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        app.MapGet("/usage", (HttpContext c) =>
        {
            var dev = state.Device(c);
            lock (dev) return Results.Json(state.Usage(dev));
        });
        DictationApi.Map(app, state);
        AccountApi.Map(app, state);
        DiagApi.Map(app, state);
        return app;
    }

    /// <summary>Starts the stand-in on 127.0.0.1 with a free port (tests); returns it and its base URL.</summary>
    public static async Task<(WebApplication App, string BaseUrl)> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return (app, url.TrimEnd('/'));
    }
}
