/*
 * Data holder for one attendee place row. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One attendee place row.</summary>
  public sealed class AttendeeZipRecord
  {
  }
}
