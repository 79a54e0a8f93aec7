/*
 * Stand-in for the vendor's song library server (not to be had): a small in-memory HTTP server on
 * localhost that serves the endpoints SongLibraryClient and PersonalStyleSyncClient use, and the
 * AdminApiClient calls the App makes, under /api/zalnolin/ and /api/zalnolin/admin/. Rows live in
 * named tables of JSON objects and uploaded files beside them; every reply is built from what was
 * stored or sent. Keys are checked against the users added with AddUser: an unknown key gets the
 * error envelope with 401, a non-admin key on an admin endpoint 403. Seed fills it from a JSON file;
 * files stored under videos/ are served to plain GETs of /videos/..., as the video URLs are fetched.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZALNOLIN.Stubs;

public sealed class SongLibraryServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, List<JsonObject>> _tables = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly object _lock = new();
    private int _nextId;

    public Uri BaseUrl { get; private set; } = null!;
    public Uri AdminBaseUrl { get; private set; } = null!;

    /// <summary>What chorus-cutoffs.php hands out, e.g. {"1":-30}.</summary>
    public JsonObject ChorusCutoffs { get; } = new();

    /// <summary>Starts listening; port 0 takes a free port.</summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = new Uri($"http://localhost:{port}/api/zalnolin/");
        AdminBaseUrl = new Uri(BaseUrl, "admin/");
        _listener.Prefixes.Add($"http://localhost:{port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(() => HandleAsync(context));
            }
        });
    }

    public void Stop() { if (_listener.IsListening) _listener.Stop(); }

    public void Dispose() { Stop(); _listener.Close(); }

    /// <summary>Adds a user whose key the server accepts; returns the user's id.</summary>
    public int AddUser(string apiKey, string fullName, string role = "user", Dictionary<string, string>? rights = null)
        => Add("users", new { apiKey, fullName, email = fullName.ToLowerInvariant().Replace(' ', '.') + "@example.com", role, rights = rights ?? new() });

    /// <summary>
    /// Stores a row (snake_case JSON of <paramref name="row"/>) in a table such as catalog, packages,
    /// training_videos, testing_videos, shows or show_songs, with an optional file; returns its id
    /// (the row's own id when it has one).
    /// </summary>
    public int Add(string table, object row, byte[]? file = null)
    {
        var obj = (row is JsonNode node ? node.DeepClone() : JsonSerializer.SerializeToNode(row, row.GetType(), Json))!.AsObject();
        lock (_lock)
        {
            int id = obj["id"] is JsonValue given ? given.GetValue<int>() : ++_nextId;
            _nextId = Math.Max(_nextId, id);
            obj["id"] = id;
            Rows(table).Add(obj);
            if (file is not null) _files[$"{table}/{id}"] = file;
            return id;
        }
    }

    /// <summary>Stores a file under a key such as "catalog/7/production".</summary>
    public void SetFile(string key, byte[] bytes) { lock (_lock) _files[key] = bytes; }

    /// <summary>
    /// Fills the server from a seed file: {"users": [{"key", "full_name", "role", "rights"}],
    /// "tables": {"catalog": [rows], ...}, "files": {"catalog/11": "seed/song.mp3", ...}}, the file
    /// paths relative to the seed file.
    /// </summary>
    public void Seed(string path)
    {
        var seed = JsonNode.Parse(System.IO.File.ReadAllText(path))!;
        foreach (var user in seed["users"]?.AsArray() ?? [])
            AddUser((string)user!["key"]!, (string)user["full_name"]!, (string?)user["role"] ?? "user", user["rights"]?.Deserialize<Dictionary<string, string>>());
        foreach (var (table, rows) in seed["tables"]?.AsObject() ?? [])
            foreach (var row in rows!.AsArray()) Add(table, row!);
        foreach (var (key, file) in seed["files"]?.AsObject() ?? [])
            SetFile(key, System.IO.File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, (string)file!)));
    }

    /// <summary>The rows stored in a table (what clients posted, or what was added).</summary>
    public IReadOnlyList<JsonObject> Table(string name) => Rows(name);

    private List<JsonObject> Rows(string name)
    {
        lock (_lock) return _tables.TryGetValue(name, out var rows) ? rows : _tables[name] = new();
    }

    private sealed class Fail(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            using var buffer = new MemoryStream();
            await request.InputStream.CopyToAsync(buffer);
            string path = request.Url!.AbsolutePath;
            string name = path[(path.LastIndexOf('/') + 1)..];
            bool admin = path.Contains("/admin/");
            object reply;
            lock (_lock)
            {
                var user = Table("users").FirstOrDefault(u => (string?)u["api_key"] == request.Headers["X-ZALNOLIN-Api-Key"]);
                bool video = path.StartsWith("/videos/");
                if (user is null && name != "submit-registration.php" && !video) throw new Fail(401, "Invalid API key.");
                if (admin && name != "whoami.php" && (string?)user!["role"] != "admin") throw new Fail(403, "This key has no admin rights.");
                reply = video ? File(path[1..]) : admin ? Admin(name, request, buffer.ToArray(), user!) : Route(name, request, response, buffer.ToArray(), user);
            }
            await WriteAsync(response, 200, reply);
        }
        catch (Exception ex)
        {
            await WriteAsync(response, ex is Fail fail ? fail.Status : 500, new JsonObject { ["success"] = false, ["error"] = ex.Message });
        }
    }

    private static async Task WriteAsync(HttpListenerResponse response, int status, object reply)
    {
        byte[] bytes = reply as byte[] ?? Encoding.UTF8.GetBytes(((JsonNode)reply).ToJsonString());
        response.StatusCode = status;
        // Every byte reply is labeled application/zip, including song audio and the files served
        // under /videos/. A server that names the real media type of each file would label these
        // differently, so in this stub the Content-Type says nothing about what the bytes are.
        response.ContentType = reply is byte[] ? "application/zip" : "application/json";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.Close();
    }

    private object Route(string name, HttpListenerRequest request, HttpListenerResponse response, byte[] body, JsonObject? user)
    {
        int uid = user is null ? 0 : (int)user["id"]!;
        string userName = (string?)user?["full_name"] ?? "";
        switch (name, request.HttpMethod)
        {
            case ("catalog.php", _):
                return Ok(("songs", Rows(Table("catalog").Select(s => With(s, ("my_request_status", MyRequest(uid, Id(s))?["request_status"]?.DeepClone()))))));
            case ("my-music.php", _):
                return Ok(("songs", Rows(Table("requests").Where(r => Int(r["user_id"]) == uid).Select(r =>
                {
                    int songId = Int(r["song_id"]);
                    bool audio = _files.ContainsKey($"catalog/{songId}");
                    return With(Row("catalog", songId), ("request_status", r["request_status"]!.DeepClone()), ("has_audio", audio),
                        ("is_downloadable", audio || _files.ContainsKey($"catalog/{songId}/production")));
                }))));
            case ("request-song.php", _):
                Add("requests", new { userId = uid, songId = Id(Row("catalog", BodyId(body))), requestStatus = "Pending" });
                return Ok();
            case ("download-song.php", _):
                return File($"catalog/{BodyId(body)}", "No audio file is uploaded for this track.");
            case ("download-production-zip.php", _):
                return File($"catalog/{BodyId(body)}/production", "This track has no Production folder.");
            case ("mark-song-downloaded.php", _):
                (MyRequest(uid, BodyId(body)) ?? throw new Fail(404, "Not requested."))["downloaded_at"] = Now();
                return Ok();
            case ("archive-packages.php", _):
                return Ok(("packages", Rows(Table("packages").Where(p => p["downloaded_at"] is null))));
            case ("download-archive-package.php", _):
                return File($"packages/{BodyId(body)}");
            case ("mark-archive-downloaded.php", _):
                Row("packages", BodyId(body))["downloaded_at"] = Now();
                return Ok();
            case ("training-videos.php", _):
                return Ok(("videos", Rows(Table("training_videos"))));
            case ("testing-videos.php", _):
                return Ok(("videos", Rows(Table("testing_videos"))));
            case ("submit-song.php", _):
            {
                var form = Form(request, body);
                string song = Text(form, "song_name");
                Add("submissions", new { trackName = song, artist = "", choreographerName = userName, submittedAt = Now(), needsReview = true }, form["file"]);
                return Ok(("track_name", song));
            }
            case ("share-song.php", _):
            {
                var form = Form(request, body);
                string song = Text(form, "song_name"), mode = Text(form, "share_mode"), with = Text(form, "collaborator_id");
                string[] collaborators = with == "" ? [] : new[] { (string)Row("users", int.Parse(with))["full_name"]! };
                Add("shares", new
                {
                    songName = song, filename = song + ".zip", sharedByName = userName, shareMode = mode, access = mode,
                    fileSizeBytes = form["file"].Length, collaborators, sharedAt = Now(), feedbackCount = 0,
                }, form["file"]);
                return Ok();
            }
            case ("shared-songs.php", _):
                return Ok(("songs", Rows(Table("shares"))));
            case ("download-shared-song.php", _):
            {
                var share = Row("shares", BodyId(body));
                response.Headers["X-ZALNOLIN-Share-Mode"] = (string?)share["share_mode"];
                return File($"shares/{Id(share)}");
            }
            case ("share-users.php", _):
                return Ok(("users", new JsonArray(Table("users").Where(u => Id(u) != uid)
                    .Select(u => (JsonNode)new JsonObject { ["id"] = Id(u), ["name"] = u["full_name"]!.DeepClone() }).ToArray())));
            case ("share-feedback.php", "GET"):
                return Ok(("feedback", Rows(Table("feedback").Where(f => Int(f["share_id"]) == QueryId(request)))));
            case ("share-feedback.php", "POST"):
            {
                var posted = JsonNode.Parse(body)!;
                var share = Row("shares", Int(posted["id"]));
                share["feedback_count"] = Int(share["feedback_count"]) + 1;
                Add("feedback", new { shareId = Id(share), authorName = userName, message = (string?)posted["message"], createdAt = Now() });
                return Ok();
            }
            case ("submit-registration.php", _):
            {
                var registration = JsonNode.Parse(body)!.AsObject();
                registration["status"] = "pending";
                registration["created_at"] = Now();
                Add("registrations", registration);
                return Ok();
            }
            case ("chorus-cutoffs.php", _):
                return Ok(("cutoffs", ChorusCutoffs.DeepClone()));
            case ("report-cpu.php", _):
            {
                var report = JsonNode.Parse(body)!.AsObject();
                report["user_id"] = uid;
                report["reported_at"] = Now();
                Add("cpu_reports", report);
                return Ok();
            }
            case ("ai-sync.php", var method):
            {
                var stored = Table("profiles").FirstOrDefault(p => Int(p["user_id"]) == uid);
                if (method == "GET") return Ok(("profile", stored?["profile"]?.DeepClone()));
                if (stored is not null) Rows("profiles").Remove(stored);
                if (method == "POST") Add("profiles", new JsonObject { ["user_id"] = uid, ["profile"] = JsonNode.Parse(body) });
                return Ok();
            }
        }
        throw new Fail(404, $"Unknown endpoint {name}.");
    }

    private object Admin(string name, HttpListenerRequest request, byte[] body, JsonObject user)
    {
        switch (name)
        {
            case "whoami.php":
                return Ok(("id", Id(user)), ("email", user["email"]!.DeepClone()), ("role", user["role"]!.DeepClone()),
                    ("full_name", user["full_name"]!.DeepClone()), ("rights", user["rights"]!.DeepClone()));
            case "list-submitted-songs.php":
                return Ok(("songs", Rows(Table("submissions"))));
            case "download-submission.php":
                return File($"submissions/{QueryId(request)}");
            case "approve-submission.php":
            case "reject-submission.php":
            {
                var posted = JsonNode.Parse(body)!;
                var submission = Row("submissions", Int(posted["id"]));
                submission["needs_review"] = false;
                submission["status"] = name == "approve-submission.php" ? "Ready For Testing" : "Rejected";
                submission["review_note"] = posted["note"]?.DeepClone();
                return Ok();
            }
            case "list-all-packages.php":
                return Ok(("packages", Rows(Table("packages"))));
            case "list-show-reports.php":
                return Ok(("shows", Rows(Table("shows"))), ("sync", null), ("sync_error", null));
            case "list-show-report-songs.php":
                return Ok(("songs", Rows(Table("show_songs").Where(s => Int(s["show_id"]) == QueryId(request)).OrderBy(s => Int(s["position"])))));
            case "update-show-report.php":
            {
                var posted = JsonNode.Parse(body)!;
                var show = Row("shows", Int(posted["id"]));
                foreach (var field in new[] { "theme", "weather_conditions", "temperature", "wind_speed", "attendance" })
                    show[field] = posted[field]?.DeepClone();
                show["edited_by_name"] = user["full_name"]!.DeepClone();
                show["edited_at"] = Now();
                return Ok(("edited_by_name", show["edited_by_name"]!.DeepClone()), ("edited_at", Now()));
            }
        }
        throw new Fail(404, $"Unknown endpoint admin/{name}.");
    }

    private static JsonObject Ok(params (string Key, JsonNode? Value)[] fields)
    {
        var reply = new JsonObject { ["success"] = true };
        foreach (var (key, value) in fields) reply[key] = value;
        return reply;
    }

    private static JsonArray Rows(IEnumerable<JsonObject> rows) => new(rows.Select(r => r.DeepClone()).ToArray());

    private static JsonObject With(JsonObject row, params (string Key, JsonNode? Value)[] fields)
    {
        var copy = row.DeepClone().AsObject();
        foreach (var (key, value) in fields) copy[key] = value;
        return copy;
    }

    private JsonObject Row(string table, int id) => Table(table).FirstOrDefault(r => Id(r) == id) ?? throw new Fail(404, $"No {table} row {id}.");

    private JsonObject? MyRequest(int uid, int songId) => Table("requests").FirstOrDefault(r => Int(r["user_id"]) == uid && Int(r["song_id"]) == songId);

    private byte[] File(string key, string missing = "File not found.") => _files.TryGetValue(key, out var bytes) ? bytes : throw new Fail(404, missing);

    private static int Int(JsonNode? node) => node?.GetValue<int>() ?? 0;
    private static int Id(JsonObject row) => Int(row["id"]);
    private static int BodyId(byte[] body) => Int(JsonNode.Parse(body)?["id"]);
    private static int QueryId(HttpListenerRequest request) => int.Parse(request.QueryString["id"] ?? "0");
    private static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
    private static string Text(Dictionary<string, byte[]> form, string key) => form.TryGetValue(key, out var v) ? Encoding.UTF8.GetString(v) : "";

    /// <summary>Splits a multipart/form-data body into its named parts (Latin-1 keeps the bytes as they are).</summary>
    private static Dictionary<string, byte[]> Form(HttpListenerRequest request, byte[] body)
    {
        // This parses multipart/form-data only partly, unlike a full parser. It assumes the
        // boundary is the last parameter of Content-Type and splits the whole body on "--" plus
        // the boundary. From each part it keeps only the name parameter and drops the last two
        // characters as the line break. The part's own Content-Type and filename are ignored.
        string boundary = "--" + request.ContentType!.Split("boundary=")[1].Trim('"');
        var parts = new Dictionary<string, byte[]>();
        foreach (string part in Encoding.Latin1.GetString(body).Split(boundary))
        {
            int split = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string name = Regex.Match(part, "; name=\"?([^\";\r\n]+)").Groups[1].Value;
            if (split > 0 && name != "") parts[name] = Encoding.Latin1.GetBytes(part[(split + 4)..^2]);
        }
        return parts;
    }
}
