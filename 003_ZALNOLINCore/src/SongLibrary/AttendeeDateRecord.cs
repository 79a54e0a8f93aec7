/*
 * Data holder for one attendee date row. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One attendee date row.</summary>
  public sealed class AttendeeDateRecord
  {
  }
}
