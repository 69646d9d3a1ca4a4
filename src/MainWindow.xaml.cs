/*
 * Runs the launcher window for a game port. It binds the settings tabs to the single Settings
 * object and handles the online account, key rebinding, the game folder, achievements, log upload
 * and PLAY. The constructor sets the language before the XAML loads and sets DataContext last.
 * PLAY saves the settings, checks the files and applies mods on a worker thread. It then refreshes
 * the online session if one is stored, starts the game and hides the window until the game exits.
 * After exit it syncs achievements.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;

namespace Fifa09Launcher;

/// <summary>
/// The launcher window: the settings tabs, the online account, and PLAY. The check boxes and
/// choices are bound to <see cref="Settings"/>; everything that needs more than a setter is here.
/// Every text is English in the XAML and translated once by L.Apply, so texts set later go
/// through L.T or L.F.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>The game's folder beside the launcher; the game runs with it as working directory.</summary>
    public static string BinDir => Path.Combine(AppContext.BaseDirectory, "bin");
    /// <summary>
    /// The emulator executable. Play_Click checks that it exists, and StartGame runs it.
    /// </summary>
    public static string GameExe => Path.Combine(BinDir, "fifa09.exe");
    /// <summary>Where the game keeps its achievements, in the form OnlineAccount.SyncAchievements reads.</summary>
    static string AchievementsFile => Path.Combine(BinDir, "achievements.json");

    /// <summary>
    /// Loaded from disk once per window. Language_Changed therefore saves before it builds the next
    /// window, because that window loads its settings again.
    /// </summary>
    public LauncherSettings Settings { get; } = LauncherSettings.Load();

    /// <summary>
    /// Maps each binding key from Keybind.All to its button. The constructor fills it, and
    /// ShowKeybinds reads it to relabel every button.
    /// </summary>
    readonly Dictionary<string, Button> keyButtons = new();
    /// <summary>The key binding button waiting for a key press, if any.</summary>
    Button rebinding;

    public MainWindow()
    {
        // This must run before InitializeComponent and L.Apply, so the English texts from the XAML
        // are translated into the stored language. If the stored language is empty, the default
        // language is used.
        L.Lang = string.IsNullOrEmpty(Settings.Language) ? L.DefaultLang : Settings.Language;
        InitializeComponent();
        L.Apply(this);

        LanguageBox.ItemsSource = L.Languages;
        LanguageBox.SelectedValue = L.Lang;
        // The handler is attached only after the initial SelectedValue is set, so showing the
        // current language does not rebuild the window.
        LanguageBox.SelectionChanged += Language_Changed;

        // An old launcher.json may only hold RenderScale; the choice shows what BuildArgs uses.
        Settings.Resolution = Settings.EffectiveResolution;
        // Keys are the shown labels and values are the resolution ids. For example, "720p" appears
        // with the FSR note and selects "720p"; "4k" appears as native and selects "4k".
        ResolutionBox.ItemsSource = LauncherSettings.Resolutions.ToDictionary(
            r => $"{r}  ({(r is "720p" or "1080p" ? L.T("FSR · recommended") : L.T("native"))})", r => r);
        // Sizes are "WxH" strings. The settings tests show "1280x720" becoming --window_width=1280
        // and --window_height=720.
        WindowSizeBox.ItemsSource = new[] { "1280x720", "1600x900", "1920x1080", "2560x1440", "3840x2160" };
        // 0 is the primary screen, the others follow in the order Windows lists them.
        var screens = System.Windows.Forms.Screen.AllScreens.OrderByDescending(s => s.Primary).ToArray();
        // The value is the index into the sorted screens, so index 0 is always the primary screen.
        // Labels count from 1, so index 1 shows as "Screen 2".
        MonitorBox.ItemsSource = screens.Select((s, i) => new KeyValuePair<string, int>(i == 0
            ? L.F("Primary screen ({0} × {1})", s.Bounds.Width, s.Bounds.Height)
            : L.F("Screen {0} ({1} × {2})", i + 1, s.Bounds.Width, s.Bounds.Height), i)).ToList();
        // Maps each label to a frame cap, where 0 means unlimited.
        FpsBox.ItemsSource = new Dictionary<string, int>
        {
            [L.T("Unlimited")] = 0, ["30 FPS"] = 30, ["60 FPS"] = 60, ["120 FPS"] = 120, ["144 FPS"] = 144, ["240 FPS"] = 240,
        };
        // The recommended 16x choice stores 5, the same value the default flags pass as
        // --anisotropic_override=5.
        AnisotropicBox.ItemsSource = new Dictionary<string, int> { [L.T("16x (recommended)")] = 5, [L.T("Off")] = 0 };

        foreach (var (key, action) in Keybind.All)
        {
            // Tag holds the binding key, so Rebind_Click and Window_PreviewKeyDown know which
            // Keybinds entry to write.
            var button = new Button { Tag = key, MinWidth = 120, Margin = new Thickness(0, 1, 0, 1) };
            button.Click += Rebind_Click;
            keyButtons[key] = button;
            var row = new DockPanel();
            // The button is docked right before it is added, so the action label, added last,
            // fills the remaining width.
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
            row.Children.Add(new TextBlock { Text = L.T(action), VerticalAlignment = VerticalAlignment.Center });
            KeybindRows.Children.Add(row);
        }
        ShowKeybinds();

        GameFolderBox.Text = Settings.GameFolder;
        ShowAccount();
        ShowAchievements();
        // Set last, so the bindings first read Settings after Resolution has been normalized
        // above.
        DataContext = Settings;
    }

    void SaveSettings()
    {
        try { Settings.Save(); } catch { }   // a read-only folder must not stop the launcher
    }

    /// <summary>
    /// Bound check boxes and rebinds change Settings in place, so closing persists them even when
    /// PLAY was never pressed.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        SaveSettings();
        base.OnClosing(e);
    }

    void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        // L.Apply only translates from English, so the window is built again in the new language.
        Settings.Language = (string)LanguageBox.SelectedValue;
        SaveSettings();
        // The new window is shown before this one closes, so a window stays open throughout the
        // switch.
        new MainWindow().Show();
        Close();
    }

    // ---- Online tab ----

    void ShowAccount()
    {
        // An empty token is the only sign of being signed out. SendLog_Click and Play_Click use
        // the same test.
        bool signedIn = !string.IsNullOrEmpty(Settings.AccountToken);
        SignedInView.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        SignedOutView.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        AccountNameText.Text = Settings.AccountName;
        CountryText.Text = L.F("Country: {0}", Settings.AccountCountry);
    }

    /// <summary>
    /// The button stays disabled while the request runs, so a second click cannot start a parallel
    /// login. Only OnlineLoginException becomes status text.
    /// </summary>
    async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(UserBox.Text) || string.IsNullOrEmpty(PassBox.Password))
        {
            OnlineStatus.Text = L.T("Enter your username and password.");
            return;
        }
        OnlineStatus.Text = L.T("Signing in…");
        SignInButton.IsEnabled = false;
        try
        {
            // The identity is stored and saved at once rather than on close. The password is
            // cleared only on success, so a failed attempt can be corrected.
            Settings.SetAccount(await OnlineAccount.Login(UserBox.Text, PassBox.Password));
            SaveSettings();
            PassBox.Clear();
            ShowAccount();
            OnlineStatus.Text = L.T("✓ Signed in. Press PLAY and open EA Sports Online in the game.");
        }
        catch (OnlineLoginException ex) { OnlineStatus.Text = ex.Message; }
        finally { SignInButton.IsEnabled = true; }
    }

    /// <summary>Forgets the stored session, as Sign out does.</summary>
    void DropSession()
    {
        // Clearing the token is what every other handler reads as signed out. Name and country are
        // cleared too, so nothing stale remains.
        Settings.AccountToken = "";
        Settings.AccountName = "";
        Settings.AccountCountry = "";
        SaveSettings();
        ShowAccount();
    }

    void SignOut_Click(object sender, RoutedEventArgs e)
    {
        DropSession();
        OnlineStatus.Text = L.T("Signed out. The game will start offline.");
    }

    /// <summary>
    /// UseShellExecute lets the shell open the URL in the default browser. Without it,
    /// Process.Start would need an executable.
    /// </summary>
    static void OpenInBrowser(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    void CreateAccount_Click(object sender, RoutedEventArgs e) => OpenInBrowser(OnlineAccount.RegisterUrl);
    void MyAccount_Click(object sender, RoutedEventArgs e) => OpenInBrowser(OnlineAccount.SiteUrl);

    // ---- Controls tab ----

    void ShowKeybinds()
    {
        // Every key must exist in Settings.Keybinds. Load fills missing entries from
        // Keybind.Defaults, as the settings tests check.
        foreach (var (key, button) in keyButtons) button.Content = Settings.Keybinds[key];
    }

    void Rebind_Click(object sender, RoutedEventArgs e)
    {
        // Relabelling all the buttons first restores any button still showing "press a key…" when
        // a different one is clicked.
        ShowKeybinds();   // another button may still be waiting
        rebinding = (Button)sender;
        rebinding.Content = L.T("press a key…");
        StatusText.Text = L.T("Press a key. Esc cancels.");
    }

    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys pass through normally unless a rebind is pending.
        if (rebinding == null) return;
        // The key is swallowed, so for example Space does not also press the focused button.
        e.Handled = true;
        // Alt and F10 arrive as Key.System.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key != Key.Escape)
        {
            // A null name means the key cannot be bound. The rebind stays pending, so another key
            // can be tried.
            string name = Keybind.ToSdkName(key);
            if (name == null)
            {
                StatusText.Text = L.F("{0} can't be bound. Try another key.", key);
                return;
            }
            // Escape skips this assignment and only ends the rebind, so the old binding stays.
            Settings.Keybinds[(string)rebinding.Tag] = name;
        }
        rebinding = null;
        ShowKeybinds();
        StatusText.Text = L.T("Ready");
    }

    void ResetKeys_Click(object sender, RoutedEventArgs e)
    {
        rebinding = null;
        // A new collection built from the defaults, so later rebinds write into it and not into
        // Keybind.Defaults.
        Settings.Keybinds = new(Keybind.Defaults);
        ShowKeybinds();
        StatusText.Text = L.T("Ready");   // a pending "Press a key" no longer applies
    }

    // ---- Files tab ----

    void Browse_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog();
        // A cancelled dialog returns false or null and leaves everything unchanged.
        if (dialog.ShowDialog(this) != true) return;
        // Only a folder with default.xex at its top level is accepted. Otherwise
        // Settings.GameFolder keeps its old value.
        if (!File.Exists(Path.Combine(dialog.FolderName, "default.xex")))
        {
            FolderStatus.Text = L.T("default.xex not found in this folder.");
            return;
        }
        // The text box is not bound, so it is set here together with the setting.
        Settings.GameFolder = GameFolderBox.Text = dialog.FolderName;
        FolderStatus.Text = "";
    }

    // ---- Achievements tab ----

    void ShowAchievements()
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(AchievementsFile));
            var all = doc.RootElement.GetProperty("achievements").EnumerateArray().ToList();
            // Only a JSON true counts; the string "true" does not. For example, four entries with
            // two true show "2 / 4 unlocked".
            int unlocked = all.Count(a => a.TryGetProperty("unlocked", out var u) && u.ValueKind == JsonValueKind.True);
            AchievementsText.Text = L.F("{0} / {1} unlocked", unlocked, all.Count);
            AchievementsHint.Visibility = Visibility.Collapsed;
        }
        catch   // no file yet, or not in the game's form
        {
            AchievementsText.Text = L.T("No achievement data yet");
            AchievementsHint.Visibility = Visibility.Visible;
        }
    }

    // ---- Report a problem ----

    async void SendLog_Click(object sender, RoutedEventArgs e)
    {
        // Uploading needs a session token.
        if (string.IsNullOrEmpty(Settings.AccountToken))
        {
            ReportStatus.Text = L.T("Sign in on the Online tab first.");
            return;
        }
        // The game runs in BinDir and BuildArgs passes --log_file=run.log.
        string log = Path.Combine(BinDir, "run.log");
        if (!File.Exists(log))
        {
            ReportStatus.Text = L.T("No log yet: start the game once.");
            return;
        }
        ReportStatus.Text = L.T("Sending…");
        SendLogButton.IsEnabled = false;
        try
        {
            using var gzipped = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the gzip stream is disposed. That
            // disposal writes the gzip footer, so ToArray must come after this block.
            using (var gzip = new GZipStream(gzipped, CompressionLevel.Optimal, leaveOpen: true))
            using (var file = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                file.CopyTo(gzip);
            await OnlineAccount.SendLog(Settings.AccountToken, NoteBox.Text, gzipped.ToArray());
            ReportStatus.Text = L.T("✓ Sent. Thank you!");
        }
        catch (OnlineLoginException ex)
        {
            ReportStatus.Text = L.T("Could not send the log: ") + ex.Message;
            // A rejected token also ends the stored session, so the Online tab shows signed out.
            if (ex.SignedOut) DropSession();
        }
        catch (IOException ex) { ReportStatus.Text = L.T("Could not send the log: ") + ex.Message; }
        finally { SendLogButton.IsEnabled = true; }
    }

    // ---- PLAY ----

    /// <summary>Starts the game in BinDir with the settings as flags, as App does for --play.</summary>
    internal static Process StartGame(LauncherSettings s, OnlineIdentity ident)
    {
        // UseShellExecute must be false for ArgumentList to be used. Each flag is added as a
        // separate argument, so values with spaces stay whole.
        var info = new ProcessStartInfo(GameExe)
        {
            WorkingDirectory = BinDir,
            UseShellExecute = false,
        };
        // With a null identity, BuildArgs produces offline flags.
        foreach (var a in s.BuildArgs(ident)) info.ArgumentList.Add(a);
        return Process.Start(info);
    }

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        // Saved first, so launcher.json matches the settings the game starts with.
        SaveSettings();
        if (!File.Exists(GameExe))
        {
            StatusText.Text = L.T("bin\\fifa09.exe is missing. Reinstall the port.");
            return;
        }
        if (!File.Exists(Path.Combine(Settings.ResolveGameFolder(), "default.xex")))
        {
            StatusText.Text = L.T("Game files not found. Set your FIFA 09 folder under Game files.");
            return;
        }
        // Disabled for the whole run. The finally below re-enables it after the game exits or
        // after any early return.
        PlayButton.IsEnabled = false;
        try
        {
            StatusText.Text = L.T("Preparing game files…");
            // ApplyMods runs off the UI thread, so the window keeps responding. A failure only
            // warns, and the game still starts.
            try { await Task.Run(Settings.ApplyMods); }
            catch (Exception ex)
            {
                MessageBox.Show(this, L.T("Could not apply the mods (buttons / intro / signature):") + "\n" + ex.Message
                    + "\n\n" + L.T("The game will start without them."), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The identity stays null, meaning an offline start, unless the refresh below
            // succeeds.
            OnlineIdentity ident = null;
            if (Settings.PlayOnline && !string.IsNullOrEmpty(Settings.AccountToken))
            {
                StatusText.Text = L.T("Connecting to SYRELIO.Online…");
                try
                {
                    // The stored token is checked again and a fresh identity comes back. Storing
                    // it updates the shown name and country.
                    ident = await OnlineAccount.Refresh(Settings.AccountToken);
                    Settings.SetAccount(ident);
                    SaveSettings();
                    ShowAccount();
                }
                catch (OnlineLoginException ex) when (ex.SignedOut)
                {
                    // The server ended the session, so it is dropped, the Online tab is shown, and
                    // the game does not start.
                    DropSession();
                    OnlineStatus.Text = ex.Message;
                    Tabs.SelectedItem = OnlineTab;
                    StatusText.Text = L.T("Ready");
                    return;
                }
                catch (OnlineLoginException ex)
                {
                    // For any other online failure the user chooses. Yes continues with a null
                    // identity, which is an offline start.
                    if (MessageBox.Show(this, ex.Message + "\n\n" + L.T("Start the game offline instead?"), Title,
                            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    {
                        StatusText.Text = L.T("Ready");
                        return;
                    }
                }
            }

            Process game;
            // Process.Start can throw, for example when the executable cannot be run. The status
            // shows why, and the finally re-enables PLAY.
            try { game = StartGame(Settings, ident); }
            catch (Exception ex)
            {
                StatusText.Text = L.T("Could not start the game:") + " " + ex.Message;
                return;
            }
            Hide();
            // The window stays hidden until the game exits. The process handle is then disposed.
            using (game) await game.WaitForExitAsync();
            // Whatever the game wrote to the achievements file is passed to SyncAchievements with
            // the current token before the count is refreshed.
            await OnlineAccount.SyncAchievements(Settings.AccountToken, AchievementsFile);
            ShowAchievements();
            Show();
            StatusText.Text = L.T("Ready");
        }
        finally { PlayButton.IsEnabled = true; }
    }
}
