/*
 * Data holder for one crew mark: its kind, the valve id and name, an optional free-text note, the
 * mark value, when it was made and an optional author.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// A crew care mark row from the portal (valve_crew_marks, schema 82) - a DEVICE reporting a
  /// physical observation (a leak at the hose area, the pressure gauge heard again on a hang
  /// check, an unusual noise) pinned to the valve SELECTED ON THE DEVICE.
  /// Informational: it does not change fault state or valve behaviour.
  /// </summary>
  public sealed class CrewMarkRecord
  {
    public string Kind { get; set; } = "";
    public int ValveId { get; set; }
    public string DisplayName { get; set; } = "";

    /// <summary>The device's free-text sentence for KIND_OTHER (the preset list is the allow-list for everything else).</summary>
    public string? Note { get; set; }
    public string Mark { get; set; } = "";
    public string MarkedTs { get; set; } = "";
    /// <summary>
    /// Note and MarkedBy are the only nullable fields; every other string defaults to empty.
    /// </summary>
    public string? MarkedBy { get; set; }
  }
}
