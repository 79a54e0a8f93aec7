/*
 * Data holder for the user behind an API key: id, email, role, full name and the rights map
 * (right name to level, such as "submitted_songs" to "full").
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>The key's user, role and rights, as WhoAmIAsync returns them.</summary>
  public sealed class AdminUserInfo
  {
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string Role { get; set; } = "";
    public string FullName { get; set; } = "";
    public Dictionary<string, string> Rights { get; set; } = new();
  }
}
