/*
 * Daily usage totals for one motor or fire-handling unit. Kind and ValveId together name the unit,
 * StatDate gives the day, and the counters record opens, open time in milliseconds, degrees moved,
 * reversals and homes.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// One DMX-motor usage-day row, across every unit and motor.
  /// Kind says which table it belongs to - the portal adds MOVEMENT and DIVING motor events, the airfield craft add FIRE HANDLING activations - so the per-motor table is kind:valve_id.
  /// </summary>
  public sealed class DmxUsageRecord
  {
    /// <summary>"motor" or "fh" - keeps a portal motor #2 apart from a fire-handling unit 2.</summary>
    public string Kind { get; set; } = "";

    /// <summary>
    /// ValveId alone can repeat across kinds, so any grouping or lookup must key on Kind and
    /// ValveId together.
    /// </summary>
    public int ValveId { get; set; }

    /// <summary>UTC date, the airfield day rolls over on the wire.</summary>
    public string StatDate { get; set; } = "";

    /// <summary>Joined from the portal's valves table; ad-hoc fire-handling runs have no valves row, so they fall back to FH-&lt;n&gt;.</summary>
    public string DisplayName { get; set; } = "";

    public long Opens { get; set; }
    public long OpenMs { get; set; }
    public double DegreesMoved { get; set; }
    public long Reversals { get; set; }
    public long Homes { get; set; }
  }
}
