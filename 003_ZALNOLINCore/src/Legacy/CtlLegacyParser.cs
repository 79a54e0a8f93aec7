/*
 * Turns legacy .ctl text into tokens, line by line, and both entry points evaluate lazily. A line
 * counts only if its first space-separated token is a timestamp, which sets the column for that
 * line's commands. Parse yields one token per well-formed command. ParseLines yields each
 * timestamped line whole, with its zero-based index, so callers can report what they could not
 * use.
 */
using System.Text.RegularExpressions;

namespace ZALNOLIN.Core.Legacy;

/// <param name="Column">Start time in 100 ms ticks.</param>
public readonly record struct LegacyCtlToken(int Column, int Address, int Data);

/// <summary>
/// Lexes legacy .ctl text into command tokens: a timestamp at token position 0 opens
/// a column, and "AAA-DDD" entries follow.
/// Grammar only; which (Address, Data) pairs are legal is the table's business.
/// </summary>
public static class CtlLegacyParser
{
    /// <summary>
    /// Minutes take any number of digits, seconds exactly two, and tenths one. Example: "1:23.4"
    /// becomes ((1*60)+23)*10+4 = 834.
    /// </summary>
    private static readonly Regex TimestampPattern = new(@"^(\d+):(\d{2})\.(\d)$", RegexOptions.Compiled);
    /// <summary>
    /// A three-digit address, a dash, then three or four data digits. Example: "012-105" gives
    /// Address 12 and Data 105.
    /// </summary>
    private static readonly Regex CommandPattern = new(@"^(\d{3})-(\d{3,4})$", RegexOptions.Compiled);

    public static IEnumerable<LegacyCtlToken> Parse(string ctlText)
    {
        foreach (var raw in ctlText.Split('\n'))
        {
            // Trimming also strips a trailing '\r', so CRLF text lexes like LF text.
            var line = raw.Trim();
            if (line.Length == 0) continue;
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Lines without a leading timestamp are dropped silently, with no token and no error.
            if (parts.Length == 0 || !TryParseTimestamp(parts[0], out var column)) continue;
            for (var i = 1; i < parts.Length; i++)
            {
                var match = CommandPattern.Match(parts[i]);
                // Malformed command tokens are skipped, while the rest of the line is still read.
                if (!match.Success) continue;
                var address = int.Parse(match.Groups[1].Value);
                var data = int.Parse(match.Groups[2].Value);
                yield return new LegacyCtlToken(column, address, data);
            }
        }
    }

    /// <summary>
    /// Lexes keeping the original line index and raw text, for import paths that must
    /// report unrecognized constructs. Emits only timestamp-opened lines, in file order.
    /// </summary>
    public static IEnumerable<(int LineNumber, int Column, string RawText)> ParseLines(string ctlText)
    {
        var rawLines = ctlText.Split('\n');
        for (var i = 0; i < rawLines.Length; i++)
        {
            var line = rawLines[i].Trim();
            if (line.Length == 0) continue;
            // The split limit of 2 separates only the timestamp, and the rest of the line is left
            // untouched.
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || !TryParseTimestamp(parts[0], out var column)) continue;
            // This yields the untrimmed line, so it can still carry surrounding whitespace or a
            // '\r'.
            yield return (i, column, rawLines[i]);
        }
    }

    private static bool TryParseTimestamp(string token, out int column)
    {
        column = 0;
        var match = TimestampPattern.Match(token);
        if (!match.Success) return false;
        var minutes = int.Parse(match.Groups[1].Value);
        var seconds = int.Parse(match.Groups[2].Value);
        var tenths = int.Parse(match.Groups[3].Value);
        // Tick index = total deciseconds from 0:00.0.
        column = ((minutes * 60) + seconds) * 10 + tenths;
        return true;
    }
}
