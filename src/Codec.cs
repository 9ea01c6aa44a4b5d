/*
 * Packs a byte block into a cache entry and unpacks it again, with the CRC-32, FNV-1a file naming
 * and byte shuffling those entries use. Encode writes a plain header first: magic, flags, the
 * UTF-8 key and revision with length prefixes, the raw length, and the CRC of the unshuffled
 * block. It then writes a Deflate stream of the block, shuffled first when Shuffle4 is set. Decode
 * reads the fields in the same order and returns null early on another revision; otherwise it
 * inflates, unshuffles and checks the CRC.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace WorldCache
{
    /// <summary>
    ///   One cache entry = small header with the exact building key and the stage revision,
    ///   CRC32 of the uncompressed block, Deflate over the whole block.
    /// </summary>
    internal static class Codec
    {
        private const int Magic = 0x31454357; // "WCE1"

        /// <summary>
        /// Flag bit stored in the header, so Decode shuffles back according to what the entry says,
        /// not what the caller expects.
        /// </summary>
        internal const int Shuffle4 = 1;

        internal static byte[] Encode(byte[] raw, string key, string revision, int flags, bool fast = false)
        {
            MemoryStream output = new MemoryStream(raw.Length / 3 + 64);
            BinaryWriter bw = new BinaryWriter(output);
            bw.Write(Magic);
            bw.Write(flags);
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? "");
            bw.Write(keyBytes.Length);
            bw.Write(keyBytes);
            byte[] revBytes = Encoding.UTF8.GetBytes(revision ?? "");
            bw.Write(revBytes.Length);
            bw.Write(revBytes);
            bw.Write(raw.Length);
            // The CRC covers the unshuffled block, so Decode must unshuffle before checking it.
            bw.Write(Crc32(raw));
            bw.Flush();
            byte[] body = (flags & Shuffle4) != 0 ? Shuffle(raw) : raw;
            // leaveOpen keeps the MemoryStream usable, and leaving the using block flushes
            // Deflate's last block, which must happen before ToArray.
            using (DeflateStream deflate = new DeflateStream(output, fast ? CompressionLevel.Fastest : CompressionLevel.Optimal, leaveOpen: true))
                deflate.Write(body, 0, body.Length);
            return output.ToArray();
        }

        /// <returns>The decoded block, or null if this cache entry belongs to another version of that stage.</returns>
        internal static byte[] Decode(Stream stream, string revision) { return Decode(stream, revision, out string _); }

        /// <summary>As Decode, also returning the key stored in the entry.</summary>
        internal static byte[] Decode(Stream stream, string revision, out string key)
        {
            BinaryReader reader = new BinaryReader(stream);
            if (reader.ReadInt32() != Magic) throw new InvalidDataException("not a WorldCache entry");
            int flags = reader.ReadInt32();
            int keyLength = reader.ReadInt32();
            // Key and revision lengths are bounded to 4096 bytes, so a damaged header cannot ask
            // for a huge read.
            if (keyLength < 0 || keyLength > 4096) throw new InvalidDataException("bad key length");
            key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));
            int revLength = reader.ReadInt32();
            if (revLength < 0 || revLength > 4096) throw new InvalidDataException("bad revision length");
            string rev = Encoding.UTF8.GetString(reader.ReadBytes(revLength));
            // A revision mismatch is a normal miss rather than an error; the length, CRC and body
            // are left unread.
            if (!string.Equals(rev, revision ?? "", StringComparison.Ordinal)) return null;
            int length = reader.ReadInt32();
            uint crc = reader.ReadUInt32();
            if (length < 0 || length > 512 * 1024 * 1024) throw new InvalidDataException("bad length");
            byte[] body = new byte[length];
            using (DeflateStream deflate = new DeflateStream(stream, CompressionMode.Decompress, leaveOpen: true))
            {
                int total = 0;
                // Deflate may return fewer bytes than asked, so this loops until the stated length
                // is filled; a zero read before that means the entry is cut short.
                while (total < length)
                {
                    int read = deflate.Read(body, total, length - total);
                    if (read <= 0) throw new InvalidDataException("truncated entry");
                    total += read;
                }
            }
            byte[] raw = (flags & Shuffle4) != 0 ? Unshuffle(body) : body;
            if (Crc32(raw) != crc) throw new InvalidDataException("checksum mismatch");
            return raw;
        }

        /// <summary>Group bytes of 4-byte floats together. Deflate does not know that float exponents repeat.</summary>
        private static byte[] Shuffle(byte[] data)
        {
            // Example with 10 bytes: count is 2 and tail is 2, so [a0 a1 a2 a3 b0 b1 b2 b3 t0 t1]
            // becomes [a0 b0 a1 b1 a2 b2 a3 b3 t0 t1]. Byte i of every group lands in plane i, and
            // the trailing bytes stay in place.
            int count = data.Length / 4;
            int tail = data.Length - count * 4;
            byte[] result = new byte[data.Length];
            for (int i = 0; i < count; i++)
            {
                int from = i * 4;
                result[i] = data[from];
                result[count + i] = data[from + 1];
                result[2 * count + i] = data[from + 2];
                result[3 * count + i] = data[from + 3];
            }
            Buffer.BlockCopy(data, count * 4, result, count * 4, tail);
            return result;
        }

        /// <summary>
        /// Exact inverse of Shuffle for the same length: plane i goes back to byte i of each 4-byte
        /// group, and the tail is copied unchanged.
        /// </summary>
        private static byte[] Unshuffle(byte[] data)
        {
            int count = data.Length / 4;
            int tail = data.Length - count * 4;
            byte[] result = new byte[data.Length];
            for (int i = 0; i < count; i++)
            {
                int to = i * 4;
                result[to] = data[i];
                result[to + 1] = data[count + i];
                result[to + 2] = data[2 * count + i];
                result[to + 3] = data[3 * count + i];
            }
            Buffer.BlockCopy(data, count * 4, result, count * 4, tail);
            return result;
        }

        private static uint[] MakeTable()
        {
            uint[] t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        internal static uint Crc32(byte[] data)
        {
            // Table-driven CRC-32 with the usual all-ones start and final inversion.
            uint c = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++) c = table[(c ^ data[i]) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        /// <summary>FNV-1a over UTF-8; used only to name files.</summary>
        internal static string Hash(string text)
        {
            unchecked
            {
                // 64-bit FNV-1a offset basis and prime; unchecked lets the multiply wrap.
                ulong hash = 14695981039346656037ul;
                foreach (byte b in Encoding.UTF8.GetBytes(text ?? ""))
                {
                    hash ^= b;
                    hash *= 1099511628211ul;
                }
                return hash.ToString("x16");
            }
        }

        /// <summary>File-name-safe, human-readable prefix plus hash of the exact key.</summary>
        internal static string FileName(string key)
        {
            // Keeps at most 80 characters, turning all but letters, digits, '-' and '.' into '_',
            // then adds 12 hex digits of the full key's hash. For example, key "a/b" becomes
            // "a_b~", then those digits, then ".wce".
            StringBuilder sb = new StringBuilder(Math.Min(key.Length, 80) + 20);
            foreach (char c in key)
            {
                if (sb.Length >= 80) break;
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '.' ? c : '_');
            }
            sb.Append('~').Append(Hash(key).Substring(0, 12)).Append(".wce");
            return sb.ToString();
        }

        private static readonly uint[] table = MakeTable();
    }
}
