/*
 * Data holder for one song in the key owner's My Music list: the track, its artist, the owner's
 * request status, the song's production status, and whether audio is there to download.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One requested song as the My Music list returns it.</summary>
  public sealed class SongRecord
  {
    public int Id { get; set; }
    public string TrackName { get; set; } = "";
    public string Artist { get; set; } = "";
    public string? RequestStatus { get; set; }
    public string? Status { get; set; }
    public bool HasAudio { get; set; }
    public bool IsDownloadable { get; set; }
  }
}
