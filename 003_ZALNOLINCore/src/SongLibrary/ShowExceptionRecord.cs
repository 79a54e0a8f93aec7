/*
 * Describes one exception seen during a live show: the valve and level, the start and optional
 * clear times, the feedback at start, the worst feedback, and the expected minimum and maximum.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// One live-show exception from GET /api/public/valves/exceptions - closes the missing-crochet case's link gap.
  /// A finished valve run goes to /valves/faults only WITH the song's file path (links to the track); a record made during a live show has no path, only the song's name and wall-clock window.
  /// </summary>
  public sealed class ShowExceptionRecord
  {
    public int ValveId { get; set; }
    public string DisplayName { get; set; } = "";

    /// <summary>1, 2 or 3 from the song's column (1-3), 0 for Setup & Test.</summary>
    public int Level { get; set; }

    /// <summary>Start of the exception - UTC ISO-8601 with Z (matches valve_runs.started_ts).</summary>
    public string StartedTs { get; set; } = "";
    /// <summary>
    /// ClearedTs and every reading below are nullable, so consumers must handle missing values
    /// before comparing feedback against the expected bounds or linking to SongFile.
    /// </summary>
    public string? ClearedTs { get; set; }
    public int? FeedbackAtStart { get; set; }
    public int? WorstFeedback { get; set; }
    public int? MinExpected { get; set; }
    public int? MaxExpected { get; set; }

    /// <summary>Null when the server could not read the song file's meta (e.g. delivered encrypted) - the exception is still real, just not linkable.</summary>
    public string? SongFile { get; set; }
  }
}
