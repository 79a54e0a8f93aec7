/*
 * Installs, measures and removes the model files kept under the user's local application data
 * folder. DownloadAsync fetches only the files not yet present, each through DownloadFileAsync. It
 * reports one combined fraction, in which each file contributes the weight given in Files.
 * IsInstalled and InstalledBytes look only at which files exist, so a present file counts whatever
 * its size or content.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using NAudio.Wave;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Whisper.net;

namespace ZALNOLIN.App.Extensions;

/// <summary>
/// The Lyrics Timeline extension: an optional add-on that generates timestamped lyrics from
/// the Music file's vocal track, using Whisper (speech recognition) with Kim-Vocal-2
/// isolation. The models are downloaded on demand so the installer stays small.
/// </summary>
internal static class LyricsExtension
{
    /// <summary>
    /// Each file's URL is this prefix followed by its file name.
    /// </summary>
    private const string BaseUrl = "https://downloads.example/extensions/lyrics/";

    // small (multilingual).
    public const string SpeechModelFileName = "ggml-small.bin";
    public const string VocalModelFileName = "Kim_Vocal_2.onnx";

    /// <summary>
    /// Display text only; nothing here computes it from the files.
    /// </summary>
    public const string ApproximateSize = "about 550 MB";

    /// <summary>
    /// The weights add up to 1.0 and set each file's share of the overall progress.
    /// </summary>
    private static readonly (string Name, double Weight)[] Files =
    [
        (SpeechModelFileName, 0.88),
        (VocalModelFileName, 0.12),
    ];

    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "Extensions", "Lyrics");

    public static string SpeechModelPath => Path.Combine(Folder, SpeechModelFileName);
    public static string VocalModelPath => Path.Combine(Folder, VocalModelFileName);

    /// <summary>All of the extension's models are present.</summary>
    public static bool IsInstalled =>
        Files.All(f => File.Exists(Path.Combine(Folder, f.Name)));

    public static long InstalledBytes =>
        Files.Sum(f => File.Exists(Path.Combine(Folder, f.Name)) ? new FileInfo(Path.Combine(Folder, f.Name)).Length : 0L);

    /// <summary>
    /// Returns true when the folder is gone, including when it never existed. Returns false when an
    /// I/O or access error stops the delete.
    /// </summary>
    public static bool Remove()
    {
        try
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, recursive: true);
            }

            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Downloads any missing extension models, reporting progress 0..1 across all of them.</summary>
    public static async Task DownloadAsync(IProgress<double>? progress,
        CancellationToken cancel)
    {
        Directory.CreateDirectory(Folder);
        double before = 0;
        foreach ((string name, double weight) in Files)
        {
            string target = Path.Combine(Folder, name);
            if (!File.Exists(target))
            {
                // start is a copy, so the progress callback keeps this file's base after before
                // advances. Halfway through the vocal model it reports 0.88 + 0.5 × 0.12 = 0.94.
                double start = before;
                await DownloadFileAsync(BaseUrl + name, target,
                    progress == null ? null : new Progress<double>(p => progress.Report(start + (p * weight))),
                    cancel);
            }

            before += weight;
            // Reported for skipped files too, so progress still reaches 1.0 when some models were
            // already present.
            progress?.Report(before);
        }
    }

    private static async Task DownloadFileAsync(string url, string target, IProgress<double>? progress,
        CancellationToken cancel)
    {
        string partial = target + ".part";
        try
        {
            // With no client timeout, a slow download ends only through the cancellation token or
            // a network failure.
            using (HttpClient http = new()
            {
                Timeout = System.Threading.Timeout.InfiniteTimeSpan,
            })
            {
                using (HttpResponseMessage response = await http.GetAsync(url,
                           HttpCompletionOption.ResponseHeadersRead, cancel))
                {
                    response.EnsureSuccessStatusCode();
                    // ContentLength can be absent. In that case no per-file progress is reported
                    // and the length check below is skipped.
                    long? total = response.Content.Headers.ContentLength;
                    await using Stream source = await response.Content.ReadAsStreamAsync(cancel);
                    await using (FileStream file = File.Create(partial))
                    {
                        byte[] buffer = new byte[0x40000];
                        long done = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                        {
                            await file.WriteAsync(buffer.AsMemory(0, read), cancel);
                            done += read;
                            if (total is > 0)
                            {
                                progress?.Report((double)done / total.Value);
                            }
                        }

                        // A body shorter than the announced length throws, so a cut connection
                        // never becomes an installed file that IsInstalled would accept.
                        if (total is > 0 && done != total.Value)
                        {
                            throw new IOException("The download stopped before it finished.");
                        }
                    }

                    // Runs after the file stream is closed, and only on a complete body.
                    File.Move(partial, target, overwrite: true);
                }
            }
        }
        finally
        {
            try
            {
                // After a successful move the partial file no longer exists. After any failure or
                // cancellation it is deleted, and the exception still propagates.
                if (File.Exists(partial))
                {
                    File.Delete(partial);
                }
            }
            catch (IOException)
            {
            }
        }
    }
}
