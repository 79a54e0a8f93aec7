/*
 * Declares two positional records: a single placed word, and a run that groups such words.
 */
using System.Collections.Generic;


namespace ZALNOLIN.Core.Lyrics
{
    public sealed record PlacedWord(string Text, string Norm, double Time);

    /// <summary>
    /// Record equality compares the Words list by reference, not by its contents.
    /// </summary>
    public sealed record MatchedRun(
        double                 Start,
        double                 End,
        List<PlacedWord>       Words,
        bool                   FromLyrics);
}
