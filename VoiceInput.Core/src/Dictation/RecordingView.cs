/*
 * Pure helpers for the recording bubble. RecClock rounds the remaining time up and clamps it, so
 * with capSec 120 an elapsed time of 0.3 shows 120 and 125 shows 0, and Mmss(65) gives "1:05".
 * LevelMeter keeps the latest PCM16 samples and reports their loudness in dBFS, and Level maps
 * that reading to a 0..1 bar height.
 */
using System.Buffers.Binary;

namespace VoiceInput.Core.Dictation;

/// <summary>
/// 錄音氣泡的倒數計時：純邏輯，不碰 UI／不碰麥克風，可測。
/// </summary>
public static class RecClock
{
    /// <summary>狀態列的倒數：剩餘幾秒（無條件進位，限制在 0 到上限之間）。</summary>
    public static int Remaining(double elapsedSec, double capSec = DictationConstants.MaxRecordSec)
        => (int)Math.Clamp(Math.Ceiling(capSec - elapsedSec), 0, Math.Ceiling(capSec));

    /// <summary>時間字串，格式為「分:秒」（秒補足兩位）。</summary>
    public static string Mmss(int sec) => $"{sec / 60}:{sec % 60:D2}";

    /// <summary>剩餘 &lt;=10 秒才算急。</summary>
    public static bool IsUrgent(int sec) => sec <= DictationConstants.UrgentSec;
}

/// <summary>
/// 從 PCM16（16-bit 有號小端）資料計算音量，保留最近 <see cref="WindowSamples"/> 個樣本。
/// </summary>
public sealed class LevelMeter
{
    public const int WindowSamples = 1600; // 100 ms @ 16 kHz

    /// <summary>
    /// _pos is the next slot to overwrite. _count rises to WindowSamples and then stays there, so
    /// Db averages only slots that have been filled.
    /// </summary>
    private readonly short[] _ring = new short[WindowSamples];
    private int _pos, _count;
    private readonly object _lock = new();

    /// <summary>放進 PCM16 小端的新資料。</summary>
    public void Push(ReadOnlySpan<byte> pcm16)
    {
        // Push and Db take the same lock, so a reading never sees a half-written batch.
        lock (_lock)
        {
            // Reads whole two-byte samples only; an odd final byte is skipped.
            for (int i = 0; i + 1 < pcm16.Length; i += 2)
            {
                _ring[_pos] = BinaryPrimitives.ReadInt16LittleEndian(pcm16.Slice(i, 2));
                _pos = (_pos + 1) % WindowSamples;
                if (_count < WindowSamples) _count++;
            }
        }
    }

    /// <summary>目前視窗的 RMS 音量，單位 dBFS；沒有資料或全靜音時為 -160。</summary>
    public double Db
    {
        get
        {
            lock (_lock)
            {
                if (_count == 0) return -160;
                double sum = 0;
                for (int i = 0; i < _count; i++)
                {
                    double s = _ring[i] / 32768.0;
                    sum += s * s;
                }
                double meanSquare = sum / _count;
                // Ten times log10 of the mean square equals 20·log10 of the RMS. A constant 16384
                // gives 0.25, about -6 dBFS, and near-silence is floored at -160.
                return meanSquare <= 1e-16 ? -160 : 10 * Math.Log10(meanSquare);
            }
        }
    }

    /// <summary>音量計高度 0..1：-50 dB→0、-10 dB→1。</summary>
    public static double Level(double db) => Math.Clamp((db - DictationConstants.LevelFloorDb) / DictationConstants.LevelRangeDb, 0, 1);
}
