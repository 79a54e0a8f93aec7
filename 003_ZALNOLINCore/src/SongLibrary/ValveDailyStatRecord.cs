/*
 * Data holder for one day of valve telemetry (daily_valve_stats). Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One day of valve telemetry (daily_valve_stats).</summary>
  public sealed class ValveDailyStatRecord
  {
  }
}
