/*
 * Data holder for one genre as the genre list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One genre as the genre list returns it.</summary>
  public sealed class AdminGenre
  {
  }
}
