/*
 * The local song library on small MP3 files written here with an ID3v2.3 artist frame:
 * LocalSongLibrary.Enumerate lists them (a lone MP3 owns its folder), Id3Artist reads the artist
 * (v1 tail as fallback), and ScatteredSongScanner finds a song with a .ctl outside the library and
 * moves it in, as ScatteredSongsDialog does.
 */
using System.Text;
using Xunit;
using ZALNOLIN.Core.Library;

namespace ZALNOLIN.Core.Tests;

public sealed class LocalLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own temp folder, which
    /// Dispose deletes with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("zalnolin-local-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Writes a minimal MP3: an optional ID3v2.3 tag with one TPE1 artist frame, bytes that start
    /// with an MPEG audio frame header, and an optional ID3v1 tail.
    /// </summary>
    static string Mp3(string path, string? artist, string? v1Artist = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var bytes = new List<byte>();
        if (artist is not null)
        {
            byte[] text = [3, .. Encoding.UTF8.GetBytes(artist)];
            // The frame and tag headers set only the low byte of their sizes; the tag size covers
            // the frame plus the ten zero bytes after it.
            byte[] frame = [.. "TPE1"u8, 0, 0, 0, (byte)text.Length, 0, 0, .. text];
            bytes.AddRange([.. "ID3"u8, 3, 0, 0, 0, 0, 0, (byte)(frame.Length + 10), .. frame, .. new byte[10]]);
        }
        bytes.AddRange([0xFF, 0xFB, 0x90, 0x00, .. new byte[200]]);
        // The v1 tail is TAG, a 30-byte title, the artist padded with NULs to 30 Latin-1 bytes,
        // and 65 more bytes: 3 + 30 + 30 + 65 = 128.
        if (v1Artist is not null)
            bytes.AddRange([.. "TAG"u8, .. new byte[30], .. Encoding.Latin1.GetBytes(v1Artist.PadRight(30, '\0')), .. new byte[65]]);
        File.WriteAllBytes(path, [.. bytes]);
        return path;
    }

    [Fact]
    public void Library_lists_songs_with_their_artists_and_a_scattered_song_moves_in()
    {
        var lib = Path.Combine(_dir, "Music");
        Mp3(Path.Combine(lib, "Aurora", "Aurora.mp3"), "Nordlys Ensemble");
        Mp3(Path.Combine(lib, "Dump", "One.mp3"), "Björk");
        Mp3(Path.Combine(lib, "Dump", "Two.mp3"), null);
        var songs = LocalSongLibrary.Enumerate(lib);

        // Songs take their file names without the extension; Aurora is alone in its folder and
        // owns it, while One and Two share Dump and own neither.
        Assert.Equal(["Aurora", "One", "Two"], songs.Select(s => s.Name));
        Assert.Equal([true, false, false], songs.Select(s => s.OwnsDirectory));
        Assert.Equal(["Nordlys Ensemble", "Björk", null], songs.Select(s => Id3Artist.Read(s.AudioPath)));

        var old = Mp3(Path.Combine(_dir, "Old", "Finale.mp3"), "Card-1");
        File.WriteAllText(Path.ChangeExtension(old, ".ctl"), "ctl");
        Mp3(Path.Combine(_dir, "Old", "NoShow.mp3"), null);
        // Finale, which has a .ctl beside it outside the library, is the only match; NoShow has no
        // .ctl and is not offered.
        var match = Assert.Single(ScatteredSongScanner.ScanFrom(_dir, lib));
        Assert.Equal(old, match.Mp3Path);
        Assert.Null(match.FountainPath);

        Assert.True(ScatteredSongScanner.MoveIntoLibrary(match, lib).Success);
        // The move makes a Finale folder in the library and takes the .ctl along with the song.
        Assert.True(File.Exists(Path.Combine(lib, "Finale", "Finale.ctl")));
        Assert.Contains(LocalSongLibrary.Enumerate(lib), s => s.Name == "Finale" && s.OwnsDirectory);
        Assert.Empty(ScatteredSongScanner.ScanFrom(_dir, lib));
    }

    [Fact]
    public void Artist_falls_back_to_id3v1_and_a_second_move_refuses_to_overwrite()
    {
        // With no ID3v2 tag, the artist comes from the v1 tail with its NUL padding dropped; a
        // missing file gives null instead of throwing.
        Assert.Equal("Tail Artist", Id3Artist.Read(Mp3(Path.Combine(_dir, "v1.mp3"), null, "Tail Artist")));
        Assert.Null(Id3Artist.Read(Path.Combine(_dir, "missing.mp3")));

        var lib = Path.Combine(_dir, "Music");
        Mp3(Path.Combine(lib, "Song", "Song.mp3"), null);
        var stray = Mp3(Path.Combine(_dir, "Desk", "Song.mp3"), null);
        // Music/Song/Song.mp3 already exists, so moving a second Song.mp3 fails and leaves the
        // stray file where it was.
        var result = ScatteredSongScanner.MoveIntoLibrary(new(stray, null, null), lib);
        Assert.False(result.Success);
        Assert.True(File.Exists(stray));
    }

    [Fact]
    public void Archiving_a_song_takes_its_sidecars_but_not_a_song_whose_name_extends_it()
    {
        var lib = Path.Combine(_dir, "Music");
        var dump = Path.Combine(lib, "Dump");
        Mp3(Path.Combine(dump, "Song.mp3"), null);
        Mp3(Path.Combine(dump, "Song.v2.mp3"), null);
        // Song.fountain and Song.fountain.collab belong to Song; Song.v2.fountain belongs to
        // Song.v2, even though its name also starts with "Song.".
        foreach (var f in new[] { "Song.fountain", "Song.fountain.collab", "Song.v2.fountain" })
            File.WriteAllText(Path.Combine(dump, f), "show");
        var song = LocalSongLibrary.Enumerate(lib).Single(s => s.Name == "Song");

        var zip = LocalSongLibrary.Archive(song, lib, Path.Combine(_dir, "Archive"));
        using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
            Assert.Equal(["Song.fountain", "Song.fountain.collab", "Song.mp3"], archive.Entries.Select(e => e.Name).Order());
        // Archiving removes the song's files from Dump and leaves only the Song.v2 files.
        Assert.Equal(["Song.v2.fountain", "Song.v2.mp3"], Directory.GetFiles(dump).Select(Path.GetFileName).Order());
    }
}
