/*
 * Keeps pending recordings as files in one directory: <recId>.m4a audio plus <recId>.json
 * metadata, and segmented slots add <recId>.p{i}.m4a parts. An in-memory _busy set marks slots
 * being staged or sent, so that expiry and DeleteAll leave them alone. _lock guards that set
 * together with listings and metadata edits. Items() rereads the directory on each call, deletes
 * idle slots older than 24 hours and returns the rest oldest first. Callers claim a slot with
 * TryMarkBusy or get it from Stage already busy, and must end with Delete or Release.
 */
using System.Text.Json.Nodes;

namespace VoiceInput.Core.Queue;

public sealed class RecordingQueue
{
    private readonly string _dir;
    private readonly IClock _clock;
    /// <summary>
    /// Held only in memory, so after a restart every slot on disk reads as idle.
    /// </summary>
    private readonly HashSet<string> _busy = new();
    private readonly object _lock = new();
    public const int MaxItems = 10;
    /// <summary>
    /// 24 hours, that is 86,400,000 ms.
    /// </summary>
    public const long MaxAgeMs = 24L * 3600 * 1000;

    public RecordingQueue(string dir, IClock clock) { _dir = dir; _clock = clock; Directory.CreateDirectory(dir); }

    private string Audio(string id) => Path.Combine(_dir, id + ".m4a");
    private string Meta(string id) => Path.Combine(_dir, id + ".json");

    // 단일녹음 보류(bytes) — 10건 넘으면 QueueFullException(새 녹음으로 오래된 것을 밀어내지 않는다)
    public QueueItem Stage(byte[] audio, string recId, bool noRecent = false, bool multiline = true)
    {
        if (!RetryPolicy.IsValidRecId(recId)) throw new ArgumentException("invalid recId", nameof(recId));
        lock (_lock)
        {
            // The count includes busy slots but not expired idle ones, which Items() deletes
            // first. Items() takes _lock again, which the reentrant lock allows.
            if (Items().Count >= MaxItems) throw new QueueFullException();
            // The returned slot stays busy, and the caller has to Release or Delete it.
            _busy.Add(recId); // 복귀 flush 와의 경합 차단
            try
            {
                // 쓰기 순서가 데이터 기준 — meta 를 먼저 쓰면, 오디오 쓰기 사이에 부팅 정리
                // (3시간 넘은 찌꺼기 청소)가 끼어 meta 만 남는 유령 슬롯이 보류 상한을 먹는다.
                var tmp = Audio(recId) + ".tmp";
                // The audio is written under a .tmp name and moved into place, so the .m4a that
                // ReadAll lists is never half written.
                File.WriteAllBytes(tmp, audio);
                File.Move(tmp, Audio(recId), overwrite: true);
                var createdAt = _clock.WallMs;
                // A new slot starts with zero attempts and server tries and an empty hold.
                var meta = new JsonObject { ["createdAt"] = createdAt, ["attempts"] = 0, ["serverTries"] = 0, ["hold"] = "", ["noRecent"] = noRecent, ["multiline"] = multiline };
                File.WriteAllText(Meta(recId), meta.ToJsonString());
                return new QueueItem(recId, createdAt, 0, 0, "", noRecent, Busy: true, Audio(recId), Multiline: multiline);
            }
            catch { _busy.Remove(recId); throw; }
        }
    }

    private string Part(string id, int i) => Path.Combine(_dir, $"{id}.p{i}.m4a");

    // 이어보내기 분할 보류 — 이미 압축된 조각들 + 꼬리를 한 슬롯에 지속(존재-없음). 서버에 못 보낸
    // 구간을 단일녹음 보류로 환원하지 않는 계약(6-6.8.3⑤) — 재전송은 조각 단위로 한다.
    public QueueItem StageSegmented(byte[] tail, IReadOnlyList<byte[]> parts, bool tailSilent,
        string recId, bool noRecent = false, bool multiline = true)
    {
        if (!RetryPolicy.IsValidRecId(recId)) throw new ArgumentException("invalid recId", nameof(recId));
        lock (_lock)
        {
            if (Items().Count >= MaxItems) throw new QueueFullException();
            _busy.Add(recId);
            try
            {
                // Parts, then the tail under .tmp, then meta, and the tail's .m4a last: ReadAll
                // lists slots by .m4a, so a slot appears only once all its files exist.
                for (var i = 0; i < parts.Count; i++) File.WriteAllBytes(Part(recId, i), parts[i]);
                var tmp = Audio(recId) + ".tmp";
                File.WriteAllBytes(tmp, tail);
                var createdAt = _clock.WallMs;
                var meta = new JsonObject { ["createdAt"] = createdAt, ["attempts"] = 0, ["serverTries"] = 0, ["hold"] = "", ["noRecent"] = noRecent, ["parts"] = parts.Count, ["tailSilent"] = tailSilent, ["multiline"] = multiline };
                File.WriteAllText(Meta(recId), meta.ToJsonString());
                File.Move(tmp, Audio(recId), overwrite: true); // 꼬리가 마지막 = 슬롯 완성 표시
                return new QueueItem(recId, createdAt, 0, 0, "", noRecent, Busy: true, Audio(recId),
                    parts.Count, tailSilent, multiline);
            }
            catch { _busy.Remove(recId); DeleteFiles(recId); throw; }
        }
    }

    /// <summary>
    /// Returns null for an invalid id, a negative index or any read failure. Indexes past the
    /// stored part count simply fail the read.
    /// </summary>
    public byte[]? ReadPart(string recId, int i)
    {
        try { return RetryPolicy.IsValidRecId(recId) && i >= 0 ? File.ReadAllBytes(Part(recId, i)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Each delete is wrapped on its own, so one locked or missing file does not stop removal of
    /// the rest, parts included.
    /// </summary>
    private void DeleteFiles(string id)
    {
        try { File.Delete(Audio(id)); } catch { }
        try { File.Delete(Meta(id)); } catch { }
        try { foreach (var p in Directory.GetFiles(_dir, id + ".p*.m4a")) { try { File.Delete(p); } catch { } } }
        catch { }
    }

    // 깨진 meta/확장자 파일 조용히 건너뜀(6-6.8.4) — .m4a 가 있으면 보류로 인정
    private List<QueueItem> ReadAll()
    {
        var list = new List<QueueItem>();
        string[] files;
        // An unreadable directory yields an empty queue rather than an error.
        try { files = Directory.GetFiles(_dir, "*.m4a"); }
        catch { return list; }
        foreach (var f in files)
        {
            var id = Path.GetFileNameWithoutExtension(f);
            if (!RetryPolicy.IsValidRecId(id)) continue;
            // These defaults stand whenever meta is missing, unparsable or lacks a key.
            long createdAt = 0; int attempts = 0, serverTries = 0, parts = 0; string hold = "";
            bool noRecent = false, tailSilent = false, multiline = true;
            try
            {
                var jo = JsonNode.Parse(File.ReadAllText(Meta(id)))?.AsObject();
                if (jo != null)
                {
                    createdAt = jo["createdAt"]?.GetValue<long?>() ?? 0;
                    attempts = jo["attempts"]?.GetValue<int?>() ?? 0;
                    serverTries = jo["serverTries"]?.GetValue<int?>() ?? 0;
                    hold = jo["hold"]?.GetValue<string?>() ?? "";
                    noRecent = jo["noRecent"]?.GetValue<bool?>() ?? false;
                    parts = jo["parts"]?.GetValue<int?>() ?? 0;
                    tailSilent = jo["tailSilent"]?.GetValue<bool?>() ?? false;
                    multiline = jo["multiline"]?.GetValue<bool?>() ?? true; // 옛 보류는 줄바꿈 보존(06k공백)
                }
            }
            catch { }
            // Without a usable createdAt, the audio file's last write time in Unix ms is used, so
            // a slot with no meta still ages out.
            if (createdAt <= 0) createdAt = new DateTimeOffset(File.GetLastWriteTimeUtc(f)).ToUnixTimeMilliseconds();
            list.Add(new QueueItem(id, createdAt, attempts, serverTries, hold, noRecent, _busy.Contains(id), f,
                                   parts, tailSilent, multiline));
        }
        return list;
    }

    // 24h 지난 보류는 로컬에서도 정리(음성 파일 잔류 방지)
    public IReadOnlyList<QueueItem> Items()
    {
        lock (_lock)
        {
            var now = _clock.WallMs;
            var all = ReadAll();
            // Busy slots are never pruned, however old. Example: createdAt 90,000,000 ms before
            // now exceeds 86,400,000, so an idle slot is deleted.
            foreach (var dead in all.Where(i => !i.Busy && now - i.CreatedAt > MaxAgeMs))
                DeleteFiles(dead.RecId);
            // Ordering by CreatedAt gives the oldest-first order that the flusher follows.
            return all.Where(i => i.Busy || now - i.CreatedAt <= MaxAgeMs)
                      .OrderBy(i => i.CreatedAt).ToList();
        }
    }

    /// <summary>
    /// Each call rescans the directory and may prune expired slots.
    /// </summary>
    public int UnsentCount() => Items().Count(i => !i.Busy);

    public bool IsBusy(string recId) { lock (_lock) return _busy.Contains(recId); }

    // 전체 — 마이그레이션/부팅 스캔이 이번 프로세스 녹음 건을 고아로 오인하지 않게(마이그레이션은 큐가 잠겨 있을 수도 있다)
    public bool AnyBusy() { lock (_lock) return _busy.Count > 0; }

    /// <summary>
    /// False for an invalid id or a slot already claimed; at most one holder at a time.
    /// </summary>
    public bool TryMarkBusy(string recId)
    {
        lock (_lock) return RetryPolicy.IsValidRecId(recId) && _busy.Add(recId);
    }

    public void Release(string recId) { lock (_lock) _busy.Remove(recId); }

    public byte[]? ReadAudio(string recId)
    {
        try { return RetryPolicy.IsValidRecId(recId) ? File.ReadAllBytes(Audio(recId)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Also clears busy, so a caller that deletes must not Release as well.
    /// </summary>
    public void Delete(string recId)
    {
        if (!RetryPolicy.IsValidRecId(recId)) return;
        lock (_lock)
        {
            _busy.Remove(recId); DeleteFiles(recId);
        }
    }

    // attempts/hold 갱신
    private void Edit(string recId, Action<JsonObject> change)
    {
        lock (_lock)
        {
            try
            {
                // When meta is missing, a new object holding only the changed keys is written. Any
                // read, parse or write failure is silently dropped.
                var jo = File.Exists(Meta(recId)) ? JsonNode.Parse(File.ReadAllText(Meta(recId)))?.AsObject() : null;
                jo ??= new JsonObject();
                change(jo);
                File.WriteAllText(Meta(recId), jo.ToJsonString());
            }
            catch { }
        }
    }

    public void SaveAttempts(string recId, int n) => Edit(recId, o => o["attempts"] = n);
    public void SetHold(string recId, string hold) => Edit(recId, o => o["hold"] = hold);
    public void ResetForManual(string recId) => Edit(recId, o => { o["serverTries"] = 0; o["hold"] = ""; });
    public void MarkNoRecent(string recId) => Edit(recId, o => o["noRecent"] = true);

    // Try again 한 번 = 서버 판단 1회 — 3회 도달은 다음 발화까지(저품질 보류는 제한 없음)
    public int BumpServerTries(string recId)
    {
        // n starts at MaxServerTries and keeps that value if Edit fails before the lambda runs.
        // Example: a stored 1 becomes 2, and 2 is returned.
        var n = RetryPolicy.MaxServerTries;
        Edit(recId, o => o["serverTries"] = n = (o["serverTries"]?.GetValue<int?>() ?? 0) + 1);
        return n;
    }

    /// <summary>
    /// Refuses with false and deletes nothing while any slot is busy.
    /// </summary>
    public bool DeleteAll()
    {
        lock (_lock)
        {
            if (_busy.Count > 0) return false;
            // ReadAll is used rather than Items(), so expired slots are removed along with the
            // rest.
            foreach (var i in ReadAll()) DeleteFiles(i.RecId);
            return true;
        }
    }
}
