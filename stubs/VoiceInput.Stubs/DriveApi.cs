using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace VoiceInput.Stubs;

/// <summary>
/// Stand-in for the Drive v3 files API of the appDataFolder (<c>/drive/v3/files</c>,
/// <c>/upload/drive/v3/files</c>), per Google user of <see cref="GoogleStub"/>: versions count every
/// write, md5 of the content, and an update whose If-Match names an older version is refused (412).
/// </summary>
public static class DriveApi
{
    private sealed class DFile
    {
        public required string Id, Name;
        public required DateTimeOffset Created;
        public DateTimeOffset Modified;
        public long Version;
        public byte[] Bytes = [];
    }

    private static object Json(DFile f) => new Dictionary<string, object>
    {
        ["id"] = f.Id, ["name"] = f.Name,
        ["createdTime"] = f.Created.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        ["modifiedTime"] = f.Modified.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'"),
        // Drive sends int64 as a string.
        ["version"] = f.Version.ToString(),
        ["md5Checksum"] = Convert.ToHexString(MD5.HashData(f.Bytes)).ToLowerInvariant(),
    };

    private static IResult Error(int code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: code);

    public static void Map(WebApplication app, GoogleStub google)
    {
        var drives = new Dictionary<string, List<DFile>>();
        // The caller's files, or the error to answer with.
        (List<DFile>? Files, IResult? Error) Auth(HttpRequest r)
        {
            var h = r.Headers.Authorization.ToString();
            var g = google.ForAccess(h.StartsWith("Bearer ") ? h[7..] : null);
            if (g is null) return (null, Error(401, "Invalid Credentials"));
            if (!g.Scope.Split(' ').Contains("https://www.googleapis.com/auth/drive.appdata"))
                return (null, Error(403, "insufficientPermissions"));
            lock (drives) return (drives.TryGetValue(g.Sub, out var l) ? l : drives[g.Sub] = new(), null);
        }

        app.MapGet("/drive/v3/files", (HttpRequest r) =>
        {
            var (files, err) = Auth(r);
            if (err != null) return err;
            // Drive lists the user's drive space when spaces is left out, but this stub answers
            // 400 for anything but appDataFolder. From q it reads only a name = '…' clause and
            // ignores every other term and the fields parameter.
            if (r.Query["spaces"].ToString() != "appDataFolder") return Error(400, "spaces");
            var m = Regex.Match(r.Query["q"].ToString(), @"name\s*=\s*'((?:[^'\\]|\\.)*)'");
            var name = m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
            lock (files!)
                return Results.Json(new { files = files.Where(f => name == null || f.Name == name).Select(Json).ToList() });
        });
        app.MapGet("/drive/v3/files/{id}", (HttpRequest r, string id) =>
        {
            var (files, err) = Auth(r);
            if (err != null) return err;
            lock (files!)
            {
                var f = files.FirstOrDefault(x => x.Id == id);
                if (f is null) return Error(404, "File not found");
                return r.Query["alt"] == "media" ? Results.Bytes(f.Bytes, "application/octet-stream") : Results.Json(Json(f));
            }
        });
        app.MapDelete("/drive/v3/files/{id}", (HttpRequest r, string id) =>
        {
            var (files, err) = Auth(r);
            if (err != null) return err;
            lock (files!) return files.RemoveAll(x => x.Id == id) > 0 ? Results.NoContent() : Error(404, "File not found");
        });
        app.MapPost("/upload/drive/v3/files", async (HttpRequest r) =>
        {
            var (files, err) = Auth(r);
            if (err != null) return err;
            // Drive also takes media and resumable uploads, but this stub accepts only multipart,
            // and below it accepts only files whose parents include appDataFolder.
            if (r.Query["uploadType"] != "multipart") return Error(400, "uploadType");
            // multipart/related: the metadata part, then the content part.
            var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(r.ContentType).Boundary).ToString();
            var reader = new MultipartReader(boundary, r.Body);
            var metaPart = await reader.ReadNextSectionAsync();
            if (metaPart is null) return Error(400, "multipart");
            var meta = await JsonSerializer.DeserializeAsync<JsonElement>(metaPart.Body);
            var dataPart = await reader.ReadNextSectionAsync();
            if (dataPart is null) return Error(400, "multipart");
            var name = GoogleStub.S(meta, "name");
            if (name is null || !meta.TryGetProperty("parents", out var p) || p.ValueKind != JsonValueKind.Array
                || !p.EnumerateArray().Any(x => x.GetString() == "appDataFolder"))
                return Error(400, "parents");
            using var ms = new MemoryStream();
            await dataPart.Body.CopyToAsync(ms);
            var now = DateTimeOffset.UtcNow;
            var f = new DFile { Id = GoogleStub.Rand(), Name = name, Created = now, Modified = now, Version = 1, Bytes = ms.ToArray() };
            lock (files!) files.Add(f);
            return Results.Json(Json(f));
        });
        app.MapPatch("/upload/drive/v3/files/{id}", async (HttpRequest r, string id) =>
        {
            var (files, err) = Auth(r);
            if (err != null) return err;
            // Drive also takes metadata in a multipart update. Here any uploadType is ignored, and
            // the whole body becomes the new content.
            using var ms = new MemoryStream();
            await r.Body.CopyToAsync(ms);
            var ifMatch = r.Headers.IfMatch.ToString().Trim('"');
            lock (files!)
            {
                var f = files.FirstOrDefault(x => x.Id == id);
                if (f is null) return Error(404, "File not found");
                // Another writer moved the file on since the caller read it.
                if (ifMatch.Length > 0 && ifMatch != f.Version.ToString()) return Error(412, "Precondition Failed");
                f.Bytes = ms.ToArray(); f.Version++; f.Modified = DateTimeOffset.UtcNow;
                return Results.Json(Json(f));
            }
        });
    }
}
