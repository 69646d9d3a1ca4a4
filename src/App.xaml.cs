using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Fifa09Launcher;

/// <summary>
/// The launcher window is only needed to configure and edit mods. Launching the game does
/// not need it: when the command line says --play the game is started and the process
/// exits without ever creating a window. Holding Shift at that moment brings the full
/// launcher instead.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        var play = e.Args.Any(a => a.Equals("--play", StringComparison.OrdinalIgnoreCase));
        // Either Shift key counts, and it is read once at startup. Holding it overrides --play and
        // opens the launcher window instead.
        var keepOpen = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
        // If any check in TryStartGame fails, this falls through to the window, so the user can
        // fix the settings there.
        if (play && !keepOpen && TryStartGame())
        {
            Shutdown();
            return;
        }
        base.OnStartup(e);
        new MainWindow().Show();
    }

    static bool TryStartGame()
    {
        var s = LauncherSettings.Load();
        if (!File.Exists(Fifa09Launcher.MainWindow.GameExe)) return false;
        if (!File.Exists(Path.Combine(s.ResolveGameFolder(), "default.xex"))) return false;
        try { s.ApplyMods(); } catch { }    // a failed mod copy is not a reason to block the game

        OnlineIdentity ident = null;
        // Without a stored token no network call is made and the game starts offline.
        if (s.PlayOnline && !string.IsNullOrEmpty(s.AccountToken))
        {
            try
            {
                // Runs on the thread pool so that blocking here cannot deadlock against a
                // continuation that needs this UI thread.
                ident = Task.Run(() => OnlineAccount.Refresh(s.AccountToken)).GetAwaiter().GetResult();
                s.SetAccount(ident);
                try { s.Save(); } catch { }   // keep the refreshed token for the next start
            }
            catch (OnlineLoginException ex) when (ex.SignedOut) { return false; }
            catch { ident = null; /* could not reach the server: start the game offline instead */ }
        }

        try
        {
            using var proc = Fifa09Launcher.MainWindow.StartGame(s, ident);
            proc?.WaitForExit();   // keep the launcher alive (so launchers that watch the pid see the game)
            return true;
        }
        catch { return false; }
    }
}
