/*
 * Data holder for one song request row as the admin request list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One song request row as the admin request list returns it.</summary>
  public sealed class AdminSongRequest
  {
  }
}
