/*
 * Builds NFC keys and orders strings by Unicode scalar value rather than UTF-16 unit.
 */
using System.Text;

namespace VoiceInput.Core.Sync;

/// <summary>NFC 正規化 + 比較。</summary>
public static class Normalizer
{
    /// <summary>鍵用 NFC 形；顯示用原始字。</summary>
    public static string Key(string s) => s.Normalize(NormalizationForm.FormC);

    public static int Compare(string a, string b)
    {
        var ea = Key(a).EnumerateRunes().GetEnumerator();
        var eb = Key(b).EnumerateRunes().GetEnumerator();
        while (true)
        {
            bool ma = ea.MoveNext(), mb = eb.MoveNext();
            // When one side runs out first, the shorter sorts first: "ab" against "abc" gives -1,
            // and equal runs give 0.
            if (!ma || !mb) return ma == mb ? 0 : (ma ? 1 : -1);
            int c = ea.Current.Value.CompareTo(eb.Current.Value);
            if (c != 0) return c;
        }
    }
}
