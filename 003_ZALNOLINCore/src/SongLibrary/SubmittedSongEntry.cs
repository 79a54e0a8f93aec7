/*
 * Data holder for one song a choreographer submitted: the track, its artist, who submitted it and
 * when, and whether it still waits for review.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One submitted song as the submitted song list returns it.</summary>
  public sealed class SubmittedSongEntry
  {
    public int Id { get; set; }
    public string TrackName { get; set; } = "";
    public string Artist { get; set; } = "";
    public string ChoreographerName { get; set; } = "";
    /// <summary>The submission time as the server writes it; compared as text.</summary>
    public string SubmittedAt { get; set; } = "";
    public bool NeedsReview { get; set; }
  }
}
