/*
 * Handles each incoming 16-bit sample of a segment session: it stores the sample, feeds the level
 * meter, and on frame boundaries refreshes the gate threshold and runs frame processing.
 */
namespace VoiceInput.Core.Segmentation;

public sealed partial class SegmentSession
{
    /// <summary>
    /// 追加一个样本（调用方已持 _lock）：存入 _buf、喂电平表；每满 512 sample 一帧，
    /// 先更新门限（AdaptiveGate，封顶 SegGateCeiling），再走 OnFrame。
    /// </summary>
    private void AddSample(short s)
    {
        // Doubling capacity when full keeps appends amortised constant time.
        if (_total == _buf.Length) System.Array.Resize(ref _buf, _buf.Length * 2);
        _buf[_total++] = s;
        System.Span<float> one = stackalloc float[1];
        one[0] = s / 32768f;
        _meter.Push(one);
        _frameAccum++; _gateAccum++;
        if (_gateAccum >= FrameSize) { _gateAccum = 0; _thr = System.Math.Min(SegGateCeiling, _gate.Push(_meter.Db)); }
        if (_frameAccum < FrameSize) return;
        _frameAccum = 0;
        _processed = _total;
        OnFrame();
    }
}
