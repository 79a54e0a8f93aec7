namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>A package pulled down from the cloud: its bytes plus the disposition that came with them.</summary>
  public sealed record DownloadedSongAudio(byte[] Bytes, bool IsEncrypted, string FileName);
}
