/*
 * Data holder for one theme as the theme list returns it, and the rule that turns a stored logo
 * filename into the address it is served from.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>One show theme as the theme list returns it.</summary>
  public sealed class AdminTheme
  {
    /// <summary>Folder the server serves uploaded theme logos from.</summary>
    private const string LogoBaseUrl = "https://songlibrary.example/theme-logos/";

    /// <summary>Full URL of a logo file; null when there is no file.</summary>
    public static string? LogoUrlFor(string? logoFile)
      => string.IsNullOrEmpty(logoFile) ? null : LogoBaseUrl + System.Uri.EscapeDataString(logoFile);
  }
}
