/*
 * Data holder for the server's outgoing mail settings. The password itself never comes back;
 * HasPassword only says whether one is stored.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>Outgoing mail settings as GetMailSettingsAsync returns them.</summary>
  public sealed class AdminMailSettings
  {
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; }
    public string SmtpUsername { get; set; } = "";
    public bool HasPassword { get; set; }
    public string FromDisplayName { get; set; } = "";
    public bool Enabled { get; set; }
    public string RedirectAllTo { get; set; } = "";
  }
}
