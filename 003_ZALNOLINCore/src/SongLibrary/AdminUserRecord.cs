/*
 * Data holder for one account row as the admin user list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One account row as the admin user list returns it.</summary>
  public sealed class AdminUserRecord
  {
  }
}
