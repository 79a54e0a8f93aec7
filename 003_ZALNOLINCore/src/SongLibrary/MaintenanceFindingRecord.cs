/*
 * Holds one maintenance finding as a flat row: its key, kind, rule and severity, the valve it
 * concerns, a headline with evidence and guidance, and a status with its note and timestamps. All
 * members are plain settable properties.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One row of valve_findings (schema 81) - an OPEN maintenance problem (or watch) the unit is showing right now.</summary>
  public sealed class MaintenanceFindingRecord
  {
    // Identity: the unit's key, or "pool" for a system-wide finding.
    public string FindingKey { get; set; } = "";

    // "trouble" | "watching".
    public string Kind { get; set; } = "";

    public int ValveId { get; set; }
    public string ValveName { get; set; } = "";

    // Rule id (FA7-11 / FA11-4) and display severity (9 = critical ... 1 = info).
    public string Rule { get; set; } = "";
    public int Severity { get; set; }
    public string Headline { get; set; } = "";
    /// <summary>
    /// Evidence, WhatToLookFor, StatusNote and LastEvidenceTs have no default, so they are null
    /// when not set, unlike the "" defaults elsewhere in this class.
    /// </summary>
    public string Evidence { get; set; }
    public string WhatToLookFor { get; set; }

    /// <summary>NULL while still being seen this run; else cleared | stale | removed.</summary>
    public string Status { get; set; } = "";
    public string StatusNote { get; set; }
    public string LastEvidenceTs { get; set; }
    public string AsOf { get; set; } = "";
  }
}
