/*
 * Turns raw audio samples into a dBFS level, then derives a speech/silence threshold from the
 * history of those levels. FrameLevelMeter keeps a running sum of squares over the last 1600
 * samples, so reading Db costs a division and a logarithm rather than a rescan. NoiseFloorDb
 * tracks the 10th percentile of the last 100 levels and remembers the lowest value it has
 * produced. AdaptiveGate feeds each level into its NoiseFloorDb first. It keeps levels above the
 * noise-based lower bound as speech candidates and sets the threshold a fixed gap below their 90th
 * percentile, bounded by noise-derived limits.
 */
namespace VoiceInput.Core.Segmentation;

/// <summary>
/// 以固定長度環形緩衝計算最近取樣的均方根電平（dBFS）。
/// </summary>
public sealed class FrameLevelMeter
{
    /// <summary>緩衝的取樣數。</summary>
    public const int Window = 1600;

    /// <summary>每累積這麼多個取樣就重算一次平方和。</summary>
    public const int ResyncEvery = 160_000;

    /// <summary>
    /// The ring fills from index 0 upward before it wraps, so while _filled &lt; Window the valid
    /// samples are exactly indices 0.._filled-1, which Resync relies on.
    /// </summary>
    readonly float[] _ring = new float[Window];
    int _pos, _filled;
    double _sum;
    long _sinceResync;

    /// <summary>塞入取樣。緩衝未滿時以已塞份量為母體。</summary>
    public void Push(ReadOnlySpan<float> samples)
    {
        foreach (var x in samples)
        {
            // Once the ring is full, the sample about to be overwritten at _pos leaves the sum
            // before the new one enters; squares are taken in double to keep that subtraction
            // accurate.
            if (_filled == Window) _sum -= (double)_ring[_pos] * _ring[_pos];
            else _filled++;
            _ring[_pos] = x;
            _sum += (double)x * x;
            _pos = (_pos + 1) % Window;
            if (++_sinceResync >= ResyncEvery)
            // 定期重算總和，避免浮點誤差累積。
            { _sinceResync = 0; Resync(); }
        }
    }

    /// <summary>從緩衝重算平方和。</summary>
    void Resync()
    {
        double s = 0;
        for (int i = 0; i < _filled; i++) s += (double)_ring[i] * _ring[i];
        _sum = s;
    }

    /// <summary>均方根 dBFS 換算。</summary>
    public double Db
    {
        get
        {
            if (_filled == 0) return -160;
            // Repeated subtraction can leave _sum slightly below zero, so it is clamped. Example:
            // 1600 samples of 0.1 give msq 0.01 and Db -20; an empty buffer or msq under 1e-16
            // reports the -160 floor.
            double msq = Math.Max(0, _sum) / _filled;
            return msq <= 1e-16 ? -160 : Math.Max(-160, 10 * Math.Log10(msq));
        }
    }
}


/// <summary>滑動窗格的噪底 dB 與閾値計算。</summary>
public sealed class NoiseFloorDb
{
    /// <summary>滑動窗格長度。</summary>
    public const int WindowTicks = 100;

    /// <summary>取樣數未達此值時不估噪底。</summary>
    public const int WarmupTicks = 20;

    /// <summary>閾値的固定下限。</summary>
    public const double FixedFloor = -38;

    /// <summary>閾値上限。</summary>
    public const double Ceiling = -28;

    /// <summary>
    /// The oldest level sits at index 0, and RemoveAt(0) drops it once more than 100 are held.
    /// </summary>
    readonly List<double> _ring = new();

    /// <summary>本次辨識過程中出現過的最低噪底。</summary>
    public double? LowestNoise { get; private set; }

    /// <summary>輸入一個 dBFS 新取樣。</summary>
    public void Push(double db)
    {
        _ring.Add(db);
        if (_ring.Count > WindowTicks) _ring.RemoveAt(0);
        if (_ring.Count >= WarmupTicks)
        {
            var n = Percentile10;
            // LowestNoise only ever falls, so a later loud stretch cannot raise the noise figure
            // that Threshold is based on.
            LowestNoise = LowestNoise is not { } p ? n : Math.Min(p, n);
        }
    }

    /// <summary>窗格內的取樣數。</summary>
    public int Count => _ring.Count;

    /// <summary>最近一段取樣的第十百分位數。</summary>
    public double Percentile10
    {
        get
        {
            if (_ring.Count < WarmupTicks) return -50;
            var sorted = _ring.OrderBy(v => v).ToArray();
            // Below 20 levels this returns -50. The index is floor((n-1)*0.1): with 100 levels it
            // is 9, the tenth smallest; with 20 it is 1.
            return sorted[(int)((sorted.Length - 1) * 0.1)];
        }
    }

    /// <summary>固定閾値：噪底加 12 dB，不低於 FixedFloor。</summary>
    public static double OldThreshold(double noise) => Math.Max(FixedFloor, noise + 12);

    /// <summary>依最低噪底（尚無則用第十百分位）算出的閾値，不高於 Ceiling。</summary>
    public double Threshold => Math.Min(Ceiling, OldThreshold(LowestNoise ?? Percentile10));
}

/// <summary>自適應閾値：以高於下限的電平取第九十百分位為參考，減去間距，夾在下限與上限之間。</summary>
public sealed class AdaptiveGate
{
    public const double Ceiling = -28;
    public const double AbsLow = -50;
    public const double Gap = 14;
    public const int CandWindow = 400;
    public const int CandMin = 10;

    readonly NoiseFloorDb _noise = new();
    readonly List<double> _cands = new();

    /// <summary>說話電平的參考值；候選不足時為 null。</summary>
    public double? Reference { get; private set; }

    /// <summary>最近一次算出的閾値。</summary>
    public double Threshold { get; private set; } = AbsLow;

    public NoiseFloorDb Noise => _noise;

    /// <summary>閾値下限：最低噪底加 10 dB，不低於 AbsLow。</summary>
    public double Lower => _noise.LowestNoise is { } n ? Math.Max(AbsLow, n + 10) : AbsLow;

    /// <summary>輸入一個 dBFS 取樣，回傳更新後的閾値。</summary>
    public double Push(double db)
    {
        _noise.Push(db);
        var lower = Lower;
        // Only levels above Lower become candidates, so quiet background does not drag the
        // reference down.
        if (db > lower)
        {
            _cands.Add(db);
            if (_cands.Count > CandWindow) _cands.RemoveAt(0);
        }
        if (_cands.Count >= CandMin)
        {
            var sorted = _cands.OrderBy(v => v).ToArray();
            // The index is floor((n-1)*0.9): with 10 candidates it is 8, the ninth smallest.
            Reference = sorted[(int)((sorted.Length - 1) * 0.9)];
        }
        else Reference = null;
        // Example: a lowest noise of -60 gives Lower -50 and a noise threshold of min(-28,
        // max(-38, -48)) = -38. A reference of -30 gives -44, which is kept. A reference of -20
        // gives -34, which is capped to -38.
        var t = Reference is { } r ? Math.Min(r - Gap, _noise.Threshold) : lower;
        // Ceiling is applied last, so it wins even when Lower has risen above -28.
        Threshold = Math.Min(Ceiling, Math.Max(lower, t));
        return Threshold;
    }
}
