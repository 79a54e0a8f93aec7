/*
 * Data holder for one support session log entry. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One support session log entry.</summary>
  public sealed class SupportLogEntry
  {
  }
}
