using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fifa09Launcher;

/// <summary>
/// SYRELIO Online account data returned by the account API.
/// </summary>
public sealed class OnlineIdentity
{
    /// <summary>
    /// Missing fields stay "" instead of null.
    /// </summary>
    [JsonPropertyName("gamertag")]
    public string Gamertag { get; set; } = "";

    [JsonPropertyName("xuid")]
    public string Xuid { get; set; } = "";

    [JsonPropertyName("country")]
    public string Country { get; set; } = "";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    /// <summary>Game server (host:port), from the API.</summary>
    [JsonPropertyName("server")]
    public string Server { get; set; } = "";

    /// <summary>Relay (host:port), optional.</summary>
    [JsonPropertyName("relay")]
    public string Relay { get; set; } = "";
}

/// <summary>Wrong password, banned account, unknown user, network trouble...</summary>
public sealed class OnlineLoginException(string message, bool signedOut) : Exception(message)
{
    /// <summary>True when the stored session is no longer valid and must be dropped.</summary>
    public bool SignedOut { get; } = signedOut;
}

/// <summary>
/// Every call goes through one shared HttpClient, so connections are reused.
/// </summary>
public static class OnlineAccount
{
    /// <summary>Settable so that a test can point the calls at a local stand-in.</summary>
    public static string ApiBase { get; set; } = "https://play.telrito.example/api/account/";
    public const string RegisterUrl = "https://telrito.example/kayit/";
    public const string SiteUrl = "https://telrito.example/";

    private static HttpClient CreateClient()
    {
        // No client-wide timeout: each request sets its own (12 s sign-in, 60 s log, 8 s achievements).
        var c = new HttpClient
        {
            Timeout = Timeout.InfiniteTimeSpan,
            // Marks the request as not coming from a browser form.
            DefaultRequestHeaders = { { "X-Requested-With", "syrelio" } },
        };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SYRELIO-Launcher/1.0");
        return c;
    }

    private static readonly HttpClient Http = CreateClient();

    /// <summary>Throws <see cref="OnlineLoginException"/> with a localized explanation.</summary>
    public static Task<OnlineIdentity> Login(string username, string password) =>
        Post(new() { ["username"] = username, ["password"] = password });

    /// <summary>Re-checks the stored session. Throws with <see cref="OnlineLoginException.SignedOut"/> when invalid.</summary>
    public static Task<OnlineIdentity> Refresh(string token) => Post(new() { ["token"] = token });

    /// <summary>Sends a log to the server (gzip body, token header).</summary>
    public static async Task SendLog(string token, string note, byte[] gzipped)
    {
        HttpResponseMessage resp;
        try
        {
            // The note travels in the query string, escaped.
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "log?note=" +
                                                   Uri.EscapeDataString(note));
            req.Content = new ByteArrayContent(gzipped);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/gzip");
            req.Headers.Add("X-SYRELIO-Token", token);
            // Selects the language of server error texts; only tr or en is sent.
            req.Headers.AcceptLanguage.ParseAdd(L.Lang == "tr" ? "tr" : "en");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts never mark the session invalid.
            throw new OnlineLoginException(L.T("Could not reach the SYRELIO.Online server. Check your internet connection."), false);
        }
        if (resp.IsSuccessStatusCode) return;
        // A non-empty "error" string from the server replaces the generic text; a body that is not
        // JSON keeps it.
        string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        string msg = L.F("Sign-in failed (HTTP {0}).", (int)resp.StatusCode);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e) &&
                e.GetString() is { Length: > 0 } m) msg = m;
        }
        catch (JsonException) { }
        // Here only a 401 drops the stored session.
        throw new OnlineLoginException(msg, resp.StatusCode == HttpStatusCode.Unauthorized);
    }

    /// <summary>Forwards achievements saved locally by the game client to the account.</summary>
    public static async Task SyncAchievements(string token, string jsonPath)
    {
        // Silently does nothing without a token or a local file.
        if (string.IsNullOrEmpty(token) || !File.Exists(jsonPath)) return;
        try
        {
            using var j = JsonDocument.Parse(await File.ReadAllTextAsync(jsonPath).ConfigureAwait(false));
            string title = j.RootElement.GetProperty("title_id").GetString() ?? "";
            var ids = new List<Dictionary<string, long>>();
            foreach (var a in j.RootElement.GetProperty("achievements").EnumerateArray())
            {
                // Only entries whose unlocked value is literally true are sent.
                if (a.TryGetProperty("unlocked", out var u) && u.ValueKind == JsonValueKind.True)
                    // at = 0 when the unlock time is unknown.
                    ids.Add(new()
                    {
                        ["id"] = a.GetProperty("id").GetInt64(),
                        ["at"] = a.TryGetProperty("unlocked_at", out var t) && t.ValueKind == JsonValueKind.Number
                            ? t.GetInt64() : 0,
                    });
            }
            // No request at all when nothing is unlocked.
            if (ids.Count == 0) return;
            string body = JsonSerializer.Serialize(new Dictionary<string, object>
                { ["title_id"] = title, ["unlocked"] = ids });
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "achievements");
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("X-SYRELIO-Token", token);
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            // The response is not inspected. Any failure, including malformed JSON or a missing
            // id, ends in the catch below.
            using var resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch (Exception) { /* never affects the game */ }
    }

    private static async Task<OnlineIdentity> Post(Dictionary<string, string> body)
    {
        HttpResponseMessage resp;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "launcher");
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            req.Headers.AcceptLanguage.ParseAdd(L.Lang == "tr" ? "tr" : "en");
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // DNS failure, refused connection, TLS error -- never show the raw OS text.
            throw new OnlineLoginException(L.T("Could not reach the SYRELIO.Online server. Check your internet connection."), false);
        }

        // Read before the status check so an error response can supply its own message.
        string raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            string msg = L.F("Sign-in failed (HTTP {0}).", (int)resp.StatusCode);
            try
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("error", out var e) &&
                    e.GetString() is { Length: > 0 } m) msg = m;
            }
            catch (JsonException) { }
            // In this path a 400 is what marks the session signed out.
            throw new OnlineLoginException(msg, resp.StatusCode == HttpStatusCode.BadRequest);
        }

        // A success page that is not JSON (a captive portal, say) counts as an unexpected answer.
        OnlineIdentity? id;
        try { id = JsonSerializer.Deserialize<OnlineIdentity>(raw); }
        catch (JsonException) { id = null; }
        // Xuid and Gamertag are required. Other fields may come back empty.
        if (id is null || string.IsNullOrEmpty(id.Xuid) || string.IsNullOrEmpty(id.Gamertag))
            throw new OnlineLoginException(L.T("The server sent an unexpected answer."), false);
        return id;
    }
}
