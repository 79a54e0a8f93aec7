/*
 * Data holder for one support host visible to the account. Nothing in the program reads its fields yet, so it
 * holds none; the reply's fields are skipped when it is read.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One support host visible to the account.</summary>
  public sealed class SupportHost
  {
  }
}
