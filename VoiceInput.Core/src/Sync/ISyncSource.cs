/*
 * Contracts for syncing local dictionary items. Snapshot returns the items, per-item deletion
 * times and a revision for a given time. Apply writes the merged result back under a revision and
 * returns whether it succeeded. DriveFailure classifies cloud sync failures.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using VoiceInput.Core.Dictation;
using VoiceInput.Core.Recent;

namespace VoiceInput.Core.Sync;

/// <summary>要同步的本機資料來源。</summary>
public interface ISyncSource
{
    /// <summary>「現在」的 items + 每筆 deletedAt + revision。</summary>
    (List<DictItem> Items, Dictionary<string, long> Deleted, long Revision) Snapshot(long now);
    /// <summary>把合併後的結果套回本機資料。</summary>
    bool Apply(long revision, IReadOnlyList<DictItem> merged, IReadOnlyDictionary<string, long> del);
    /// <summary>本機資料變動通知。</summary>
    event Action? LocalChanged;
}

/// <summary>雲端同步失敗分類。</summary>
public enum DriveFailure
{
    Auth,
    Network,
    Server,
    Other,
}
