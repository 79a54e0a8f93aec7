/*
 * Data holder for one library song reference as the library song list returns it. Only its deleted flag is read, so
 * that is all it holds; the reply's other fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One library song reference as the library song list returns it.</summary>
  public sealed class LibrarySongRef
  {
    public bool Deleted { get; set; }
  }
}
