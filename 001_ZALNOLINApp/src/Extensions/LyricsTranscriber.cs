/*
 * Turns an audio file into lyric notes in stages. ListenAsync reads the first channel, resamples
 * it to 44.1 kHz and separates out the vocal stem, which fills the first half of the progress.
 * ListenToVocalsAsync then averages that stem down to 16 kHz, finds sung stretches by loudness,
 * groups them into chunks of at most 14 s and runs Whisper on each padded chunk, shifting word
 * times by the chunk's place in the song. TranscribeAsync moves the word nearest each stretch's
 * start onto that start, then hands the words and the stretches to LyricsMatcher.BuildNotes.
 */
using ZALNOLIN.Core.Lyrics;
using Whisper.net;

namespace ZALNOLIN.App.Extensions;

/// <summary>
/// Turns a song's vocals into lyric notes placed where the singer actually is. The audio is stem-separated
/// first. Then Whisper works the <em>vocal</em> stem one stretch of singing at a time. Each word's start is
/// then snapped onto the start of the singing near it, before <c>LyricsMatcher.BuildNotes</c> matches the
/// heard words to the written lyrics.
/// </summary>
static class LyricsTranscriber
{
    /// <summary>
    /// Sample rate of the audio given to Whisper; every seconds-to-samples conversion in the
    /// chunking uses it.
    /// </summary>
    const int ModelRate = 16000;

    /// <summary>Audio kept before a sung stretch when cutting it out.</summary>
    const double ChunkLead = 0.2;

    /// <summary>Silence worth keeping after a stretch, so the words in it aren't clipped.</summary>
    const double ChunkTail = 0.3;

    /// <summary>Longest stretch handed to Whisper.</summary>
    const double MaxChunkSeconds = 14;

    /// <summary>
    /// Listen to the whole song and place what the singer sings.
    /// </summary>
    public static async Task<List<LyricNote>> TranscribeAsync(
        string audioPath,
        bool allowUnencryptedBypass,
        string lyrics,
        string title,
        string artist,
        IProgress<double> progress,
        Action<string> stage,
        CancellationToken cancel)
    {
        var listened = await ListenAsync(audioPath, allowUnencryptedBypass, lyrics, title, artist, progress, stage, cancel);

        // Snapped before matching, so the notes start where the singing does.
        var heard = SnapToSinging(listened.Heard, listened.Sung);
        // BuildNotes gets the sung stretches as well as the snapped words.
        return LyricsMatcher.BuildNotes(heard, lyrics, listened.Sung);
    }

    /// <summary>
    /// Everything <see cref="TranscribeAsync"/> does except turn the words into notes — the separation and
    /// the listening, which is the costly part.
    /// </summary>
    internal static async Task<Listened> ListenAsync(
        string audioPath,
        bool allowUnencryptedBypass,
        string lyrics,
        string title,
        string artist,
        IProgress<double> progress,
        Action<string> stage,
        CancellationToken cancel,
        ListenOptions options = null)
    {
        // Checked before any audio is read, so a missing extension fails at once with
        // InvalidOperationException.
        if (!LyricsExtension.IsInstalled)
            throw new InvalidOperationException("The Lyrics extension is not installed.");

        stage?.Invoke("Separating the vocals from the music…");
        var vocals = await Task.Run(() =>
        {
            var (samples, rate) = ZALNOLIN.App.Audio.AudioSampleReader.ReadChannel0(audioPath, allowUnencryptedBypass);

            // Separation runs at the music model's own 44.1 kHz, whatever the file was recorded at.
            using var separator = new VocalSeparator(LyricsExtension.VocalModelPath);
            // The separator reports progress from 0 to 1; scaling by 0.5 maps it onto 0–0.5, and
            // the listening loop fills 0.5–1.0.
            return separator.Separate(Resample(samples, rate, 44100),
                progress is null ? null : new Progress<double>(p => progress.Report(p * 0.5)), cancel);
        }, cancel);

        stage?.Invoke("Listening to the vocals…");
        return await ListenToVocalsAsync(vocals, lyrics, title, artist, progress, cancel, options);
    }

    /// <summary>
    /// Everything <see cref="TranscribeAsync"/> does after the vocal stem exists: find the sung stretches,
    /// group them and listen to each one.
    /// </summary>
    internal static async Task<Listened> ListenToVocalsAsync(
        float[] vocals44k, string lyrics, string title, string artist,
        IProgress<double> progress, CancellationToken cancel, ListenOptions options = null)
    {
        options ??= new();

        // The stem is taken to be at 44.1 kHz, the rate it was separated at.
        var vocals16k = ToModelRate(vocals44k, 44100);

        var sungStretches = FindSungStretches(vocals16k);
        var chunks = GroupIntoChunks(sungStretches);

        // With DTW on, token times come from the Small alignment heads preset; with it off, no
        // heads are used and times come from the segments.
        using var factory = WhisperFactory.FromPath(LyricsExtension.SpeechModelPath,
            new WhisperFactoryOptions { UseDtwTimeStamps = options.UseDtw, HeadsPreset = options.UseDtw ? WhisperAlignmentHeadsPreset.Small : WhisperAlignmentHeadsPreset.None });

        var prompt = LyricsMatcher.BuildPrompt(title, artist, options.LyricsInPrompt ? lyrics : null);

        var builder = factory.CreateBuilder()
            .WithLanguage("auto")
            .WithTokenTimestamps();

        // Without DTW a word's time is its segment's, so each segment is cut down to one word.
        if (!options.UseDtw)
            builder = builder.WithMaxSegmentLength(1).SplitOnWord();

        // The prompt may be empty, for example with no title, artist or lyrics, and it is attached
        // only when it has text.
        await using var processor = (prompt.Length > 0 ? builder.WithPrompt(prompt) : builder).Build();

        // English words recognised on their own, built only when a stretch needs a second listen.
        WhisperProcessor aligner = null;

        var heard = new List<HeardWord>();
        try
        {
            for (int i = 0; i < chunks.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();

                var (start, end) = chunks[i];

                // Each clip is the stretch plus a little of the audio around it, padded with silence to
                // a little over a second.
                int from = Math.Max(0, (int)((start - ChunkLead) * ModelRate));
                // For a chunk at 10.0–12.0 s, from = 9.8 × 16000 = 156800 and to = 12.3 × 16000 =
                // 196800, a clip of 40000 samples (2.5 s).
                int to = Math.Min(vocals16k.Length, (int)((end + ChunkTail) * ModelRate));
                // The clip is at least 17600 samples (1.1 s). A shorter cut is copied to the front
                // and the rest stays zero.
                var chunk = new float[Math.Max(to - from, ModelRate + ModelRate / 10)];
                Array.Copy(vocals16k, from, chunk, 0, to - from);

                // Uses the clamped start, so word times inside the clip add up to song times even
                // for a stretch near 0 s.
                var offset = from / (double)ModelRate;

                // Marks where this chunk's words begin, so the check below looks only at them.
                var beforeThis = heard.Count;

                await foreach (var segment in processor.ProcessAsync(chunk, cancel))
                    heard.AddRange(WordsOf(segment, offset, options.UseDtw));

                // Nothing there is a word at all, in a stretch long enough to hold some: listen again in English.
                if (!heard.Skip(beforeThis).Any(w => w.Text.Any(char.IsLetterOrDigit))
                    && (end - start) >= 3.0)
                {
                    // Built on first need and reused for later chunks. It is forced to English,
                    // gets no prompt and has one word per segment. The finally block disposes it
                    // even when the loop is cancelled.
                    aligner ??= factory.CreateBuilder()
                        .WithLanguage("en")
                        .WithTokenTimestamps()
                        .WithMaxSegmentLength(1)
                        .SplitOnWord()
                        .Build();

                    await foreach (var segment in aligner.ProcessAsync(chunk, cancel))
                        heard.AddRange(WordsOf(segment, offset, dtw: false));
                }

                // With 4 chunks, finishing the first reports 0.625. With no chunks the loop never
                // runs, and only the 1.0 below is reported.
                progress?.Report(0.5 + 0.5 * (i + 1) / chunks.Count);
            }
        }
        finally
        {
            if (aligner is not null)
                await aligner.DisposeAsync();
        }

        progress?.Report(1.0);

        // Returns the sung stretches, not the merged chunks.
        return new Listened(heard, sungStretches, vocals16k);
    }

    /// <summary>
    /// Without DTW each segment already holds one word, so the segment's times become the word's
    /// times. With DTW the words are rebuilt from the segment's tokens.
    /// </summary>
    static IEnumerable<HeardWord> WordsOf(SegmentData segment, double offset, bool dtw)
    {
        if (!dtw)
        {
            yield return new HeardWord(offset + segment.Start.TotalSeconds, offset + segment.End.TotalSeconds, segment.Text);
            yield break;
        }

        // Words from tokens — a word starts with a token that begins with a space, so each run of tokens
        // up to the next such token is one word. Special tokens are left out.
        var tokens = segment.Tokens
            .Where(t => !string.IsNullOrEmpty(t.Text) && !t.Text.StartsWith("[_") && !t.Text.StartsWith("<|"))
            .ToList();

        for (int start = 0; start < tokens.Count;)
        {
            int next = start + 1;
            while (next < tokens.Count && !tokens[next].Text.StartsWith(' '))
                next++;

            // The run starting at index 0 is a word even if its first token has no leading space.
            var text = string.Concat(tokens.GetRange(start, next - start).Select(t => t.Text)).Trim();
            // DTW timestamps are read as hundredths of a second.
            double wordStart = offset + tokens[start].DtwTimestamp / 100.0;
            // A word ends where the next word's first token starts; the last word ends at its own
            // last token. The Max below keeps the end from falling before the start.
            double wordEnd = offset + (next < tokens.Count ? tokens[next].DtwTimestamp : tokens[next - 1].DtwTimestamp) / 100.0;
            // Runs that are only whitespace yield nothing.
            if (text.Length > 0)
                yield return new HeardWord(wordStart, Math.Max(wordStart, wordEnd), text);
            start = next;
        }
    }

    /// <summary>A finished listen: what was heard, where in the song it was sung, and the audio that was cut.</summary>
    internal sealed record Listened(List<HeardWord> Heard, List<(double Start, double End)> Sung, float[] Vocals16k);

    /// <summary>How one listen is run. The defaults are the normal behaviour.</summary>
    internal sealed record ListenOptions(bool UseDtw = true, bool LyricsInPrompt = true);

    /// <summary>Where the singer is actually singing, in seconds.</summary>
    internal static List<(double Start, double End)> FindSungStretches(float[] vocals16k)
    {
        const int hop = 320; // 20 ms at 16 kHz

        // A trailing partial hop is dropped. Audio shorter than 320 samples gives no hops and no
        // stretches.
        int hops = vocals16k.Length / hop;
        var loudness = new double[hops];
        for (int i = 0; i < hops; i++)
        {
            double sum = 0;
            for (int j = i * hop; j < (i + 1) * hop; j++)
                sum += vocals16k[j] * vocals16k[j];
            // Root mean square of the hop's samples.
            loudness[i] = Math.Sqrt(sum / hop);
        }
        if (hops == 0)
            return [];

        // Thresholds in the song's own loudness, because what counts as the singing depends on the song.
        // Starting takes six hops together so a single click can't open a stretch; stopping only has to
        // stay above a lower floor.
        double peak = loudness.OrderBy(v => v).ElementAt((int)(hops * 0.9));
        // Peak 0.05 gives a start floor of 0.02 and a stop floor of 0.005. Peak 0.01 hits both
        // minimums, 0.006 and 0.004.
        double startFloor = Math.Max(0.006, peak * 0.4);
        double stopFloor = Math.Max(0.004, peak * 0.1);

        // The floors are asymmetric on purpose, so a stretch isn't closed and opened again inside a breath.
        var raw = new List<(double Start, double End)>();
        int openAt = -1, quietSince = -1;
        for (int i = 0; i < hops; i++)
        {
            if (openAt < 0)
            {
                // Six hops in a row (120 ms) must reach the start floor. The stretch opens at the
                // first of them, so none can open in the last five hops.
                if (i + 6 <= hops && Enumerable.Range(i, 6).All(k => loudness[k] >= startFloor))
                    openAt = quietSince = i;
            }
            else if (loudness[i] >= stopFloor)
            {
                // Despite its name, quietSince holds the last hop that stayed above the stop
                // floor.
                quietSince = i;
            }
            else if (i - quietSince > 25) // half a second of nothing
            {
                // The end is the end of the last loud hop: opened at hop 100 with the last loud
                // hop at 300, this gives 2.0–6.02 s.
                raw.Add((openAt * 0.02, (quietSince + 1) * 0.02));
                openAt = -1;
            }
        }
        // A stretch still open when the audio runs out ends at its last loud hop.
        if (openAt >= 0)
            raw.Add((openAt * 0.02, (quietSince + 1) * 0.02));

        raw.RemoveAll(s => s.End - s.Start < 0.25); // a click, not a word

        // No longer than MaxChunkSeconds. A long stretch is cut at its quietest hop between 6.3 s and
        // MaxChunkSeconds from where the current piece starts.
        var split = new List<(double Start, double End)>();
        // A 30 s stretch is cut at its quietest hop between 6.3 and 14 s, say at 10 s. From there
        // 20 s remain, so the next cut is searched for between 16.3 and 24 s, and so on until at
        // most 14 s is left.
        foreach (var (start, end) in raw)
        {
            double from = start;
            while (end - from > MaxChunkSeconds)
            {
                int lo = (int)((from + 6.3) / 0.02);
                // Clamped so the search never reads past the last hop.
                int hi = Math.Min(hops - 1, (int)((from + MaxChunkSeconds) / 0.02));
                int quietest = lo;
                for (int i = lo; i <= hi; i++)
                    if (loudness[i] < loudness[quietest]) quietest = i;
                double cut = quietest * 0.02;
                split.Add((from, cut));
                from = cut;
            }
            split.Add((from, end));
        }
        return split;
    }

    /// <summary>
    /// Joins consecutive sung stretches into one chunk for as long as the chunk stays within
    /// <see cref="MaxChunkSeconds"/> from its start to its end.
    /// </summary>
    internal static List<(double Start, double End)> GroupIntoChunks(List<(double Start, double End)> sung)
    {
        var chunks = new List<(double Start, double End)>();
        foreach (var (start, end) in sung)
        {
            // The chunk's length counts the gaps between stretches too. Chunk 2–6 s plus stretch
            // 8–15 s gives 2–15 s (13 s), but a later stretch ending at 18 s would make 16 s and
            // starts a new chunk. The input is in time order, and no stretch is over 14 s, so no
            // chunk is either.
            if (chunks.Count > 0 && end - chunks[^1].Start <= MaxChunkSeconds)
                chunks[^1] = (chunks[^1].Start, end);
            else
                chunks.Add((start, end));
        }
        return chunks;
    }

    /// <summary>
    /// A line starts with the word it starts with, where the singer's voice starts. For each sung stretch,
    /// the word whose start is nearest the stretch's start, and within 0.8 s of it, is moved to start there.
    /// </summary>
    internal static List<HeardWord> SnapToSinging(List<HeardWord> words, List<(double Start, double End)> sung)
    {
        // Entries are replaced only in this copy, so the caller's list keeps its entries.
        var snapped = new List<HeardWord>(words);
        const double closeEnough = 0.8;

        foreach (var (start, _) in sung)
        {
            int best = -1;
            // Strict comparison: a word exactly 0.8 s away is left alone, and on a tie the earlier
            // word in the list wins.
            var bestGap = closeEnough;

            for (int i = 0; i < snapped.Count; i++)
            {
                var w = snapped[i];
                var gap = Math.Abs(w.Start - start);
                if (gap < bestGap)
                {
                    bestGap = gap;
                    best = i;
                }
            }

            if (best >= 0)
            {
                var w = snapped[best];
                // The start moves; the word keeps its text, and its end unless that would fall before the new start.
                snapped[best] = new HeardWord(start, Math.Max(start, w.End), w.Text);
            }
        }

        return snapped;
    }

    /// <summary>Linear resampling between arbitrary rates.</summary>
    internal static float[] Resample(float[] samples, int from, int to)
    {
        // The same array comes back unchanged when the rates match or there are no samples.
        if (from == to || samples.Length == 0) return samples;

        double ratio = from / (double)to;
        // 48000 samples at 48 kHz to 44.1 kHz: ratio 1.0884, giving 44100 output samples.
        int n = (int)(samples.Length / ratio);
        var output = new float[n];
        for (int i = 0; i < n; i++)
        {
            double src = i * ratio;
            int a = (int)src;
            float frac = (float)(src - a);
            float x = samples[a];
            // The last source sample is repeated instead of reading past the end.
            float y = samples[Math.Min(a + 1, samples.Length - 1)];
            output[i] = x + ((y - x) * frac);
        }
        return output;
    }

    /// <summary>
    /// Averages each window as it decimates, rather than taking whichever sample lands on the window start.
    /// </summary>
    internal static float[] ToModelRate(float[] samples, int rate)
    {
        if (rate == ModelRate) return samples;

        // At 44.1 kHz the ratio is 2.75625. Output 0 averages samples 0–1 and output 1 averages
        // samples 2–4, since the window bounds floor to 2 and 5.
        double ratio = rate / (double)ModelRate;
        int n = (int)(samples.Length / ratio);
        var output = new float[n];
        for (int i = 0; i < n; i++)
        {
            int from = (int)(i * ratio);
            // The window always holds at least one sample, even when the ratio is below 1, and
            // never runs past the end.
            int to = Math.Min(samples.Length, Math.Max(from + 1, (int)((i + 1) * ratio)));
            float sum = 0f;
            for (int j = from; j < to; j++) sum += samples[j];
            output[i] = sum / (to - from);
        }
        return output;
    }
}
