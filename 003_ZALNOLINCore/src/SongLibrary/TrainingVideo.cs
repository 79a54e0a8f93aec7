/*
 * Data holder for one training video: its title, category, description, where the video and its
 * poster are served, the stored file name and size, and its place within its category. Videos in a
 * tip category belong to the tips boxes rather than to the lesson list.
 */
using ZALNOLIN.Core.AiChoreography;

namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One training video as the video list returns it.</summary>
  public sealed class TrainingVideo
  {
    /// <summary>Category of the videos the "Make It Your Own" tips box plays.</summary>
    public const string OwnTipsCategory = "Make It Your Own";

    public int Id { get; set; }
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public string VideoFile { get; set; } = "";
    public string VideoUrl { get; set; } = "";
    public string? PosterUrl { get; set; }
    /// <summary>Zero or less when the size is unknown.</summary>
    public long FileSizeBytes { get; set; }
    public int SortOrder { get; set; }

    /// <summary>True for the categories whose videos the tips boxes play.</summary>
    public static bool IsTipCategory(string? category)
      => string.Equals(category, SplashPadTips.Category, StringComparison.OrdinalIgnoreCase)
        || string.Equals(category, OwnTipsCategory, StringComparison.OrdinalIgnoreCase);
  }
}
