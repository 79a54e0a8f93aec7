/*
 * Flat row for one valve fault: the valve, the start time, an optional clear time, and the
 * feedback and level taken at the fault, either of which may be absent.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One missed target from a song run - valve_runs + valves, so the failure modes inside an open share of display as their own cases.</summary>
  public sealed class ValveFaultRecord
  {
    public int ValveId { get; set; }
    public string DisplayName { get; set; } = "";
    public string StartedTs { get; set; } = "";
    public string? ClearedTs { get; set; }
    public int? FeedbackAtFault { get; set; }
    public int? LevelAtFault { get; set; }
  }
}
