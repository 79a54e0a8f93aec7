/*
 * Looks for an artist name in an MP3, first in an ID3v2 tag at the start of the file and then, if
 * that gives nothing, in the ID3v1 block in the last 128 bytes. ReadV2 loads the tag body, skips
 * any extended header and walks the frame headers until it reaches TPE1 or TP1. DecodeText then
 * turns that frame's payload into a string using the frame's leading encoding byte. Each reader
 * sets the stream position itself, and I/O or argument failures give null.
 */
namespace ZALNOLIN.Core.Library;

/// <summary>Reads just the artist (TPE1) tag out of an MP3, enough to tell a "Card-1" download apart from a real one.</summary>
/// <remarks>
/// <para>
/// Scope is deliberately narrow: this is not a metadata library. Reads the ID3v2 header directly (it sits at the
/// front of the file, so that's one small seek) and falls back to ID3v1 from the tail.
/// </para>
/// </remarks>
public static class Id3Artist
{
    /// <summary>The artist credited on the file, or null if it has none or can't be read at all.</summary>
    public static string? Read(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The ?? means ID3v1 is only read when ID3v2 yields null: no tag, no artist frame, or
            // a frame that decodes to empty text.
            return ReadV2(fs) ?? ReadV1(fs);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>An ID3v2 tag is only allowed at the very start of the file, so this is a handful of reads.</summary>
    private static string? ReadV2(Stream s)
    {
        s.Position = 0;
        var headerBytes = new byte[10];
        if (s.Read(headerBytes, 0, 10) < 10) return null;

        if (headerBytes[0] != 'I' || headerBytes[1] != 'D' || headerBytes[2] != '3')
            return null;

        var version = headerBytes[3];          // 2, 3 or 4
        var flags   = headerBytes[5];
        // Each of the four size bytes carries 7 bits, so the bytes 00 00 02 01 give (2 << 7) | 1 =
        // 257.
        var size    = SyncSafe(headerBytes, 6);  // bytes of tag that follow the header
        // This bounds the buffer allocated on the next line; a zero, negative or oversized size is
        // treated as no tag.
        if (size is <= 0 or > 4_000_000) return null;

        var body = new byte[size];
        // On a truncated file, read can be smaller than size, so every bound below uses read
        // rather than size.
        var read = s.Read(body, 0, size);

        // v2.3/2.4 may include an extended header between this one and the frames - skip it, or the frame walk
        // would read it as frames.
        var frame = 0;
        // 0x40 is the extended-header flag, and it only has this meaning from v2.3 on.
        if ((flags & 0x40) != 0 && version >= 3 && read >= 4)
        {
            // The v2.4 size is synchsafe and already counts its own 4 bytes, while the v2.3 size
            // leaves out its 4-byte length field, hence the +4.
            var extended  = version == 4 ? SyncSafe(body, 0) : BigEndian(body, 0) + 4;
            frame = Math.Max(0, extended);
        }

        // v2.2 frames have a 3-character id and a 3-byte size (6 bytes in all). v2.3 and v2.4
        // frames add a 4-character id, a 4-byte size and 2 flag bytes (10 bytes).
        var idLen    = version == 2 ? 3 : 4;
        var headSize = version == 2 ? 6 : 10;

        // This condition keeps the whole frame header inside the bytes actually read, so the id
        // and length reads below stay in range.
        while (frame + headSize <= read)
        {
            // A run of zero bytes is the usual padding at the end of a tag.
            if (body[frame] == 0) break;

            var id  = System.Text.Encoding.ASCII.GetString(body, frame, idLen);
            var len = version switch
            {
                2 => (body[frame + 3] << 16) | (body[frame + 4] << 8) | body[frame + 5],
                4 => SyncSafe(body, frame + 4),
                _ => BigEndian(body, frame + 4)
            };

            var dataStart = frame + headSize;
            // A frame that claims more bytes than remain ends the walk instead of reading past the
            // buffer.
            if (len < 0 || dataStart + len > read) break;

            // TPE1 is "lead performer"; v2.2 files write it as TP1, not TPE1.
            if (id is "TPE1" or "TP1" && len >= 1)
            {
                return DecodeText(body, dataStart, len);
            }

            // Skips this frame's payload to land on the next frame header.
            frame = dataStart + len;
        }

        return null;
    }

    /// <summary>ID3v1 is a fixed 128-byte block at the very end of the file, text in Latin-1.</summary>
    private static string? ReadV1(Stream s)
    {
        if (s.Length < 128) return null;
        s.Position = s.Length - 128;

        var tag = new byte[128];
        if (s.Read(tag, 0, 128) < 128) return null;
        if (tag[0] != 'T' || tag[1] != 'A' || tag[2] != 'G') return null;

        // The artist field is bytes 33 to 62, after the 3-byte "TAG" marker and the 30-byte title.
        var artist = System.Text.Encoding.Latin1.GetString(tag, 33, 30)
            .TrimEnd('\0', ' ').Trim();

        return artist.Length > 0 ? artist : null;
    }

    /// <summary>ID3v2 text frames lead with one byte saying how the rest is encoded, which is why this isn't just UTF-8.</summary>
    private static string? DecodeText(byte[] data, int start, int size)
    {
        var enc   = data[start];
        // This excludes the encoding byte, so a frame holding only that byte yields null.
        var bytes = size - 1;
        if (bytes <= 0) return null;

        // An unknown encoding byte falls back to Latin-1 instead of failing.
        System.Text.Encoding encoding = enc switch
        {
            0 => System.Text.Encoding.Latin1,
            1 => System.Text.Encoding.Unicode,          // UTF-16 with BOM
            2 => System.Text.Encoding.BigEndianUnicode,
            3 => System.Text.Encoding.UTF8,
            _ => System.Text.Encoding.Latin1
        };

        var text = start + 1;

        // UTF-16 nearly always carries a byte-order mark: use it to pick the byte order and skip it, so the
        // decoded string doesn't start with a stray mark.
        if (enc == 1 && bytes >= 2)
        {
            if (data[text] == 0xFE && data[text + 1] == 0xFF) { encoding = System.Text.Encoding.BigEndianUnicode; text += 2; bytes -= 2; }
            else if (data[text] == 0xFF && data[text + 1] == 0xFE) { encoding = System.Text.Encoding.Unicode;     text += 2; bytes -= 2; }
        }

        var decoded = encoding.GetString(data, text, Math.Max(0, bytes));

        // One frame can hold several values for this field (artists separated by NULs); only the first is kept.
        var nul = decoded.IndexOf('\0');
        if (nul >= 0) decoded = decoded[..nul];

        decoded = decoded.Trim();
        return decoded.Length > 0 ? decoded : null;
    }

    /// <summary>
    /// Synchsafe integer: only the low 7 bits of each byte count, which gives a 28-bit value.
    /// </summary>
    private static int SyncSafe(byte[] b, int o)
        => (b[o] << 21) | (b[o + 1] << 14) | (b[o + 2] << 7) | b[o + 3];

    /// <summary>
    /// Plain 32-bit big-endian integer, used for v2.3 frame sizes and the v2.3 extended header.
    /// </summary>
    private static int BigEndian(byte[] b, int o)
        => (b[o] << 24) | (b[o + 1] << 16) | (b[o + 2] << 8) | b[o + 3];
}
