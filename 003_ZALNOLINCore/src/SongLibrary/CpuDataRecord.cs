/*
 * Plain property bag for one user's machine and performance figures: hardware facts, averaged run
 * metrics, and a report count with the first and last report times. It has no behaviour of its
 * own.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed class CpuDataRecord
  {
    public int UserId { get; set; }

    public string UserName { get; set; } = "";

    public string CpuName { get; set; } = "";
    public double? CpuGhz { get; set; }
    public int LogicalCores { get; set; }
    public double? RamTotalGb { get; set; }
    public string? OsVersion { get; set; }
    public int? AppBuild { get; set; }

    public int? AvgParticles { get; set; }
    /// <summary>
    /// QualityMode and QualityLevel have no default, unlike the other non-nullable strings, so they
    /// stay null until something sets them.
    /// </summary>
    public string QualityMode { get; set; }
    public string QualityLevel { get; set; }
    public double? AvgFps { get; set; }
    public double? AvgCpuPercent { get; set; }
    public double? AvgRamUsedGb { get; set; }
    public int? EditSeconds { get; set; }

    public int ReportCount { get; set; }
    public string FirstReportedAt { get; set; } = "";
    public string LastReportedAt { get; set; } = "";
  }
}
