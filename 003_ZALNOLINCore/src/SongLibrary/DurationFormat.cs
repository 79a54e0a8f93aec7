/*
 * Converts song lengths between whole seconds and colon-separated text. Format turns unknown or
 * non-positive values into an empty string and passes everything else to FormatTotal. FormatTotal
 * switches to the hour form once the value reaches an hour. TryParse is the inverse: it reads one
 * to three colon-separated units under invariant rules and caps the result at MaxSeconds.
 */
using System.Globalization;

namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// Formats a song length as m:ss or h:mm:ss. int? end to end and empty when there is nothing sensible to show (unknown, or 0 seconds).
  /// One definition so every control and the songs.json file format the same way.
  /// </summary>
  public static class DurationFormat
  {
    public static string Format(int? seconds)
    {
      if (seconds is null || seconds <= 0)
        return "";
      return FormatTotal(seconds.Value);
    }

    /// <summary>Any positive second count, for callers that always know the value (e.g. the playlist total).</summary>
    public static string FormatTotal(int seconds)
    {
      // Negative input is clamped first, so FormatTotal(-5) gives "00:00".
      seconds = Math.Max(0, seconds);
      TimeSpan time = TimeSpan.FromSeconds(seconds);
      // Minutes are zero-padded below an hour, so 75 gives "01:15". At an hour or more the hours
      // come from TotalHours, so 3725 gives "1:02:05".
      return time.TotalHours >= 1
        ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}"
        : $"{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Parses "m:ss" or "h:mm:ss" (invariant - colons, never culture separators) back to seconds.
    /// Blank returns 0 with success so a field can be allowed to remain empty; malformed or negative input fails.
    /// </summary>
    public static bool TryParse(string? text, out int seconds)
    {
      seconds = 0;
      text = text?.Trim();
      if (string.IsNullOrEmpty(text))
        return true;

      // A single part is taken as bare seconds, and the 59 limits below apply only with two or
      // more parts, so "90" parses as 90.
      string[] parts = text.Split(':');
      if (parts.Length > 3)
        return false;

      long total = 0;
      foreach (string part in parts)
      {
        // NumberStyles.None rejects signs, spaces and empty parts, so "-1:00", "1: 05" and "1:"
        // all fail.
        if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
          return false;
        // Each unit shifts the running total by 60, so "1:02:03" becomes (1*60+2)*60+3 = 3723. The
        // long total keeps large units from overflowing before the cap check.
        total = total * 60 + value;
      }
      // Minutes/seconds units must be 00-59 when given more than one unit.
      if (parts.Length >= 2 && int.Parse(parts[^1], CultureInfo.InvariantCulture) > 59)
        return false;
      if (parts.Length == 3 && int.Parse(parts[1], CultureInfo.InvariantCulture) > 59)
        return false;

      // The cap is 7200, so "2:00:00" passes and "2:00:01" or "7201" fails.
      if (total > MaxSeconds)
        return false;

      seconds = (int)total;
      return true;
    }

    // 2h is well beyond any real song; the cap just stops a fat-fingered field.
    private const long MaxSeconds = 2L * 60 * 60;
  }
}
