/*
 * Holds the settings of the dictionary sync engine as init-only defaults: the file name, a
 * replaceable wait function, the debounce, write-gap, startup and retry durations, and a cap on
 * write attempts per round. SyncOutcome reports how one round ended and its item counts.
 */
namespace VoiceInput.Core.Sync;

/// <summary>同步引擎的參數。</summary>
public sealed class DictSyncOptions
{
    /// <summary>appDataFolder 裡的詞庫檔名。</summary>
    public string FileName { get; init; } = "voiceinput-dict.json";
    /// <summary>Replaceable so tests can skip real waits.</summary>
    public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } = Task.Delay;
    /// <summary>本機變動後等多久才同步（一串變動只同步一次）。</summary>
    public TimeSpan Debounce { get; init; } = TimeSpan.FromSeconds(3);
    /// <summary>兩次寫入雲端之間至少隔多久。</summary>
    public TimeSpan MinWriteGap { get; init; } = TimeSpan.FromSeconds(10);
    public TimeSpan StartupDelay { get; init; } = TimeSpan.FromSeconds(20);
    /// <summary>暫時失敗後多久重試。</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromMinutes(2);
    /// <summary>一輪裡最多重來幾次（別台同時寫入時）。</summary>
    public int MaxWriteAttempts { get; init; } = 3;
}

/// <summary>一輪同步的結局：FileItems 是檔裡的詞數，AllItems 含修正詞。</summary>
public sealed record SyncOutcome(SyncState State, bool Wrote, bool LocalChanged, int FileItems, int AllItems);
