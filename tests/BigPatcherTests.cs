/*
 * Provides test helpers that write and read BIG4 archives with their .bh index, and tests
 * BigPatcher.Apply against them. Write lays out the data 16-byte aligned and builds a matching
 * index. Read follows the archive header to an entry's bytes. The tests check that replaced
 * entries are appended aligned and recorded in both files, and that bad input throws.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Fifa09Launcher.Tests;

/// <summary>Writes and reads small BIG4 archives with their .bh index (big-endian fields).</summary>
internal static class Big
{
    /// <summary>
    /// Reads a big-endian uint32 at offset o.
    /// </summary>
    public static uint Be(byte[] b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

    static void Be(Stream s, long v) => s.Write([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);

    public static void Write(string bigPath, params (string Name, byte[] Data)[] entries)
    {
        // Each header entry takes 9 + name length bytes: a 4-byte offset, a 4-byte size, the name
        // and a NUL. For "a.txt" and "dir/b.bin" the header is 16 + 14 + 18 = 48, so the first
        // data starts at 48.
        long header = 16 + entries.Sum(e => 9 + e.Name.Length), off = (header + 15) / 16 * 16;
        using var big = new MemoryStream();
        using var bh = new MemoryStream();
        big.Write("BIG4"u8); big.Write(new byte[4]); Be(big, entries.Length); Be(big, header);
        // The index is 16 bytes of preamble with the entry count, then 20 bytes per entry: offset,
        // size, size and 8 zero bytes. A final end offset follows.
        bh.Write(new byte[8]); Be(bh, entries.Length); bh.Write(new byte[4]);
        foreach (var (name, data) in entries)
        {
            Be(big, off); Be(big, data.Length); big.Write(Encoding.ASCII.GetBytes(name + "\0"));
            Be(bh, off); Be(bh, data.Length); Be(bh, data.Length); bh.Write(new byte[8]);
            // The next offset is rounded up to 16. For example, 48 + 5 bytes gives 64, and then 64
            // + 40 gives 112, which is written as the index's end offset.
            off = (off + data.Length + 15) / 16 * 16;
        }
        foreach (var (_, data) in entries)
        {
            // Padding to the next multiple of 16 before each write makes the data land exactly on
            // the offsets recorded above.
            big.SetLength((big.Length + 15) / 16 * 16);
            big.Position = big.Length;
            big.Write(data);
        }
        Be(bh, off);
        File.WriteAllBytes(bigPath, big.ToArray());
        File.WriteAllBytes(Path.ChangeExtension(bigPath, ".bh"), bh.ToArray());
    }

    /// <summary>The bytes the archive's header points at for this name.</summary>
    public static (uint Offset, byte[] Data) Read(string bigPath, string name)
    {
        byte[] b = File.ReadAllBytes(bigPath);
        // The entry count is at byte 8. Names start 8 bytes into each entry and end at a NUL, and
        // matching is exact and case-sensitive.
        for (int i = 0, p = 16; i < Be(b, 8); i++)
        {
            int end = Array.IndexOf(b, (byte)0, p + 8);
            if (Encoding.ASCII.GetString(b, p + 8, end - p - 8) == name)
                return (Be(b, p), b.AsSpan((int)Be(b, p), (int)Be(b, p + 4)).ToArray());
            p = end + 1;
        }
        throw new KeyNotFoundException(name);
    }
}

public class BigPatcherTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, which is deleted with its contents on dispose.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory().FullName;
    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void ReplacedEntriesAreAppendedAlignedAndIndexedInBothFiles()
    {
        string big = Path.Combine(dir, "data1.big"), bh = Path.ChangeExtension(big, ".bh");
        Big.Write(big, ("a.txt", "old a"u8.ToArray()), ("dir/b.bin", new byte[40]));
        long before = new FileInfo(big).Length;
        byte[] plain = Encoding.ASCII.GetBytes("new text for a, longer than before");
        // The data begins with 0x10 0xFB and is 35 bytes long, yet the index is expected to record
        // 65536 as its third field.
        byte[] refpack = [0x10, 0xFB, 0x01, 0x00, 0x00, .. new byte[30]];
        File.WriteAllBytes(Path.Combine(dir, "a"), plain);
        File.WriteAllBytes(Path.Combine(dir, "b"), refpack);

        // The name is passed as "A.TXT" but read back as "a.txt", so Apply is expected to match
        // names without regard to case.
        BigPatcher.Apply(big, bh, [("A.TXT", Path.Combine(dir, "a")), ("dir/b.bin", Path.Combine(dir, "b"))]);

        var (offA, dataA) = Big.Read(big, "a.txt");
        var (offB, dataB) = Big.Read(big, "dir/b.bin");
        Assert.Equal(plain, dataA);
        Assert.Equal(refpack, dataB);
        // Both entries must lie past the old end of the file and start on 16-byte boundaries.
        Assert.True(offA >= before && offA % 16 == 0 && offB > offA && offB % 16 == 0);

        byte[] index = File.ReadAllBytes(bh);
        // For each entry the index must hold the new offset, the size rounded up to 16 (34 and 35
        // both give 48) and the third size field.
        Assert.Equal([offA, 48u, (uint)plain.Length], new[] { Big.Be(index, 16), Big.Be(index, 20), Big.Be(index, 24) });
        Assert.Equal([offB, 48u, 65536u], new[] { Big.Be(index, 36), Big.Be(index, 40), Big.Be(index, 44) });
        // The end offset at byte 56 must be the aligned end of the last appended entry.
        Assert.Equal((offB + refpack.Length + 15) / 16 * 16, Big.Be(index, 56));
    }

    [Fact]
    public void UnknownNameAndNonBig4FileThrow()
    {
        string big = Path.Combine(dir, "data0.big"), file = Path.Combine(dir, "f");
        Big.Write(big, ("a.txt", "a"u8.ToArray()));
        File.WriteAllBytes(file, [1, 2, 3]);
        // A name that is not in the archive throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => BigPatcher.Apply(big, Path.ChangeExtension(big, ".bh"), [("missing.txt", file)]));

        File.WriteAllBytes(big, new byte[64]);
        // A file without the BIG4 header, here 64 zero bytes, throws as well.
        Assert.Throws<InvalidDataException>(() => BigPatcher.Apply(big, Path.ChangeExtension(big, ".bh"), [("a.txt", file)]));
    }
}
