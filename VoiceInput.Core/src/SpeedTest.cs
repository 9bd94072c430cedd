/*
 * Benchmarks one model by loading it and transcribing the same samples twice. It reports load
 * time, both run times and the first run's text.
 */
namespace VoiceInput.Core;

public sealed record SpeedResult(string ModelId, double AudioSeconds, double LoadSeconds,
    double FirstRunSeconds, double SecondRunSeconds, string Text)
{
    /// <summary>
    /// Speed is audio length divided by the second run's time.
    /// </summary>
    public double Speed => AudioSeconds / SecondRunSeconds;
}

public static class SpeedTest
{
    public static SpeedResult Run(Model model, string modelPath, float[] samples, int gpuDevice = -1)
    {
        using var recognizer = new Recognizer(modelPath, gpuDevice);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var text = recognizer.Transcribe(samples);
        var first = watch.Elapsed.TotalSeconds;
        watch.Restart();
        // The second run reuses the loaded model, so it leaves out any extra cost the first call
        // carried.
        recognizer.Transcribe(samples);
        var second = watch.Elapsed.TotalSeconds;

        // Audio length assumes 16 kHz input, so 32000 samples give 2.0 seconds.
        return new SpeedResult(model.Id, samples.Length / 16000.0,
            recognizer.LoadTime.TotalSeconds, first, second, text);
    }
}
