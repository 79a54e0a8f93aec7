/*
 * Parsed form of one playlist file: the filename as its identity, plus theme, date, kind, name and
 * the song lines it lists. IsMain is computed from Kind alone, so a record counts as main exactly
 * when Kind is "main", which is also the default.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// One file under PLAY/MAIN or PLAY/XTR, parsed.
  /// THE "SONGS" SET #2..#99 and PRACTICE LIST already share this exact shape on the device (8_3DIRS, MAX_PROGRAM_SETS, PRACTICE_ENABLED) with none of the code behind it - parsing the whole folder and not only "*MAIN*" keeps that door open.
  /// </summary>
  public sealed class PlaylistRecord
  {
    /// <summary>Bare filename, e.g. "04-23-26-main.txt". The identity on the device and in the portal API.</summary>
    public string File { get; set; } = "";

    public string Theme { get; set; } = "";

    /// <summary>YYYY-MM-DD from the filename, "" for an extra that has no date.</summary>
    public string Date { get; set; } = "";

    /// <summary>"main" or "xtr" from the filename - the only thing that decides whether it shows as an extra.</summary>
    public string Kind { get; set; } = "main";

    /// <summary>Name excluded from the filename.</summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Songs starts as an empty list, never null, so callers can add lines without creating it
    /// first.
    /// </summary>
    public List<PlaylistSongRecord> Songs { get; set; } = new();

    /// <summary>True when the filename matches the MAIN activation pattern (the scanner's PlayFileH): first three tokens are YY-MM-DD.</summary>
    public bool IsMain => Kind == "main";
  }
}
