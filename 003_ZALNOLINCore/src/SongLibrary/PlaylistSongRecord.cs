namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One song line inside a playlist file.</summary>
  public sealed class PlaylistSongRecord
  {
    /// <summary>The song title - the last path segment. Comments are LINE-aligned, so this stands alone: no column marker needed.</summary>
    public string Title { get; set; } = "";

    /// <summary>Full path exactly as it appears in the GM-DS tab.</summary>
    public string Path { get; set; } = "";

    /// <summary>The song's controller length, 0 when no CTL was found - shown as the comment the device reads.</summary>
    public int DurationSecs { get; set; }
  }
}
