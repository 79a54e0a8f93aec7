/*
 * Splits a Wave control string on spaces and keeps tokens of the form 7xx-nnn whose xx is at most
 * 49, reporting each as a valve number and an on flag. ContainsToken and ParseTokens apply the
 * same TryParse rule, so any token one accepts the other accepts too.
 */
using System.Text.RegularExpressions;

namespace ZALNOLIN.Core;

/// <summary>
/// Parses the individual 7xx-nnn Wave valve toggles used by reimagined Wave
/// (middle / random / explosion).
/// </summary>
public static class WaveIndividualValves
{
    /// <summary>
    /// Anchored, so the whole token must match: exactly two digits after the 7 and three after the
    /// dash.
    /// </summary>
    static readonly Regex TokenPattern = new(@"^7(\d{2})-(\d{3})$", RegexOptions.Compiled);

    /// <summary>True if any token in the ctl matches 7xx-nnn with valve xx in 0–49.</summary>
    public static bool ContainsToken(string? waveCtl)
    {
        if (string.IsNullOrEmpty(waveCtl)) return false;
        foreach (var raw in waveCtl.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryParse(raw, out _, out _)) return true;
        }
        return false;
    }

    /// <summary>
    /// Yields <c>(valveId, on)</c> for each matching token in <paramref name="waveCtl"/>.
    /// </summary>
    public static IEnumerable<(int Valve, bool On)> ParseTokens(string? waveCtl)
    {
        if (string.IsNullOrEmpty(waveCtl)) yield break;
        foreach (var raw in waveCtl.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (TryParse(raw, out var valve, out var on))
                yield return (valve, on);
        }
    }

    static bool TryParse(string token, out int valve, out bool on)
    {
        valve = 0;
        on = false;
        var m = TokenPattern.Match(token);
        if (!m.Success) return false;
        valve = int.Parse(m.Groups[1].Value);
        // Valve numbers 50–99 fit the pattern but are rejected here.
        if (valve > 49) return false;
        // Only "001" means on; any other three digits, such as "000" or "002", parse as off. So
        // "712-001" yields (12, true).
        on = m.Groups[2].Value == "001";
        return true;
    }
}
