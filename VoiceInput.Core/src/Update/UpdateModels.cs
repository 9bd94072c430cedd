/*
 * Holds the update manifest and configuration types and the checks run on downloaded update
 * metadata. TryDecodeSignature turns the signature file into 64 bytes, and Verify checks the
 * manifest bytes against each configured P-256 key. Parse builds an UpdateManifest and rejects
 * missing or out-of-range fields. IsValidDownloadUrl, IsValidSerialShape and IsPublishedAtSane
 * then check its values against the configuration and the current UTC time.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Cryptography;

namespace VoiceInput.Core.Update;

/// <summary>
/// Parse fills every field from required JSON properties, except MinVersion, which is null when
/// min_version is absent or outside 0 to 1,000,000.
/// </summary>
public sealed record UpdateManifest(string Version,int Build,long Serial,DateTimeOffset PublishedAt,string DownloadUrl,string Sha256,long Size,string ReleaseNotes,int? MinVersion);
public sealed record UpdateConfig(string BaseUrl,IReadOnlyList<string> AllowedHosts,bool AllowInsecureLocal,IReadOnlyList<string> PublicKeys)
{
    public const string ProductionBase="https://sydaro.app/voiceinput/windows/";
    public static UpdateConfig Production{get;}=new(ProductionBase,["sydaro.app"],false,UpdatePublicKeys.All);
    public string ManifestUrl=>BaseUrl+"latest.json";
    public string SignatureUrl=>BaseUrl+"latest.json.sig";
    /// <summary>
    /// IsValidDownloadUrl requires the installer path to begin with exactly this path, so BaseUrl
    /// must end with a slash for it and the URLs above to point inside one directory.
    /// </summary>
    public string DownloadPathPrefix=>new Uri(BaseUrl).AbsolutePath;
    public static UpdateConfig FromEnvironment(Func<string,string?> getEnv)=>Production;
}
public static class UpdateRules
{
    public static readonly TimeSpan CheckInterval=TimeSpan.FromHours(24);
    public const int MaxManifestBytes=64*1024,MaxSignatureBytes=1024;public const long MaxSetupBytes=1_000_000_000;
    static readonly Regex Sha=new(@"^[0-9a-f]{64}$",RegexOptions.Compiled),Ver=new(@"^[0-9]{1,4}\.[0-9]{1,4}$",RegexOptions.Compiled);
    public static bool TryDecodeSignature(byte[] sigFile,out byte[] sig)
    {
        // sig is set to empty first so every false return leaves a defined value, and input over
        // 1024 bytes is refused before any decoding.
        sig=[];if(sigFile==null||sigFile.Length==0||sigFile.Length>MaxSignatureBytes)return false;
        string text;
        // Strict UTF-8 throws on invalid bytes, which makes this return false instead of decoding
        // with replacement characters.
        try{text=new System.Text.UTF8Encoding(false,true).GetString(sigFile).Trim(' ','\t','\r','\n');}catch{return false;}
        // One canonical form: exactly 86 chars + "==" = 64 bytes
        if(text.Length!=88||!Regex.IsMatch(text,@"^[A-Za-z0-9+/]{86}==$"))return false;
        // Once the pattern matches, 88 characters decode to 88/4×3−2 = 64 bytes, so the length
        // check is a final guard.
        try{sig=Convert.FromBase64String(text);}catch{return false;}
        return sig.Length==64;
    }
    static ECDsa? ImportKey(string key)
    {
        try
        {
            // Accepts a raw 64-byte X‖Y point, the same point with a 0x04 prefix (65 bytes, read
            // from offset 1), or otherwise a DER SubjectPublicKeyInfo; any import failure disposes
            // the key object and returns null.
            byte[] raw=Convert.FromBase64String(key.Trim());var e=ECDsa.Create();
            try{
                if(raw.Length==64||(raw.Length==65&&raw[0]==4)){int o=raw.Length==65?1:0;e.ImportParameters(new(){Curve=ECCurve.NamedCurves.nistP256,Q=new(){X=raw[o..(o+32)],Y=raw[(o+32)..(o+64)]}});}
                else e.ImportSubjectPublicKeyInfo(raw,out _);return e;}catch{e.Dispose();return null;}
        }
        catch{return null;}
    }
    /// <summary>
    /// The signature must be in the 64-byte r‖s form. Keys are tried in order and the first that
    /// verifies wins; keys that fail to import or throw are skipped, so an empty key list gives
    /// false.
    /// </summary>
    public static bool Verify(byte[] data,byte[] sig64,IEnumerable<string> publicKeys)
    {
        if(sig64.Length!=64)return false;
        foreach(var pub in publicKeys){using var e=ImportKey(pub);
            if(e==null)continue;
            try{if(e.VerifyData(data,sig64,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation))return true;}catch{}
        }
        return false;
    }
    public static UpdateManifest? Parse(byte[] json)
    {
        try{
            // A missing or wrongly typed property makes S or L return null, which rejects the
            // whole manifest.
            if(json.Length==0||json.Length>MaxManifestBytes)return null;
            using var doc=JsonDocument.Parse(json,new JsonDocumentOptions{AllowTrailingCommas=false});
            var root=doc.RootElement;if(root.ValueKind!=JsonValueKind.Object)return null;
            string? S(string n)=>root.TryGetProperty(n,out var v)&&v.ValueKind==JsonValueKind.String?v.GetString():null;
            // Fractional numbers and numbers beyond Int64 fail TryGetInt64 and count as missing.
            long? L(string n){if(!root.TryGetProperty(n,out var v)||v.ValueKind!=JsonValueKind.Number||!v.TryGetInt64(out var n_))return null;return n_;}
            var version=S("version");var url=S("download_url");var sha=S("sha256");var notes=S("release_notes");var pub=S("published_at");var build=L("build");var serial=L("serial");var size=L("size");
            if(version==null||url==null||sha==null||notes==null||pub==null||build==null||serial==null||size==null)return null;
            // min_version: absent is allowed; a junk value is treated as absent rather than rejecting the whole manifest
            if(!Ver.IsMatch(version)||!Sha.IsMatch(sha)||build is<1 or>1_000_000||size is<1 or>MaxSetupBytes)return null;
            // published_at is authentication metadata: both naive ("...T..:..") and +HH:MM styles are rejected
            if(!pub.EndsWith('Z')||!DateTimeOffset.TryParse(pub,CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out var publishedAt))return null;
            // Because build and min_version were range-checked, the int casts here and below
            // cannot overflow.
            int? minV=null;var mv=L("min_version");if(mv is>=0 and<=1_000_000)minV=(int)mv;
            // serial is not range-checked here; IsValidSerialShape does that separately.
            return new UpdateManifest(version,(int)build,serial.Value,publishedAt,url,sha,size.Value,notes,minV);
        }catch{return null;}
    }
    public static bool IsValidDownloadUrl(string url,string version,UpdateConfig cfg)
    {
        try{
            if(!Uri.TryCreate(url,UriKind.Absolute,out var u))return false;
            // Plain http is allowed only for loopback hosts, and only when AllowInsecureLocal is
            // set.
            if(u.Scheme!=Uri.UriSchemeHttps&&!(cfg.AllowInsecureLocal&&u.Scheme==Uri.UriSchemeHttp&&u.IsLoopback))return false;
            if(!cfg.AllowedHosts.Contains(u.Host,StringComparer.OrdinalIgnoreCase))return false;
            // With AllowInsecureLocal set, a non-default port is allowed for any allowed host, not
            // only loopback.
            if(!u.IsDefaultPort&&!cfg.AllowInsecureLocal)return false;
            if(!string.IsNullOrEmpty(u.UserInfo)||!string.IsNullOrEmpty(u.Query)||!string.IsNullOrEmpty(u.Fragment))return false;
            // No percent-encoding or backslashes
            if(url.Contains('\\')||url.Contains('%'))return false;
            // Only the exact path prefix + "renvaria-" + version + ".exe" is accepted, so version
            // must already match the Ver pattern.
            return u.AbsolutePath==cfg.DownloadPathPrefix+"renvaria-"+version+".exe";
        }catch{return false;}
    }
    public static bool IsValidSerialShape(long serial,DateTime utcNow)
    {
        // A serial needs exactly ten digits. The last two are a patch from 1 to 99, so 00 is
        // rejected, and the first eight are parsed as yyyyMMdd.
        if(serial is<1_000_000_000 or>9_999_999_999)return false;int patch=(int)(serial%100);if(patch is<1 or>99)return false;
        long date=serial/100; if(!DateTime.TryParseExact(date.ToString(CultureInfo.InvariantCulture),"yyyyMMdd",CultureInfo.InvariantCulture,DateTimeStyles.None,out var d))return false;
        // A date more than one day after the current UTC date is rejected.
        return d.Date<=utcNow.Date.AddDays(1);
    }
    /// <summary>
    /// Uses the same one-day allowance, with no lower bound.
    /// </summary>
    public static bool IsPublishedAtSane(DateTimeOffset publishedAt,DateTime utcNow)=>publishedAt.UtcDateTime<=utcNow.AddDays(1);
    /// <summary>
    /// The result is lowercased to compare with the manifest sha256, which the Sha pattern limits
    /// to lowercase hex.
    /// </summary>
    public static string Sha256Hex(byte[] data)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data)).ToLowerInvariant();
}
public sealed record UpdateOffer(string Version,int Build,string Notes,long Size,string Url,string Sha256);
