/*
 * Carries the result of one valve water test: when the run started, which valve and side, its
 * status, outcome and verdict, the test number and level, feedback and range readings, timing, and
 * a resolved marker.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One water-test hole pulled from the portal - mirrors water_test_results (schema 73).</summary>
  public sealed class WaterTestRecord
  {
    public string RunStart { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Side { get; set; } = "";

    public string Status { get; set; } = "";

    /// <summary>passed | out_of_range | unresponsive | stuck - from MqCode::VALVETESTSETTLE on the device.</summary>
    public string Outcome { get; set; }
    // Which test it was: 3 = create + hold; 1/2 = return to range after one/two chocks (4.2.4x.04).
    // Lets the COMPLETE case say WHICH test produced the result.
    public int Test { get; set; }
    public int Level { get; set; }
    /// <summary>
    /// The nullable readings may be absent. Test, Level, Bounce and Resolved are plain ints and
    /// default to 0 when not supplied.
    /// </summary>
    public int? Mv { get; set; }
    public int? MinFeedback { get; set; }
    public int? MaxFeedback { get; set; }
    public int? InRange { get; set; }
    public int Bounce { get; set; }
    public string Verdict { get; set; }
    public int? TimeToRangeMs { get; set; }
    public string Reason { get; set; }
    public int Resolved { get; set; }
  }
}
