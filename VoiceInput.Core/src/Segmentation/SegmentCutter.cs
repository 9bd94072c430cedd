namespace VoiceInput.Core.Segmentation;

/// <summary>
/// Cut rule for splitting a recording into segments. Every parameter is in FRAMES of
/// 512 samples at 16 kHz: 31.25 fps exactly.
/// </summary>
public sealed class SegmentCutter
{
    /// <summary>
    /// 16000 / 512 = 31.25 frames per second, so 93 frames is about 3 s and 312 about 10 s.
    /// </summary>
    public const double Fps = (double)PcmFormat.SampleRate / SegmentSession.FrameSize;  // 31.25
    public const int MinSeg = 93;     // shortest segment, about 3 s
    public const int Natural = 12;    // gap confirming a cut immediately
    public const int ShortPause = 12; // candidate-gap floor
    public const int Prefer = 250;    // target without hitting the 312-frame ceiling
    public const int Force = 312;     // emergency cut = 10 s
    public const int QuietFrom = 156; // emergency-cut search starts 5 s into the segment

    public int SegStart => _segStart;
    public int Frames => _frame;

    private int _frame, _segStart, _silStart = -1, _bestMid = -1, _bestLen;
    private readonly List<float> _probs = [];

    /// <summary>Feed one 512-sample frame; returns a cut frame (first frame of the
    /// NEXT segment) or -1.</summary>
    public int Next(bool silent, float p)
    {
        // i is the index of the frame being fed; _frame already counts it afterwards.
        int i = _frame++;
        _probs.Add(p);
        // A silent run is open while _silStart is set; a voiced frame closes it and offers it as a
        // candidate.
        if (silent) { if (_silStart < 0) _silStart = i; }
        else if (_silStart >= 0) { Consider(_silStart, i - _silStart); _silStart = -1; }

        // Length of the still-open silence including this frame, or 0 when voiced.
        int gap = _silStart >= 0 ? i - _silStart + 1 : 0;
        int segLen = i + 1 - _segStart;

        // A long enough pause whose midpoint leaves at least MinSeg frames behind cuts at once.
        if (gap >= ShortPause && _silStart + gap / 2 - _segStart >= MinSeg)
            return Cut(_silStart + gap / 2);
        if (segLen >= Prefer)
        {
            // Past Prefer, the open pause wins only if it is longer than the best closed one.
            if (gap >= ShortPause && _silStart + gap / 2 - _segStart >= MinSeg && gap > _bestLen)
                return Cut(_silStart + gap / 2);
            if (_bestLen > 0) return Cut(_bestMid);
        }
        // With no usable pause by Force frames, cut at the frame with the lowest probability.
        if (segLen >= Force)   // emergency: quietest frame in [156, 312]
        {
            int best = _segStart + QuietFrom;
            // Searches from QuietFrom frames into the segment through the current frame; ties keep
            // the earliest.
            for (int f = best; f <= i; f++) if (_probs[f] < _probs[best]) best = f;
            return Cut(best);
        }
        return -1;
    }

    /// <summary>Recording end: cut at <paramref name="at"/>.</summary>
    public int ForceCut(int at) => Cut(at);

    // Only gaps fully closed exist here, so a silent tail is never a candidate: its
    // midpoint would strand it in the final segment.
    private void Consider(int start, int len)
    {
        int mid = start + len / 2;
        if (len >= ShortPause && mid - _segStart >= MinSeg && len > _bestLen)
        { _bestMid = mid; _bestLen = len; }
    }

    private int Cut(int at)
    {
        _segStart = at;
        _bestMid = -1; _bestLen = 0;
        // Moving an open silence start up to the cut keeps the next gap inside the new segment.
        if (_silStart >= 0 && _silStart < at) _silStart = at;   // clip open silence
        return at;
    }
}
