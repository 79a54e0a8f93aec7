/*
 * Finds the MP3s under a library root and lets a chosen song be zipped away (Archive), deleted
 * (Delete), or unzipped back into the library (Restore). Enumerate walks folders down to MaxDepth
 * and marks each song as owning its folder or not. That flag decides whether Archive and Remove
 * act on the whole folder or only on the files that share the song's base name. Archive writes and
 * reopens the zip before Remove runs, and Restore extracts into a staging folder before moving it
 * into place. Remove and Restore use EnsureInside to check that the song folder or restore target
 * lies under the root.
 */
using System.IO.Compression;

namespace ZALNOLIN.Core.Library;

/// <summary>A song that was built in Sound Lab, as opposed to one downloaded and dropped in the Audio Folder.</summary>
/// <param name="Name">Display name - the file name for a single MP3, the folder name for a multi-stem song.</param>
/// <param name="AudioPath">Full path of the main audio file.</param>
/// <param name="Directory">Folder holding the song's files; for a multi-stem song this is the whole song.</param>
/// <param name="OwnsDirectory">True when <paramref name="Directory"/> contains only this song (safe to archive whole).</param>
public sealed record LocalSong(string Name, string AudioPath, string Directory, bool OwnsDirectory);

/// <summary>A song that has been archived.</summary>
public sealed record ArchivedSong(string Name, string ZipPath, long SizeBytes, DateTime ArchivedAtLocal);

/// <summary>Lists, archives and restores locally created songs. Pure filesystem work - no UI, no audio.</summary>
public static class LocalSongLibrary
{
    /// <summary>How deep below the library root a song folder can sit. Going deeper just invites an accidental
    /// walk of someone's whole drive if the root is ever mis-set.</summary>
    public const int MaxDepth = 4;

    /// <summary>Every playable song under <paramref name="root"/>.</summary>
    public static IReadOnlyList<LocalSong> Enumerate(string root)
    {
        var songs = new List<LocalSong>();
        // A missing root gives an empty list rather than an exception.
        if (!Directory.Exists(root)) return songs;

        Walk(root, root, 0, songs);

        // Sorting by path after name gives a fixed order when two folders hold MP3s with the same
        // name.
        return songs
            .OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(s => s.AudioPath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The root is depth 0. Files are collected before subfolders are visited, so a folder's songs
    /// are added even when its children are not walked.
    /// </summary>
    private static void Walk(string root, string dir, int depth, List<LocalSong> songs)
    {
        string[] files;
        // A folder that can't be listed is skipped, along with everything below it.
        try { files = Directory.GetFiles(dir, "*.mp3"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }

        // Only a folder that contains exactly one MP3 counts as a multi-stem song. A folder holding three MP3s is
        // someone's whole playlist dump - archiving those as one would mean dragging unrelated songs with them.
        var ownsDir = files.Length == 1 && !SamePath(dir, root);

        // Every MP3 in one folder gets the same ownsDir value. The root never counts as owned,
        // even with a single MP3, so Remove never deletes the root itself.
        foreach (var f in files)
            songs.Add(new LocalSong(Path.GetFileNameWithoutExtension(f), f, dir, ownsDir));

        // The check comes after adding files, so songs in folders exactly MaxDepth levels down are
        // still listed, but their subfolders are not.
        if (depth >= MaxDepth) return;

        try
        {
            // A failure partway through listing subfolders silently ends the descent from this
            // folder.
            foreach (var sub in Directory.GetDirectories(dir))
            {
                // Hidden dot-folders are skipped.
                if (Path.GetFileName(sub).StartsWith('.')) continue;
                Walk(root, sub, depth + 1, songs);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    // ---------------------------------------------------------------------------------------------
    // Archive
    // ---------------------------------------------------------------------------------------------

    /// <summary>
    /// Zips a song out of the library, verifying the archive before the original is touched. Returns the zip path.
    /// </summary>
    /// <remarks>
    /// The original set is only deleted once the archive has been written in full and reads back non-empty. If
    /// anything goes wrong the half-written zip is removed and nothing else changes - a failed archive must never
    /// cost the player a song.
    /// </remarks>
    public static string Archive(LocalSong song, string libraryRoot, string archiveDir)
    {
        // The check runs before anything is written, so a song outside the root never produces a
        // zip.
        EnsureInside(song.Directory, libraryRoot);
        Directory.CreateDirectory(archiveDir);

        var zipPath = UniquePath(archiveDir, song.Name, ".zip");

        try
        {
            // With includeBaseDirectory false, the entries sit at the zip's top level, which lets
            // Restore unpack them straight into a folder named after the song.
            if (song.OwnsDirectory)
            {
                ZipFile.CreateFromDirectory(song.Directory, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
            }
            else
            {
                // A song that doesn't own its folder gets only the files that SongFiles matches to
                // its name, not the folder's other songs.
                using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
                foreach (var f in SongFiles(song))
                    zip.CreateEntryFromFile(f, Path.GetFileName(f), CompressionLevel.Optimal);
            }

            // The zip is reopened to check that it reads back; zero entries raise an exception
            // that the catch below handles like any other failure.
            using var check = ZipFile.OpenRead(zipPath);
            if (check.Entries.Count == 0)
                throw new IOException("The archive came out empty, so the song was left where it is.");
        }
        catch
        {
            // The cleanup is best effort; the original exception is rethrown either way.
            try { File.Delete(zipPath); } catch { }
            throw;
        }

        // This is reached only after the zip has been verified. If Remove throws here, the zip
        // stays in place and the exception reaches the caller.
        Remove(song, libraryRoot);
        return zipPath;
    }

    /// <summary>Deletes a song outright - no archive, no undo.</summary>
    public static void Delete(LocalSong song, string libraryRoot) => Remove(song, libraryRoot);

    /// <summary>Unzips an archived song back into the library and returns where it went.</summary>
    public static string Restore(ArchivedSong archived, string libraryRoot)
    {
        // Characters that are invalid in a file name are replaced by underscores, so "A/B" becomes
        // "A_B".
        var name = string.Join("_", archived.Name.Split(Path.GetInvalidFileNameChars()));
        var dest = Path.Combine(libraryRoot, name);
        EnsureInside(dest, libraryRoot);

        // Restore refuses to overwrite anything already at the target, whether it is a file or a
        // folder.
        if (Directory.Exists(dest) || File.Exists(dest))
            throw new IOException($"There is already a song called \"{archived.Name}\" in your Music folder. Rename or archive that one first.");

        Directory.CreateDirectory(libraryRoot);

        // Extract somewhere it can't collide with something already in the library, then move it across whole.
        var staging = dest + ".restoring";
        // A staging folder that is already present is deleted so that extraction starts empty.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);

        try
        {
            ZipFile.ExtractToDirectory(archived.ZipPath, staging);

            if (!Directory.EnumerateFileSystemEntries(staging).Any())
                throw new IOException("The archive was empty, so nothing was restored.");

            // The move happens only after extraction succeeded and produced at least one entry.
            Directory.Move(staging, dest);
        }
        catch
        {
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            throw;
        }

        // The zip is removed only once the restored folder is in place, so any earlier failure
        // keeps the archive.
        File.Delete(archived.ZipPath);
        return dest;
    }

    /// <summary>
    /// An owned folder is deleted recursively; otherwise only the files that share the song's base
    /// name are deleted.
    /// </summary>
    private static void Remove(LocalSong song, string libraryRoot)
    {
        EnsureInside(song.Directory, libraryRoot);

        if (song.OwnsDirectory)
        {
            Directory.Delete(song.Directory, true);
            return;
        }

        foreach (var f in SongFiles(song))
            File.Delete(f);
    }

    /// <summary>The files that belong to a non-owning song: the audio plus any sidecar files under its base name.</summary>
    private static IEnumerable<string> SongFiles(LocalSong song)
    {
        // Another song in the folder whose name extends this one, as "Track.v2" does "Track", keeps
        // its own files.
        var longer = Directory.GetFiles(song.Directory, "*.mp3").Select(Path.GetFileNameWithoutExtension)
            .Where(n => n!.StartsWith(song.Name + ".", StringComparison.OrdinalIgnoreCase)).ToList();
        return Directory.GetFiles(song.Directory)
            .Where(f =>
            {
                // Name is the file name without its extension, so for "Track" both "Track.mp3" and
                // "Track.txt" match, but "Track 2.mp3" does not.
                var fn = Path.GetFileName(f);
                return (fn.Equals(song.Name, StringComparison.OrdinalIgnoreCase)
                    || fn.StartsWith(song.Name + ".", StringComparison.OrdinalIgnoreCase))
                    && !longer.Any(n => fn.StartsWith(n + ".", StringComparison.OrdinalIgnoreCase));
            });
    }

    // ---------------------------------------------------------------------------------------------

    /// <summary>Archived songs, sorted by name.</summary>
    public static IReadOnlyList<ArchivedSong> ListArchive(string archiveDir)
    {
        // A missing archive folder gives an empty list.
        if (!Directory.Exists(archiveDir)) return Array.Empty<ArchivedSong>();

        // Names come from the zip file name, so a zip made as "Song (2).zip" lists and restores as
        // "Song (2)".
        return new DirectoryInfo(archiveDir)
            .EnumerateFiles("*.zip")
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Select(f => new ArchivedSong(Path.GetFileNameWithoutExtension(f.Name), f.FullName, f.Length, f.LastWriteTime))
            .ToList();
    }

    /// <summary>
    /// If "Song.zip" exists, the next candidates are "Song (2).zip", then "Song (3).zip", and so on
    /// until one is free.
    /// </summary>
    private static string UniquePath(string dir, string stem, string ext)
    {
        var candidate = Path.Combine(dir, stem + ext);
        var n = 2;
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(dir, $"{stem} ({n}){ext}");
            n++;
        }
        return candidate;
    }

    /// <summary>
    /// Both paths are made absolute and lose trailing separators before a case-insensitive compare,
    /// so "C:\Music\" equals "c:\music".
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(
            Path.GetFullPath(a).TrimEnd('\\', '/'),
            Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Refuses, rather than deletes, anything that somehow points outside the given root.</summary>
    private static void EnsureInside(string dir, string root)
    {
        // The trailing separator stops "/music2" from passing as inside "/music", while a path
        // equal to the root still passes.
        var full = Path.GetFullPath(dir).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        var base_ = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;

        if (!full.StartsWith(base_, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("That song is not inside the Music Library.");
    }
}
