/*
 * Data holder for one day of pump telemetry (daily_pump_stats). Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One day of pump telemetry (daily_pump_stats).</summary>
  public sealed class PumpDailyStatRecord
  {
  }
}
