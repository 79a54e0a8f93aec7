/*
 * Data holder for one song's rating row as the rating list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One song's rating row as the rating list returns it.</summary>
  public sealed class SongRatingEntry
  {
  }
}
