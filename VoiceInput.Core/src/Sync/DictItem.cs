/*
 * Holds one dictionary entry; Key compares entries by NFC form and Manual tests the source tag.
 */
using System.Text.Json.Nodes;

namespace VoiceInput.Core.Sync;

/// <summary>詞項（手動 / 學來都同型）。</summary>
public sealed record DictItem(string Text, bool IsFix, string Src, long Ts, JsonObject? Extras = null)
{
    public string Key => Normalizer.Key(Text);
    public bool Manual => Src == "manual";
}
