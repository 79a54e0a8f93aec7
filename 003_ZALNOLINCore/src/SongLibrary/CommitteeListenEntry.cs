/*
 * Data holder for one committee listen row. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One committee listen row.</summary>
  public sealed class CommitteeListenEntry
  {
  }
}
