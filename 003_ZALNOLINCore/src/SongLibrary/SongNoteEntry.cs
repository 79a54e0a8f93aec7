/*
 * Data holder for one song's note row as the note list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One song's note row as the note list returns it.</summary>
  public sealed class SongNoteEntry
  {
  }
}
