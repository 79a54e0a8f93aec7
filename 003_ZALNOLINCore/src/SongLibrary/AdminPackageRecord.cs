/*
 * Data holder for one archive package row as the admin package list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One archive package row as the admin package list returns it.</summary>
  public sealed class AdminPackageRecord
  {
  }
}
