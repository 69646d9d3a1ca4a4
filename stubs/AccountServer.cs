// Stand-in for the SYRELIO.Online account API (a sign-in service that is not rebuilt and can't be
// reached here). Written from OnlineAccount's own requests only: a small HttpListener on 127.0.0.1
// that the tests start, holding the accounts they add and the tokens it issues in memory.
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Fifa09Launcher.Stubs;

public sealed class AccountServer : IDisposable
{
    public sealed record Account(string Username, string Password, string Gamertag, string Xuid,
                                 string Country, string Server, string Relay);

    readonly HttpListener listener = new();
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, Account> tokens = new();

    /// <summary>The address to put in OnlineAccount.ApiBase.</summary>
    public string BaseAddress { get; }
    /// <summary>Each log received: the note and the gzip body as sent.</summary>
    public List<(string Note, byte[] Body)> Logs { get; } = new();
    /// <summary>Each achievements upload: title_id and the unlocked list.</summary>
    public List<(string TitleId, JsonElement Unlocked)> Achievements { get; } = new();
    /// <summary>How long an accepted log upload takes to be answered, as on a slow line.</summary>
    public TimeSpan LogDelay { get; set; }
    /// <summary>When set, every request is answered 200 with this page, as a captive portal does.</summary>
    public string? Portal { get; set; }

    public AccountServer()
    {
        BaseAddress = $"http://127.0.0.1:{FreePort()}/api/account/";
        listener.Prefixes.Add(BaseAddress);
        listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>A port that nothing listens on at the moment of the call.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Add(Account account) { lock (tokens) accounts[account.Username] = account; }

    public void Dispose() => listener.Close();

    async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }
            using var body = new MemoryStream();
            ctx.Request.InputStream.CopyTo(body);
            var (status, answer) = Handle(ctx.Request, body.ToArray());
            byte[] bytes = Encoding.UTF8.GetBytes(Portal ?? JsonSerializer.Serialize(answer));
            ctx.Response.StatusCode = Portal is null ? status : 200;
            ctx.Response.ContentType = Portal is null ? "application/json" : "text/html";
            ctx.Response.OutputStream.Write(bytes);
            ctx.Response.Close();
        }
    }

    (int, object) Handle(HttpListenerRequest req, byte[] body)
    {
        lock (tokens)
        {
            string path = req.Url!.AbsolutePath[new Uri(BaseAddress).AbsolutePath.Length..];
            if (req.HttpMethod != "POST") return (405, Error("POST only."));
            if (path == "launcher") return SignIn(JsonDocument.Parse(body).RootElement);

            // log and achievements need a token that this server issued.
            if (!tokens.ContainsKey(req.Headers["X-SYRELIO-Token"] ?? ""))
                return (401, Error("Your session has ended. Sign in again."));
            switch (path)
            {
                case "log":
                    Logs.Add((req.QueryString["note"] ?? "", body));
                    Thread.Sleep(LogDelay);
                    return (200, new { ok = true });
                case "achievements":
                    var root = JsonDocument.Parse(body).RootElement;
                    Achievements.Add((root.GetProperty("title_id").GetString()!, root.GetProperty("unlocked").Clone()));
                    return (200, new { ok = true });
                default:
                    return (404, Error("Not found."));
            }
        }
    }

    (int, object) SignIn(JsonElement request)
    {
        if (request.TryGetProperty("token", out var token))
            return tokens.TryGetValue(token.GetString() ?? "", out var known)
                ? (200, Identity(known))
                : (400, Error("Your session has ended. Sign in again."));

        string user = request.GetProperty("username").GetString() ?? "";
        string password = request.GetProperty("password").GetString() ?? "";
        return accounts.TryGetValue(user, out var account) && account.Password == password
            ? (200, Identity(account))
            : (401, Error("Wrong username or password."));
    }

    /// <summary>The account's identity with a newly issued token.</summary>
    Dictionary<string, string> Identity(Account a)
    {
        string token = Guid.NewGuid().ToString("N");
        tokens[token] = a;
        return new()
        {
            ["gamertag"] = a.Gamertag, ["xuid"] = a.Xuid, ["country"] = a.Country,
            ["token"] = token, ["server"] = a.Server, ["relay"] = a.Relay,
        };
    }

    static Dictionary<string, string> Error(string text) => new() { ["error"] = text };
}
