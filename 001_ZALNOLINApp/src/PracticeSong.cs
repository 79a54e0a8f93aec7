/*
 * EnsureAsync returns true at once when the Practice folder already holds an mp3. Otherwise it
 * downloads the archive to a uniquely named temp file, extracts it into the music folder on a
 * worker thread, and deletes the temp file. It then reports whether the Practice folder exists.
 * Network, timeout, I/O, archive and access errors become false, and any other exception reaches
 * the caller.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;

namespace ZALNOLIN.App;

/// <summary>
/// Makes sure the practice song is present in the music folder, downloading and unpacking it
/// on first use.
/// </summary>
internal static class PracticeSong
{
    public const string Url = "https://downloads.example/practice/Practice.zip";

    public static string FolderIn(string musicDir) => Path.Combine(musicDir, "Practice");

    public static async Task<bool> EnsureAsync(string musicDir)
    {
        try
        {
            var folder = FolderIn(musicDir);
            // EnumerateFiles checks only the top level of the folder, so mp3s in subfolders don't
            // count.
            if (Directory.Exists(folder) && Directory.EnumerateFiles(folder, "*.mp3").Any())
            {
                return true;
            }
            Directory.CreateDirectory(musicDir);
            // The GUID keeps concurrent calls from writing to the same temp file.
            var temp = Path.Combine(Path.GetTempPath(), $"zalnolin-practice-{Guid.NewGuid():N}.zip");
            try
            {
                // This block closes the file and network streams before extraction opens the zip
                // for reading.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
                {
                    await using var source = await http.GetStreamAsync(Url);
                    await using var file = File.Create(temp);
                    await source.CopyToAsync(file);
                }
                await Task.Run(() => ExtractSafely(temp, musicDir));
            }
            finally
            {
                try
                {
                    File.Delete(temp);
                }
                catch (IOException)
                {
                }
            }
            return Directory.Exists(folder);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    // Entries that would land outside the destination are skipped; existing files are kept.
    private static void ExtractSafely(string zipPath, string destination)
    {
        // The trailing separator stops a sibling such as "C:\MusicX\a.mp3" from passing a prefix
        // check against "C:\Music".
        var root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(zipPath);
        foreach (var entry in zip.Entries)
        {
            // GetFullPath resolves ".." segments, so an entry like "../x.mp3" resolves outside
            // root and fails the check below.
            var target = Path.GetFullPath(Path.Combine(destination, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            // Zip entries ending in '/' are directories.
            if (entry.FullName.EndsWith('/'))
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // ExtractToFile without overwrite throws on an existing file, so existing files
                // are left alone.
                if (!File.Exists(target))
                {
                    entry.ExtractToFile(target);
                }
            }
        }
    }
}
