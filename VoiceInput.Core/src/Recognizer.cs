/*
 * Loads one Whisper model file once through a factory, then transcribes float audio buffers on
 * demand. Each Transcribe call builds and disposes its own processor and joins the segment texts
 * as they arrive. A separate static hook sends native log messages into a caller's list.
 */
using System.Text;
using Whisper.net;
using Whisper.net.LibraryLoader;
using Whisper.net.Logger;

namespace VoiceInput.Core;

public sealed class Recognizer : IDisposable
{
    private readonly WhisperFactory factory;
    public TimeSpan LoadTime { get; }

    /// <summary>Какой вычислитель whisper.cpp реально загрузился (Vulkan, CUDA или CPU).</summary>
    public static string Engine => RuntimeOptions.LoadedLibrary?.ToString() ?? "не загружен";

    public Recognizer(string modelPath, int gpuDevice = -1)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // A negative gpuDevice turns the GPU off, and the index is clamped at zero. For example,
        // -1 gives UseGpu false and GpuDevice 0.
        factory = WhisperFactory.FromPath(modelPath, new WhisperFactoryOptions
        {
            UseGpu = gpuDevice >= 0,
            GpuDevice = Math.Max(0, gpuDevice)
        });
        // LoadTime covers only model loading, not any transcription.
        LoadTime = watch.Elapsed;
    }

    /// <summary>Своя подписка на логи: вывод whisper.cpp уходит в строки, а не на экран.</summary>
    public static IDisposable CaptureLog(List<string> lines)
    {
        // Trims each message and appends it while holding a lock on the list, so concurrent
        // appends cannot corrupt it. Disposing the returned handle ends the capture.
        return LogProvider.AddLogger((_, message) =>
        {
            if (message is null) return;
            lock (lines) lines.Add(message.Trim());
        });
    }

    public string Transcribe(float[] samples, string language = "ru", string? prompt = null)
    {
        var text = new StringBuilder();

        // The handler appends each segment during Process, so the text is complete once Process
        // returns.
        var builder = factory.CreateBuilder()
            .WithLanguage(language)
            .WithSegmentEventHandler(segment => text.Append(segment.Text));

        if (!string.IsNullOrWhiteSpace(prompt))
            builder = builder.WithPrompt(prompt);

        using var processor = builder.Build();
        processor.Process(samples);
        // Trims the surrounding whitespace from the joined segments.
        return text.ToString().Trim();
    }

    public void Dispose() => factory.Dispose();
}
