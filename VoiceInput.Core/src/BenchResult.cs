namespace VoiceInput.Core;

/// <param name="Ok">Zero <see cref="Seconds"/> alone does not tell a working
/// backend from a broken one about to crash — that is the whole point of this.</param>
public sealed record BenchResult(
    bool Ok, int Device, string Library,
    double LoadSeconds, double Seconds,
    List<GpuInfo> Gpus, string? Error);
