/*
 * Records a verdict set on a finding, matched to it by FindingKey: the state, an optional end time
 * and reason, who set it, and when.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// A human verdict on an open finding (valve_finding_state, schema 82) - "already watching"
  /// (both units) or "mask until" (both units, the same ack_until mechanism).
  /// Stopgap carry for the legacy units until they ship the mark UI; new devices should FILE
  /// CREW MARKS, whose exceptions ack server-side (valve_crew_marks.acked, set when summarized).
  /// </summary>
  public sealed class FindingStateRecord
  {
    public string FindingKey { get; set; } = "";

    /// <summary>"watching" or "masked". Missing means the finding is open and unaddressed.</summary>
    public string State { get; set; } = "";
    /// <summary>
    /// UntilTs, Reason and SetBy may be null; SetTs and State default to empty.
    /// </summary>
    public string? UntilTs { get; set; }
    public string? Reason { get; set; }
    public string? SetBy { get; set; }
    public string SetTs { get; set; } = "";
  }
}
