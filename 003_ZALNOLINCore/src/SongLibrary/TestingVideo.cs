/*
 * Data holder for one testing video: the track and artist it shows, when it was uploaded
 * ("yyyy-MM-dd HH:mm:ss"), the stored file name and the address the video is served from.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One testing video as the testing video list returns it.</summary>
  public sealed class TestingVideo
  {
    public int Id { get; set; }
    public string TrackName { get; set; } = "";
    public string Artist { get; set; } = "";
    public string? UploadedAt { get; set; }
    public string VideoFile { get; set; } = "";
    public string VideoUrl { get; set; } = "";
  }
}
