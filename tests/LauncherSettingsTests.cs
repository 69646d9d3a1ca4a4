/*
 * Tests LauncherSettings: the exact default command line, flags for non-default choices, loading
 * from a broken or partial launcher.json, and applying the intro mod.
 */
using System.IO;
using Xunit;

namespace Fifa09Launcher.Tests;

public class LauncherSettingsTests : IDisposable
{
    /// <summary>
    /// Every test may write launcher.json, so it is removed afterwards and the next test starts
    /// from defaults.
    /// </summary>
    public void Dispose() => File.Delete(LauncherSettings.FilePath);

    [Fact]
    public void DefaultsBecomeFullscreenVsyncFlags()
    {
        // The order matters here, because Assert.Equal compares the whole sequence.
        Assert.Equal(
        [
            $"--game_data_root={Path.Combine(AppContext.BaseDirectory, "Game")}",
            "--gpu_plugin=xenos", "--graphics_api=d3d12", "--readback_resolve=fast",
            "--resolution_scale=1", "--present_effect=fsr", "--anisotropic_override=5",
            "--achievement_popup=true", "--achievement_sound=true", "--edram_ownership_no_wrap=true",
            "--fullscreen", "--monitor=0", "--log_level=info", "--log_file=run.log",
            "--vsync", "--video_mode_refresh_rate=60",
        ], new LauncherSettings().BuildArgs());
    }

    [Fact]
    public void WindowedKeyboardOnlineUncappedDiagnosticFlags()
    {
        var s = new LauncherSettings
        {
            Fullscreen = false, WindowSize = "1280x720", KeyboardEnabled = true, FpsCap = 0,
            DiagLog = true, Resolution = "4k", Monitor = 40,
        };
        // A binding of a single space must produce no --keybind_back flag.
        s.Keybinds["back"] = " ";
        var args = s.BuildArgs(new OnlineIdentity { Gamertag = "Kaan", Xuid = "E0001", Server = "127.0.0.1:3074" });

        foreach (var flag in new[]
        {
            "--no-fullscreen", "--window_width=1280", "--window_height=720", "--no-vsync", "--log_level=debug",
            "--resolution_scale=3", "--present_effect=bilinear", "--monitor=16", "--online_enabled=true",
            "--online_server_ip=127.0.0.1:3074", "--user_gamertag=Kaan", "--user_xuid=E0001",
            "--mnk_mode", "--keybind_lstick_up=W",
        })
            Assert.Contains(flag, args);
        Assert.DoesNotContain("--vsync", args);
        // The identity sets no relay, so no relay flag may appear.
        Assert.DoesNotContain(args, a => a.StartsWith("--online_relay"));
        Assert.DoesNotContain(args, a => a.StartsWith("--keybind_back"));
    }

    [Fact]
    public void LoadFallsBackFillsBindingsAndAdoptsALegacyToken()
    {
        File.WriteAllText(LauncherSettings.FilePath, "{ not json");
        // Unparseable JSON must load as plain defaults.
        Assert.Equal(new LauncherSettings().BuildArgs(), LauncherSettings.Load().BuildArgs());

        File.WriteAllText(LauncherSettings.FilePath,
            """{ "Keybinds": { "a": "Space" }, "AccountToken": "plain-token", "Fullscreen": false }""");
        var s = LauncherSettings.Load();
        Assert.Equal("Space", s.Keybinds["a"]);
        // One stored binding is merged with the defaults, so the count equals Keybind.Defaults and
        // unset keys such as lstick_up keep their default.
        Assert.Equal(Keybind.Defaults.Count, s.Keybinds.Count);
        Assert.Equal("W", s.Keybinds["lstick_up"]);
        Assert.Equal("plain-token", s.AccountToken);
        Assert.False(s.Fullscreen);
    }

    [Fact]
    public void ApplyModsSkipsTheIntroByDefault()
    {
        string game = Directory.CreateTempSubdirectory().FullName;
        string mod = Path.Combine(LauncherSettings.ModsDir, "skipintro", "data1", "fe", "intro.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(mod)!);
        File.WriteAllText(mod, "no intro");
        Big.Write(Path.Combine(game, "data1.big"), ("fe/intro.dat", "intro"u8.ToArray()));
        try
        {
            // With default settings, the mod under ModsDir/skipintro/data1 replaces fe/intro.dat
            // inside the game's data1.big.
            new LauncherSettings { GameFolder = game }.ApplyMods();
            Assert.Equal("no intro"u8.ToArray(), Big.Read(Path.Combine(game, "data1.big"), "fe/intro.dat").Data);
        }
        finally { Directory.Delete(game, true); Directory.Delete(LauncherSettings.ModsDir, true); }
    }
}
