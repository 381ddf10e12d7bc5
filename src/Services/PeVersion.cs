using System.Text;

namespace WindowPin.Services;

/// <summary>
/// Reads the embedded version resource out of a PE image by scanning the resource section
/// for the VS_FIXEDFILEINFO signature. No Win32 resource API, no assembly load — this is
/// what the installed-apps fallback uses to recover the version of binaries whose uninstall
/// entries are empty (Rainmeter and most portable apps).
/// </summary>
public static class PeVersion
{
    private const uint FixedSignature = 0xFEEF04BD;
    private static readonly byte[] VsKey = Encoding.Unicode.GetBytes("VS_VERSION_INFO\0");

    /// <summary>Highest FileVersion among version blocks whose ProductName matches.</summary>
    public static Version ReadFileVersion(string path, string productName)
    {
        var section = ReadResourceSection(path);
        if (section == null) return null;
        Version best = null;
        // The fixed-info signature appears exactly once per version resource, 40 bytes in.
        for (int h = 40; h + 52 <= section.Length; h += 4)
        {
            // The signature sits 40 bytes into the block: a 6-byte header, the 32-byte key and 2
            // bytes of padding. Starting at 40 keeps vi at zero or above, and the loop bound
            // leaves room for the 52-byte fixed info.
            if (BitConverter.ToUInt32(section, h) != FixedSignature) continue;
            int vi = h - 40;
            if (!Matches(section, vi + 6, VsKey)) continue;        // must be a real VS_VERSION_INFO block
            int blockLen = BitConverter.ToUInt16(section, vi);
            // The smallest valid block is 6 + 32 + 2 + 52 = 92 bytes. A block that runs past the
            // section is ignored.
            if (blockLen < 6 + VsKey.Length + 2 + 52 || vi + blockLen > section.Length) continue;
            if (!string.Equals(ReadStringValue(section, vi, vi + blockLen, "ProductName"), productName,
                               StringComparison.OrdinalIgnoreCase)) continue;
            uint ms = BitConverter.ToUInt32(section, h + 8), ls = BitConverter.ToUInt32(section, h + 12);
            // Each 32-bit half holds two 16-bit parts, high word first: ms 0x00020005 and ls
            // 0x00010000 give 2.5.1.0.
            var v = new Version((int)(ms >> 16), (int)(ms & 0xFFFF), (int)(ls >> 16), (int)(ls & 0xFFFF));
            // One file can hold several version blocks. The highest matching one wins.
            if (best == null || v > best) best = v;
        }
        return best;
    }

    private static byte[] ReadResourceSection(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);
            if (fs.Length < 0x40 || br.ReadUInt16() != 0x5A4D) return null;   // not MZ
            fs.Position = 0x3C;
            int peOffset = br.ReadInt32();
            // The PE header offset must leave room for the 4-byte signature and the 20-byte file
            // header.
            if (peOffset <= 0 || peOffset > fs.Length - 24) return null;
            fs.Position = peOffset;
            if (br.ReadUInt32() != 0x00004550) return null;            // not PE\0\0
            fs.Position = peOffset + 6;   int sections = br.ReadUInt16();
            fs.Position = peOffset + 20;  int optSize = br.ReadUInt16();
            // The section table follows the optional header, and its size is read from the file
            // header rather than assumed. Each entry is 40 bytes: the name at 0, raw data size at
            // 16 and its file offset at 20.
            long table = peOffset + 24 + optSize;
            for (int i = 0; i < sections && i < 96; i++)              // cap against corrupt counts
            {
                fs.Position = table + 40 * i;
                string name = Encoding.ASCII.GetString(br.ReadBytes(8)).TrimEnd('\0');
                fs.Position = table + 40 * i + 16;
                uint size = br.ReadUInt32(), rawOffset = br.ReadUInt32();
                if (name != ".rsrc") continue;
                // An empty or over-64 MB section yields null rather than a huge read.
                if (size == 0 || size > 64 * 1024 * 1024 || (long)rawOffset + size > fs.Length) return null;
                fs.Position = rawOffset;
                return br.ReadBytes((int)size);
            }
        }
        catch { }
        return null;
    }

    /// <summary>Value of a UTF-16 "key\0value\0" string pair inside [from,to); null if absent.</summary>
    private static string ReadStringValue(byte[] b, int from, int to, string key)
    {
        var needle = Encoding.Unicode.GetBytes(key + "\0");
        // Moves in 2-byte steps to stay aligned with UTF-16 characters.
        for (int p = from; p + needle.Length <= to; p += 2)
        {
            if (!Matches(b, p, needle)) continue;
            int vs = p + needle.Length;
            while (vs + 1 < to && b[vs] == 0 && b[vs + 1] == 0) vs += 2;   // skip padding
            int ve = vs;
            while (ve + 1 < to && (b[ve] != 0 || b[ve + 1] != 0)) ve += 2;
            return Encoding.Unicode.GetString(b, vs, ve - vs);
        }
        return null;
    }

    private static bool Matches(byte[] b, int at, byte[] what)
    {
        // Out-of-range positions count as no match, so callers need no bounds checks.
        if (at < 0 || at + what.Length > b.Length) return false;
        for (int i = 0; i < what.Length; i++) if (b[at + i] != what[i]) return false;
        return true;
    }
}
