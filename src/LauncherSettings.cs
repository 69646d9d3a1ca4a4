using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Fifa09Launcher;

/// <summary>
/// Seals the account token with DPAPI for the current Windows user.
/// </summary>
internal static class TokenSeal
{
    // Extra entropy baked into the blob: casual scrapers looking for a
    // hardcoded token find nothing, but the C# of THIS app — public —
    // decrypts it all the same. DPAPI only locks the file to this
    // Windows user; it does not protect against malware running there.
    static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("SYRELIO.Online launcher token");

    /// <summary>
    /// Makes DPAPI fail instead of showing a prompt.
    /// </summary>
    private const int UiForbidden = 0x01;

    [StructLayout(LayoutKind.Sequential)]
    struct Blob { public int Size; public IntPtr Data; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref Blob dataIn, string? desc, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref Blob dataIn, IntPtr desc, ref Blob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);

    /// <summary>
    /// Pins both arrays so the GC cannot move them while crypt32 reads through the raw pointers.
    /// The outer finally releases the pins on every path, and any exception becomes null.
    /// </summary>
    static byte[]? Run(byte[] input, bool protect)
    {
        var pinIn = GCHandle.Alloc(input, GCHandleType.Pinned);
        var pinEnt = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        try
        {
            var bIn = new Blob
            {
                Size = input.Length,
                Data = pinIn.AddrOfPinnedObject()
            };
            var bEnt = new Blob
            {
                Size = Entropy.Length,
                Data = pinEnt.AddrOfPinnedObject()
            };
            bool ok = protect
                ? CryptProtectData(ref bIn, "SYRELIO", ref bEnt,
                                   IntPtr.Zero, IntPtr.Zero,
                                   UiForbidden, out var bOut)
                : CryptUnprotectData(ref bIn, IntPtr.Zero, ref bEnt,
                                     IntPtr.Zero, IntPtr.Zero,
                                     UiForbidden, out bOut);
            if (!ok || bOut.Data == IntPtr.Zero) return null;
            // DPAPI allocates the output buffer itself, so it is copied into managed memory and
            // then released with LocalFree, even if the copy throws.
            try
            {
                var res = new byte[bOut.Size];
                Marshal.Copy(bOut.Data, res, 0, bOut.Size);
                return res;
            }
            finally { LocalFree(bOut.Data); }
        }
        catch { return null; }
        finally { pinIn.Free(); pinEnt.Free(); }
    }

    public static string Protect(string token)
    {
        // An empty token seals to "", so no blob is written. A failed seal also yields "", and the
        // token is then simply not stored.
        if (string.IsNullOrEmpty(token)) return "";
        var blob = Run(Encoding.UTF8.GetBytes(token), true);
        return blob == null ? "" : Convert.ToBase64String(blob);
    }

    public static string Unprotect(string sealedToken)
    {
        if (string.IsNullOrEmpty(sealedToken)) return "";
        try
        {
            // Malformed base64 throws FormatException, which is caught below. A blob that Run
            // cannot unseal, for example one sealed under another Windows user, also gives "".
            var blob = Run(Convert.FromBase64String(sealedToken), false);
            return blob == null ? "" : Encoding.UTF8.GetString(blob);
        }
        catch { return ""; }
    }
}

public sealed class LauncherSettings
{
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    public int Monitor { get; set; } = 0;          // --monitor=N, 0..16
    public bool DiagLog { get; set; } = false;
    public int RenderScale { get; set; }
    /// <summary>
    /// Static, so System.Text.Json neither writes nor reads it.
    /// </summary>
    public static int ScreenHeight { get; set; } = 1080;

    public static readonly string[] Resolutions = { "720p", "1080p", "2k", "4k" };

    // Legacy scale→name mapping, kept so an old launcher.json's
    // "RenderScale" still picks the matching Resolution.
    public string EffectiveResolution
    {
        get
        {
            if (System.Array.IndexOf(Resolutions, Resolution) >= 0) return Resolution;
            // Example: Resolution "" with RenderScale 4 gives "4k", which EffectiveRenderScale
            // maps back to 3.
            return RenderScale switch { 2 => "2k", 3 or 4 => "4k", _ => "1080p" };
        }
    }

    /// <summary>
    /// 720p and 1080p both render at scale 1; they differ only through UseFsr.
    /// </summary>
    public int EffectiveRenderScale
        => EffectiveResolution switch { "2k" => 2, "4k" => 3, _ => 1 };

    // 720p and 1080p FSR-upscale onto the window; larger sizes present as-is.
    public bool UseFsr => EffectiveResolution is "720p" or "1080p";

    public (int W, int H) WindowPixels
    {
        get
        {
            var p = WindowSize.Split('x');
            // Example: "1280x720" gives (1280, 720). "800x300" is under the 640x360 minimum and,
            // like any malformed text, falls back to 1920x1080.
            return p.Length == 2
                && int.TryParse(p[0], out var w) && int.TryParse(p[1], out var h)
                && w >= 640 && h >= 360 ? (w, h) : (1920, 1080);
        }
    }

    public bool KeyboardEnabled { get; set; } = false;

    // The token as it is written to launcher.json: sealed with DPAPI.
    // A blob that no longer unseals leaves the current token alone.
    public string AccountTokenSealed
    {
        get => TokenSeal.Protect(AccountToken);
        set
        {
            var token = TokenSeal.Unprotect(value);
            if (token.Length > 0) AccountToken = token;
        }
    }

    // A legacy launcher.json keeps its token under the old plaintext
    // key. Reads adopt it until the first re-seal; nothing ever writes
    // it back as plaintext.
    [JsonPropertyName("AccountToken")]
    public string LegacyAccountToken
    {
        // Always empty, so every save writes "AccountToken": "" over any old plaintext value.
        get => "";
        // This only fills an empty token. In whichever order the JSON keys arrive, a sealed token
        // that unseals wins over the plaintext one.
        set { if (!string.IsNullOrEmpty(value) && AccountToken.Length == 0) AccountToken = value; }
    }

    public void SetAccount(OnlineIdentity id)
    {
        AccountName = id.Gamertag;
        AccountCountry = id.Country;
        if (!string.IsNullOrEmpty(id.Token)) AccountToken = id.Token;
    }

    public static string ModsDir => Path.Combine(AppContext.BaseDirectory, "mods");

    /// Mods are zip files dropped into the mods folder next to the
    /// launcher; they are synced into the game folder. Button prompts
    /// follow the ButtonPrompts setting, the intro the SkipIntro setting.
    public void ApplyMods()
    {
        // Only the exact string "ps" passes true; any other value, including "PS", passes false.
        ModManager.Sync(ResolveGameFolder(), ModsDir, ButtonPrompts == "ps", SkipIntro);
    }

    public static string FilePath =>
        Path.Combine(AppContext.BaseDirectory, "launcher.json");

    public static LauncherSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var s = JsonSerializer.Deserialize<LauncherSettings>(
                    File.ReadAllText(FilePath));
                // The dictionary from the file replaces the default one during deserialization, so
                // missing keys must be re-added. TryAdd keeps every binding the file holds.
                if (s != null)
                {
                    // Bindings added in a later build start at their default.
                    foreach (var kv in Keybind.Defaults)
                        s.Keybinds.TryAdd(kv.Key, kv.Value);
                    return s;
                }
            }
        }
        catch { }
        // A missing, unreadable or malformed file, or a JSON null, yields defaults. The bad file
        // is left as it is until the next Save overwrites it.
        return new LauncherSettings();
    }

    public void Save()
    {
        // Without RememberMe the token is not written to disk, but it
        // stays in memory for the rest of the session.
        var token = AccountToken;
        // Blanking it makes AccountTokenSealed serialize as "". The finally restores it even if
        // the write throws.
        if (!RememberMe) AccountToken = "";
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOpts)); }
        finally { AccountToken = token; }
    }

    /// <summary>
    /// Example: the default "Game" resolves to the Game folder beside the launcher.
    /// </summary>
    public string ResolveGameFolder()
    {
        // A relative GameFolder is taken from the launcher's own folder.
        return Path.IsPathRooted(GameFolder)
            ? GameFolder
            : Path.Combine(AppContext.BaseDirectory, GameFolder);
    }

    public List<string> BuildArgs(OnlineIdentity? online = null)
    {
        // Unknown ReadbackMode values are sent as "fast". Monitor is clamped to 0..16 here,
        // whatever the file holds.
        var args = new List<string>
        {
            $"--game_data_root={ResolveGameFolder()}",
            "--gpu_plugin=xenos",
            $"--graphics_api={GraphicsApi}",
            $"--readback_resolve={(ReadbackMode is "none" or "fast" or "some" or "full" ? ReadbackMode : "fast")}",
            $"--resolution_scale={EffectiveRenderScale}",
            $"--present_effect={(UseFsr ? "fsr" : "bilinear")}",
            $"--anisotropic_override={Anisotropic}",
            $"--achievement_popup={(AchievementPopup ? "true" : "false")}",
            $"--achievement_sound={(AchievementSound ? "true" : "false")}",
            "--edram_ownership_no_wrap=true",
            Fullscreen ? "--fullscreen" : "--no-fullscreen",
            $"--monitor={Math.Clamp(Monitor, 0, 16)}",
            $"--log_level={(DiagLog ? "debug" : "info")}",
            "--log_file=run.log",
        };
        if (FpsCap <= 0)
        {
            args.Add("--no-vsync");
        }
        else
        {
            // Example: FpsCap 144 gives --vsync --video_mode_refresh_rate=144.
            args.AddRange(new[]
            {
                "--vsync",
                $"--video_mode_refresh_rate={FpsCap}",
            });
        }
        // Fullscreen runs omit the window size.
        if (!Fullscreen)
        {
            var (ww, wh) = WindowPixels;
            args.AddRange(new[]
            {
                $"--window_width={ww}",
                $"--window_height={wh}",
            });
        }

        if (online != null)
        {
            args.Add("--online_enabled=true");
            args.Add($"--online_server_ip={online.Server}");
            if (!string.IsNullOrEmpty(online.Relay))
                args.Add($"--online_relay={online.Relay}");
            args.Add($"--user_gamertag={online.Gamertag}");
            args.Add($"--user_xuid={online.Xuid}");
            args.Add("--net_packet_log=false");
            args.Add("--trace_imports=false");
        }

        // Keyboard mode and its bindings are only passed while the
        // setting is on.
        if (KeyboardEnabled)
        {
            args.Add("--mnk_mode");
            args.Add("--no-mnk_mouse");
            foreach (var kv in Keybinds)
            {
                // A blank binding is left out rather than passed with an empty value.
                if (string.IsNullOrWhiteSpace(kv.Value)) continue;
                args.Add($"--keybind_{kv.Key}={kv.Value}");
            }
        }

        return args;
    }

    public bool Fullscreen { get; set; } = true;
    public string WindowSize { get; set; } = "1920x1080";
    public int FpsCap { get; set; } = 60;           // 0 ⇒ --no-vsync
    public string GraphicsApi { get; set; } = "d3d12";
    public string ReadbackMode { get; set; } = "fast";
    public int Anisotropic { get; set; } = 5;
    public string Resolution { get; set; } = "";    // {"", "720p", "1080p", "2k", "4k"}
    public bool AchievementPopup { get; set; } = true;  // the unlock toast
    public bool AchievementSound { get; set; } = true;  // its tone
    public Dictionary<string, string> Keybinds { get; set; } = new(Keybind.Defaults);
    public string ButtonPrompts { get; set; } = "xbox";   // {"ps","xbox"}
    public bool SkipIntro { get; set; } = true;
    public bool PlayOnline { get; set; } = true;
    public string AccountName { get; set; } = "";
    // Stored on disk only through AccountTokenSealed.
    [JsonIgnore]
    public string AccountToken { get; set; } = "";
    public string AccountCountry { get; set; } = "";
    public bool RememberMe { get; set; } = true;
    public string Language { get; set; } = "";
    public string GameFolder { get; set; } = "Game";
}
