/*
 * Data holder for one library song row as the admin song list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One library song row as the admin song list returns it.</summary>
  public sealed class AdminSongRecord
  {
  }
}
