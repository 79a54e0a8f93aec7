/*
 * The error the song library clients throw when the server refuses a call or answers with
 * something they cannot read. IsAccessDenied marks a refusal for the key's rights (HTTP 403).
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed class SongLibraryException : Exception
  {
    public SongLibraryException(string message, bool isAccessDenied = false) : base(message)
    {
      IsAccessDenied = isAccessDenied;
    }

    /// <summary>True when the server refused the call for the key's rights.</summary>
    public bool IsAccessDenied { get; }
  }
}
