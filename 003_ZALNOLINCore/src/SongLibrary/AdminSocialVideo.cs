/*
 * Data holder for one social video row as the admin video list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One social video row as the admin video list returns it.</summary>
  public sealed class AdminSocialVideo
  {
  }
}
