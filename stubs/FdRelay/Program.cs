/*
 * Stand-in for the Fountain Director relay: `dotnet run --project stubs/FdRelay -- --port 8090`
 * serves protocol 1 on ws://127.0.0.1:PORT/api until Ctrl+C.
 */
using FdRelay;

var i = Array.IndexOf(args, "--port");
var port = i >= 0 && i + 1 < args.Length ? int.Parse(args[i + 1]) : 8090;
await using var relay = new StandInRelay();
Console.WriteLine($"FdRelay stand-in listening on {relay.Start(port)}");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
