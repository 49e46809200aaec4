// Stand-in for Google's sign-in (OAuth token/revoke) endpoints and the Drive v3 files endpoints,
// for local runs and tests. This file: the Drive v3 files endpoints (list, get, create, update, delete)
// on an in-memory store, with the real Google.Apis.Drive.v3.Data classes as the JSON shapes.
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DriveFile = Google.Apis.Drive.v3.Data.File;
using FileList = Google.Apis.Drive.v3.Data.FileList;

namespace GoogleServer;

/// <summary>
/// Serves files list, get, create, update and delete on an in-memory list, through Handle, which
/// Program calls while holding its lock. Unlike the Drive API, it answers without checking any
/// access token and ignores the fields parameter.
/// </summary>
public static class Drive
{
    public const string FolderMime = "application/vnd.google-apps.folder";
    static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.None, // keep createdTime/modifiedTime as the strings they are
    };
    static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);
    static readonly List<DriveFile> Files = new(); // creation order; Files[0] is the root
    static readonly string RootId = NewId();

    static Drive()
    {
        string now = Now();
        Files.Add(new DriveFile
        {
            Kind = "drive#file", Id = RootId, Name = "My Drive", MimeType = FolderMime,
            Trashed = false, CreatedTimeRaw = now, ModifiedTimeRaw = now,
        });
    }

    static string NewId() => "1" + Guid.NewGuid().ToString("N");
    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
    static string Resolve(string id) => id == "root" ? RootId : id;
    static DriveFile Find(string id) => Files.FirstOrDefault(f => f.Id == Resolve(id));
    static DriveFile Copy(DriveFile f) => JsonConvert.DeserializeObject<DriveFile>(JsonConvert.SerializeObject(f, Settings), Settings);
    static Reply Json(int status, object o) => Reply.Json(status, JToken.FromObject(o, Serializer));
    static Reply NotFound(string id) => Reply.Error(404, "notFound", $"File not found: {id}.");

    // method: GET/POST/PATCH/DELETE; id: the path after "files/" ("" for the collection)
    public static Reply Handle(string method, string id, Dictionary<string, string> query, string body)
    {
        id = Uri.UnescapeDataString(id);
        if (id == "")
        {
            if (method == "GET") return List(query);
            if (method == "POST") return Create(body);
        }
        else if (!id.Contains('/'))
        {
            // Returns every stored property of the file, while the Drive API returns only a few
            // default fields unless fields asks for more.
            if (method == "GET") return Find(id) is { } f ? Json(200, Copy(f)) : NotFound(id);
            if (method == "PATCH") return Update(id, query, body);
            if (method == "DELETE") return Delete(id);
        }
        return Reply.Error(404, "notFound", $"Not Found: {method} files/{id}");
    }

    /// <summary>
    /// Unlike the Drive API, which pages results with pageSize and nextPageToken, this returns
    /// every match in one reply and ignores those parameters.
    /// </summary>
    static Reply List(Dictionary<string, string> query)
    {
        IEnumerable<DriveFile> found = Files.Skip(1); // the root is never listed
        if (query.TryGetValue("q", out var q) && q.Trim() != "")
        {
            foreach (var clause in SplitAnd(q))
            {
                var test = Clause(clause);
                if (test == null)
                    return Reply.Error(400, "invalid", $"Invalid Value: q ({clause})");
                found = found.Where(test);
            }
        }
        return Json(200, new FileList { Kind = "drive#fileList", IncompleteSearch = false, Files = found.Select(Copy).ToList() });
    }

    // split on " and " outside quoted strings
    static List<string> SplitAnd(string q)
    {
        var parts = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < q.Length; i++)
        {
            char c = q[i];
            if (quoted && c == '\\' && i + 1 < q.Length) { cur.Append(c).Append(q[++i]); continue; }
            if (c == '\'') quoted = !quoted;
            if (!quoted && string.Compare(q, i, " and ", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
            {
                parts.Add(cur.ToString().Trim()); cur.Clear(); i += 4; continue;
            }
            cur.Append(c);
        }
        parts.Add(cur.ToString().Trim());
        return parts;
    }

    const string Str = @"'((?:[^'\\]|\\.)*)'";
    static string Unquote(string s) => Regex.Replace(s, @"\\(.)", "$1");

    // one clause of q as a test, or null when it is not understood
    static Func<DriveFile, bool> Clause(string c)
    {
        Match m;
        if ((m = Regex.Match(c, "^" + Str + @"\s+in\s+parents$")).Success)
        {
            string parent = Resolve(Unquote(m.Groups[1].Value));
            return f => f.Parents != null && f.Parents.Contains(parent);
        }
        if ((m = Regex.Match(c, @"^(mimeType|name)\s*(=|!=)\s*" + Str + "$")).Success)
        {
            string field = m.Groups[1].Value, value = Unquote(m.Groups[3].Value);
            bool eq = m.Groups[2].Value == "=";
            return f => ((field == "name" ? f.Name : f.MimeType) == value) == eq;
        }
        if ((m = Regex.Match(c, "^name\\s+contains\\s+" + Str + "$")).Success)
        {
            string value = Unquote(m.Groups[1].Value);
            return f => f.Name != null && f.Name.Contains(value, StringComparison.OrdinalIgnoreCase);
        }
        if ((m = Regex.Match(c, @"^trashed\s*(=|!=)\s*(true|false)$")).Success)
        {
            bool want = (m.Groups[2].Value == "true") == (m.Groups[1].Value == "=");
            return f => (f.Trashed ?? false) == want;
        }
        return null;
    }

    static Reply Create(string body)
    {
        var f = JsonConvert.DeserializeObject<DriveFile>(string.IsNullOrWhiteSpace(body) ? "{}" : body, Settings) ?? new DriveFile();
        string now = Now();
        f.Kind = "drive#file";
        f.Id = NewId();
        f.Name ??= "Untitled";
        f.MimeType ??= "application/octet-stream";
        f.Trashed ??= false;
        f.Starred ??= false;
        f.CreatedTimeRaw = now;
        f.ModifiedTimeRaw ??= now;
        var parents = (f.Parents == null || f.Parents.Count == 0) ? new List<string> { "root" } : f.Parents;
        f.Parents = new List<string>();
        foreach (var p in parents)
        {
            var parent = Find(p);
            if (parent == null) return NotFound(p);
            f.Parents.Add(parent.Id);
        }
        Files.Add(f);
        return Json(200, Copy(f));
    }

    static Reply Update(string id, Dictionary<string, string> query, string body)
    {
        var f = Find(id);
        if (f == null) return NotFound(id);
        var patch = string.IsNullOrWhiteSpace(body) ? new JObject()
            : JsonConvert.DeserializeObject<JObject>(body, Settings);
        if (patch["parents"] != null)
            return Reply.Error(403, "fieldNotWritable", "The parents field is not directly writable in update requests. Use the addParents and removeParents parameters instead.");
        var stored = JObject.FromObject(f, Serializer);
        foreach (var prop in patch.Properties())
            if (prop.Value.Type != JTokenType.Null && prop.Name is not ("id" or "kind" or "createdTime"))
                stored[prop.Name] = prop.Value;
        var updated = stored.ToObject<DriveFile>(Serializer);
        if (patch["modifiedTime"] == null) updated.ModifiedTimeRaw = Now();
        if (patch["trashed"] != null) updated.ExplicitlyTrashed = updated.Trashed;
        var parents = new List<string>(f.Parents ?? new List<string>());
        if (query.TryGetValue("addParents", out var add))
            foreach (var p in add.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parent = Find(p.Trim());
                if (parent == null) return NotFound(p.Trim());
                if (!parents.Contains(parent.Id)) parents.Add(parent.Id);
            }
        if (query.TryGetValue("removeParents", out var remove))
            foreach (var p in remove.Split(',', StringSplitOptions.RemoveEmptyEntries))
                parents.Remove(Resolve(p.Trim()));
        updated.Parents = f.Id == RootId ? null : parents;
        Files[Files.IndexOf(f)] = updated;
        return Json(200, Copy(updated));
    }

    static Reply Delete(string id)
    {
        var f = Find(id);
        if (f == null) return NotFound(id);
        if (f.Id == RootId) return Reply.Error(403, "insufficientFilePermissions", "The user does not have sufficient permissions for this file.");
        // deleting a folder deletes what is in it, as Drive does
        var gone = new HashSet<string> { f.Id };
        for (bool more = true; more;)
        {
            more = false;
            foreach (var c in Files)
                if (!gone.Contains(c.Id) && c.Parents != null && c.Parents.Any(gone.Contains)) { gone.Add(c.Id); more = true; }
        }
        Files.RemoveAll(c => gone.Contains(c.Id));
        return Reply.Empty(204);
    }
}
