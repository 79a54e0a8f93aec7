/*
 * FdRelayClient and FdRelaySession against the stand-in relay (stubs/FdRelay) on a free port.
 */
using System.Text.Json;
using FdRelay;
using Xunit;
using ZALNOLIN.Core.FountainRelay;

namespace ZALNOLIN.Core.Tests;

public class FdRelayTests
{
    /// <summary>
    /// Bounds each connect and request, so a silent relay fails the test instead of hanging it.
    /// </summary>
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task Connect_ReadsHello_AndPingIsAnswered()
    {
        await using var relay = new StandInRelay();
        await using var client = new FdRelayClient(relay.Start());
        await client.ConnectAsync(Timeout);
        Assert.True(client.IsOpen);
        Assert.Equal(StandInRelay.EngineVersion, client.EngineVersion);
        // Even the answer to ping is a JSON object.
        var result = await client.RequestAsync("ping", null, Timeout);
        Assert.Equal(JsonValueKind.Object, result.ValueKind);
    }

    [Fact]
    public async Task RefusedCall_ReachesCallerAsFdRelayException()
    {
        await using var relay = new StandInRelay();
        await using var client = new FdRelayClient(relay.Start());
        await client.ConnectAsync(Timeout);
        // A method the relay does not know comes back as an FdRelayException that names the
        // method.
        var ex = await Assert.ThrowsAsync<FdRelayException>(() => client.RequestAsync("no_such_method", null, Timeout));
        Assert.Contains("no_such_method", ex.Message);
        // The connection stays usable after a refusal.
        await client.RequestAsync("ping", null, Timeout);
    }

    [Fact]
    public async Task Session_StatusMovesThroughItsStates()
    {
        await using var relay = new StandInRelay();
        await using var session = new FdRelaySession(relay.Start());
        var seen = new List<string>();
        // The handler locks the list because the test thread reads it at the end.
        session.StatusChanged += s => { lock (seen) seen.Add(s); };
        Assert.Equal("Not connected", session.Status);

        // A clock with nothing loaded yet moves the status to "Nothing is loaded.".
        session.Clock(1000, playing: true, paused: false);
        await WaitForAsync(() => session.Status == "Nothing is loaded.");

        session.Load("CTL");
        await WaitForAsync(() => session.Status == "Sending to Fountain Director");
        Assert.Equal("CTL", session.LastLoadedCtl);

        session.Stop();
        await WaitForAsync(() => session.LastLoadedCtl == null);
        // The starting "Not connected" is not raised as an event, so the list holds only the two
        // later states.
        lock (seen) Assert.Equal(["Nothing is loaded.", "Sending to Fountain Director"], seen);
    }

    [Fact]
    public async Task Session_AfterRelayRestart_ForgetsTheLoad_SoTheSameCtlLoadsAgain()
    {
        // Not under await using, because this relay is disposed mid-test to stand for a restart on
        // the same port.
        var relay = new StandInRelay();
        var uri = relay.Start();
        await using var session = new FdRelaySession(uri);
        session.Load("CTL");
        session.Clock(0, playing: true, paused: false);
        await WaitForAsync(() => session.Status == "Sending to Fountain Director");

        var dropped = false;
        // Set once the session reports any status other than sending, which shows it noticed the
        // lost relay.
        session.StatusChanged += s => dropped |= s != "Sending to Fountain Director";
        await relay.DisposeAsync();
        await using var restarted = new StandInRelay();
        restarted.Start(uri.Port);
        // As the App's ticks do: clocks go on, and a load is sent only when LastLoadedCtl differs.
        for (var i = 0; i < 200 && !(dropped && session.LastLoadedCtl == "CTL" && session.Status == "Sending to Fountain Director"); i++)
        {
            // Once the drop makes the session forget its load, LastLoadedCtl no longer matches and
            // the same CTL is sent again.
            if (session.LastLoadedCtl != "CTL") session.Load("CTL");
            session.Clock(i * 50, playing: true, paused: false);
            await Task.Delay(50);
        }
        Assert.Equal("CTL", session.LastLoadedCtl);
        Assert.Equal("Sending to Fountain Director", session.Status);
    }

    [Fact]
    public async Task Session_WithoutRelay_ReportsNotReachable()
    {
        // Starting a relay and then disposing it leaves an address on which nothing listens.
        var relay = new StandInRelay();
        var uri = relay.Start();
        await relay.DisposeAsync();
        await using var session = new FdRelaySession(uri);
        string? changed = null;
        session.StatusChanged += s => changed = s;
        session.Load("CTL");
        await WaitForAsync(() => changed == "Fountain Director is not reachable");
        Assert.Null(session.LastLoadedCtl);
    }

    /// <summary>
    /// Polls every 50 ms up to 100 times, about five seconds, then asserts, so a condition that is
    /// never met fails here.
    /// </summary>
    static async Task WaitForAsync(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
