/*
 * One service entry: its kind, the valve id and name, an optional note and servicer, and the
 * service time. The class only carries these values and runs no logic itself.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// One maintenance-log row from the portal (valve_service_log, schema 82) - the ANALYZER's
  /// record that a unit WAS serviced. Unlike a crew mark it CLEARS every open finding on the
  /// unit it is filed under (pool filings clear pool findings): a leak that had to stop the
  /// system is gone once it is fixed, and a pressure-gauge reading restores the evidence
  /// behind the staleness finding.
  /// </summary>
  public sealed class ServiceLogRecord
  {
    public string Kind { get; set; } = "";
    public int ValveId { get; set; }
    public string DisplayName { get; set; } = "";
    /// <summary>
    /// Note and ServicedBy may be null; ServicedTs and the other strings default to empty.
    /// </summary>
    public string? Note { get; set; }
    public string? ServicedBy { get; set; }
    public string ServicedTs { get; set; } = "";
  }
}
