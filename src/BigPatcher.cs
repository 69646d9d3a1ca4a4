using System.IO;
using System.Text;

namespace Fifa09Launcher;

/// <summary>
/// In-place patching of EA .big archives.
///
/// The .big/.bh pair (big-endian fields):
///     .big: "BIG4" | archive size | fileCount | header size | fileCount * { u32 offset, u32 size, zstring name }
///     .bh : 16-byte header (fileCount at 8) | fileCount * 20-byte { u32 offset, u32 locSize, u32 unpSize, ... } | u32 total size
///
/// Replacement files are appended at the end of the .big and both the header and the
/// .bh index are rewritten to point at them. Nothing else inside the archives moves.
/// </summary>
public static class BigPatcher
{
    private static uint Be(byte[] b, int o) =>
        ((uint)b[o] << 24) | ((uint)b[o + 1] << 16) | ((uint)b[o + 2] << 8) | b[o + 3];

    private static void Be(byte[] b, int o, long v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16);
        b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }

    /// <summary>
    /// Rounds v up to a multiple of a: Align(100, 16) = 112, Align(112, 16) = 112.
    /// </summary>
    private static long Align(long v, long a) => (v + a - 1) / a * a;

    /// <summary>(virtual path inside the archive, real file on disk)</summary>
    public static void Apply(string bigPath, string bhPath, List<(string Virtual, string File)> jobs)
    {
        var patched = new List<(uint Offset, long NewOffset, int CompSize, long UnpackedSize)>();
        long newTotal;

        using (var fs = new FileStream(bigPath, FileMode.Open, FileAccess.ReadWrite))
        {
            byte[] head = new byte[16];
            fs.ReadExactly(head);
            if (Encoding.ASCII.GetString(head, 0, 4) != "BIG4")
                throw new InvalidDataException("Not a BIG4 archive: " + bigPath);

            int count = (int)Be(head, 8);
            // The header size counts from byte 0. Reading from the start therefore makes buffer
            // offsets equal file offsets.
            byte[] table = new byte[(int)Be(head, 12)];
            fs.Position = 0;
            fs.ReadExactly(table);

            // name -> offset of its 8-byte index slot
            var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Each entry is a 4-byte offset, a 4-byte size, then a zero-terminated name; p points
            // at the offset field.
            int p = 16;
            for (int i = 0; i < count; i++)
            {
                int nameStart = p + 8, end = nameStart;
                while (table[end] != 0) end++;
                // Lookup ignores case. A later duplicate name replaces the earlier slot.
                index[Encoding.ASCII.GetString(table, nameStart, end - nameStart)] = p;
                p = end + 1;
            }

            foreach (var (virt, file) in jobs)
            {
                if (!index.TryGetValue(virt, out int slot))
                    throw new InvalidDataException($"'{virt}' not found in {Path.GetFileName(bigPath)}");

                byte[] raw = File.ReadAllBytes(file);
                long unpacked = raw.Length;
                // RefPack-compressed files carry their unpacked size in the header:
                // 3 bytes after 0x10FB, 4 bytes after 0x90FB.
                if (raw.Length > 5 && raw[1] == 0xFB)
                {
                    // Example: 10 FB 01 00 00 gives 0x010000 = 65536 bytes unpacked.
                    if (raw[0] == 0x10) unpacked = (raw[2] << 16) | (raw[3] << 8) | raw[4];
                    else if (raw[0] == 0x90) unpacked = Be(raw, 2); // big-header RefPack
                }

                // The old offset is what identifies the matching .bh entries.
                uint storedAs = Be(table, slot);
                // Old data stays in place, unreferenced, so each patch grows the file. Resetting
                // from the backup keeps this from accumulating.
                long newOff = Align(fs.Length, 16);
                fs.SetLength(newOff);
                fs.Position = newOff;
                fs.Write(raw);

                Be(table, slot, newOff);
                Be(table, slot + 4, raw.Length);
                patched.Add((storedAs, newOff, raw.Length, unpacked));
            }

            // new total size, then pad the archive itself to 32 KiB
            newTotal = Align(fs.Length, 16);
            // newTotal is taken before this 32 KiB padding.
            fs.SetLength(Align(fs.Length, 32768));
            BitConverter.GetBytes((uint)fs.Length).CopyTo(table, 4);
            fs.Position = 0;
            fs.Write(table);
        }

        // rewrite the .bh index
        byte[] bh = File.ReadAllBytes(bhPath);
        int n = (int)Be(bh, 8);
        var rewritten = new HashSet<uint>();
        foreach (var (oldOff, newOff, size, unpacked) in patched)
        {
            // Every .bh entry with this offset is updated in one pass, so a repeated offset is
            // skipped.
            if (!rewritten.Add(oldOff)) continue; // same big offset shared by several big entries

            bool found = false;
            for (int i = 0; i < n; i++)
            {
                int e = 16 + i * 20;
                if (Be(bh, e) != oldOff) continue;
                Be(bh, e, newOff);                 // Offset
                // Example: 1000 bytes is stored as 1008.
                Be(bh, e + 4, Align(size, 16));    // LocSize
                Be(bh, e + 8, unpacked);           // UnpSize
                found = true;
            }
            if (!found) throw new InvalidDataException($"Offset 0x{oldOff:X} not found in {Path.GetFileName(bhPath)}");
        }
        // The u32 that follows the last 20-byte entry.
        Be(bh, 16 + n * 20, newTotal); // total size
        File.WriteAllBytes(bhPath, bh);
    }
}
