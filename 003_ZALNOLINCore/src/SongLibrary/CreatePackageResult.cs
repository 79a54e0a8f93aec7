/*
 * Carries a created package's id, its size in bytes, its SHA-256 text and, optionally, the song it
 * was linked to.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed class CreatePackageResult
  {
    public int Id { get; set; }
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = "";

    /// <summary>The song the package was attached to, or null for a reusable one.</summary>
    public int? LinkedSongId { get; set; }
  }
}
