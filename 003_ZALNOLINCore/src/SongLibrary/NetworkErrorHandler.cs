/*
 * HTTP pipeline stage that wraps an inner handler and rewrites transport failures into
 * SongLibraryException messages. Each request passes straight through, and any response that comes
 * back, including an error status code, is returned untouched. Two failures are translated: a
 * cancellation the caller's token did not ask for, reported as a timeout, and an
 * HttpRequestException, reported as unreachable with its underlying detail appended.
 */
using System.Net.Http;

namespace ZALNOLIN.Core.SongLibrary
{
  /// <summary>
  /// Turns a raw HttpRequestException - the "An error occurred while sending the request" dialog every page used to throw - into a SongLibraryException
  /// whose message is the readable one the app already shows in a notification, naming the portal and what to check on this computer.
  /// Status-code failures are not touched; HttpRequestException only means the request never completed.
  /// </summary>
  public sealed class NetworkErrorHandler : DelegatingHandler
  {
    public NetworkErrorHandler(HttpMessageHandler inner) : base(inner)
    {
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
      try
      {
        // Awaiting here, rather than returning the task, is what lets the catch clauses below see
        // the failure.
        return await base.SendAsync(request, cancellationToken);
      }
      catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
      {
        // HttpClient's Timeout fired (the portal accepted the connection but never answered) - same problem, different word.
        throw new SongLibraryException(
          "zalnolin.example took too long to answer (timed out) - check the connection and try Refresh.", false);
      }
      catch (HttpRequestException ex)
      {
        // The inner exception's message, such as a socket or name-resolution error, is preferred
        // over the outer text when it exists.
        string detail = ex.InnerException?.Message ?? ex.Message;
        throw new SongLibraryException(
          "Couldn't reach zalnolin.example - check this computer's internet connection, firewall or proxy. (" + detail + ")",
          false);
      }
    }
  }
}
