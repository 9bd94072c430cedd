// Stand-in server, not the product's: the one local origin that replaces the servers 語聲 talks to
// (the product's own API, Google's OAuth and Drive endpoints, Apple sign-in), in memory.
// The own API does its real work (devices, units, quota, segment tokens, diagnostics codes, borrow
// and link state, Drive files with versions); recognition and sign-in are plain stand-ins: no
// speech model is served, so a "transcript" is computed from the audio received, and sign-in
// approves at once. Billing answers unpaid; only a test's own call may change the plan.
// Start: dotnet run --project stubs/VoiceInput.Stubs --urls http://127.0.0.1:5080
using VoiceInput.Stubs;

var app = StubServer.Build(args);
app.Run();
