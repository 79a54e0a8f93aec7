/*
 * Finds .mp3 files outside the music library that have a same-named .ctl or .fountain file beside
 * them, and moves such a song and its companions into a per-song library folder. Scan walks the
 * user's Desktop, Documents and Downloads first, then each ready fixed drive root, all through the
 * recursive ScanDirectory iterator. Both passes share one visited set, so a folder already walked
 * in the priority pass is not walked again from its drive root. Work happens only as the caller
 * enumerates, and MoveIntoLibrary acts on one match at a time.
 */
namespace ZALNOLIN.Core;

/// <summary>A .mp3 in a folder outside the managed Music Library, along with
/// whichever playback-companion files (.ctl / .fountain) sit beside it.</summary>
public readonly record struct ScatteredSongMatch(
    string Mp3Path,
    string? CtlPath,
    string? FountainPath);

/// <summary>
/// Outcome of MoveIntoLibrary. Success is false when the destination .mp3 already exists or a step
/// throws, and Message carries user-facing text either way.
/// </summary>
public readonly record struct ScatteredSongMoveResult(bool Success, string Message);

/// <summary>
/// Startup-only scan (not a filesystem watcher) for .mp3s sitting outside the
/// managed Music Library — usually music copied in by hand, e.g. from a prior
/// PC. Never scans <paramref name="excludeDir"/> (the Music Library itself).
/// </summary>
public static class ScatteredSongScanner
{
    /// <summary>
    /// Folder names that are never worth descending into — system/build/VCS
    /// bloat that would either slow the scan down badly or (for $Recycle.Bin /
    /// System Volume Information) throw a burst of access-denied on every
    /// single file instead of just being skipped cheaply.
    /// </summary>
    static readonly HashSet<string> SkipDirNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData",
        "$Recycle.Bin", "System Volume Information", "node_modules", ".git",
        ".vs", "AppData",
    };

    /// <summary>Lazy/streaming enumeration — callers check cancellation and
    /// deal with matches as they're discovered rather than after a full scan
    /// finishes, since a whole-machine walk can take a while. Still no
    /// filesystem watcher — this is startup-only, a fresh walk each launch.</summary>
    /// <remarks>
    /// System.IO.File/Directory enumeration methods throw synchronously on
    /// access denial — a try/catch cannot wrap a <c>yield return</c> body,
    /// and the exception would otherwise abort the whole walk. Each
    /// directory's contents are instead pulled into memory under their own
    /// try/catch, so a denied directory is merely skipped and iteration
    /// continues.
    /// </remarks>
    public static IEnumerable<ScatteredSongMatch> Scan(
        string excludeDir,
        CancellationToken ct = default,
        Action<string>? onDirectoryVisited = null)
    {
        // Normalised the same way as every visited directory (full path, no trailing backslash),
        // so the exclusion test in ScanDirectory compares like with like. For example, "D:\Music\"
        // and "D:\Music" both become "D:\Music".
        var excludeFull = Path.GetFullPath(excludeDir).TrimEnd('\\');
        // Shared by the priority pass and every drive walk. A subdirectory whose normalised path
        // is already here is not descended into again.
        var alreadyScanned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Music most often lives in these folders — walk them first so the
        // common case finds results without waiting on whole-drive walks.
        foreach (var priority in PriorityDirectories())
        {
            ct.ThrowIfCancellationRequested();
            // GetFolderPath returns an empty string when a special folder is unavailable, and the
            // Downloads path may not exist; both cases are skipped.
            if (string.IsNullOrEmpty(priority) || !Directory.Exists(priority)) continue;
            // Marking the priority folder before walking it keeps the later drive walk from
            // entering it again when it lies under a drive root.
            alreadyScanned.Add(Path.GetFullPath(priority).TrimEnd('\\'));
            foreach (var match in ScanDirectory(priority, excludeFull, alreadyScanned, onDirectoryVisited, ct))
                yield return match;
        }

        foreach (var drive in DriveInfo.GetDrives())
        {
            ct.ThrowIfCancellationRequested();
            // Only fixed drives that report ready are walked, so removable, network and optical
            // drives are left out.
            if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
            foreach (var match in ScanDirectory(drive.RootDirectory.FullName, excludeFull, alreadyScanned, onDirectoryVisited, ct))
                yield return match;
        }
    }

    /// <summary>
    /// The user's Desktop, Documents and Downloads folders, walked before the
    /// fixed drive roots.
    /// </summary>
    static IEnumerable<string> PriorityDirectories()
    {
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
    }

    /// <summary>Scan one directory subtree with a fresh set of visited
    /// directories.</summary>
    public static IEnumerable<ScatteredSongMatch> ScanFrom(
        string rootDir,
        string excludeDir,
        CancellationToken ct = default)
    {
        var excludeFull = Path.GetFullPath(excludeDir).TrimEnd('\\');
        return ScanDirectory(rootDir, excludeFull, new HashSet<string>(StringComparer.OrdinalIgnoreCase), null, ct);
    }

    /// <summary>
    /// Depth-first recursive iterator. A directory's own matches are yielded before any of its
    /// subdirectories are visited. The visited set passed in is mutated, so callers that share it
    /// also share its deduplication.
    /// </summary>
    static IEnumerable<ScatteredSongMatch> ScanDirectory(
        string dir,
        string excludeFull,
        HashSet<string> alreadyScanned,
        Action<string>? onDirectoryVisited,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var dirFull = Path.GetFullPath(dir).TrimEnd('\\');
        // An exact match on the library path prunes the library and its whole subtree, because
        // children are only reached through this call.
        if (string.Equals(dirFull, excludeFull, StringComparison.OrdinalIgnoreCase)) yield break;
        // Compared on the last path segment only, so a folder named e.g. "node_modules" is pruned
        // wherever it sits.
        if (SkipDirNames.Contains(Path.GetFileName(dirFull))) yield break;
        // Reported before the attribute and access checks, so the callback also sees directories
        // that are then skipped.
        onDirectoryVisited?.Invoke(dirFull);

        FileAttributes attrs;
        // Any failure reading attributes abandons this directory silently rather than ending the
        // walk.
        try { attrs = File.GetAttributes(dir); }
        catch { yield break; }
        // Skip hidden/system/reparse-point folders — reparse points may loop
        // back to somewhere this scan would descend into repeatedly, and
        // hidden/system folders hold essentially no music of their own.
        if ((attrs & (FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint)) != 0)
            yield break;

        // Pull this directory's entries into memory now so an access-denied
        // error cannot surface mid-foreach after already yielding results.
        string[] mp3s;
        string[] subDirs;
        try
        {
            mp3s = Directory.GetFiles(dir, "*.mp3");
            subDirs = Directory.GetDirectories(dir);
        }
        catch
        {
            yield break;
        }

        foreach (var mp3 in mp3s)
        {
            // A companion must sit in the same folder and share the .mp3's name apart from the
            // extension: "Song.mp3" pairs with "Song.ctl" and/or "Song.fountain".
            var stem = Path.Combine(dir, Path.GetFileNameWithoutExtension(mp3));
            var ctl = stem + ".ctl";
            var fountain = stem + ".fountain";
            var hasCtl = File.Exists(ctl);
            var hasFountain = File.Exists(fountain);
            // An .mp3 with neither companion is not reported. A song with only one companion gets
            // null for the other path.
            if (!hasCtl && !hasFountain) continue;
            yield return new ScatteredSongMatch(
                mp3,
                hasCtl ? ctl : null,
                hasFountain ? fountain : null
            );
        }

        foreach (var sub in subDirs)
        {
            // Subdirectories are deduplicated by normalised full path before recursing. Add
            // returns false for a path already seen, from either pass, and that path is skipped.
            var subFull = Path.GetFullPath(sub).TrimEnd('\\');
            if (!alreadyScanned.Add(subFull)) continue;
            foreach (var match in ScanDirectory(sub, excludeFull, alreadyScanned, onDirectoryVisited, ct))
                yield return match;
        }
    }

    /// <summary>Moves one scattered song (and any companions) into a
    /// <c>Music\&lt;StemName&gt;\</c> folder. Never overwrites an existing
    /// destination copy — returns a failure result instead.</summary>
    public static ScatteredSongMoveResult MoveIntoLibrary(ScatteredSongMatch match, string musicLibraryRoot)
    {
        // The folder is named after the .mp3 stem, so "D:\Old\Song.mp3" goes to
        // "<library>\Song\Song.mp3".
        var stem = Path.GetFileNameWithoutExtension(match.Mp3Path);
        var destDir = Path.Combine(musicLibraryRoot, stem);
        var destMp3 = Path.Combine(destDir, Path.GetFileName(match.Mp3Path));
        // Checked before any file is touched, so an existing library copy leaves the source
        // completely in place.
        if (File.Exists(destMp3))
            return new ScatteredSongMoveResult(false, $"'{Path.GetFileName(match.Mp3Path)}' already exists in Music Library — not moved.");

        try
        {
            Directory.CreateDirectory(destDir);
            // The .mp3 moves first, so if it throws, no companion is moved. If a companion move
            // throws afterwards, the .mp3 has already moved, yet the result still reports failure.
            File.Move(match.Mp3Path, destMp3);
            if (match.CtlPath is not null) TryMoveSibling(match.CtlPath, destDir);
            if (match.FountainPath is not null) TryMoveSibling(match.FountainPath, destDir);
        }
        catch (Exception ex)
        {
            // Exceptions from creating the folder or from any move become a failure message
            // instead of propagating to the caller.
            return new ScatteredSongMoveResult(false, $"Couldn't move '{stem}': {ex.Message}");
        }
        return new ScatteredSongMoveResult(true, $"Moved to Music\\{stem}");
    }

    /// <summary>
    /// Skips a companion whose name already exists in the destination and leaves it at the source.
    /// The overall move still reports success in that case.
    /// </summary>
    static void TryMoveSibling(string sourcePath, string destDir)
    {
        var dest = Path.Combine(destDir, Path.GetFileName(sourcePath));
        if (File.Exists(dest)) return;
        File.Move(sourcePath, dest);
    }
}
