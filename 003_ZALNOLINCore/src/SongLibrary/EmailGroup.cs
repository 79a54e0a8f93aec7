/*
 * Data shapes for mail groups: each group has a name, a subject, a message and a list of user ids.
 * EmailGroupsData bundles the groups with a user list, and both lists default to empty rather than
 * null.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed class EmailGroup
  {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Subject { get; set; } = "";
    public string Message { get; set; } = "";
    public List<int> UserIds { get; set; } = new();
  }

  public sealed class EmailGroupUser
  {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
  }

  public sealed class EmailGroupsData
  {
    public IReadOnlyList<EmailGroup> Groups { get; init; } = Array.Empty<EmailGroup>();
    public IReadOnlyList<EmailGroupUser> Users { get; init; } = Array.Empty<EmailGroupUser>();
  }
}
