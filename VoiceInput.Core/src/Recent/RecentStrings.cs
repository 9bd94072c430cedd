/*
 * Lazily loads the embedded JSON resource on the first Get or Languages access and serves every
 * later lookup from that one parsed map. A missing resource or a parse failure leaves the map
 * empty, so every lookup then falls back to returning the key itself.
 */
using System.Reflection;
using System.Text.Json;

namespace VoiceInput.Core.Recent;

/// recent_strings.json (language → key → translation), English fallback.
public static class RecentStrings
{
    static readonly Lazy<Dictionary<string, Dictionary<string, string>>> Data = new(Load);

    static Dictionary<string, Dictionary<string, string>> Load()
    {
        var map = new Dictionary<string, Dictionary<string, string>>();
        // If parsing fails partway, languages already stored in the map are kept.
        try
        {
            using var stream = typeof(RecentStrings).Assembly.GetManifestResourceStream("recent_strings.json");
            if (stream is null) return map;
            using var doc = JsonDocument.Parse(stream);
            foreach (var lang in doc.RootElement.EnumerateObject())
            {
                var table = new Dictionary<string, string>();
                foreach (var kv in lang.Value.EnumerateObject())
                    table[kv.Name] = kv.Value.GetString() ?? "";
                map[lang.Name] = table;
            }
        }
        catch { }
        return map;
    }

    public static string Get(string lang, string key)
    {
        // An empty translation counts as absent, so the English table is tried next.
        if (Data.Value.TryGetValue(lang, out var table) && table.TryGetValue(key, out var v) && v.Length > 0) return v;
        // An empty English value is returned as is; the key itself is the last resort.
        return Data.Value.TryGetValue("en", out var en) && en.TryGetValue(key, out var r) ? r : key;
    }

    public static IReadOnlyCollection<string> Languages => Data.Value.Keys;
}
