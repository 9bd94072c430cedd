/*
 * Outcome of a queue flush; NotRun carries zero counts, Ran false, no texts.
 */
namespace VoiceInput.Core.Queue;

public sealed record FlushResult(int Sent, int Failed, int LastHttp, bool Ran, IReadOnlyList<string> Texts)
{
    public static readonly FlushResult NotRun = new(0, 0, 0, false, Array.Empty<string>());
}
