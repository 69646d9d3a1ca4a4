using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Fifa09Launcher;

/// <summary>
/// At every launch the game mods are deployed in turn (only files that differ):
///   ps_buttons           -> data0.big   (optional)
///   signature, skipintro -> data1.big   (skipintro optional)
///   syrelio_adboards        -> data3.big
///   syrelio_text            -> replaces data/loc/locale.big; the language prompt is disabled
/// Originals are put back when a mod is off or absent.
/// </summary>
public static class ModManager
{
    /// <summary>
    /// Runs on every launch. Each step first compares a recorded stamp, so an unchanged setup
    /// writes nothing.
    /// </summary>
    public static void Sync(string gameDir, string modsDir, bool psButtons, bool skipIntro)
    {
        // data0 stays in the map even with no mods, so an earlier ps_buttons patch is undone
        // through SyncArchive.
        var desired = new Dictionary<string, List<string>>
        {
            ["data0"] = [],
            ["data1"] = ["signature"],
            ["data3"] = ["syrelio_adboards"],
        };
        if (psButtons)
            desired["data0"].Add("ps_buttons");
        if (skipIntro)
            desired["data1"].Add("skipintro");

        foreach (var (archive, mods) in desired)
        {
            string big = Path.Combine(gameDir, archive + ".big");
            if (!File.Exists(big)) continue;

            // A mod with no folder for this archive is dropped. This is how an absent mod counts
            // as off.
            var active = mods.Where(m => Directory.Exists(Path.Combine(modsDir, m, archive))).ToList();
            var dirs = active.Select(m => Path.Combine(modsDir, m, archive)).ToList();
            // An empty key means no mod applies here. Otherwise it looks like
            // "signature,skipintro#" followed by 12 hex characters.
            string key = dirs.Count == 0 ? "" : string.Join(",", active) + "#" + Fingerprint(dirs);
            SyncArchive(big, dirs, key);
        }
        string locale = Path.Combine(gameDir, "data", "loc", "locale.big");
        ReplaceLocale(locale, Path.Combine(modsDir, "syrelio_text", "locale.big"));
        // Runs after the swap, so a freshly copied mod locale also gets the prompt turned off.
        DisableLanguageSelect(locale);
    }

    /// <summary>Content fingerprint of the mod files -- file timestamps do not survive a zip extract.</summary>
    private static string Fingerprint(List<string> dirs)
    {
        using var sha = SHA256.Create();
        // Ordinal sorting and forward slashes keep the hash stable between runs. Hashing the
        // relative path means a renamed file also changes it.
        foreach (string dir in dirs)
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                byte[] rel = Encoding.UTF8.GetBytes(Path.GetRelativePath(dir, file).Replace('\\', '/') + "\n");
                sha.TransformBlock(rel, 0, rel.Length, null, 0);
                byte[] data = File.ReadAllBytes(file);
                sha.TransformBlock(data, 0, data.Length, null, 0);
            }
        sha.TransformFinalBlock([], 0, 0);
        // Keeps the first 12 hex characters, which is 48 bits of the digest.
        return Convert.ToHexString(sha.Hash!)[..12];
    }

    private const long OriginalLocaleSize = 4360448; // data/loc/locale.big as shipped

    /// <summary>
    /// SYRELIO text/map changes live inside data/loc/locale.big.
    /// Stores a pristine copy next to it on first run, then swaps the mod in.
    /// Refuses to touch a locale.big that is not the shipped size -- re-verify first.
    /// </summary>
    private static void ReplaceLocale(string localeBig, string modFile)
    {
        if (!File.Exists(localeBig)) return;
        string stamp = localeBig + ".modstate";
        if (!File.Exists(modFile))
        {
            // The mod was removed after it was swapped in: the stock copy goes back.
            if (File.Exists(stamp)) { File.Copy(localeBig + ".orig", localeBig, true); File.Delete(stamp); }
            return;
        }
        var info = new FileInfo(modFile);
        string key = $"syrelio_text|{info.Length}|{info.LastWriteTimeUtc.Ticks}";
        // The stamp keys on the mod file's size and write time, so a changed locale mod is copied
        // in again.
        if (File.Exists(stamp) && File.ReadAllText(stamp) == key) return; // already swapped

        string orig = localeBig + ".orig";
        if (!File.Exists(orig))
        {
            // Only a file of the shipped size becomes the backup, so a modded locale is never
            // stored as stock.
            if (new FileInfo(localeBig).Length != OriginalLocaleSize) return;
            File.Copy(localeBig, orig);
        }
        if (new FileInfo(orig).Length != OriginalLocaleSize) return;
        File.Copy(modFile, localeBig, true);
        File.WriteAllText(stamp, key);
    }

    /// <summary>
    /// Builds the big<->bh pair in one of four states:
    ///   desired == "" and no .orig yet -> the game ships the data untouched, do nothing
    ///   desired == "" and an .orig     -> restore the stock file (mod turned off)
    ///   desired != recorded            -> repatch from the .orig copies
    ///   desired == recorded            -> nothing to do
    /// </summary>
    private static void SyncArchive(string big, List<string> modDirs, string key)
    {
        string bh = Path.ChangeExtension(big, ".bh");
        string stamp = big + ".modstate";
        string applied = File.Exists(stamp) ? File.ReadAllText(stamp) : "";
        // The archive length is part of the stamp. If the .big is replaced behind our back, the
        // stamp no longer matches and the archive is repatched.
        string desired = $"{key}|{new FileInfo(big).Length}";

        if (applied == desired) return;

        // Nothing applied, nothing wanted and no backup: the shipped files are left alone.
        if (applied == "" && key == "" && !File.Exists(big + ".orig")) return;

        // The backup is made only once. Both .big and .bh are then reset from it, so patches never
        // stack and the index always matches its archive.
        foreach (string path in new[] { big, bh })
        {
            if (!File.Exists(path + ".orig")) File.Copy(path, path + ".orig");
            File.Copy(path + ".orig", path, true);
        }

        var jobs = new List<(string Virtual, string File)>();
        foreach (string dir in modDirs)
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                jobs.Add((Path.GetRelativePath(dir, file).Replace('\\', '/'), file));

        if (jobs.Count > 0)
            BigPatcher.Apply(big, bh, jobs);

        // Written only after patching succeeds. If Apply throws, the old stamp stays and the next
        // launch retries from the backup.
        File.WriteAllText(stamp, $"{key}|{new FileInfo(big).Length}");
    }

    /// <summary>
    /// Sets USE_LANGUAGE_SELECT in locale.big from 1 to 0 so the language prompt is skipped.
    /// </summary>
    private static void DisableLanguageSelect(string localeBig)
    {
        if (!File.Exists(localeBig)) return;
        byte[] data = File.ReadAllBytes(localeBig);
        byte[] marker = Encoding.ASCII.GetBytes("USE_LANGUAGE_SELECT = ");
        int at = IndexOf(data, marker);
        // Nothing to do when the marker is absent or its value is already something other than
        // '1'.
        if (at < 0 || data[at + marker.Length] != (byte)'1') return;

        string orig = localeBig + ".orig";
        // Usually ReplaceLocale has already made this backup.
        if (!File.Exists(orig)) File.Copy(localeBig, orig);
        data[at + marker.Length] = (byte)'0';
        File.WriteAllBytes(localeBig, data);
    }

    private static int IndexOf(byte[] hay, byte[] needle)
    {
        for (int i = 0; i <= hay.Length - needle.Length; i++)
        {
            int k = 0;
            while (k < needle.Length && hay[i + k] == needle[k]) k++;
            if (k == needle.Length) return i;
        }
        return -1;
    }
}
