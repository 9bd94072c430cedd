namespace VoiceInput.Core;

/// <summary>
/// Судит, что в микрофон начали говорить, а не щёлкнули или хлопнули.
/// </summary>
public sealed class SpeechMeter
{
    private const int Frame = 320;                 // 20 мс при 16 кГц
    private const float AboveNoiseDb = 12f;        // на столько децибел громче фона должен быть звук
    private const float GateDb = -45f;             // и не тише этого, иначе фон глухой комнаты сочтётся звуком
    private const int MinSpeechFrames = 12;        // 0,24 с громкого звука

    private readonly List<short> buffer = new();
    private int measured, speechFrames, silenceRun;
    private float floorDb = -60f;
    private bool confirmed;

    /// <summary>Громкость последнего измерения в децибелах.</summary>
    public float LevelDb { get; private set; } = -160f;
    /// <summary>Громкость от нуля до единицы на глаз, по шкале от глухого фона до громкого.</summary>
    public float Level => Math.Clamp((LevelDb + 60f) / 50f, 0f, 1f);

    public void Feed(ReadOnlySpan<short> samples)
    {
        buffer.AddRange(samples);

        while (buffer.Count - measured >= Frame)
        {
            // The span views the list's own storage and stays valid only until the next AddRange.
            var level = RmsDb(System.Runtime.InteropServices.CollectionsMarshal.AsSpan(buffer).Slice(measured, Frame));
            measured += Frame;
            LevelDb = level;

            // The sound must beat both the floor plus 12 dB and the gate; with a floor of -60 dB
            // the threshold is max(-48, -45) = -45 dB.
            var loud = level > Math.Max(floorDb + AboveNoiseDb, GateDb);
            // The floor falls quickly, by 20% of the gap per frame and never below -90 dB, but
            // rises slowly: 0.01 dB per quiet frame is 0.5 dB per second.
            if (level < floorDb) floorDb += (Math.Max(level, -90f) - floorDb) * 0.2f;
            else floorDb += loud ? 0.002f : 0.01f;

            if (loud) { speechFrames++; silenceRun = 0; }
            else silenceRun++;

            // Once confirmed, the flag never resets, so later silence does not discard the
            // recording.
            if (speechFrames >= MinSpeechFrames) confirmed = true;

            // Речь не подтвердилась, а тишина длится секунду — счёт громких кадров начинается заново.
            if (!confirmed && silenceRun >= 50) speechFrames = 0;
        }
    }

    /// <summary>Вся записанная речь или null, если говорить так и не начали.</summary>
    public short[]? Finish() => confirmed ? [.. buffer] : null;

    private static float RmsDb(ReadOnlySpan<short> frame)
    {
        var sum = 0f;
        foreach (var sample in frame)
        {
            var f = sample / 32768f;
            sum += f * f;
        }
        var rms = MathF.Sqrt(sum / frame.Length);
        // Pure silence gives rms 0, and log of 0 would be negative infinity, so it is reported as
        // -160 dB.
        return !(rms > 0) ? -160f : 20f * MathF.Log10(rms);
    }

    /// <summary>Записанный звук для whisper.cpp: в долях единицы и не короче одной секунды.</summary>
    public static float[] ForWhisper(ReadOnlySpan<short> samples)
    {
        // At least 3200 zero samples (0.2 s) are appended, and the total is never under 19200 (1.2
        // s); 8000 input samples give 19200, 20000 give 23200.
        var audio = new float[Math.Max(samples.Length + 3200, 19200)];
        for (var i = 0; i < samples.Length; i++) audio[i] = samples[i] / 32768f;
        return audio;
    }
}
