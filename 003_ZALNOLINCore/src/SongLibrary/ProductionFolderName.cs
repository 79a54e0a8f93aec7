/*
 * Builds a folder name from a track name and recognises which stored paths are production files.
 * For drops control characters and < > : " / \ | ? *, collapses whitespace runs into single
 * spaces, and trims spaces and dots from both ends. KindOf compares a path's extension
 * case-insensitively with FileKinds.
 */
using System.Text.RegularExpressions;

namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// Name rule and kind filter for a published song's PRODUCTION collection folder - the dated, packaged form played on the device
  /// (PlayerConfigurationScreen::FindSongFileWalk), kept under songs/PRODUCTION as consolidated material.
  /// Folder name mirrors the album folder rule exactly (SongFolderName): the track name minus characters Windows filesystems refuse.
  /// </summary>
  public static class ProductionFolderName
  {
    /// <summary>The file kinds a production folder holds, lowercase and without the dot.</summary>
    public static readonly string[] FileKinds = { "mp3", "ctl", "fountain" };

    /// <summary>
    /// Example: "My: Song?." loses ':' and '?' to become "My Song.", then the trailing dot is
    /// trimmed, giving "My Song". A name made only of refused characters gives "".
    /// </summary>
    public static string For(string trackName)
    {
      System.Text.StringBuilder kept = new();
      foreach (char c in trackName)
      {
        if (c < 32 || "<>:\"/\\|?*".Contains(c))
          continue;
        kept.Append(c);
      }
      return Regex.Replace(kept.ToString(), @"\s+", " ").Trim(' ', '.');
    }

    /// <summary>Whether a stored package path is one of the production kinds; the lowercased file kind when it is, null when it is not.</summary>
    public static string? KindOf(string path)
    {
      // A path with no extension gives an empty kind, which matches nothing and returns null.
      // "Song.MP3" returns "mp3".
      string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
      return FileKinds.Contains(ext) ? ext : null;
    }
  }
}
