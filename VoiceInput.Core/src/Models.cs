/*
 * Describes the downloadable Whisper model files. Each record holds an id, a display title, a file
 * name, a size and a SHA-256 digest, and builds its download addresses from the file name.
 */
namespace VoiceInput.Core;

public sealed record Model(string Id, string Title, string File, long Size, string Sha256)
{
    public Uri Url => new("https://huggingface.co/ggerganov/whisper.cpp/resolve/main/" + File);

    /// <summary>
    /// Puts the mirror address ahead of Url, so a caller that walks the array in order tries the
    /// mirror first.
    /// </summary>
    public Uri[] Sources => new[] { new Uri("https://files.example/voice-files/" + File), Url };
}

/// <summary>SHA-256 взяты с репозитория моделей Whisper (LFS oid).</summary>
public static class Models
{
    /// <summary>
    /// Defines three presets: the full small model and two compressed variants.
    /// </summary>
    public static readonly Model Small = new("small", "Обычная", "ggml-small.bin",
        487601967, "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b");
    public static readonly Model SmallCompact = new("small-q5_1", "Обычная сжатая", "ggml-small-q5_1.bin",
        190085487, "ae85e4a935d7a567bd102fe55afc16bb595bdb618e11b2fc7591bc08120411bb");
    public static readonly Model BaseCompact = new("base-q5_1", "Лёгкая сжатая", "ggml-base-q5_1.bin",
        59707625, "422f1ae452ade6f30a004d7e5c6a43195e4433bc370bf23fac9cc591f01a8898");
}
