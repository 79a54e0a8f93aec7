/*
 * Data holder for one archived song package waiting for the key owner: its id and zip file name.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One package as the archive list returns it.</summary>
  public sealed class ArchivePackage
  {
    public int Id { get; set; }
    public string Filename { get; set; } = "";
  }
}
