namespace VoiceInput.Core.Queue;

// 큐 10건 — 새 녹음으로 오래된 것을 밀어내지 않는다. 같은 문구가 텍스트(Recent)와 큐에 두 번 남지 않게.
public sealed class QueueFullException : Exception
{
    /// <summary>
    /// Thrown by Stage and StageSegmented when MaxItems slots exist. It is thrown before any file
    /// is written.
    /// </summary>
    public QueueFullException() : base("queue full") { }
}
