/*
 * Aligns recognised words, each with a start and end time, to a song's lyric text and turns the
 * result into timed on-screen notes. MatchRuns first splits the heard words into runs, either at
 * pauses longer than the split gap or by the sung spans the caller supplies. For each run,
 * BestWindow searches the parsed lyric words for the best-scoring stretch, carrying the end of the
 * last accepted stretch forward as the expected next start. An accepted run's lyric words are
 * timed by TimedWords, which anchors them on the heard words Align paired them with, interpolates
 * the rest and eases each line towards a syllable-weighted spread; a rejected run keeps its heard
 * words. ToNotes packs each run's words into notes without crossing runs, and BuildPrompt
 * separately builds the recogniser prompt.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ZALNOLIN.Core.Lyrics;

/// <summary>
/// Places heard words against real lyrics, and computes where each word falls. The recogniser
/// mishears far too much to use directly, and on numbers and abbreviations, it gives fragments
/// like "thirty two" for "32"; so the acoustic evidence only locates where in the track it is
/// being sung, and the words themselves come from the knowledge about the song.
/// </summary>
public static class LyricsMatcher
{
    // A pause longer than this in the recogniser is the gap between two phrases; matching within
    // it is what lets a repeated chorus tell its own occurrences apart.
    public const double SplitGapSeconds = 0.5;

    /// <summary>
    /// Flow's joining allowance is a base time plus a share per character, so a longer note may
    /// span longer before the next word starts a new one.
    /// </summary>
    private const double RoomBaseSeconds = 0.12;
    private const double RoomPerCharacterSeconds = 0.015;

    // How good a match of lyrics to the acoustic evidence has to be before it is trusted.
    private const double AcceptScore = 0.45;
    /// <summary>
    /// These bonuses are added only after the accept bar is cleared, so they rank windows that
    /// already pass; they never rescue a poor match.
    /// </summary>
    private const double ContinuationBonus = 0.12;
    private const double LineEdgeBonus = 0.2;

    /// <summary>
    /// FitTo uses this spacing both as the margin before a singing's end and as the step between
    /// successive pulled-back words.
    /// </summary>
    private const double WordRoomSeconds = 0.25;

    private const double HoldAtEnd = 6d;

    private const double HoldAtLineEnd = 2d;

    /// <summary>
    /// SpreadLines moves each word this share of the way from its matched time towards its
    /// syllable-weighted time; 0.5 means halfway.
    /// </summary>
    private const double SpreadShare = 0.5;

    /// <summary>
    /// Passing sung spans switches grouping from pause-splitting to grouping by singing span.
    /// </summary>
    public static List<LyricNote> BuildNotes(IReadOnlyList<HeardWord> heard, string? lyrics, IReadOnlyList<(double Start, double End)>? sung = null)
    {
        return ToNotes(MatchRuns(heard, lyrics, sung));
    }

    /// <summary>
    /// Places what was heard against the lyric and keeps the result split where the song rested,
    /// whether or not the words were recognised. A run the lyric could not be aligned to still keeps
    /// the timing the recogniser gave it, since that timing is where the voice was.
    /// </summary>
    public static List<MatchedRun> MatchRuns(IReadOnlyList<HeardWord> heard, string? lyrics, IReadOnlyList<(double Start, double End)>? sung = null)
    {
        var parsed = ParseLyrics(lyrics);
        var result = new List<MatchedRun>();

        // This is the index of the lyric word just after the last accepted window. A window
        // starting here gets a bonus, which keeps repeated passages in order. It stays put when a
        // run is rejected.
        var nextExpected = 0;
        var groups = sung is { Count: > 0 } ? GroupBySinging(heard, sung) : Group(heard);
        foreach (var (run, start, end) in groups)
        {
            // With no lyric words, or no window clearing the bar, the run falls to the as-heard
            // branch.
            if (parsed.Count > 0 && BestWindow(run, parsed, nextExpected) is { } window)
            {
                result.Add(new(start, end, TimedWords(run, end, parsed, window), true));
                nextExpected = window.Start + window.Length;
            }
            else
            {
                // Unplaced runs show the recogniser's own words, trimmed, each at the time it was
                // heard.
                result.Add(new(start, end, run
                    .Select(static w => new PlacedWord(w.Text.Trim(), Normalize(w.Text), w.Start))
                    .ToList(), false));
            }
        }
        return result;
    }

    /// <summary>
    /// Converts placed runs into notes, one run at a time, so that no note spans two runs.
    /// </summary>
    public static List<LyricNote> ToNotes(IEnumerable<MatchedRun> runs)
    {
        var notes = new List<LyricNote>();
        foreach (var heard in runs)
            notes.AddRange(Flow(heard.Words.Select(w => (w.Time, w.Text)).ToList()));
        return notes;
    }

    /// <summary>
    /// Joins words into notes: a word joins the current note while it comes sooner after the
    /// note's start than the note's text, with the word added, allows; otherwise it starts a new one.
    /// </summary>
    internal static List<LyricNote> Flow(List<(double Time, string Text)> words)
    {
        var notes = new List<LyricNote>();
        var noteStart = 0.0;
        var line = new StringBuilder();

        foreach (var (time, text) in words)
        {
            // Empty texts are skipped, so they neither extend a note nor start one.
            if (text.Length == 0)
                continue;
            // With "hello" in the note and "world" next, the allowance is 0.12 + 0.015 × 10 = 0.27
            // s, so "world" joins if it starts under 0.27 s after the note began; the joining
            // space is not counted.
            if (line.Length > 0 && time - noteStart < RoomBaseSeconds + RoomPerCharacterSeconds * (line.Length + text.Length))
            {
                line.Append(' ').Append(text);
                continue;
            }
            if (line.Length > 0)
                notes.Add(new(noteStart, line.ToString()));
            noteStart = time;
            line.Clear().Append(text);
        }
        if (line.Length > 0)
            notes.Add(new(noteStart, line.ToString()));
        return notes;
    }

    /// <summary>
    /// What to ask the recogniser to listen for: the title and artist, then the song's own distinct
    /// lines, whatever language they are in. Section labels are left out.
    /// </summary>
    public static string BuildPrompt(string? title, string? artist, string? lyrics)
    {
        var prompt = new StringBuilder();
        // Title and artist lead only when a title is given; an artist without a title is left out.
        if (!string.IsNullOrWhiteSpace(title))
            prompt.Append(title.Trim()).Append(string.IsNullOrWhiteSpace(artist) ? ". " : " by " + artist.Trim() + ". ");

        // Repeated lines, such as a chorus, go in once, compared without regard to case.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in (StripLabels(lyrics) ?? "").Split('\n'))
        {
            // Trim also removes a carriage return left by splitting only on newline.
            var t = line.Trim();
            if (t.Length > 0 && seen.Add(t))
                prompt.Append(t).Append(' ');
            // The length is checked after appending, so the prompt can pass 700 characters by the
            // last line added.
            if (prompt.Length > 700)
                break;
        }
        return prompt.ToString().Trim();
    }

    // Groups the heard words into runs of singing, and adds the time at each end. The words keep
    // the times the recogniser gave them: what did not place directly against the lyric is not
    // dropped, it is kept as recognised, since that timing is where the singing was.
    // Runs are kept apart where the recogniser rested for longer than the split gap.
    internal static List<(List<HeardWord> Words, double Start, double End)> Group(IReadOnlyList<HeardWord> heard)
    {
        var words = heard.Where(w => IsWord(w.Text)).OrderBy(w => w.Start).ToList();
        var groups = new List<List<HeardWord>>();
        foreach (var word in words)
        {
            // The gap runs from the end of the current run's last word to this word's start. A
            // word ending at 3.0 s followed by one at 3.6 s leaves 0.6 s, over 0.5, so a new run
            // starts.
            if (groups.Count == 0 || word.Start - groups[^1][^1].End > SplitGapSeconds)
                groups.Add([word]);
            else
                groups[^1].Add(word);
        }
        return groups.Select(g => (g, g[0].Start, g[^1].End)).ToList();
    }

    // Groups the heard words by the singing that carried them, not by gaps between words. Each
    // run within a singing begins at that singing's start and ends at its end; words before any
    // singing keep the times they were heard at.
    internal static List<(List<HeardWord> Words, double Start, double End)> GroupBySinging(
        IReadOnlyList<HeardWord> heard, IReadOnlyList<(double Start, double End)> sung)
    {
        var words = heard.Where(w => IsWord(w.Text)).OrderBy(w => w.Start).ToList();
        var groups = new List<List<HeardWord>>();
        var singingOf = new List<int>();
        foreach (var word in words)
        {
            // SungAt's index never falls as start times rise, so each span collects one contiguous
            // run.
            var s = SungAt(sung, word.Start);
            if (groups.Count == 0 || singingOf[^1] != s)
            {
                groups.Add([]);
                singingOf.Add(s);
            }
            groups[^1].Add(word);
        }
        var runs = new List<(List<HeardWord>, double, double)>(groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            // A run inside a span takes that span's edges and its words are pulled inside by
            // FitTo; a run before the first span (index -1) is bounded by its own words.
            if (singingOf[i] >= 0)
                runs.Add((FitTo(groups[i], sung[singingOf[i]].End), sung[singingOf[i]].Start, sung[singingOf[i]].End));
            else
                runs.Add((groups[i], groups[i][0].Start, groups[i][^1].End));
        }
        return runs;
    }

    // Words placed later than the singing allows are pulled back to just before its end, a fixed
    // room apart, but never closer to the run's first word than a twentieth of a second per word.
    private static List<HeardWord> FitTo(List<HeardWord> run, double singingEnds)
    {
        // This works on a copy and reads the original times from run.
        var placed = new List<HeardWord>(run);
        var firstStart = run[0].Start;
        var lastEnd = singingEnds - WordRoomSeconds;
        // The walk goes back from the last word; the first word is never moved, so the run keeps
        // its start.
        for (var i = run.Count - 1; i >= 1; i--)
        {
            // With three words, the first at 8.0 s, and the singing ending at 10.0 s, the last
            // word may start no later than 9.75 s and the middle one no later than 9.5 s, but the
            // floor is 8.0 s plus 0.05 s per position.
            var latest = Math.Max(lastEnd - WordRoomSeconds * (run.Count - 1 - i), firstStart + 0.05 * i);
            var word = run[i];
            // Only late words move, and a moved word's End is clipped to the singing's end.
            if (word.Start > latest)
                placed[i] = word with { Start = latest, End = Math.Min(run[i].End, singingEnds) };
        }
        return placed;
    }

    private static bool IsWord(string text)
    {
        var t = text.Trim();
        if (t.Length == 0)
            return false;

        // Notation rather than anything sung. The recogniser can write a count of bars as
        // "[INSTRUMENTAL, 32 BARS]", and labels must never become lyric text.
        if ((t.StartsWith('[') && t.EndsWith(']')) || (t.StartsWith('(') && t.EndsWith(')')))
            return false;
        // Punctuation-only tokens such as a dash are not words.
        return t.Any(char.IsLetterOrDigit);
    }

    /// <summary>
    /// Each bracketed label within a line, such as "[Chorus]", becomes a space; parenthesised text,
    /// unlike in IsWord, is kept.
    /// </summary>
    private static string? StripLabels(string? lyrics) =>
        lyrics is null ? null : Regex.Replace(lyrics, @"\[[^\]\r\n]*\]", " ");

    /// <summary>
    /// Line counts only lines that kept a word; StartsLine and EndsLine feed BestWindow's edge
    /// bonus.
    /// </summary>
    private sealed record LyricWord(string Display, string Norm, int Line, bool StartsLine, bool EndsLine);

    private static List<LyricWord> ParseLyrics(string? lyrics)
    {
        var words = new List<LyricWord>();
        var line = 0;
        foreach (var raw in (StripLabels(lyrics) ?? "").Split('\n'))
        {
            // A null separator array splits on whitespace; tokens that normalise to nothing, like
            // a lone dash, are dropped so every lyric word can be compared.
            var ws = raw.Split(default(string[]), StringSplitOptions.RemoveEmptyEntries)
                .Select(w => (Text: w, Norm: Normalize(w)))
                .Where(w => w.Norm.Length > 0).ToList();
            // Empty lines take no line number, so blank lines between verses leave no gap in Line
            // values.
            if (ws.Count == 0)
                continue;
            for (var i = 0; i < ws.Count; i++)
                words.Add(new(ws[i].Text, ws[i].Norm, line, i == 0, i == ws.Count - 1));
            line++;
        }
        return words;
    }

    /// <summary>
    /// Only letters and digits are kept, lower-cased, so "Don't!" compares as "dont".
    /// </summary>
    private static string Normalize(string word)
    {
        var sb = new StringBuilder(word.Length);
        foreach (var ch in word)
            if (char.IsLetterOrDigit(ch))
                sb.Append(char.ToLowerInvariant(ch));
        return sb.ToString();
    }

    /// <summary>
    /// This is a stretch of parsed lyric words, given as first index and count.
    /// </summary>
    private readonly record struct Window(int Start, int Length);

    /// <summary>
    /// Chooses where in the lyrics this run of singing is: every start in the lyrics is tried at
    /// several lengths around the number of words heard, each scored by alignment, with bonuses
    /// for continuing where the last run ended and for beginning or ending on a line's edge. A
    /// score must clear a bar before a window is used at all; below it, the words are shown as heard.
    /// </summary>
    private static Window? BestWindow(List<HeardWord> run, List<LyricWord> lyrics, int expectedNext)
    {
        var heard = run.Select(w => Normalize(w.Text)).Where(w => w.Length > 0).ToArray();
        if (heard.Length == 0)
            return null;

        // Four heard words try lengths 2 to 8, and one heard word tries 1 to 3, which allows for
        // words the recogniser merged, split or missed.
        var minLength = Math.Max(1, heard.Length - 2);
        var maxLength = Math.Max(heard.Length + 2, heard.Length * 2);
        Window? best = null;
        var bestScore = double.MinValue;
        for (var start = 0; start < lyrics.Count; start++)
            for (var length = minLength; length <= maxLength && start + length <= lyrics.Count; length++)
            {
                var score = Align(heard, lyrics, start, length, null);
                if (score < AcceptScore)
                    continue;
                if (start == expectedNext)
                    score += ContinuationBonus;
                if (lyrics[start].StartsLine)
                    score += LineEdgeBonus;
                if (lyrics[start + length - 1].EndsLine)
                    score += LineEdgeBonus;
                // Strict comparison keeps the earliest start among equal scores, and at that start
                // the shortest length.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = new(start, length);
                }
            }
        return best;
    }

    /// <summary>
    /// How similar the recogniser's word is to the song's word, between 0 and 1: one for the same
    /// word, the edit-distance similarity where that is at least 0.6, and nothing below it.
    /// </summary>
    private static double WordSimilarity(string heard, string lyric)
    {
        if (heard == lyric)
            return 1;

        var far = Math.Max(heard.Length, lyric.Length);
        // "love" against "loves" is one edit over five letters, 0.8, while "the" against "a" is 0,
        // so an unlike word costs as much as a skip in Align. Equal strings, including two empty
        // ones, return before the division.
        var similarity = 1 - (double)Distance(heard, lyric) / far;
        return similarity >= 0.6 ? similarity : 0;
    }

    private static int Distance(string a, string b)
    {
        // This is single-row Levenshtein: row holds the previous row's distances, and diagonal
        // keeps the above-left value before it is overwritten.
        var row = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
            row[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            var diagonal = row[0];
            row[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var next = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = next;
            }
        }
        return row[b.Length];
    }

    /// <summary>The singing whose span contains the time, or whose span ended last before it; -1 if none.</summary>
    internal static int SungAt(IReadOnlyList<(double Start, double End)> sung, double time)
    {
        var last = -1;
        // The scan stops at the first span starting after the time, and a span's End is never
        // checked; the 1e-6 lets a word starting exactly at a span's start fall inside it despite
        // rounding.
        for (var i = 0; i < sung.Count && sung[i].Start <= time + 1e-6; i++)
            last = i;
        return last;
    }

    /// <summary>
    /// Edit-distance alignment of the heard words against a stretch of the lyrics, scored between
    /// 0 and 1. Where asked, records for each lyric word which heard word it was matched to, or -1.
    /// </summary>
    private static double Align(string[] heard, List<LyricWord> lyrics, int start, int length, int[]? heardForLyric)
    {
        var cost = new double[heard.Length + 1, length + 1];
        for (var i = 1; i <= heard.Length; i++)
            cost[i, 0] = i;
        for (var j = 1; j <= length; j++)
            cost[0, j] = j;
        // A pairing costs one minus the word similarity, while leaving out a heard word or a lyric
        // word costs one.
        for (var i = 1; i <= heard.Length; i++)
            for (var j = 1; j <= length; j++)
            {
                var sub = cost[i - 1, j - 1] + (1 - WordSimilarity(heard[i - 1], lyrics[start + j - 1].Norm));
                cost[i, j] = Math.Min(sub, Math.Min(cost[i - 1, j], cost[i, j - 1]) + 1);
            }

        if (heardForLyric is not null)
        {
            Array.Fill(heardForLyric, -1);
            for (int i = heard.Length, j = length; i > 0 && j > 0;)
            {
                var sub = cost[i - 1, j - 1] + (1 - WordSimilarity(heard[i - 1], lyrics[start + j - 1].Norm));
                // Traceback prefers a pairing, then dropping a heard word, then skipping a lyric
                // word, so on ties a lyric word is paired even with a word of zero similarity.
                // Lyric words left when either index reaches zero stay -1.
                if (Math.Abs(cost[i, j] - sub) < 1e-9)
                {
                    heardForLyric[j - 1] = i - 1;
                    i--;
                    j--;
                }
                else if (Math.Abs(cost[i, j] - (cost[i - 1, j] + 1)) < 1e-9)
                    i--;
                else
                    j--;
            }
        }

        // Dividing by the longer side keeps the score between 0 and 1; two exactly matched heard
        // words inside a four-word window cost two skips, scoring 1 - 2/4 = 0.5.
        return 1 - cost[heard.Length, length] / Math.Max(heard.Length, length);
    }

    /// <summary>
    /// Places the matched words. Anchors are the recogniser's times; words it did not place are
    /// spread evenly between their neighbours, or between the run's edges and the nearest anchor.
    /// </summary>
    private static List<PlacedWord> TimedWords(List<HeardWord> run, double singingEnd, List<LyricWord> lyrics, Window window)
    {
        // Unlike in BestWindow, nothing is filtered here, so the indices Align returns point
        // straight into run.
        var heard = run.Select(w => Normalize(w.Text)).ToArray();
        var matched = new int[window.Length];
        Align(heard, lyrics, window.Start, window.Length, matched);

        var runStart = run[0].Start;
        // runEnd is the last heard word's end and bounds the interpolation; SpreadLines gets the
        // singing end instead.
        var runEnd = run[^1].End;

        var time = new double[window.Length];
        var known = new bool[window.Length];
        for (var i = 0; i < window.Length; i++)
            if (matched[i] >= 0)
            {
                time[i] = run[matched[i]].Start;
                known[i] = true;
            }

        var first = Array.FindIndex(known, x => x);
        var last = Array.FindLastIndex(known, x => x);
        if (first < 0)
        {
            // With no anchors, words are spaced evenly from the run's start, the last one share
            // short of its end.
            for (var i = 0; i < window.Length; i++)
                time[i] = runStart + (runEnd - runStart) * i / window.Length;
        }
        else
        {
            // Before the first matched word, spread evenly from the run's start.
            for (var i = 0; i < first; i++)
                time[i] = runStart + (time[first] - runStart) * i / first;

            // After the last anchor, words are spaced towards the last heard word's end, none
            // reaching it.
            for (var i = last + 1; i < window.Length; i++)
                time[i] = time[last] + (runEnd - time[last]) * (i - last) / (window.Length - last);

            // Between matched words: share the gap evenly.
            for (var i = first + 1; i < last; i++)
            {
                if (known[i])
                    continue;
                var anchor = i - 1;
                while (!known[anchor])
                    anchor--;
                var next = i + 1;
                while (!known[next])
                    next++;
                // Anchors at index 1 (2.0 s) and index 4 (3.5 s) put index 2 at 2.5 s and index 3
                // at 3.0 s.
                time[i] = time[anchor] + (time[next] - time[anchor]) * (i - anchor) / (next - anchor);
            }
        }

        // This has to follow interpolation, since each line's span is read from the filled-in
        // times.
        SpreadLines(time, lyrics, window, singingEnd);

        // Times only ever rise, by at least a hundredth of a second per word.
        var words = new List<PlacedWord>(window.Length);
        var floor = double.MinValue;
        for (var i = 0; i < window.Length; i++)
        {
            // floor starts so low that adding 0.01 leaves it unchanged, so the first word keeps
            // its time; 5.00 then 4.98 becomes 5.00 then 5.01.
            var t = Math.Max(time[i], floor + 0.01);
            floor = t;
            words.Add(new(lyrics[window.Start + i].Display, lyrics[window.Start + i].Norm, t));
        }
        return words;
    }

    /// <summary>
    /// Moves the words of each line halfway towards an even share, by syllables, of the time from
    /// that line's first word to the next line's, or to the end of the run for the last line.
    /// </summary>
    private static void SpreadLines(double[] time, List<LyricWord> lyrics, Window window, double runEnd)
    {
        // Spans and targets are read from this copy, so moving one line's words never shifts
        // another line's span.
        var matched = (double[])time.Clone();
        var lines = new List<(int First, int Last)>();
        for (var i = 0; i < window.Length;)
        {
            var line = lyrics[window.Start + i].Line;
            var last = i;
            while (last + 1 < window.Length && lyrics[window.Start + last + 1].Line == line)
                last++;
            lines.Add((i, last));
            i = last + 1;
        }

        for (var n = 0; n < lines.Count; n++)
        {
            var (first, last) = lines[n];
            var from = matched[first];
            var to = n + 1 < lines.Count ? matched[lines[n + 1].First] : runEnd;
            // Lines with 0.1 s or less before the next line's start keep their times.
            if (to <= from + 0.1)
                continue;

            var syllables = new double[last - first + 1];
            for (var i = first; i <= last; i++)
                syllables[i - first] = Syllables(lyrics[window.Start + i].Norm);

            // The last word of a line is held longer, and the last word of the run longest.
            syllables[^1] += n + 1 < lines.Count ? 2 : 6;

            var total = syllables.Sum();
            var shown = 0.0;
            for (var i = first; i <= last; i++)
            {
                // The first word targets its own time, so it never moves. "hello world" from 10 s
                // to 15 s weighs 2 and 1 + 2 syllables; "world" targets 10 + 5 × 2/5 = 12 s, and
                // if matched at 11 s it moves to 11.5 s.
                var centre = from + (to - from) * shown / total;
                time[i] = matched[i] + (centre - matched[i]) * SpreadShare;
                shown += syllables[i - first];
            }
        }
    }

    /// <summary>
    /// Syllables in a word, by the number of vowel groups: a reasonable estimate.
    /// </summary>
    internal static int Syllables(string word)
    {
        var count = 0;
        var inVowel = false;
        foreach (var ch in word)
        {
            // This expects normalised lower-case text, and 'y' counts as a vowel.
            var vowel = "aeiouy".Contains(ch);
            if (vowel && !inVowel)
                count++;
            inVowel = vowel;
        }

        // A final silent 'e' does not add a syllable; a final "le" does.
        if (word.Length > 2 && word.EndsWith('e') && !word.EndsWith("le") && count > 1)
            count--;
        // "make" has two vowel groups less the final 'e', giving 1, while "table" keeps 2; a word
        // with no vowels, such as "32", still counts as 1.
        return Math.Max(1, count);
    }
}
