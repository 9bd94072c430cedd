/*
 * Builds a DictationController with the real queue, recent list, transcription client and flusher,
 * and doubles for capture, encoding, overlay, result card and paste. Tests move time with Feed:
 * each 50 ms tick moves the rig clock, pushes PCM into the current Capture, then calls the
 * controller's Tick. Everything the controller posts to its dispatcher waits in _posted until Pump
 * runs it on the test thread. The send delegate counts POSTs and records whether the recording was
 * already staged, and the Paste double completes a TaskCompletionSource with the delivered text,
 * which DeliveredAsync awaits.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using VoiceInput.Core;
using VoiceInput.Core.Delivery;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Queue;
using VoiceInput.Core.Recent;
using VoiceInput.Core.Segmentation;

namespace VoiceInput.Tests;

/// <summary>
/// DictationController joined as the App joins it (TranscribeClient, RecordingQueue, RecentStore,
/// QueueFlusher); only the Windows-only capture, encoder and paste are doubles. Capture lifecycle
/// callbacks go through <see cref="Pump"/>; time moves by <see cref="Feed"/>.
/// </summary>
sealed class DictationRig : IDisposable
{
    public readonly Clock Time = new();
    public readonly Log Lines = new();
    public readonly Overlay Screen = new();
    public readonly Card ResultCard = new();
    public readonly Paste Deliverer = new();
    public readonly string Dir = Directory.CreateTempSubdirectory("vi-dict").FullName;
    public readonly RecordingQueue Queue;
    public readonly RecentStore Recent;
    public readonly TranscribeClient Client;
    public readonly QueueFlusher Flusher;
    public readonly DictationController C;
    public readonly string DeviceId = "dev-" + Guid.NewGuid().ToString("N");
    public Capture? Cap;
    public int Posts;
    public bool StagedAtPost;
    public UsageInfo? Usage;
    /// <summary>
    /// Holds the controller's dispatcher callbacks until Pump runs them.
    /// </summary>
    readonly ConcurrentQueue<Action> _posted = new();
    static readonly HttpClient Http = new();

    /// <param name="sendUrl">Where dictation posts; <paramref name="flushUrl"/> is where the flusher resends.</param>
    public DictationRig(string sendUrl, string? flushUrl = null, Func<DictationRig, SegmentationOptions>? seg = null, Func<string?>? startGate = null)
    {
        // The queue and recent list use the rig clock, so their timestamps move with Feed.
        Queue = new RecordingQueue(Path.Combine(Dir, "queue"), Time);
        Recent = new RecentStore(Path.Combine(Dir, "recent.json"), Time);
        Client = Make(sendUrl);
        // With flushUrl, resends go to a different server than the first send; otherwise both use
        // the same client.
        var flushClient = flushUrl is null ? Client : Make(flushUrl);
        Flusher = new QueueFlusher(Queue, flushClient.TranscribeAsync, Recent, () => true, Lines);
        // The capture factory stores each new Capture in Cap, so Feed pushes into the one the
        // controller is recording from.
        C = new DictationController(() => Cap = new Capture(), new M4aEncoder(),
            (a, i, ct) =>
            {
                Posts++;
                // True when this recording's RecId is already in the queue at the moment of the
                // POST.
                StagedAtPost = Queue.Items().Any(x => x.RecId == i.RecId);
                return Client.TranscribeAsync(a, i, ct);
            },
            Screen, Lines, Time, post: _posted.Enqueue, deliverer: Deliverer, card: ResultCard,
            queue: Queue, recent: Recent, startGate: startGate, onUsage: u => Usage = u,
            resendAll: () => Flusher.FlushAsync(manual: true), segmentation: seg?.Invoke(this));
        // Set after the controller exists so the Paste double can count the queue at delivery.
        Deliverer.Rig = this;
    }

    public TranscribeClient Make(string url, string? device = null)
        => new(Http, url, () => device ?? DeviceId) { Delay = (_, _) => Task.CompletedTask };

    /// <summary>Double-Ctrl and the capture's start result.</summary>
    public void Open() { C.OnDoubleCtrl(); Pump(); }

    /// <summary>Runs what the controller posted to its dispatcher, waiting for at least one.</summary>
    public void Pump()
    {
        // Waits up to 5 s for at least one posted action, then drains the queue, including actions
        // posted while earlier ones run.
        var until = DateTime.UtcNow.AddSeconds(5);
        while (_posted.IsEmpty && DateTime.UtcNow < until) Thread.Sleep(1);
        while (_posted.TryDequeue(out var a)) a();
    }

    /// <summary>Feeds audio in 50 ms ticks (a tone when <paramref name="speech"/>, else zeros) until <paramref name="sec"/> or the phase leaves Recording.</summary>
    public void Feed(double sec, bool speech)
    {
        // 20 ticks per second, so 1.5 s is 30 ticks. The loop stops early once the controller
        // leaves Recording.
        for (int n = 0; n < (int)Math.Round(sec * 20) && C.Phase == Phase.Recording; n++)
        {
            Time.Mono += 50;
            Cap!.Push(Pcm(0.05, speech));
            C.Tick();
        }
    }

    public static byte[] Pcm(double sec, bool speech)
    {
        // 16 kHz, 16-bit mono: 0.05 s is 800 samples, or 1600 bytes. Speech is a 220 Hz sine at
        // amplitude 8000; silence is zeros.
        var b = new byte[(int)(sec * 16000) * 2];
        if (speech)
            for (int i = 0; i < b.Length / 2; i++)
                BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 2 * Math.PI * 220 / 16000)));
        return b;
    }

    public async Task<string> DeliveredAsync()
    {
        await C.Pipeline;
        // The text is awaited after the pipeline, with a 10 s cap so a missing delivery fails
        // instead of hanging.
        return await Deliverer.Text.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Cleanup errors are ignored.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }

    public sealed class Clock : IClock
    {
        public long Mono = 1_000_000;
        public long MonotonicMs => Mono;
        /// <summary>
        /// Wall0 is set so WallMs equals the real current time while Mono is at its start value of
        /// 1,000,000.
        /// </summary>
        static readonly long Wall0 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 1_000_000;
        public long WallMs => Wall0 + Mono;
    }

    public sealed class Log : IDictationLog
    {
        public readonly ConcurrentQueue<string> All = new();
        public void Write(string line) => All.Enqueue(line);
        public bool Has(string part) => All.Any(l => l.Contains(part));
    }

    public sealed class Overlay : IOverlay
    {
        public OverlayView? Last;
        public void Show(OverlayView view) => Last = view;
        public void Hide() => Last = null;
    }

    public sealed class Card : IResultCard
    {
        public string? Resend;
        public void ShowHeld(string text, HeldReason reason, string? note = null) { }
        public void ShowResend(string title, string note) => Resend = title + " " + note;
        public void Hide() { }
    }

    /// <summary>Paste double: notes the text and what the queue held when it landed.</summary>
    public sealed class Paste : ITextDeliverer
    {
        public DictationRig Rig = null!;
        public readonly TaskCompletionSource<string> Text = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// -1 means nothing has been delivered yet.
        /// </summary>
        public int QueuedAtDelivery = -1;
        public HeldReason? Held;
        public void CaptureTarget() { }
        public Task<DeliverResult> DeliverAsync(string text, CancellationToken ct = default)
        {
            QueuedAtDelivery = Rig.Queue.Items().Count;
            Text.TrySetResult(text);
            // A set Held reason turns the result into a held delivery instead of a paste.
            return Task.FromResult(new DeliverResult(Held is null ? DeliverKind.Pasted : DeliverKind.Held, Held, "test"));
        }
    }

    /// <summary>Capture double: Push raises a PCM chunk; Stop returns all pushed audio.</summary>
    public sealed class Capture : IAudioCapture
    {
        readonly MemoryStream _all = new();
        public bool IsRecording { get; private set; }
        public event EventHandler<PcmChunkEventArgs>? PcmAvailable;
        public event EventHandler<Exception>? Stopped;
        public event EventHandler? MaxDurationReached;
        public void Start() => IsRecording = true;
        public void Push(byte[] pcm) { lock (_all) _all.Write(pcm); PcmAvailable?.Invoke(this, new PcmChunkEventArgs(pcm)); }
        /// <summary>
        /// Returns every byte pushed since this capture was created.
        /// </summary>
        public byte[] Stop() { IsRecording = false; lock (_all) return _all.ToArray(); }
        public void Dispose() { _ = Stopped; _ = MaxDurationReached; }
    }

    /// <summary>Encoder double: a tiny m4a (ftyp + mvhd with the PCM's duration) of a plausible AAC size.</summary>
    public sealed class M4aEncoder : IAudioEncoder
    {
        public EncodeResult Encode(ReadOnlyMemory<byte> pcm)
        {
            // About 2000 bytes per second of audio, at least 64: 1 s gives 2000 bytes.
            double sec = PcmFormat.SecondsOf(pcm.Length);
            var b = new byte[Math.Max(64, (int)(sec * 2000))];
            // A 24-byte ftyp box comes first.
            BinaryPrimitives.WriteInt32BigEndian(b, 24); "ftypM4A "u8.CopyTo(b.AsSpan(4));
            // The mvhd box starts at byte 24. In its version 0 layout the timescale is at byte 44
            // and the duration at byte 48, so a timescale of 1000 makes the duration milliseconds:
            // 1.5 s becomes 1500.
            BinaryPrimitives.WriteInt32BigEndian(b.AsSpan(24), 108); "mvhd"u8.CopyTo(b.AsSpan(28));
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(44), 1000);
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(48), (uint)Math.Round(sec * 1000));
            return new EncodeResult(AudioEncodeError.None, b, null, null, sec, 16000);
        }
    }
}
