/*
 * End-to-end dictation runs through DictationRig against the stub server: speech then a pause
 * pastes the transcript, password fields leave no recent entry, and each way a recording can end
 * is logged with its POST count. A network failure keeps the audio for the flusher, a used-up
 * quota holds it from automatic resend, and segmented upload falls back to the whole file when the
 * segments are refused. DeadUrl gives an address where connections are refused.
 */
using System.Net;
using System.Net.Sockets;
using VoiceInput.Core;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Segmentation;
using Microsoft.Extensions.DependencyInjection;
using VoiceInput.Stubs;

namespace VoiceInput.Tests;

public class DictationTests(StubFixture stub) : IClassFixture<StubFixture>
{
    [Fact]
    public async Task DoubleCtrlSpeechThenPausePastesTheTranscript()
    {
        using var rig = new DictationRig(stub.BaseUrl);
        rig.Open();
        rig.Feed(1.5, speech: true);
        // 1.5 s of tone then silence; the recording ends on the pause before the 3 s of silence
        // run out.
        rig.Feed(3, speech: false);

        var text = await rig.DeliveredAsync();
        Assert.Matches(@"^這段錄音長 3\.\d 秒，收到 \d+ 位元組。$", text);
        // The recording is staged in the queue before the POST and deleted before the text is
        // pasted.
        Assert.True(rig.StagedAtPost);              // staged before the POST
        Assert.Equal(0, rig.Deliverer.QueuedAtDelivery); // deleted before delivery
        Assert.Equal(text, rig.Recent.Load().Single().Text);
        // The stub charges 4 units for this recording, and the usage report shows it in all three
        // counters.
        Assert.Equal(4, rig.Usage!.UsedUnits);
        Assert.Equal(4, rig.Usage.MonthUsedUnits);
        Assert.Equal(4, rig.Usage.Report!.Units);
        Assert.True(rig.Lines.Has("recording end reason=pause"));
    }

    [Fact]
    public async Task PasswordPasteLeavesNoRecentEntry_EvenWhenTheQueueIsFull()
    {
        using var rig = new DictationRig(stub.BaseUrl);
        // The queue is filled to MaxItems, so this recording finds no free slot to be staged in.
        for (int i = 0; i < VoiceInput.Core.Queue.RecordingQueue.MaxItems; i++) rig.Queue.Stage([1], RetryPolicy.NewRecId());
        rig.Deliverer.Held = VoiceInput.Core.Delivery.HeldReason.Password;
        rig.Open();
        rig.Feed(1.5, speech: true);
        rig.Feed(3, speech: false);
        await rig.DeliveredAsync();
        // A password-held delivery is checked to be neither staged nor added to the recent list.
        Assert.False(rig.StagedAtPost);
        Assert.Empty(rig.Recent.Load());
    }

    [Theory]
    [InlineData("no-speech", "error no-speech", 0)]
    [InlineData("too-short", "error too-short", 0)]
    [InlineData("cap", "recording end reason=max-duration send=True", 1)]
    [InlineData("esc", "error cancelled", 0)]
    [InlineData("ctrl-before-audio", "error cancelled", 0)]
    [InlineData("ctrl", "recording end reason=single-ctrl send=True", 1)]
    public async Task EndRules(string how, string logged, int posts)
    {
        using var rig = new DictationRig(stub.BaseUrl);
        rig.Open();
        switch (how)
        {
            // 5.9 s of silence still leaves the controller recording; 0.2 s more ends it as
            // no-speech, without a POST.
            case "no-speech": rig.Feed(5.9, false); Assert.Equal(Phase.Recording, rig.C.Phase); rig.Feed(0.2, false); break;
            case "too-short": rig.Feed(1, false); rig.C.OnSingleCtrl(); break;
            // 70 s of tone is cut at the maximum length, and the delivered text reports about 65
            // s.
            case "cap": rig.Feed(70, true); break;
            case "esc": rig.C.OnEsc(); break;
            case "ctrl-before-audio": rig.C.OnSingleCtrl(); break;
            case "ctrl": rig.Feed(1, true); rig.C.OnSingleCtrl(); break;
        }
        await rig.C.Pipeline;
        Assert.True(rig.Lines.Has(logged), string.Join("\n", rig.Lines.All));
        Assert.Equal(posts, rig.Posts);
        if (how == "cap") Assert.Matches(@"長 65\.\d 秒", await rig.DeliveredAsync());
    }

    [Fact]
    public async Task NetworkErrorKeepsTheRecordingAndTheFlusherResendsIt()
    {
        // Every dictation send fails to connect, while the flusher resends to the live stub.
        using var rig = new DictationRig(DeadUrl(), flushUrl: stub.BaseUrl);
        rig.Open();
        rig.Feed(1, true);
        rig.C.OnSingleCtrl();
        await rig.C.Pipeline;

        Assert.Equal(Phase.Idle, rig.C.Phase);
        Assert.StartsWith("這段話已保存，可重送", rig.ResultCard.Resend);
        var kept = Assert.Single(rig.Queue.Items());
        // Attempts is one first try plus one per retry delay.
        Assert.Equal(RetryPolicy.DelaysMs.Length + 1, kept.Attempts);

        // A manual resend goes through the flusher, and its text is delivered and recorded like a
        // normal result.
        await rig.C.ResendAsync();
        Assert.Contains("1.0 秒", await rig.Deliverer.Text.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Empty(rig.Queue.Items());
        Assert.Single(rig.Recent.Load());
    }

    [Fact]
    public async Task QuotaUsedUpKeepsTheAudioHeldFromAutomaticResend()
    {
        using var rig = new DictationRig(stub.BaseUrl);
        var state = stub.App.Services.GetRequiredService<StubState>();
        // This device has already used 600 units on the stub before it records.
        state.Devices.GetOrAdd(rig.DeviceId, id => new StubDevice { Id = id }).Units = 600;
        rig.Open();
        rig.Feed(1, true);
        rig.C.OnSingleCtrl();
        await rig.C.Pipeline;

        Assert.Equal("免費額度已用完", rig.Screen.Last!.Text);
        Assert.Equal(0, rig.Usage!.RemainingUnits);
        Assert.Equal(RetryPolicy.Hold.Quota, Assert.Single(rig.Queue.Items()).Hold);
        // An automatic flush skips an item held for quota, so nothing is sent and the item stays
        // queued.
        Assert.Equal(0, (await rig.Flusher.FlushAsync(manual: false)).Sent);
        Assert.Single(rig.Queue.Items());
    }

    [Theory]
    [InlineData(false, "transcribe(segs=2) outcome=Ok", 2)]
    [InlineData(true, "segments rejected, fall back to whole", 1)]
    public async Task SegmentedUploadAndWholeFileFallBack(bool otherDevice, string logged, int sentences)
    {
        // Segment tokens are signed for the device that uploaded them; another device's final call gets 409.
        using var rig = new DictationRig(stub.BaseUrl, seg: r => new SegmentationOptions
        {
            Api = otherDevice ? r.Make(stub.BaseUrl, "another-device") : r.Client,
            Transcribe = r.Client.TranscribeSegmentsAsync,
            SegAsr = () => true,
        });
        rig.Open();
        // Two stretches of tone with a 0.6 s gap between them; the 3 s of silence at the end
        // closes the recording.
        rig.Feed(3.5, true);
        rig.Feed(0.6, false);
        rig.Feed(4, true);
        rig.Feed(3, false);

        var text = await rig.DeliveredAsync();
        Assert.True(rig.Lines.Has(logged), string.Join("\n", rig.Lines.All));
        // Sentences are counted by the full-width period: two segments give two, and the
        // whole-file fallback gives one.
        Assert.Equal(sentences, text.Split('。', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Empty(rig.Queue.Items());
    }

    static string DeadUrl()
    {
        // Port 0 lets the system pick a free port. It is closed again before use, so connecting to
        // it is refused.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
