/*
 * Stores local sync metadata as a single JSON string with load, save and delete. Also lists the
 * sync states.
 */
using System.Text.Json.Serialization;
using VoiceInput.Core.Dictation;

namespace VoiceInput.Core.Sync;

/// <summary>本機同步後設資料的存放。</summary>
public interface ISyncMetaStore
{
    /// <summary>讀取已存的 JSON;沒有 ⇒ null。</summary>
    string? Load();
    void Save(string json);
    void Delete();
}

public enum SyncState { Off, Idle, Syncing, Synced, RetryLater, NeedsRelink, RemoteUnreadable }
