using VoiceInput.Core.Delivery;

namespace VoiceInput.Core.Dictation;

/// <summary>
/// 收文字的欄位是否保留換行。Header 是送給伺服器的 "1"/"0"；Why 是紀錄用的短字；Ms 是探測耗時。
/// </summary>
public sealed record MultilineResult(bool Multiline, string Why, long Ms)
{
    public string Header => Multiline ? "1" : "0";
}

/// <summary>
/// 錄音開始時在背景探測焦點欄位（UI Automation 由平台層的 <see cref="IFocusFieldProbe"/> 做）。
/// 只有確定是單行可輸入欄位才回 false；看不出來一律 true（保留換行）。
/// </summary>
public sealed class MultilineDetector(IFocusFieldProbe probe, IClock? clock = null)
{
    private readonly IClock _clock = clock ?? SystemClock.Instance;

    public Task<MultilineResult> DetectAsync() => Task.Run(Detect);

    private MultilineResult Detect()
    {
        long t0 = _clock.MonotonicMs;
        try
        {
            var f = probe.Probe();
            if (f.IsMultiline) return new(true, "multiline", _clock.MonotonicMs - t0);
            var kind = FocusClassifier.Classify(f.ControlType, f.IsPassword, f.HasValuePattern, f.ValueWritable, f.HasTextPattern);
            // A writable or password field that does not accept several lines is single-line.
            bool single = kind is FocusKind.Editable or FocusKind.Password;
            return new(!single, single ? "single" : kind.ToString().ToLowerInvariant(), _clock.MonotonicMs - t0);
        }
        catch (Exception) { return new(true, "error", _clock.MonotonicMs - t0); }
    }
}
