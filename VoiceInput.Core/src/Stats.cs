/*
 * Keeps per-day usage counters and one-time setup marks in a JSON file, and builds and posts a
 * summary of them. The constructor loads the file or starts a new store. Every counter method goes
 * through Update, which finds or creates the Day for the injected clock's date and then calls
 * Save, so each event reaches disk at once. Summary drops days outside the retention window and
 * returns the body with the day keys it covers. After a successful post, Sent removes those keys
 * except today's, so later events of the current day are kept and sent again.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO;

namespace VoiceInput.Core;

public sealed record StatsInfo(string App, string Build, string Os, string Cpu, int MemoryGb, string Engine, string Lang, JsonObject Settings, string Access);

public sealed class Stats
{
    /// <summary>
    /// Retention in days: Summary removes day keys earlier than this many days before now.
    /// </summary>
    public const int KeepDays = 35;
    private readonly string path;
    /// <summary>
    /// Every date, hour bucket and setup time comes from this function rather than from the system
    /// clock directly.
    /// </summary>
    private readonly Func<DateTime> now;
    private readonly Store store;

    /// <summary>
    /// Serialized shape of the file; its property names become the JSON keys that Save writes and
    /// the constructor reads back.
    /// </summary>
    private sealed class Store
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Set only when a new store is created, from the constructor's argument; Summary reports
        /// it as setup.existing.
        /// </summary>
        public bool Existing { get; set; }
        public string? ModelFail { get; set; }
        /// <summary>
        /// Setup step name mapped to the hour-truncated Unix time of its first occurrence.
        /// </summary>
        public Dictionary<string, long> Setup { get; set; } = new();
        /// <summary>
        /// Keyed by yyyy-MM-dd strings, whose ordinal order is chronological.
        /// </summary>
        public Dictionary<string, Day> Days { get; set; } = new();
    }

    public sealed class Day
    {
        public int Dictations { get; set; }
        public double Seconds { get; set; }
        /// <summary>
        /// Recognition time and audio length are summed only over calls with positive audio;
        /// Summary reports their ratio as speed.
        /// </summary>
        public double Recognizing { get; set; }
        public double Audio { get; set; }
        /// <summary>
        /// Dictation counts by length bucket: under 5 s, under 15 s, under 60 s, and 60 s or more.
        /// </summary>
        public int[] Len { get; set; } = new int[4];
        /// <summary>
        /// Dictation counts indexed by the hour of now(), 0 to 23.
        /// </summary>
        public int[] Hours { get; set; } = new int[24];
        public int HistoryOnly { get; set; }
        public int Copies { get; set; }
        public Dictionary<string, int> Blocked { get; set; } = new();
        public Dictionary<string, int> Errors { get; set; } = new();
    }

    /// <summary>
    /// A missing file, an I/O or access error, malformed JSON, or JSON that deserializes to null
    /// all lead to a new store with a fresh Id. That store is saved at once, so the same Id is
    /// found on the next start.
    /// </summary>
    public Stats(string path, Func<DateTime> now, bool existing)
    {
        this.path = path;
        this.now = now;
        Store? read = null;
        try
        {
            if (File.Exists(path))
            {
                read = JsonSerializer.Deserialize<Store>(File.ReadAllText(path));
            }
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            read = null;
        }
        store = read ?? new Store { Existing = existing };
        if (read is null)
        {
            Save();
        }
    }

    public string Id => store.Id;
    public IReadOnlyDictionary<string, Day> Days => store.Days;

    public void Dictation(double seconds)
    {
        Update(day =>
        {
            day.Dictations++;
            day.Seconds += seconds;
            // Bucket examples: 3 s goes to 0, 10 s to 1, 30 s to 2, 90 s to 3.
            day.Len[seconds < 5 ? 0 : seconds < 15 ? 1 : seconds < 60 ? 2 : 3]++;
            day.Hours[now().Hour]++;
        });
    }

    public void Recognized(double took, double audio)
    {
        // Zero or negative audio is ignored entirely, so no day entry is created or saved for it.
        if (audio > 0)
        {
            Update(day => { day.Recognizing += took; day.Audio += audio; });
        }
    }

    public void HistoryOnly() => Update(day => day.HistoryOnly++);
    public void Copied() => Update(day => day.Copies++);
    /// <summary>
    /// Increments the count for this reason, starting from 0 when the reason is new.
    /// </summary>
    public void Blocked(string reason) => Update(day => day.Blocked[reason] = day.Blocked.GetValueOrDefault(reason) + 1);
    public void Error(string code) => Update(day => day.Errors[code] = day.Errors.GetValueOrDefault(code) + 1);
    /// <summary>
    /// Only ensures today's Day exists and writes the file.
    /// </summary>
    public void Touch() => Update(_ => { });

    public void Step(string name)
    {
        // Only the first occurrence of a step is recorded; repeats keep the earlier time and skip
        // the write.
        if (store.Setup.ContainsKey(name))
        {
            return;
        }
        // Unix seconds are rounded down to a whole hour by integer division, e.g. 7265 becomes
        // 7200.
        store.Setup[name] = new DateTimeOffset(now()).ToUnixTimeSeconds() / 3600 * 3600;
        Save();
    }

    public void ModelFailed(string code)
    {
        // Only the latest failure code is kept; each call overwrites the previous one.
        store.ModelFail = code;
        Save();
    }

    public static string DayKey(DateTime time) => time.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Shared path for all day counters: looks up today's key, creates the Day on first use,
    /// applies the change, then saves the whole store.
    /// </summary>
    private void Update(Action<Day> change)
    {
        var key = DayKey(now());
        if (!store.Days.TryGetValue(key, out var day))
        {
            store.Days[key] = day = new Day();
        }
        change(day);
        Save();
    }

    /// <summary>
    /// Writes a .tmp sibling and then moves it over the file, so the target is replaced only after
    /// the full text has been written. I/O and access errors are swallowed, and the in-memory store
    /// is kept either way.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(store));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    public (JsonObject Body, List<string> Keys) Summary(StatsInfo info)
    {
        // Copies a reason-to-count map into a JSON object.
        JsonObject Counts(Dictionary<string, int> counts)
        {
            var node = new JsonObject();
            foreach (var (key, value) in counts)
            {
                node[key] = value;
            }
            return node;
        }

        // The window runs from KeepDays before now to tomorrow. Keys outside it are removed from
        // the store itself, not just left out of the output.
        var oldest = DayKey(now().AddDays(-KeepDays));
        var latest = DayKey(now().AddDays(1));
        foreach (var key in store.Days.Keys.Where(key => string.CompareOrdinal(key, oldest) < 0 || string.CompareOrdinal(key, latest) > 0).ToList())
        {
            store.Days.Remove(key);
        }
        // These sorted keys are returned with the body, so Sent later removes exactly the days
        // that were reported.
        var keys = store.Days.Keys.Order(StringComparer.Ordinal).ToList();
        var setup = new JsonObject();
        foreach (var (key, value) in store.Setup)
        {
            setup[key] = value;
        }
        // These flags are added only when set, so an absent key means false or no failure.
        if (store.Existing)
        {
            setup["existing"] = true;
        }
        if (store.ModelFail is not null)
        {
            setup["model_fail"] = store.ModelFail;
        }
        var days = new JsonArray();
        foreach (var key in keys)
        {
            var day = store.Days[key];
            // speed is recognition time per second of audio, e.g. 2 s to recognize 8 s gives 0.25;
            // it is 0 when no audio was counted.
            days.Add(new JsonObject
            {
                ["date"] = key,
                ["dictations"] = day.Dictations,
                ["seconds"] = Math.Round(day.Seconds, 1),
                ["len"] = new JsonArray(day.Len.Select(n => (JsonNode?)n).ToArray()),
                ["hours"] = new JsonArray(day.Hours.Select(n => (JsonNode?)n).ToArray()),
                ["speed"] = day.Audio > 0 ? Math.Round(day.Recognizing / day.Audio, 3) : 0,
                ["history_only"] = day.HistoryOnly,
                ["copies"] = day.Copies,
                ["blocked"] = Counts(day.Blocked),
                ["errors"] = Counts(day.Errors),
            });
        }

        // A JsonNode can belong to only one parent, so the caller's settings are deep-cloned
        // rather than attached.
        var body = new JsonObject
        {
            ["v"] = 1,
            ["install"] = store.Id,
            ["platform"] = "windows",
            ["app"] = info.App,
            ["build"] = info.Build,
            ["os"] = info.Os,
            ["machine"] = new JsonObject { ["cpu"] = info.Cpu, ["memory_gb"] = info.MemoryGb, ["engine"] = info.Engine },
            ["lang"] = info.Lang,
            ["setup"] = setup,
            ["settings"] = info.Settings.DeepClone(),
            ["access"] = info.Access,
            ["days"] = days,
        };
        return (body, keys);
    }

    /// <summary>
    /// Removes reported days earlier than today; today's entry stays, so it keeps counting and is
    /// sent again in full later. Saves even when nothing was removed.
    /// </summary>
    public void Sent(IEnumerable<string> days, string today)
    {
        foreach (var day in days)
        {
            if (string.CompareOrdinal(day, today) < 0)
            {
                store.Days.Remove(day);
            }
        }
        Save();
    }

    /// <summary>
    /// The HTTP status is not checked; only a JSON object body with ok equal to true counts as
    /// success and clears the sent days. Any other body returns false and keeps the data, while
    /// exceptions from PostAsync reach the caller.
    /// </summary>
    public async Task<bool> SendAsync(HttpClient http, Uri endpoint, StatsInfo info)
    {
        var (body, keys) = Summary(info);
        using var content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(endpoint, content).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        try
        {
            if (JsonNode.Parse(text) is JsonObject result && (bool?)result["ok"] is true)
            {
                Sent(keys, DayKey(now()));
                return true;
            }
        }
        catch (JsonException) { }
        return false;
    }

    /// <summary>
    /// Maps a key code to a coarse category: the left, right and generic codes of each modifier
    /// share one name, 0xA6 to 0xB7 is media, and anything else is key.
    /// </summary>
    public static string KeyKind(DictationKey key) => key.Code switch
    {
        0xA0 or 0xA1 or 0x10 => "shift",
        0xA2 or 0xA3 or 0x11 => "ctrl",
        0xA4 or 0xA5 or 0x12 => "alt",
        0x5B or 0x5C => "win",
        >= 0xA6 and <= 0xB7 => "media",
        _ => "key",
    };

    /// <summary>
    /// Rounds to the nearest multiple of 4 with a floor of 4: 15.7 gives 16, 1 gives 4, and 10
    /// gives 8 because Math.Round rounds 2.5 to even.
    /// </summary>
    public static int RoundMemory(double gigabytes) => Math.Max(4, (int)Math.Round(gigabytes / 4) * 4);
}
