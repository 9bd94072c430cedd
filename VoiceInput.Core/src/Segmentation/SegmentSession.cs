namespace VoiceInput.Core.Segmentation;

/// <summary>
/// 在线分段会话：录入期每 32ms 喂一帧，探测当下有声概率、按 SegmentCutter 切段。
///
/// 帧 = 512 sample @16k：FrameLevelMeter + AdaptiveGate 给出电平与门限，Prob() 换算有声概率。
/// 常规最多 MaxSegs 段，超出后仅在当前段过长时兜底强制切段（至多 HardMaxSegs 段）。
///
/// 切段出来的 raw PCM 经 OnSegment 回调抛出，编码交给 SegmentUploader；Finish() 返回的
/// 尾段也留 raw，由流水线负责编码/提交。
/// </summary>
public sealed partial class SegmentSession
{
    /// <summary>
    /// One frame is 512 samples, which is 32ms at 16kHz; cut positions are counted in frames and
    /// multiplied by this to get sample offsets.
    /// </summary>
    public const int FrameSize = 512;
    /// <summary>软封顶：常规切段最多 18 段。</summary>
    public const int MaxSegs = 18;
    /// <summary>绝对安全顶：超过软封顶后只为防语音被困才切，至多 20 段。</summary>
    public const int HardMaxSegs = 20;
    /// <summary>已处理样本超过该数（125s @16k）后不再按常规切新段。</summary>
    public const long StopCutAfterSamples = PcmFormat.SampleRate * 125L;
    /// <summary>收尾尾段最少样本（0.3s @16k）——不足则补零。</summary>
    public const int MinTailSamples = PcmFormat.SampleRate * 3 / 10;
    /// <summary>硬顶兜底最小段长（≈40s）：超顶后用它判断是否该强制再切段。</summary>
    public const int TailGuardFrames = 1250;
    /// <summary>有声概率阈。</summary>
    public const double VoiceProb = 0.35;
    /// <summary>门限绝对上限（dB）。</summary>
    public const double SegGateCeiling = -32.0;

    private readonly System.Action<int, byte[], bool> _onSegment;

    // ──── 录入期状态：由 Push/Finish 在 _lock 下串行访问 ──────
    private readonly SegmentCutter _cutter = new();
    private readonly AdaptiveGate _gate = new();
    private readonly FrameLevelMeter _meter = new();
    private readonly object _lock = new();
    private readonly System.Collections.Generic.List<float> _probs = new();
    /// <summary>
    /// Holds every sample since the session began, because segments are copied out of it by
    /// absolute sample offset.
    /// </summary>
    private short[] _buf = new short[PcmFormat.SampleRate * 30]; // 预留 30s @16k
    private long _total, _processed;     // 总样本数 / 已过帧的样本界
    private int _gateAccum, _frameAccum; // AdaptiveGate/FrameLevelMeter 各消费多少
    private int _frames;                 // 已消费帧数（512 sample/帧）
    private double _thr = -50;           // 最近一次阈（经 Threshold 对外暴露）
    private int _lastCutFrame;           // 上次切段帧
    private long _lastCutSample;         // 上次切段样本数（上一段起点）
    /// <summary>
    /// A byte left over when a Push ends on an odd length; it becomes the low byte of the next
    /// sample.
    /// </summary>
    private byte _carry;                 // 跨 Push 的奇偶残字节
    private bool _hasCarry;

    public int CutCount { get; private set; }
    public bool HasCuts => CutCount > 0;
    public double TotalSeconds => _total / (double)PcmFormat.SampleRate;
    public double Threshold => _thr;

    /// <summary>
    /// 实时有声概率：db 高于门限 thr 时为 0.35 起、随超出量（30dB 封顶）升至 0.9；
    /// 否则按 db 距 -90dB 的比例映射到 0–0.34。
    ///
    /// 等价公式：
    ///   p = db > thr
    ///     ? 0.35 + 0.55 * Math.min(1, (db - thr) / 30)
    ///     : 0.34 * Math.max(0, (db + 90) / Math.max(1, thr + 90));
    /// </summary>
    public static float Prob(double db, double thr)
    {
        if (db > thr)
            return (float)(VoiceProb + 0.55 * System.Math.Clamp((db - thr) / 30.0, 0, 1));
        // Below the threshold the result stays at most 0.34, just under VoiceProb, so a quiet
        // frame is never counted as voiced. Example: db -70, thr -50 gives 0.34 * 20/40 = 0.17.
        return (float)(0.34 * System.Math.Clamp((db + 90) / System.Math.Max(1, thr + 90), 0, 1));
    }

    public SegmentSession(System.Action<int, byte[], bool> onSegment)
        => _onSegment = onSegment;

    /// <summary>
    /// 喂入 16k s16le mono PCM（任意长度，奇偶残自动续接）。
    /// 每凑满 512 sample 帧 → FrameLevelMeter→AdaptiveGate→SegmentCutter。
    /// </summary>
    public void Push(System.ReadOnlySpan<byte> pcm16)
    {
        lock (_lock)
        {
            int i = 0;
            if (_hasCarry && pcm16.Length > 0)
            {
                // Little-endian: the carried byte is the low half, and the first byte of this
                // chunk is the high half.
                AddSample((short)(_carry | (pcm16[0] << 8)));
                _hasCarry = false;
                i = 1;
            }
            while (i + 1 < pcm16.Length)
            {
                AddSample((short)(pcm16[i] | (pcm16[i + 1] << 8)));
                i += 2;
            }
            if (i < pcm16.Length) { _carry = pcm16[i]; _hasCarry = true; }
        }
    }

    private void OnFrame()
    {
        float p = Prob(_meter.Db, _thr);
        _probs.Add(p);
        int k = _frames++;
        bool silent = p < VoiceProb;
        int at = -1;
        // Normal cutting stops once the soft cap is reached or after 125s of processed audio, and
        // from then on the audio builds up in the tail.
        if (CutCount < MaxSegs && _processed <= StopCutAfterSamples)
        {
            at = _cutter.Next(silent, p);
        }
        else if (CutCount >= MaxSegs && CutCount < HardMaxSegs
                 && (k + 1 - _lastCutFrame) >= TailGuardFrames)
        {
            // 硬顶兜底：超过软封顶后，当前段已够 TailGuardFrames 长时，
            // 从 _lastCutFrame+156（≈5s）起取概率最低的帧强制切段。
            int begin = _lastCutFrame + SegmentCutter.QuietFrom;
            // The lowest-probability frame is the quietest point to cut at. Taking the earliest
            // such frame on ties keeps the forced segment as short as possible.
            int best = begin;
            // Because this branch only runs when at least 1250 frames have passed since the last
            // cut, begin (156 frames later) is always at or before k.
            for (int f = begin; f <= k; f++)
                if (_probs[f] < _probs[best]) best = f;
            at = _cutter.ForceCut(best);
        }
        if (at >= 0) EmitCut(at);
    }

    /// <summary> 切出一段从上次切段帧到 atFrame*512 样本 16k PCM（mono s16le, 小端），回调派发。
    /// raw——不在录入期编码，编码丢给 SegmentUploader。 </summary>
    private void EmitCut(int atFrame)
    {
        long lastCutSample = atFrame * (long)FrameSize;
        // A cut at or before the previous cut would give an empty or negative segment, so it is
        // ignored.
        if (lastCutSample <= _lastCutSample)
            return;
        byte[] pcm = new byte[(lastCutSample - _lastCutSample) * 2];
        System.Buffer.BlockCopy(_buf, (int)(_lastCutSample * 2), pcm, 0, pcm.Length);
        bool voiced = false;
        // The voiced flag covers only the frames inside this segment; _probs may be shorter than
        // atFrame, hence the bound.
        for (int f = _lastCutFrame; f < atFrame && f < _probs.Count; f++)
            if (_probs[f] >= VoiceProb) { voiced = true; break; }
        int idx = CutCount++;
        // Both cut markers are updated before the callback runs, so the next segment starts
        // exactly where this one ended.
        _lastCutSample = lastCutSample;
        _lastCutFrame = atFrame;
        _onSegment(idx, pcm, voiced);
    }

    /// <summary>
    /// 录入停止：返回尾段 raw PCM（不足 MinTailSamples 补零），编码留给流水线。
    /// 尾段无有声帧时 Silent=true。
    /// </summary>
    public SegTail Finish()
    {
        lock (_lock)
        {
            long tailSamples = _total - _lastCutSample;
            // A tail shorter than 0.3s is padded with trailing zeros. RealSec still reports the
            // unpadded length, for example 0.1s of audio becomes a 9600-byte buffer with RealSec
            // 0.1.
            int len = (int)System.Math.Max(tailSamples, MinTailSamples);
            byte[] pcm = new byte[len * 2];
            if (tailSamples > 0)
                System.Buffer.BlockCopy(_buf, (int)(_lastCutSample * 2), pcm, 0, (int)(tailSamples * 2));
            bool voiced = false;
            for (int f = _lastCutFrame; f < _probs.Count; f++)
                if (_probs[f] >= VoiceProb) { voiced = true; break; }
            return new SegTail(pcm, !voiced, tailSamples / (double)PcmFormat.SampleRate); // Silent = !voiced
        }
    }
}
