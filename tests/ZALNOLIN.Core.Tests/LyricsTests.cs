/*
 * Lyric notes as LyricsTranscriber hands them to the Core: heard words (misheard, with timings)
 * and the sung stretches go to LyricsMatcher.BuildNotes with the song's lyric text; a run that
 * matches takes the lyric's words, a run that matches nothing keeps what was heard.
 */
using Xunit;
using ZALNOLIN.Core.Lyrics;

namespace ZALNOLIN.Core.Tests;

public class LyricsTests
{
    const string Lyrics = "[Verse]\nHello darling, don't go\nThe night is young\n\n[Chorus]\nDance with me tonight";

    [Fact]
    public void Heard_words_take_the_lyrics_own_words_at_the_heard_times()
    {
        HeardWord[] heard =
        [
            new(10.0, 10.4, "hello"), new(10.5, 10.9, "darlin"), new(11.0, 11.3, "dont"), new(11.4, 11.8, "go"),
            new(20.0, 20.4, "dance"), new(20.5, 20.7, "with"), new(20.8, 21.0, "me"), new(21.1, 21.8, "tonite"),
        ];
        var notes = LyricsMatcher.BuildNotes(heard, Lyrics, [(10.0, 12.5), (20.0, 22.5)]);

        var text = string.Join(" ", notes.Select(n => n.Text));
        Assert.Equal("Hello darling, don't go Dance with me tonight", text);
        Assert.Equal(10.0, notes[0].StartSeconds, 3);
        Assert.Contains(notes, n => n.Text.StartsWith("Dance") && n.StartSeconds == 20.0);
        Assert.True(notes.Zip(notes.Skip(1)).All(p => p.First.StartSeconds < p.Second.StartSeconds));
    }

    [Fact]
    public void A_run_unlike_the_lyrics_keeps_the_heard_words_and_notation_is_dropped()
    {
        HeardWord[] heard =
        [
            new(1.0, 1.5, "[INSTRUMENTAL]"), new(5.0, 5.3, "zebra"), new(5.4, 5.7, "quartz"),
            new(6.4, 6.8, "night"), new(6.9, 7.1, "is"), new(7.2, 7.6, "young"),
        ];
        var runs = LyricsMatcher.MatchRuns(heard, Lyrics);

        Assert.Equal(2, runs.Count);
        Assert.False(runs[0].FromLyrics);
        Assert.Equal(["zebra", "quartz"], runs[0].Words.Select(w => w.Text));
        Assert.Equal(5.4, runs[0].Words[1].Time);
        Assert.True(runs[1].FromLyrics);
        Assert.Equal(["night", "is", "young"], runs[1].Words.Select(w => w.Text).TakeLast(3));
    }
}
