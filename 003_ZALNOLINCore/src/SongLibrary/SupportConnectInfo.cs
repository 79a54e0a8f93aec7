/*
 * Data holder for the connection details of a started support session.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>Machine, remote id and secret of a support session.</summary>
  public sealed class SupportConnectInfo
  {
    public string Machine { get; set; } = "";
    public string RemoteId { get; set; } = "";
    public string Secret { get; set; } = "";
  }
}
