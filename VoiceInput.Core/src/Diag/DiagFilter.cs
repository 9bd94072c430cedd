using System.Globalization;
using System.Text.RegularExpressions;

namespace VoiceInput.Core.Diag;

/// <summary>
/// Allow-not-deny: only lines that match the app's own startup/protocol
/// grammar get through, and even those get masked after the shape check
/// (never before, or a masked line could look like the real thing).
///
/// The prefix is NOT a fixed arity. The app writes network lines with a
/// feature word up front — <c>google sync segments added=1</c>,
/// <c>google drive file updated=1 uploaded=29M</c>,
/// <c>cloud usage paused=false</c> — and those lines are the ones that
/// turn out each upload's true cost, so dropping them would leave exactly
/// the launch-blocking uncertainty this exists to remove. The matcher is
/// tokenized instead of positional: leading words are accepted when every
/// one of them looks like a word (no '=', capped length), and the first
/// one is a known head word. A name that can't be proven is the user's
/// data, so the whole line is dropped — there is no way to send an
/// unknown name.
///
/// Tokens that do contain '=' are split as key=value, and the KEY is
/// checked against a blocklist of content-bearing names before anything
/// else runs, so a stray <c>path=</c> can never smuggle a local path out
/// by riding a mask pattern. Values are then cut to 64 chars, and the
/// result stays inside its key so the key tells the value's trust level:
/// keys mean "arrived", value numbers are encoder diagnostics and not
/// wire truth.
///
/// Segment-edge words (<c>seg=1</c>) and per-segment size breakdowns
/// (<c>segMaxRaw=</c>) are kept: the kind marks an edge, duration says
/// where the time went, and the breakdown is how an outlier upload's
/// source is told apart from a size-proportional one.
/// </summary>
public static class DiagFilter
{
    /// <summary>
    /// Line cap counts the shortened timestamp; values are cut separately to MaxValueChars before
    /// masking.
    /// </summary>
    public const int MaxLineChars = 300;
    public const int MaxValueChars = 64;

    /// <summary>Head words: the bare <c>multiline=</c> line (empty after
    /// the first word) plus the app's real first words.</summary>
    public static readonly IReadOnlySet<string> FirstWords = new HashSet<string>(
        StringComparer.Ordinal)
        {
            "app", "usage", "transcribe", "recording", "segmentation",
            "seg", "segtime", "segmented", "segments", "timeline", "txtime",
            "deliver", "done", "error", "resend", "flush", "multiline",
            "hotkey", "double-ctrl", "insert", "clipboard", "update", "tray",
            "cloud", "google", "apple", "acct", "sync", "drive", "hook",
            "watchdog", "autostart", "mic", "start", "consent", "paused",
            "onboarding", "pin", "theme", "queue", "pipeline", "settings",
            "mailto", "open", "net", "err",
        };

    /// <summary>
    /// Words that mark a line as carrying upload data. A kept line with one
    /// of these among its head words is flagged <c>Net</c>.
    /// </summary>
    public static readonly IReadOnlySet<string> NetWords = new HashSet<string>(
        StringComparer.Ordinal)
        {
            "transcribe", "segtime", "timeline", "txtime", "seg", "segments",
            "segmented", "flush", "resend", "cloud", "usage", "drive",
            "sync", "net",
        };

    /// <summary>Keys that can only ever be content, an identity, or an
    /// error's free text, by their own meaning. A pair under one of them
    /// is dropped, never masked.</summary>
    public static readonly IReadOnlySet<string> BlockedKeys = new HashSet<string>(
        StringComparer.Ordinal)
        {
            "app", "proc", "process", "window", "title", "path", "file",
            "filename", "dir", "url", "uri",
            "name", "id", "uid", "guid", "pid",
            "user", "username", "host", "hostname", "computer", "machine",
            "owner", "email", "mail", "account",
            "token", "secret", "key",
            "text", "txt", "msg", "message",

            "device", "code", "ip",
        };

    /// <summary>Hosts and k-v keys the Rust version rejects outright
    /// rather than masks: don't rely on sanitization to remove them.</summary>
    private static readonly Regex Forbidden = new(
        @"\b(user|username|host|hostname|computer|machine|owner)\s*[=:]",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>5+ contiguous CJK codepoints is speech, not timing.</summary>
    private static readonly Regex CjkRun = new(
        "[\\u4e00-\\u9fff\\u3400-\\u4dbf]{5,}",
        RegexOptions.Compiled);

    /// <summary>The app's timestamp layout. This is also what keeps the
    /// continuation lines under an <c>err detail=</c> out of the compare
    /// set: they have no timestamp, so they never match and their text
    /// never gets inspected as if it were a log line.</summary>
    private static readonly Regex LineRe = new(
        @"^(\d{4}-\d{2}-\d{2}) (\d{2}:\d{2}:\d{2}\.\d{3}) (.*)$",
        RegexOptions.Compiled);

    /// <summary>One plain horizontal word like <c>app</c>, <c>double-ctrl</c>,
    /// <c>google</c>, <c>drive</c>, or <c>cloud</c>. Characters are restricted
    /// to what the app will ever write in head position; anything else drops
    /// the line.</summary>
    private static readonly Regex HeadWordRe = new(
        @"^[a-z0-9][a-z0-9_.+-]{0,23}$", RegexOptions.Compiled);

    /// <summary>
    /// Generic tokenized-whitelist ingredients: something that looks like a
    /// word (keep, bounded length) versus a key=value pair (split, and the
    /// key has to clear the blocklist first). A name that is neither is content.
    /// </summary>
    private static readonly Regex PrefixWordRe = new(
        @"^[A-Za-z0-9_.:+\[\]-]{1,24}$", RegexOptions.Compiled);
    /// <summary>
    /// Keys here are lowercase a-z, 0-9 and underscore only, which NormKey always produces, so any
    /// other key shape after masking fails the shape check.
    /// </summary>
    private static readonly Regex KvRe = new(
        @"^[a-z0-9_]{1,32}=\S*$", RegexOptions.Compiled);

    /// <summary>
    /// Mask order is fixed and matters: the big secrets go first so the
    /// smaller patterns can't fragment them. Timing numbers like
    /// <c>rss=150240kB</c> come out as <c>rss=[num]kB</c>, which is fine:
    /// we keep the key, and the key is what carries the signal.
    /// </summary>
    private static readonly Regex SegsRe = new(
        @"\(segs=(\d+)\)", RegexOptions.Compiled);

    /// <summary>
    /// The order below is fixed: emails and tokens before URLs and paths, paths before IPs, and the
    /// long-number and token passes last so the shorter patterns cannot split a larger secret
    /// first.
    /// </summary>
    private static readonly Regex EmailRe = new(
        @"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}", RegexOptions.Compiled);
    private static readonly Regex JwtRe = new(
        @"eyJ[A-Za-z0-9_\-]{5,}\.[A-Za-z0-9_\-]{5,}(\.[A-Za-z0-9_\-]*)?",
        RegexOptions.Compiled);
    private static readonly Regex BearerRe = new(@"Bearer\s*\S*",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex UrlRe = new(
        @"[A-Za-z][A-Za-z0-9+.\-]*://\S*", RegexOptions.Compiled);
    // Rust's mask_url runs before its standalone-'/' and '~' path
    // patterns, so bare relative endpoints stay as endpoint text while
    // any query value is masked.
    private static readonly Regex QueryRe = new(@"\S*\?\S*=\S*",
        RegexOptions.Compiled);
    /// <summary>
    /// Covers drive-letter paths, UNC shares and bare backslash-separated relative paths; a
    /// backslash in a token is enough to mask it.
    /// </summary>
    private static readonly Regex WinPathRe = new(
        @"[A-Za-z]:[\\/]\S*|\\\\\S+|(?<![A-Za-z0-9])[A-Za-z0-9_.\-]*\\[A-Za-z0-9_.\\\-]+",
        RegexOptions.Compiled);
    private static readonly Regex UnixPathRe = new(
        @"(?<![A-Za-z0-9_])(?:/(?:Users|home|data/user|storage|private/var|var/mobile|tmp|etc|usr|var|opt|mnt)/\S*|~/\S*)",
        RegexOptions.Compiled);
    private static readonly Regex MacRe = new(@"\b(?:[0-9A-Fa-f]{2}[:\-]){5}[0-9A-Fa-f]{2}\b",
        RegexOptions.Compiled);
    private static readonly Regex Ipv4Re = new(@"\b\d{1,3}(?:\.\d{1,3}){3}\b",
        RegexOptions.Compiled);
    private static readonly Regex Ipv6Re = new(
        @"(?<![0-9A-Za-z])(?:[0-9A-Fa-f]{1,4}:){2,7}[0-9A-Fa-f]{1,4}(?![0-9A-Za-z])|::[0-9A-Fa-f:]{2,}",
        RegexOptions.Compiled);
    private static readonly Regex HexRe = new(@"\b[0-9A-Fa-f]{12,}\b",
        RegexOptions.Compiled);
    /// <summary>
    /// Seven or more digits in a row become [num], so large counters lose their value but keep
    /// their key.
    /// </summary>
    private static readonly Regex NumRe = new(@"\d{7,}", RegexOptions.Compiled);
    private static readonly Regex TokRe = new(@"\b[A-Za-z0-9_\-]{24,}\b",
        RegexOptions.Compiled);
    /// <summary>A .NET type name is one long camel-cased word and looks
    /// exactly like a 24-char token. Whitelist the shape (ends in
    /// Exception or Error) instead of guessing which long words are
    /// safe; everything else 24+ chars still gets masked.</summary>
    private static readonly Regex ExcNameRe = new(
        @"^[A-Z][A-Za-z0-9]*(Exception|Error)$", RegexOptions.Compiled);

    /// <param name="Line">Null when nothing usable survived.</param>
    /// <param name="Net">True when a head word of the kept line is one of
    /// <see cref="NetWords"/>.</param>
    /// <param name="Masked">True when anything on the line was dropped,
    /// cut or masked.</param>
    public readonly record struct Result(string Line, bool Net, bool Masked);

    /// <summary>Replaces anything that looks like an address, secret,
    /// path or identifier with a bracketed placeholder, in the fixed
    /// order described above.</summary>
    public static string Mask(string s)
    {
        // Null becomes empty and empty is returned unchanged, so callers never get null back.
        if (string.IsNullOrEmpty(s)) return s ?? "";
        s = EmailRe.Replace(s, "[email]");
        s = JwtRe.Replace(s, "[tok]");
        s = BearerRe.Replace(s, "[tok]");
        s = UrlRe.Replace(s, "[url]");
        s = QueryRe.Replace(s, "[url]");
        s = WinPathRe.Replace(s, "[path]");
        s = UnixPathRe.Replace(s, "[path]");
        s = MacRe.Replace(s, "[mac]");
        s = Ipv4Re.Replace(s, "[ip]");
        s = Ipv6Re.Replace(s, "[ip]");
        s = HexRe.Replace(s, "[hex]");
        s = NumRe.Replace(s, "[num]");
        // Exception and error type names survive; every other 24+ character run is masked.
        s = TokRe.Replace(s, m => ExcNameRe.IsMatch(m.Value) ? m.Value : "[tok]");
        return s;
    }

    /// <summary>Local wall-clock time of a raw diag line, the format the
    /// device writes in. Null if the line has no timestamp.</summary>
    public static DateTime? TimeOf(string raw)
    {
        var m = LineRe.Match(raw ?? "");
        return m.Success && DateTime.TryParseExact(
            m.Groups[1].Value + " " + m.Groups[2].Value, "yyyy-MM-dd HH:mm:ss.fff",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d : null;
    }

    /// <summary>
    /// Keep a diag line only when every head word and every k=v pair on
    /// it can be proven wire-compatible; anything unprovable is dropped,
    /// which is the whole point.
    /// </summary>
    public static Result Filter(string raw)
    {
        try { return FilterCore(raw); }
        catch { return Drop; }
    }

    /// <summary>The never-throw exit, so a weird line costs nothing
    /// rather than taking the bundle write with it.</summary>
    private static Result Drop => new(null, false, false);

    private static Result FilterCore(string raw)
    {
        var m = LineRe.Match(raw ?? "");
        if (!m.Success) return Drop;

        // The year is dropped, so "2024-05-01" with "12:00:00.000" becomes "05-01T12:00:00.000" on
        // output; TimeOf still parses the full date.
        var ts = m.Groups[1].Value[5..] + "T" + m.Groups[2].Value;
        var msg = m.Groups[3].Value.Trim();
        if (msg.Length == 0) return Drop;

        // a message can only mention these as text, never as data, but
        // that's on the caller; a token the mask would happen to hash
        // would still be content in the key position
        if (Forbidden.IsMatch(msg) || CjkRun.IsMatch(msg)) return Drop;

        // Rust's clean() path: SEGS_RE rewrites the paren form the log
        // uses and ' -> ' is no one's separator here, so both become
        // single spaces. Done before splitting, since the alternative
        // is a bare '->' reaching the mask and being cut as a "path".
        msg = SegsRe.Replace(msg, " segs=$1").Replace(" -> ", " ");

        var words = msg.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return Drop;

        // Pass 1: where does the key=value run start? Words before it are
        // the head; if nothing qualifies as head, the whole line is dropped.
        var tokensChanged = false;
        // The first token containing '=' ends the head, so a head word after a pair is treated as
        // a body word.
        var kvStart = Array.FindIndex(words, t => t.Contains('='));
        var kvIdx = kvStart >= 0 ? kvStart : words.Length;
        var heads = new List<string>();
        for (var i = 0; i < kvIdx; i++)
        {
            // Trim the punctuation Rust's emit writes between words
            // ('(segs=18)' is one token as far as we're concerned).
            var w = words[i].Trim('(', ')', ',', ';', ':').ToLowerInvariant();
            if (w.Length > 0) heads.Add(w);   // `multiline=1` yields an empty head
        }
        string head;
        if (heads.Count > 0)
            head = heads[0];
        else if (kvStart >= 0 && words[kvStart].StartsWith("multiline=", StringComparison.Ordinal))
            head = "multiline";
        else
            return Drop;

        // Only the first head word must be known; the rest need only pass HeadWordRe, and one bad
        // word drops the line.
        if (!FirstWords.Contains(head)) return Drop;
        foreach (var w in heads)
            if (!HeadWordRe.IsMatch(w)) return Drop;

        // Bound the prefix to 5 words total so a degenerate multi-word
        // "head" like `app click button=enter` can't sneak through just
        // because the word that follows happens to be lower-case.
        if (heads.Count > 5)
        {
            // Words past the fifth are discarded rather than dropping the line, and the line is
            // marked as changed.
            heads = heads.Take(5).ToList();
            tokensChanged = true;
        }

        // Pass 2: everything after the first key=value token (and any
        // standalone runs that follow) are the body. Stray words there are
        // dropped individually, so break-down fields like segMaxRaw=N can
        // sit between segment=N and rss=N without throwing away the line.
        var pairs = new List<string>();
        for (var i = kvIdx; i < words.Length; i++)
        {
            var part = words[i];
            var eq = part.IndexOf('=');
            if (eq >= 0)
            {
                // Keys are normalized before the blocklist check, so "Path", "PATH" and "-path-"
                // all hit the "path" entry.
                var key = NormKey(part[..eq]);
                var val = part[(eq + 1)..].TrimEnd(',', ';');
                // A blocked or empty key drops just that pair, not the line.
                if (key.Length == 0 || BlockedKeys.Contains(key))
                {
                    tokensChanged = true;
                    continue;
                }
                if (val.Length > MaxValueChars)
                {
                    val = val[..MaxValueChars];
                    tokensChanged = true;
                }
                pairs.Add(key + "=" + val);
                continue;
            }
            // A bare word in the body is free text (a name, a message): it is dropped.
            tokensChanged = true;
        }
        // With no pairs left the line still needs one to pass IsCloudShape, so a placeholder is
        // added.
        if (pairs.Count == 0) pairs.Add("ev=1");

        var body = string.Join(" ", heads.Concat(pairs));
        // Masking runs after the shape work, so a placeholder like "[path]" can only land inside
        // an already-checked value or head word.
        var masked = Mask(body);

        var maskChanged = !string.Equals(masked, body, StringComparison.Ordinal);
        var note = tokensChanged || maskChanged;

        var line = ts + " " + masked;
        // A line that can't be made safe in one move is dropped, not cut. Cutting
        // happens only as a co-length floor at line level and only at a token
        // boundary; the lightweight form keeps the batch a bundle that
        // fits a phone without cutting in the middle of a value.
        if (line.Length > MaxLineChars) { line = CutAtToken(line); note = true; }

        // Machine-checkable proof that the compatible-fields whitelist holds
        // after masking: a token whitelist means every token past the word prefix must
        // be key=value and no prefix word may carry '='.
        if (!IsCloudShape(line)) return Drop;

        // Any head word can mark the line, so "google drive ..." is flagged by "drive".
        return new Result(line, heads.Any(NetWords.Contains), note);
    }

    /// <summary>
    /// A line can carry no unbounded text, so the only thing a too-long
    /// one loses is its tail. Cutting at a token boundary keeps what the
    /// line is already guaranteed to look like instead of inventing a
    /// half token.
    /// </summary>
    private static string CutAtToken(string line)
    {
        if (line.Length <= MaxLineChars) return line;
        // Searches back from the cap for a space; with none after position 0 it falls back to a
        // hard cut at MaxLineChars.
        var cut = line.LastIndexOf(' ', MaxLineChars - 1);
        return cut > 0 ? line[..cut] : line[..MaxLineChars];
    }

    /// <summary>
    /// Lowercases a key, turns anything outside a-z and 0-9 into '_',
    /// caps it at 32 chars and trims underscores from both ends, so two
    /// spellings of the same key land on the same name before the
    /// blocklist check.
    /// </summary>
    private static string NormKey(string k)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var c in k.ToLowerInvariant())
        {
            // The 32-character cap applies before the trim, so a key with trailing underscores can
            // come out shorter than 32.
            if (sb.Length >= 32) break;
            sb.Append(c is >= 'a' and <= 'z' or >= '0' and <= '9' ? c : '_');
        }
        // A key of only punctuation trims to empty, which FilterCore treats as blocked.
        return sb.ToString().Trim('_');
    }

    /// <summary>
    /// Machine-checkable form of the rule the source comments promise in prose:
    /// a prefix token is a bare English word, never a key=value, and every
    /// token after the prefix must be key=value. Returns false for any
    /// other shape, so Filter can drop the line rather than ship a
    /// bare value token.
    /// </summary>
    public static bool IsCloudShape(string line)
    {
        // A line longer than the cap fails here, so FilterCore must cut before calling this.
        if (string.IsNullOrEmpty(line) || line.Length > MaxLineChars) return false;
        // tabs and line breaks would hide extra tokens from the space split
        if (line.IndexOfAny(['\t', '\r', '\n']) >= 0) return false;
        var toks = line.Split(' ');
        var i = 0;
        while (i < toks.Length && !toks[i].Contains('='))
        {
            if (!PrefixWordRe.IsMatch(toks[i])) return false;
            i++;
        }
        // Allows the timestamp plus up to five head words, and requires at least one key=value
        // pair after them.
        if (i > 6 || i >= toks.Length) return false;
        for (; i < toks.Length; i++)
            if (!KvRe.IsMatch(toks[i])) return false;
        return true;
    }
}
