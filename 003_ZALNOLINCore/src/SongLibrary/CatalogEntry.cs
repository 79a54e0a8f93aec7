/*
 * Data holder for one song of the requestable catalog: the track, its artist and genres, its
 * priority, the Spotify track used for previews, and the key owner's own request status (null
 * when they have not requested it).
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One catalog song as the catalog list returns it.</summary>
  public sealed class CatalogEntry
  {
    public int Id { get; set; }
    public string TrackName { get; set; } = "";
    public string Artist { get; set; } = "";
    public List<string> Genres { get; set; } = new();
    public string? Priority { get; set; }
    public string? SpotifyTrackId { get; set; }
    public string? MyRequestStatus { get; set; }
  }
}
