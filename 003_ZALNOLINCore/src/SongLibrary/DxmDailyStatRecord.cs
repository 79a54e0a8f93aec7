/*
 * Data holder for one day of DXM telemetry (daily_dxm_stats). Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One day of DXM telemetry (daily_dxm_stats).</summary>
  public sealed class DxmDailyStatRecord
  {
  }
}
