/*
 * Data holder for one API key row as the key list returns it. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One API key row as the key list returns it.</summary>
  public sealed class AdminApiKey
  {
  }
}
