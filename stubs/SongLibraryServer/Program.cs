/*
 * Stand-in for the vendor's song library server (not to be had): starts SongLibraryServer on the
 * given port, with each --key given as an admin key and the users, rows and files of a --seed
 * file, and runs until stopped.
 * Usage: dotnet run --project stubs/SongLibraryServer -- --port 5080 --key my-key
 *        dotnet run --project stubs/SongLibraryServer -- --port 5080 --seed stubs/SongLibraryServer/seed.json
 */
using ZALNOLIN.Stubs;

using var server = new SongLibraryServer();
for (int i = 0; i + 1 < args.Length; i++)
    if (args[i] == "--key") server.AddUser(args[i + 1], "Stand-in admin", "admin", new() { ["submitted_songs"] = "full" });
int seedAt = Array.IndexOf(args, "--seed");
if (seedAt >= 0 && seedAt + 1 < args.Length) server.Seed(args[seedAt + 1]);
int portAt = Array.IndexOf(args, "--port");
server.Start(portAt >= 0 && portAt + 1 < args.Length ? int.Parse(args[portAt + 1]) : 0);
Console.WriteLine($"Song library stand-in on {server.BaseUrl} (admin: {server.AdminBaseUrl}); Ctrl+C stops it.");
await Task.Delay(Timeout.Infinite);
