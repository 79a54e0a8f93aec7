/*
 * Carries request/reply calls over one WebSocket. ConnectAsync opens the socket, starts the
 * background read loop, waits for the server's hello and then sends a hello request. RequestAsync
 * registers a completion source under a fresh id, sends the request and waits, and the read loop
 * completes or faults that source when the matching response arrives. Whenever the loop ends,
 * every waiter is faulted. DisposeAsync cancels everything, closes the socket and waits for the
 * loop.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace ZALNOLIN.Core.FountainRelay;

/// <summary>
/// WebSocket JSON-RPC link to the Fountain Director relay.
///
/// Wire protocol (protocol 1):
///   -> {"id":N,"method":"ping","params":{}}
///   <- {"type":"hello","protocol":1,"engine_version":"..."}   sent once, first
///   <- {"type":"response","id":N,"ok":true,"result":{...}}  |  {"type":"response","id":N,"ok":false,"error":"..."}
///   <- other message types                                    ignored
/// </summary>
public sealed class FdRelayClient : IAsyncDisposable
{
    public static readonly Uri DefaultUri = new("ws://127.0.0.1:8090/api");

    public const int Protocol = 1;

    readonly Uri _uri;
    /// <summary>
    /// A ClientWebSocket connects only once, so each client instance serves a single connection.
    /// </summary>
    readonly ClientWebSocket _socket = new();
    /// <summary>
    /// ClientWebSocket allows only one send in flight, so concurrent requests take turns here.
    /// </summary>
    readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Callers add and remove entries while the read loop looks them up, so every access holds
    /// _gate.
    /// </summary>
    readonly Dictionary<long, TaskCompletionSource<JsonElement>> _pending = new();
    readonly object _gate = new();
    readonly TaskCompletionSource _hello = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Cancelling this stops the read loop, queued sends and pending waits together.
    /// </summary>
    readonly CancellationTokenSource _stop = new();
    long _nextId = 1;
    Task? _reader;

    public FdRelayClient(Uri? uri = null) => _uri = uri ?? DefaultUri;

    public string? EngineVersion { get; private set; }
    public bool IsOpen => _socket.State == WebSocketState.Open;

    /// <summary>Opens the socket, waits for the "hello" handshake, then announces protocol 1.</summary>
    public async Task ConnectAsync(TimeSpan timeout)
    {
        // One timeout covers both the socket connect and the wait for hello. The hello request
        // that follows gets its own separate timeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        cts.CancelAfter(timeout);
        await _socket.ConnectAsync(_uri, cts.Token).ConfigureAwait(false);
        // The loop must already be running before the wait, because only the loop can receive
        // hello. It uses _stop so that it outlives the connect timeout.
        _reader = Task.Run(() => ReadLoopAsync(_stop.Token));
        await _hello.Task.WaitAsync(cts.Token).ConfigureAwait(false);
        await RequestAsync("hello", new { protocol = Protocol }, timeout).ConfigureAwait(false);
    }

    /// <summary>Sends one request and awaits its reply. result is a clone, safe to keep.</summary>
    public async Task<JsonElement> RequestAsync(string method, object? parameters, TimeSpan timeout)
    {
        // Asynchronous continuations keep the caller's code off the read loop thread, which would
        // otherwise stall further receives.
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        long id;
        // The entry is registered before the send, so a fast reply still finds it.
        lock (_gate) { _pending[id = _nextId++] = tcs; }
        try
        {
            // Example: id 3, "ping" and null parameters serialize as
            // {"id":3,"method":"ping","params":{}}.
            var payload = JsonSerializer.Serialize(new { id, method, @params = parameters ?? new { } });
            var bytes = Encoding.UTF8.GetBytes(payload);
            await _sendLock.WaitAsync(_stop.Token).ConfigureAwait(false);
            try
            {
                await _socket.SendAsync(bytes, WebSocketMessageType.Text, endOfMessage: true, _stop.Token).ConfigureAwait(false);
            }
            finally { _sendLock.Release(); }
            // A timeout throws TimeoutException, disposal throws a cancellation exception, and a
            // rejected or dropped request throws FdRelayException.
            return await tcs.Task.WaitAsync(timeout, _stop.Token).ConfigureAwait(false);
        }
        finally { lock (_gate) _pending.Remove(id); }
    }

    async Task ReadLoopAsync(CancellationToken ct)
    {
        // Messages larger than 64 KB are gathered across several receives into the MemoryStream.
        var buffer = new byte[64 * 1024];
        try
        {
            while (!ct.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(buffer, ct).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);
                // Binary messages are read in full and then discarded.
                if (result.MessageType != WebSocketMessageType.Text) continue;
                Handle(message.ToArray());
            }
        }
        catch (Exception) when (ct.IsCancellationRequested || _socket.State != WebSocketState.Open)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // Every exit runs this: a close frame, cancellation, a socket error, or an exception
            // thrown by Handle.
            FailAll(new FdRelayException("Fountain Director closed the connection."));
        }
    }

    void Handle(byte[] payload)
    {
        // Disposing the document invalidates its elements, which is why the result is cloned.
        using var doc = JsonDocument.Parse(payload);
        var root = doc.RootElement;
        var type = root.TryGetProperty("type", out var t) ? t.GetString() : null;
        if (type == "hello")
        {
            EngineVersion = root.TryGetProperty("engine_version", out var v) ? v.GetString() : null;
            // TrySetResult makes a repeated hello harmless, although each one still updates
            // EngineVersion.
            _hello.TrySetResult();
            return;
        }
        if (type != "response" || !root.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id))
            return;
        TaskCompletionSource<JsonElement>? tcs;
        lock (_gate) _pending.TryGetValue(id, out tcs);
        // A reply whose request already timed out has had its entry removed, so it is dropped
        // here.
        if (tcs is null) return;
        // A missing or false "ok" faults the request. A missing "result" yields a default
        // JsonElement whose ValueKind is Undefined.
        if (root.TryGetProperty("ok", out var okEl) && okEl.GetBoolean())
            tcs.TrySetResult(root.TryGetProperty("result", out var r) ? r.Clone() : default);
        else
            tcs.TrySetException(new FdRelayException(root.TryGetProperty("error", out var err) ? err.GetString() ?? "The request failed." : "The request failed."));
    }

    void FailAll(Exception e)
    {
        List<TaskCompletionSource<JsonElement>> waiters;
        // The entries are copied under the lock because RequestAsync removes them concurrently.
        lock (_gate) waiters = _pending.Values.ToList();
        foreach (var tcs in waiters) tcs.TrySetException(e);
        _hello.TrySetException(e);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops the read loop and releases any callers blocked on sends or
        // replies.
        _stop.Cancel();
        try
        {
            if (_socket.State == WebSocketState.Open)
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception) { }
        _socket.Dispose();
        if (_reader is not null)
        {
            // Awaiting the loop ensures FailAll has run before disposal returns.
            try { await _reader.ConfigureAwait(false); } catch (Exception) { }
        }
    }
}

public sealed class FdRelayException : Exception
{
    public FdRelayException(string message) : base(message) { }
}
