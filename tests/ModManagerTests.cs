/*
 * Tests ModManager.Sync against a temporary game folder and mods folder laid out as
 * mods/<mod>/<archive>/<entry>. It checks patching, .orig backups, that a repeated sync writes
 * nothing, restoration when a mod is turned off, and the locale replacement.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Fifa09Launcher.Tests;

public class ModManagerTests : IDisposable
{
    readonly string game = Directory.CreateTempSubdirectory().FullName;
    readonly string mods = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() { Directory.Delete(game, true); Directory.Delete(mods, true); }

    void Mod(string mod, string archive, string name, string text)
    {
        string path = Path.Combine(mods, mod, archive, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Maps every file in the game folder to its last write time, so a rewrite shows up as a
    /// changed stamp.
    /// </summary>
    Dictionary<string, DateTime> Stamps() => Directory.GetFiles(game, "*", SearchOption.AllDirectories)
        .ToDictionary(f => f, File.GetLastWriteTimeUtc);

    [Fact]
    public void SyncPatchesArchivesOnceAndRestoresWhenAModIsOff()
    {
        foreach (var archive in new[] { "data0", "data1", "data3" })
            Big.Write(Path.Combine(game, archive + ".big"), ("fe/item.dat", Encoding.ASCII.GetBytes("stock " + archive)));
        byte[] data0 = File.ReadAllBytes(Path.Combine(game, "data0.big")), data0Bh = File.ReadAllBytes(Path.Combine(game, "data0.bh"));
        Mod("signature", "data1", "fe/item.dat", "signature");
        Mod("syrelio_adboards", "data3", "fe/item.dat", "adboards");
        Mod("ps_buttons", "data0", "fe/item.dat", "ps buttons");

        // With these flags, signature, adboards and PS buttons apply to data1, data3 and data0
        // respectively.
        ModManager.Sync(game, mods, psButtons: true, skipIntro: false);

        Assert.Equal("ps buttons"u8.ToArray(), Big.Read(Path.Combine(game, "data0.big"), "fe/item.dat").Data);
        Assert.Equal("signature"u8.ToArray(), Big.Read(Path.Combine(game, "data1.big"), "fe/item.dat").Data);
        Assert.Equal("adboards"u8.ToArray(), Big.Read(Path.Combine(game, "data3.big"), "fe/item.dat").Data);
        // The untouched archive is kept as .orig before patching, and the .bh index is backed up
        // the same way.
        Assert.Equal(data0, File.ReadAllBytes(Path.Combine(game, "data0.big.orig")));
        Assert.True(File.Exists(Path.Combine(game, "data3.bh.orig")));

        var stamps = Stamps();
        // The pause ensures that any file rewritten by the second sync would get a newer stamp.
        Thread.Sleep(20);
        ModManager.Sync(game, mods, psButtons: true, skipIntro: false);
        Assert.Equal(stamps, Stamps());

        // Turning PS buttons off must restore data0 byte for byte while the signature mod in data1
        // stays.
        ModManager.Sync(game, mods, psButtons: false, skipIntro: false);
        Assert.Equal(data0, File.ReadAllBytes(Path.Combine(game, "data0.big")));
        Assert.Equal(data0Bh, File.ReadAllBytes(Path.Combine(game, "data0.bh")));
        Assert.Equal("signature"u8.ToArray(), Big.Read(Path.Combine(game, "data1.big"), "fe/item.dat").Data);
    }

    [Fact]
    public void TextModReplacesAShippedLocaleAndTurnsTheLanguagePromptOff()
    {
        string locale = Path.Combine(game, "data", "loc", "locale.big");
        Directory.CreateDirectory(Path.GetDirectoryName(locale)!);
        // The test builds locale.big at a fixed size with the flag text at byte 100.
        byte[] shipped = new byte[4360448];
        "USE_LANGUAGE_SELECT = 1"u8.CopyTo(shipped.AsSpan(100));
        File.WriteAllBytes(locale, shipped);
        Directory.CreateDirectory(Path.Combine(mods, "syrelio_text"));
        File.WriteAllText(Path.Combine(mods, "syrelio_text", "locale.big"), "mod text\nUSE_LANGUAGE_SELECT = 1\n");

        ModManager.Sync(game, mods, psButtons: false, skipIntro: false);

        // The mod's text replaces the file with the flag switched from 1 to 0, and the shipped
        // file is kept as .orig.
        Assert.Equal("mod text\nUSE_LANGUAGE_SELECT = 0\n", File.ReadAllText(locale));
        Assert.Equal(shipped, File.ReadAllBytes(locale + ".orig"));
    }
}
