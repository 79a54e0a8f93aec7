namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>FD portal password status for the CONTROL user's Password Admin page - GET /api/public/fd/password.</summary>
  public sealed class FdPasswordInfo
  {
    /// <summary>firedepartment or firedepartment2.</summary>
    public string Role { get; set; } = "";

    /// <summary>Null when the password is still the built-in default (nobody has changed it).</summary>
    public string? UpdatedBy { get; set; }

    /// <summary>Null when the password is still the built-in default.</summary>
    public string? UpdatedAt { get; set; }
  }
}
