/*
 * Mirrors editor state to a separate controller over a WebSocket. Producer methods put the latest
 * load, clock, stop and simulator values into one-slot fields under a lock and release a
 * semaphore, and a single background pump drains them and sends them as requests. The pump
 * connects only when it has something to send, and on a fresh connection it re-sends the
 * remembered simulator setting and forgets the last confirmed load. Request errors become status text, while other failures drop the
 * socket and wait before the next attempt. Status and the last confirmed load share the same lock,
 * and DisposeAsync stops the pump before it releases the semaphore.
 */
using System.Net.WebSockets;
using System.Text.Json;

namespace ZALNOLIN.Core.FountainRelay;

/// <summary>
/// The app's one mirroring connection to Fountain Director. We're the client
/// (FD listens on <see cref="FdRelayClient.DefaultUri"/>).
///
/// All WebSocket I/O runs on a pump task — never block on the UI thread. The
/// send/receive logic and the wire protocol live in <see cref="FdRelayClient"/>.
/// </summary>
public sealed class FdRelaySession : IAsyncDisposable
{
    private readonly Uri _uri;
    /// <summary>
    /// Guards every mutable field below; the pump holds it only to copy or clear values, never
    /// across a network await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Counts wake-ups, one per producer call; one pass can drain several calls, so later wake-ups
    /// may find nothing to send.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _pump;

    /// <summary>
    /// Limit for the connect and for each individual request.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Pause after a connection failure before the pump waits for new work again.
    /// </summary>
    private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(2);

    private string? _status = "Not connected";

    // One-slot mailboxes: a newer value replaces whatever is still unsent, so
    // clock updates never back up behind a slow FD. "Load" always clears a
    // queued clock (which belongs to the cue that was just replaced).
    private string? _pendingLoad;
    private bool _pendingStop;
    private bool? _pendingPlcSim;
    private (long PositionMs, bool Playing, bool Paused)? _pendingClock;

    // Last confirmed load, and the sticky PLC-simulator intent. The latter is
    // re-sent on every (re)connect, because FD forgets it when the socket drops.
    private string? _lastLoaded;
    private bool? _plcSimWanted;

    /// <param name="uri">Test/debug override; production always uses the fixed FD address.</param>
    public FdRelaySession(Uri? uri = null)
    {
        _uri = uri ?? FdRelayClient.DefaultUri;
        // The pump starts at once but waits on the semaphore, so constructing the session opens no
        // socket until the first producer call.
        _pump = Task.Run(PumpAsync);
    }

    /// <summary>Human-readable status for the status bar. Marshal onto the UI thread before reading.</summary>
    public string Status
    {
        get { lock (_gate) return _status; }
    }

    /// <summary>Raised on the pump task. Marshal onto the UI thread before touching UI.</summary>
    public event Action<string>? StatusChanged;

    /// <summary>The CTL last confirmed loaded, or null. Marshal onto the UI thread before reading.</summary>
    public string? LastLoadedCtl
    {
        get { lock (_gate) return _lastLoaded; }
    }

    // --- Producers (safe from any thread, never block) ---

    /// <summary>Load a look. Mirroring continues from this point.</summary>
    public void Load(string ctl)
    {
        lock (_gate)
        {
            // Do not send a clock for the previous cue ahead of the new one.
            _pendingLoad = ctl;
            _pendingClock = null;
            // A later Load cancels a queued Stop, so the new look is loaded rather than faded out.
            _pendingStop = false;
        }
        _signal.Release();
    }

    /// <summary>One frame's transport position. Positions are absolute ms from cue start.</summary>
    public void Clock(long positionMs, bool playing, bool paused)
    {
        // Only the newest frame is kept; e.g. three calls before the pump wakes send just the
        // third position.
        lock (_gate) _pendingClock = (positionMs, playing, paused);
        _signal.Release();
    }

    /// <summary>Turn FD's own control-room fade driver (the PLC simulator) on or off.</summary>
    public void PlcSimulator(bool on)
    {
        lock (_gate)
        {
            _pendingPlcSim = on;
            // Stored twice: the pending copy is used up by one send, while the wanted copy is kept
            // for reconnects.
            _plcSimWanted = on;
        }
        _signal.Release();
    }

    /// <summary>Fade the light out gracefully and unload — e.g. the show was closed.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            _pendingStop = true;
            // Stop drops a queued clock but leaves a queued load; if both are pending, one pass
            // sends the stop and then the load.
            _pendingClock = null;
        }
        _signal.Release();
    }

    private void SetStatus(string status)
    {
        lock (_gate)
        {
            if (_status == status) return;
            _status = status;
        }
        // Invoked outside the lock so handlers can read Status without deadlocking; it fires only
        // when the text actually changes.
        StatusChanged?.Invoke(status);
    }

    private async Task PumpAsync()
    {
        FdRelayClient? client = null;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // Wake on new state to send.
                await _signal.WaitAsync(_stop.Token).ConfigureAwait(false);

                string? load;
                bool stop;
                (long PositionMs, bool Playing, bool Paused)? clock;
                bool? plcSim;
                // Takes and clears all four slots in one locked step, so a pass sends a consistent
                // set and producers can refill the slots at once.
                lock (_gate)
                {
                    load = _pendingLoad;
                    _pendingLoad = null;
                    stop = _pendingStop;
                    _pendingStop = false;
                    clock = _pendingClock;
                    _pendingClock = null;
                    plcSim = _pendingPlcSim;
                    _pendingPlcSim = null;
                }

                // Nothing to send → wait again.
                bool hasWork = load != null || stop || clock != null || plcSim != null;
                if (!hasWork) continue;

                try
                {
                    // Reconnects when there is no client or the last one closed; a dead client is
                    // disposed before the replacement connects.
                    if (client is not { IsOpen: true })
                    {
                        if (client != null) await client.DisposeAsync().ConfigureAwait(false);
                        client = new FdRelayClient(_uri);
                        await client.ConnectAsync(RequestTimeout).ConfigureAwait(false);

                        // Re-assert sticky intent and forget the load: FD drops it all on disconnect.
                        lock (_gate) { plcSim ??= _plcSimWanted; _lastLoaded = null; }
                    }

                    // Sends in this order: simulator setting, stop, load, clock. A clock therefore
                    // goes out only after any load sent in the same pass.
                    if (plcSim is { } onPlc)
                        await client.RequestAsync("plc_sim_set_enabled", new { enabled = onPlc }, RequestTimeout).ConfigureAwait(false);

                    if (stop)
                    {
                        await client.RequestAsync("relay_stop", null, RequestTimeout).ConfigureAwait(false);
                        // _lastLoaded changes only after the controller has accepted the request.
                        lock (_gate) _lastLoaded = null;
                    }
                    if (load is { } ctl)
                    {
                        await client.RequestAsync("relay_load", new { ctl }, RequestTimeout).ConfigureAwait(false);
                        lock (_gate) _lastLoaded = ctl;
                    }

                    if (clock is { } c)
                    {
                        await client.RequestAsync("relay_clock",
                                new { position_ms = c.PositionMs, playing = c.Playing, paused = c.Paused }, RequestTimeout)
                            .ConfigureAwait(false);
                    }

                    SetStatus("Sending to Fountain Director");
                }
                catch (FdRelayException ex)
                {
                    // An FdRelayException keeps the connection; its message becomes the status
                    // text.
                    SetStatus(ex.Message);
                    // A rejected load means FD has no show to mirror — do not let the
                    // next clock update keep hitting "nothing is loaded".
                    if (load != null) lock (_gate) _lastLoaded = null;
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !_stop.IsCancellationRequested)
                {
                    // Any other failure, including a cancellation that is not caused by disposal,
                    // drops the client so the next pass reconnects. Values taken in this pass are
                    // not queued again, so only the next producer call wakes the pump.
                    SetStatus("Fountain Director is not reachable");
                    if (client != null) { await client.DisposeAsync().ConfigureAwait(false); client = null; }
                    // Back off before retrying, but stay responsive to dispose.
                    try { await Task.Delay(ReconnectDelay, _stop.Token).ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Closes whichever client is left once disposal ends the loop.
            if (client != null) await client.DisposeAsync().ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling wakes the pump from its semaphore wait or back-off delay, and its outer catch
        // then ends the loop.
        _stop.Cancel();
        try { await _pump.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        // The semaphore is disposed only after the pump has finished with it.
        _signal.Dispose();
    }
}
