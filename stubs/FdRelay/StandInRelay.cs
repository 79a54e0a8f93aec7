/*
 * Stand-in for the Fountain Director relay (the real one commands fountain hardware and is not part
 * of this repository). A plain localhost WebSocket server speaking protocol 1 as described in
 * FdRelayClient: it sends the hello message first, then answers each request by id. Setters store
 * what they were sent for the connection and give it back as their result; a clock with nothing
 * loaded and an unknown method get an error response.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace FdRelay;

public sealed class StandInRelay : IAsyncDisposable
{
    public const int Protocol = 1;
    public const string EngineVersion = "stand-in";

    readonly CancellationTokenSource _stop = new();
    TcpListener? _listener;
    Task? _accept;

    /// <summary>Listens on 127.0.0.1 (port 0 picks a free one) and returns the relay's address.</summary>
    public Uri Start(int port = 0)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _accept = AcceptLoopAsync(_listener);
        return new Uri($"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/api");
    }

    async Task AcceptLoopAsync(TcpListener listener)
    {
        try
        {
            while (true) _ = ServeAsync(await listener.AcceptTcpClientAsync(_stop.Token));
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
    }

    async Task ServeAsync(TcpClient tcp)
    {
        using var _ = tcp;
        try
        {
            var stream = tcp.GetStream();
            if (!await HandshakeAsync(stream, _stop.Token)) return;
            using var ws = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
            // The real relay forgets everything when the socket drops, so state lives per connection.
            var state = new JsonObject();
            await SendAsync(ws, new JsonObject { ["type"] = "hello", ["protocol"] = Protocol, ["engine_version"] = EngineVersion });
            var buffer = new byte[64 * 1024];
            while (ws.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                ValueWebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer.AsMemory(), _stop.Token);
                    if (r.MessageType == WebSocketMessageType.Close)
                    {
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", _stop.Token);
                        return;
                    }
                    message.Write(buffer, 0, r.Count);
                } while (!r.EndOfMessage);
                var request = JsonNode.Parse(message.ToArray())!;
                var (result, error) = Answer(request["method"]?.GetValue<string>(), request["params"] as JsonObject ?? new JsonObject(), state);
                var response = new JsonObject { ["type"] = "response", ["id"] = request["id"]?.DeepClone(), ["ok"] = error is null };
                if (error is null) response["result"] = result;
                else response["error"] = error;
                await SendAsync(ws, response);
            }
        }
        catch (Exception) { }
    }

    static (JsonNode? Result, string? Error) Answer(string? method, JsonObject p, JsonObject state)
    {
        switch (method)
        {
            case "hello":
                return p["protocol"]?.GetValue<int>() == Protocol
                    ? (new JsonObject { ["protocol"] = Protocol }, null)
                    : (null, $"Unsupported protocol {p["protocol"]?.ToJsonString()}.");
            case "ping":
                return (new JsonObject(), null);
            case "plc_sim_set_enabled":
                return Store(state, "plc_sim", p);
            case "relay_load":
                state.Remove("clock");
                return Store(state, "load", p);
            case "relay_clock":
                return state.ContainsKey("load") ? Store(state, "clock", p) : (null, "Nothing is loaded.");
            case "relay_stop":
                state.Remove("load");
                state.Remove("clock");
                return (new JsonObject(), null);
            default:
                return (null, $"Unknown method '{method}'.");
        }
    }

    static (JsonNode?, string?) Store(JsonObject state, string key, JsonObject p)
    {
        state[key] = p.DeepClone();
        return (p.DeepClone(), null);
    }

    static Task SendAsync(WebSocket ws, JsonObject message) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>Reads the HTTP upgrade request and answers it with 101 (RFC 6455 section 4.2).</summary>
    static async Task<bool> HandshakeAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        while (!head.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(one, ct) == 0) return false;
            head.Append((char)one[0]);
        }
        // Only the Sec-WebSocket-Key header is read here. The request line, Upgrade, Connection
        // and Sec-WebSocket-Version are never checked. A request without the key gets no HTTP
        // reply at all: the method returns false and the socket closes. An RFC 6455 server would
        // instead answer a handshake it refuses with an HTTP error status.
        var key = head.ToString().Split("\r\n").Select(l => l.Split(':', 2))
            .FirstOrDefault(kv => kv.Length == 2 && kv[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
        if (key is null) return false;
        var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await stream.WriteAsync(Encoding.ASCII.GetBytes(
            $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"), ct);
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener?.Stop();
        if (_accept is not null) await _accept;
    }
}
