/*
 * Keeps downloaded training videos in one local folder, one file per TrainingVideo, named after
 * the last segment of its VideoFile. IsSaved decides whether a stored copy is complete.
 * EnsureSavedAsync downloads through a .part file only when it is not. Prune deletes every file in
 * the folder whose name no current video claims.
 */
using ZALNOLIN.Core.SongLibrary;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ZALNOLIN.App.Persistence;

/// <summary>
/// Saved training clips, stored under the Song Library file names.
/// </summary>
public static class TrainingVideoCache
{
    private static readonly HttpClient Http = new();

    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNOLIN", "TrainingVideos");

    /// <summary>
    /// GetFileName drops any directory part of VideoFile, so every video maps into Folder itself.
    /// </summary>
    public static string PathFor(TrainingVideo video) =>
        Path.Combine(Folder, Path.GetFileName(video.VideoFile));

    public static bool IsSaved(TrainingVideo video)
    {
        try
        {
            var file = new FileInfo(PathFor(video));
            // A non-positive FileSizeBytes means the size is unknown, and then any non-empty file
            // counts. Otherwise the length must match exactly, so a 1,000-byte file for a
            // 2,000-byte video is downloaded again.
            return file.Exists && file.Length > 0 && (video.FileSizeBytes <= 0 || file.Length == video.FileSizeBytes);
        }
        catch (IOException) { return false; }
    }

    public static async Task<string> EnsureSavedAsync(TrainingVideo video, CancellationToken ct = default)
    {
        var target = PathFor(video);
        if (IsSaved(video)) return target;

        // The body is written to target.part and moved into place only after the copy completes,
        // so IsSaved never sees a half-written target.
        var partial = target + ".part";
        Directory.CreateDirectory(Folder);
        try
        {
            using var response = await Http.GetAsync(video.VideoUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            // The output stream is closed at the end of this statement, before the move renames
            // the file.
            await using (var output = File.Create(partial))
                await input.CopyToAsync(output, ct);
            File.Move(partial, target, overwrite: true);
            return target;
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows the
            // original exception.
            try { File.Delete(partial); } catch (IOException) { }
            throw;
        }
    }

    public static void Prune(IEnumerable<TrainingVideo> current)
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // The comparison ignores case, so a stored name that differs only in case from a
            // current video's name is kept.
            var keep = current.Select(v => Path.GetFileName(v.VideoFile)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var file in Directory.EnumerateFiles(Folder))
                if (!keep.Contains(Path.GetFileName(file))) File.Delete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
