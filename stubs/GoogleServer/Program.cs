// Stand-in for Google's sign-in (OAuth token/revoke) endpoints and the Drive v3 files endpoints,
// for local runs and tests. Usage: GoogleServer <base-url>, e.g. GoogleServer http://127.0.0.1:8400/
// Routes under the base: token, revoke, drive/v3/files, drive/v3/files/{id}. Runs until killed.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GoogleServer;

/// <summary>
/// Runs an HttpListener that hands each request to a pool thread, undoes gzip bodies and method
/// overrides, and routes token, revoke and drive/v3/files under one lock shared by the token tables
/// and the Drive store. Unlike Google, no route checks an Authorization header, so Drive calls
/// succeed with any token or none.
/// </summary>
public static class Program
{
    static readonly object Gate = new();
    // access token -> refresh token it came from; the set of live refresh tokens
    static readonly Dictionary<string, string> AccessTokens = new();
    static readonly HashSet<string> RefreshTokens = new();
    const string DefaultScope = "openid https://www.googleapis.com/auth/userinfo.email https://mail.google.com/ " +
        "https://www.googleapis.com/auth/calendar https://www.googleapis.com/auth/contacts " +
        "https://www.googleapis.com/auth/tasks https://www.googleapis.com/auth/drive";

    public static void Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: GoogleServer <base-url, e.g. http://127.0.0.1:8400/>"); Environment.Exit(2); }
        string baseUrl = args[0].EndsWith('/') ? args[0] : args[0] + "/";
        string basePath = new Uri(baseUrl).AbsolutePath;
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        Console.WriteLine("listening on " + baseUrl);
        Console.Out.Flush();
        while (true)
        {
            var ctx = listener.GetContext();
            Task.Run(() => Handle(ctx, basePath));
        }
    }

    static void Handle(HttpListenerContext ctx, string basePath)
    {
        try
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            path = path.StartsWith(basePath) ? path.Substring(basePath.Length) : path.TrimStart('/');
            string method = req.HttpMethod.ToUpperInvariant();
            string over = req.Headers["X-HTTP-Method-Override"];
            if (method == "POST" && !string.IsNullOrEmpty(over)) method = over.ToUpperInvariant();
            // the Google client gzips request bodies by default (Initializer.GZipEnabled)
            Stream input = (req.Headers["Content-Encoding"] ?? "").Contains("gzip")
                ? new System.IO.Compression.GZipStream(req.InputStream, System.IO.Compression.CompressionMode.Decompress)
                : req.InputStream;
            string body = new StreamReader(input, Encoding.UTF8).ReadToEnd();
            var query = ParseForm(req.Url.Query.TrimStart('?'));
            Reply r;
            lock (Gate)
            {
                if (path == "token" && method == "POST") r = Token(ParseForm(body));
                else if (path == "revoke" && (method == "POST" || method == "GET")) r = Revoke(query, ParseForm(body));
                else if (path == "drive/v3/files" || path.StartsWith("drive/v3/files/"))
                    r = Drive.Handle(method, path.Substring("drive/v3/files".Length).TrimStart('/'), query, body);
                else r = Reply.Error(404, "notFound", "Not Found: " + req.Url.AbsolutePath);
            }
            Console.Error.WriteLine($"{method} {req.Url.PathAndQuery} -> {r.Status}");
            Send(ctx.Response, r);
        }
        catch (Exception e)
        {
            try { Send(ctx.Response, Reply.Error(500, "backendError", e.Message)); } catch { }
        }
    }

    static void Send(HttpListenerResponse resp, Reply r)
    {
        resp.StatusCode = r.Status;
        if (r.Body != null)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(r.Body);
            resp.ContentType = "application/json; charset=UTF-8";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
        resp.Close();
    }

    // application/x-www-form-urlencoded (also used for query strings)
    static Dictionary<string, string> ParseForm(string s)
    {
        var d = new Dictionary<string, string>();
        foreach (var pair in s.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = pair.IndexOf('=');
            string k = i < 0 ? pair : pair.Substring(0, i), v = i < 0 ? "" : pair.Substring(i + 1);
            d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
        }
        return d;
    }

    static string NewToken(string prefix) => prefix + Guid.NewGuid().ToString("N");

    /// <summary>
    /// Unlike Google's token endpoint, client_id, client_secret and redirect_uri are ignored and
    /// any non-empty code is accepted; Google usually leaves refresh_token out of the reply to a
    /// refresh_token grant, while this always includes it.
    /// </summary>
    static Reply Token(Dictionary<string, string> form)
    {
        form.TryGetValue("grant_type", out var grant);
        form.TryGetValue("scope", out var scope);
        if (string.IsNullOrEmpty(scope)) scope = DefaultScope;
        string refresh;
        if (grant == "authorization_code")
        {
            if (!form.TryGetValue("code", out var code) || code.Length == 0)
                return Reply.OAuth(400, "invalid_request", "Missing required parameter: code");
            refresh = NewToken("1//");
            RefreshTokens.Add(refresh);
        }
        else if (grant == "refresh_token")
        {
            if (!form.TryGetValue("refresh_token", out refresh) || !RefreshTokens.Contains(refresh))
                return Reply.OAuth(400, "invalid_grant", "Token has been expired or revoked.");
        }
        else return Reply.OAuth(400, "unsupported_grant_type", "Invalid grant_type: " + grant);
        string access = NewToken("ya29.");
        AccessTokens[access] = refresh;
        return Reply.Json(200, new JObject
        {
            ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600,
            ["token_type"] = "Bearer", ["scope"] = scope,
        });
    }

    static Reply Revoke(Dictionary<string, string> query, Dictionary<string, string> form)
    {
        if (!query.TryGetValue("token", out var token)) form.TryGetValue("token", out token);
        // either token of a sign-in ends the whole grant: its refresh token and every access token made from it
        if (token != null && AccessTokens.TryGetValue(token, out var grant)) token = grant;
        if (token != null && RefreshTokens.Remove(token))
        {
            foreach (var a in AccessTokens.Where(p => p.Value == token).Select(p => p.Key).ToList()) AccessTokens.Remove(a);
            return Reply.Json(200, new JObject());
        }
        return Reply.OAuth(400, "invalid_token", "Token expired or revoked");
    }
}

public class Reply
{
    public int Status;
    public string Body;

    public static Reply Json(int status, JToken body) => new() { Status = status, Body = body.ToString(Formatting.None) };
    public static Reply Empty(int status) => new() { Status = status };

    public static Reply OAuth(int status, string error, string description) =>
        Json(status, new JObject { ["error"] = error, ["error_description"] = description });

    // Google's JSON error body, so the client throws GoogleApiException with this status
    public static Reply Error(int status, string reason, string message) => Json(status, new JObject
    {
        ["error"] = new JObject
        {
            ["code"] = status, ["message"] = message,
            ["errors"] = new JArray(new JObject { ["domain"] = "global", ["reason"] = reason, ["message"] = message }),
        },
    });
}
