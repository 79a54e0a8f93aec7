/*
 * Result of uploading a song's audio: how many song requests the upload fulfilled.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed class UploadSongAudioResult
  {
    public int RequestsUpdated { get; set; }
  }
}
