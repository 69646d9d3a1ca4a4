/*
 * Tests OnlineAccount against a local stub AccountServer. The constructor points ApiBase at the
 * stub and adds two accounts, and Dispose restores the previous base. The tests cover login and
 * refresh, how each kind of failure sets SignedOut, log upload, and which achievements are synced.
 */
using System.IO;
using System.Text.Json;
using Fifa09Launcher.Stubs;
using Xunit;

namespace Fifa09Launcher.Tests;

public class OnlineAccountTests : IDisposable
{
    readonly AccountServer server = new();
    readonly string was = OnlineAccount.ApiBase;
    readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public OnlineAccountTests()
    {
        // ApiBase is static, so it is swapped here and put back in Dispose.
        OnlineAccount.ApiBase = server.BaseAddress;
        server.Add(new("kaan", "secret", "Kaan", "E0001", "TR", "127.0.0.1:3074", ""));
        // This account has an empty gamertag, which login must reject as an unexpected answer.
        server.Add(new("blank", "secret", "", "E0002", "TR", "127.0.0.1:3074", ""));
    }

    public void Dispose()
    {
        OnlineAccount.ApiBase = was;
        server.Dispose();
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task LoginAndRefreshReturnTheIdentity()
    {
        var id = await OnlineAccount.Login("kaan", "secret");
        Assert.Equal(("Kaan", "E0001", "TR", "127.0.0.1:3074"), (id.Gamertag, id.Xuid, id.Country, id.Server));
        Assert.NotEmpty(id.Token);

        var again = await OnlineAccount.Refresh(id.Token);
        Assert.Equal("Kaan", again.Gamertag);
    }

    [Fact]
    public async Task SignInFailuresSayWhetherTheSessionEnded()
    {
        var wrong = await Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.Login("kaan", "nope"));
        Assert.Equal(("Wrong username or password.", false), (wrong.Message, wrong.SignedOut));

        // Refreshing with a token the server never issued must mark the session as ended.
        var expired = await Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.Refresh("never-issued"));
        Assert.True(expired.SignedOut);

        var odd = await Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.Login("blank", "secret"));
        Assert.Equal("The server sent an unexpected answer.", odd.Message);

        // An HTML page in place of the API answer counts as unexpected and does not sign out.
        server.Portal = "<html>Sign in to the hotel Wi-Fi</html>";
        var portal = await Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.Login("kaan", "secret"));
        Assert.Equal(("The server sent an unexpected answer.", false), (portal.Message, portal.SignedOut));

        // A free port has nothing listening, so the request cannot connect.
        OnlineAccount.ApiBase = $"http://127.0.0.1:{AccountServer.FreePort()}/api/account/";
        var down = await Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.Login("kaan", "secret"));
        Assert.Equal(("Could not reach the SYRELIO.Online server. Check your internet connection.", false), (down.Message, down.SignedOut));
    }

    [Fact]
    public async Task SendLogDeliversNoteAndBodyAndABadTokenSignsOut()
    {
        var id = await OnlineAccount.Login("kaan", "secret");
        server.LogDelay = TimeSpan.FromSeconds(13); // a large log on a slow line, still within 60 s
        await OnlineAccount.SendLog(id.Token, "crash at 63' & more", [0x1F, 0x8B, 1, 2]);
        Assert.Equal("crash at 63' & more", Assert.Single(server.Logs).Note);
        Assert.Equal([0x1F, 0x8B, 1, 2], server.Logs[0].Body);

        // A token the server rejects must report SignedOut, which SendLog_Click uses to drop the
        // session.
        var ex = await Assert.ThrowsAsync<OnlineLoginException>(() => OnlineAccount.SendLog("bad", "note", [1]));
        Assert.True(ex.SignedOut);
    }

    [Fact]
    public async Task SyncAchievementsSendsOnlyUnlockedOnes()
    {
        var id = await OnlineAccount.Login("kaan", "secret");
        string file = Path.Combine(dir, "achievements.json");
        File.WriteAllText(file, """
            {"title_id": "TEST0001", "achievements": [
              {"id": 1, "unlocked": true, "unlocked_at": 1700000000},
              {"id": 2, "unlocked": false},
              {"id": 3, "unlocked": "true"},
              {"id": 4, "unlocked": true}]}
            """);
        await OnlineAccount.SyncAchievements(id.Token, file);
        var (title, unlocked) = Assert.Single(server.Achievements);
        Assert.Equal("TEST0001", title);
        // Only entries whose unlocked value is JSON true are sent. The string "true" is skipped,
        // and a missing unlocked_at is sent as 0.
        Assert.Equal("""[{"id":1,"at":1700000000},{"id":4,"at":0}]""", unlocked.GetRawText());

        File.WriteAllText(file, """{"title_id": "TEST0001", "achievements": [{"id": 2, "unlocked": false}]}""");
        await OnlineAccount.SyncAchievements(id.Token, file);
        // With nothing unlocked, no second upload reaches the server.
        Assert.Single(server.Achievements);
    }
}
