/*
 * One valve's daily usage totals: the valve id, the date and display name, the move count and open
 * time in milliseconds for throughput, and fault and exception counts for reliability.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// One unit+day of valve usage from the portal - GET /api/public/valves/usage
  /// (backed by valve_usage_daily, schema 71).
  /// Rolled up in SQLite before it crosses the network.
  /// </summary>
  public sealed class ValveUsageRecord
  {
    /// <summary>
    /// ValveId together with StatDate identifies the row.
    /// </summary>
    public int ValveId { get; set; }

    /// <summary>UTC date - same clock the airfield day rolls over on the wire.</summary>
    public string StatDate { get; set; } = "";

    // Joined from the portal's valves table, not stored on the stat row.
    public string DisplayName { get; set; } = "";

    // Throughput table columns.
    public long Moves { get; set; }
    public long OpenMs { get; set; }

    // Reliability table columns.
    public int Faults { get; set; }
    public int Exceptions { get; set; }
  }
}
