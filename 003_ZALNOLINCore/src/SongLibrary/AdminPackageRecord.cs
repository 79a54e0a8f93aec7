/*
 * Data holder for one archive package row as the admin package list returns it: its id, zip file
 * name and the status of the song it belongs to.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One archive package row as the admin package list returns it.</summary>
  public sealed class AdminPackageRecord
  {
    public int Id { get; set; }
    public string Filename { get; set; } = "";
    public string? SongStatus { get; set; }
  }
}
