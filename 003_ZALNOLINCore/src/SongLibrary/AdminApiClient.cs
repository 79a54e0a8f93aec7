/*
 * Wraps the admin web service in one class. Most public methods follow the same path: build a
 * request against the base address, add the API key header, send it through the shared HttpClient,
 * and pass the reply to ReadAsync. ReadAsync turns a snake_case JSON envelope into a private
 * response class and throws SongLibraryException unless the envelope parses and its success flag
 * is set. File uploads go as multipart forms. Videos and posters are first streamed in numbered
 * chunks tied together by a random token, and a second request then names those tokens. Binary
 * downloads skip ReadAsync and treat a JSON content type as an error reply. The only mutable state
 * is the cached default theme logo filename, which ListThemesAsync and UploadDefaultThemeLogoAsync
 * refresh.
 */
using System.Collections;
using System.Globalization;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.SongLibrary;

/// <summary>
/// HTTP client for the admin API, authenticated by an X-ZALNOLIN-Api-Key header.
/// It disposes its HTTP client only when it created that client itself.
/// </summary>
public sealed class AdminApiClient : IDisposable
{
    /// <summary>Upload ceiling for one logo image (5 MB).</summary>
    public const long MaxLogoBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Base address used when the constructor gets none. It ends in a slash, and that matters
    /// because new Uri(base, relative) drops the base's last path segment when there is no trailing
    /// slash. With the slash, every endpoint name resolves inside the admin folder.
    /// </summary>
    private static readonly System.Uri DefaultBaseUrl = SongLibraryClient.DefaultAddress("https://songlibrary.example/api/zalnolin/admin/");
    /// <summary>
    /// Shared by every serialize and deserialize call in the class, so PascalCase properties map to
    /// snake_case keys both ways: FullName is read from full_name, and RemoteId from remote_id.
    /// Anonymous payload members already written in snake_case keep their names. The policy does
    /// not touch dictionary keys, so dictionary payloads must spell their keys in snake_case
    /// themselves, as they do.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>File extensions the server accepts for theme logos, with the content type to send for each.</summary>
    public static readonly IReadOnlyDictionary<string, string> LogoContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
    };

    /// <summary>Upload ceiling for one animated logo file.</summary>
    public const long MaxAnimatedLogoBytes = 10L * 1024 * 1024;

    /// <summary>Which slot of a social video a file addresses.</summary>
    public static class VideoSlot
    {
        /// <summary>
        /// Values for the slot argument of UploadSocialVideoSlotAsync. That method sends the slot
        /// string unchanged, and the client does not check it against these constants.
        /// </summary>
        public const string Full = "full";
        public const string Facebook = "facebook";
        public const string Instagram = "instagram";
    }

    /// <summary>Upload ceiling for one encoded social video.</summary>
    public const long MaxVideoBytes = 400L * 1024 * 1024;

    /// <summary>Upload ceiling for the downscaled <b>source</b> used for caption thumbnail frames.</summary>
    public const long MaxSourceVideoBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>One chunk per request.</summary>
    private const int VideoChunkBytes = 8 * 1024 * 1024;

    /// <summary>File extensions the server accepts for encoded social videos, with content types.</summary>
    public static readonly IReadOnlyDictionary<string, string> VideoContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [".mp4"] = "video/mp4",
        [".mov"] = "video/quicktime",
        [".webm"] = "video/webm",
        [".m4v"] = "video/x-m4v",
    };

    /// <summary>
    /// Used for every request. It may belong to the caller, so Dispose releases it only when
    /// _ownsHttpClient is true.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Set once in the constructor: true only when no client was passed in and this instance built
    /// its own.
    /// </summary>
    private readonly bool _ownsHttpClient;
    /// <summary>
    /// Stored without checks and added as the key header on each request, so a wrong key only shows
    /// up when the server rejects a call.
    /// </summary>
    private readonly string _apiKey;
    /// <summary>
    /// Each endpoint name is resolved against this address. A caller-supplied base whose path ends
    /// in /admin without a trailing slash would resolve whoami.php beside admin rather than inside
    /// it.
    /// </summary>
    private readonly Uri _baseUrl;

    /// <summary>
    /// <paramref name="baseUrl"/> is the admin API's base — every endpoint this client calls is
    /// resolved relative to it. Defaults to the built-in server address.
    /// </summary>
    public AdminApiClient(string apiKey, HttpClient? httpClient = null, Uri? baseUrl = null)
    {
        _apiKey = apiKey;
        // With no client supplied, one is built over a plain HttpClientHandler wrapped in
        // NetworkErrorHandler. The ownership flag set next depends on this branch having run.
        _http = httpClient ?? new HttpClient(new NetworkErrorHandler(new HttpClientHandler()));
        _ownsHttpClient = httpClient is null;
        // A null baseUrl falls back to the built-in address. A supplied one is used as given, so
        // its trailing slash is the caller's responsibility.
        _baseUrl = baseUrl ?? DefaultBaseUrl;
    }

    // ------------------------------------------------------------- auth & lookups

    /// <summary>The key's user, role and rights — the <c>whoami.php</c> endpoint.</summary>
    public async Task<AdminUserInfo> WhoAmIAsync(CancellationToken ct = default)
    {
        // The endpoint name passed to ReadAsync only labels error messages. The request URI is
        // built separately, so a renamed endpoint has to be changed in both places.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "whoami.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // ReadAsync throws before this method maps anything, so a failed or unparseable reply
        // never produces a partial AdminUserInfo.
        var body = await ReadAsync<WhoAmIResponse>(response, "whoami.php", ct);
        // Missing strings become empty and missing rights become an empty dictionary, so callers
        // never get null from this result. Id stays 0 if the reply leaves it out.
        return new AdminUserInfo { Id = body.Id, Email = body.Email ?? "", Role = body.Role ?? "", FullName = body.FullName ?? "", Rights = body.Rights ?? new() };
    }

    /// <summary>The support hosts visible to this account.</summary>
    public async Task<IReadOnlyList<SupportHost>> ListSupportHostsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "fd-support-hosts.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListSupportHostsResponse>(response, "fd-support-hosts.php", ct);
        // A successful reply without a hosts key gives an empty list rather than null. The other
        // list methods follow the same rule with their own key.
        return body.Hosts ?? [];
    }

    /// <summary>The support session log, up to <paramref name="limit"/> entries.</summary>
    public async Task<IReadOnlyList<SupportLogEntry>> ListSupportLogAsync(int limit = 100, CancellationToken ct = default)
    {
        // limit goes into the query string unchecked, so zero or negative values reach the server
        // as they are. It is an int, so no escaping is needed.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, $"fd-support-log.php?limit={limit}"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The error label leaves out the query string, so failures read the same whatever the
        // limit.
        var body = await ReadAsync<ListSupportLogResponse>(response, "fd-support-log.php", ct);
        return body.Entries ?? [];
    }

    /// <summary>Starts a support session and returns the connection details the server hands back.</summary>
    public async Task<SupportConnectInfo> ConnectSupportHostAsync(string clientId, CancellationToken ct = default)
    {
        // The body is serialized inline rather than through JsonContent, but with the same
        // options, so client_id is sent exactly as written.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "fd-support-connect.php"))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { client_id = clientId }, JsonOptions), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ConnectSupportResponse>(response, "fd-support-connect.php", ct);
        // Missing connection fields come back as empty strings, never null, so callers should test
        // Secret or RemoteId for emptiness.
        return new SupportConnectInfo { Machine = body.Machine ?? "", RemoteId = body.RemoteId ?? "", Secret = body.Secret ?? "" };
    }

    /// <summary>All account management roles.</summary>
    public async Task<IReadOnlyList<AdminRole>> ListRolesAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-roles.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListRolesResponse>(response, "list-roles.php", ct);
        // A missing roles key gives an empty list.
        return body.Roles ?? [];
    }

    /// <summary>Creates a role (<paramref name="id"/> null) or saves an existing one's name and rights; returns its id.</summary>
    public async Task<int> SaveRoleAsync(int? id, string name, IReadOnlyDictionary<string, string> rights, CancellationToken ct = default)
    {
        // The anonymous payload always includes id. A null id is written as JSON null, because the
        // options set no ignore condition. rights is serialized as a JSON object of string pairs.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "save-role.php")) { Content = JsonContent(new { id, name, rights }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The reply only needs success and id, so it is read through the id-only
        // CreateSongResponse envelope, which genre, theme and email-group saves also use. Id is 0
        // if the key is absent.
        var body = await ReadAsync<CreateSongResponse>(response, "save-role.php", ct);
        return body.Id;
    }

    /// <summary>Deletes a role.</summary>
    public async Task DeleteRoleAsync(int id, CancellationToken ct = default)
    {
        // Calls that return nothing still go through ReadAsync, so a success false reply or an
        // unparseable body throws. The parsed envelope is then discarded.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-role.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-role.php", ct);
    }

    /// <summary>All songs; <paramref name="statusFilter"/>/<paramref name="activeFilter"/> narrow it server-side.</summary>
    public async Task<IReadOnlyList<AdminSongRecord>> ListSongsAsync(string? statusFilter = null, bool? activeFilter = null, CancellationToken ct = default)
    {
        var query = new List<string>();
        // The status value is escaped, so spaces or ampersands in it cannot split the query.
        if (statusFilter != null) query.Add("status=" + Uri.EscapeDataString(statusFilter));
        // A bool filter becomes 1 or 0, not true or false. For example, status "live" with
        // activeFilter false gives list-songs.php?status=live&active=0.
        if (activeFilter is { } active) query.Add("active=" + (active ? 1 : 0));
        // The filters are joined with ampersands behind a single question mark. With both filters
        // null the path is the bare endpoint name.
        string path = "list-songs.php" + (query.Count > 0 ? "?" + string.Join('&', query) : "");
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, path));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The label stays the bare endpoint name whatever filters were applied.
        var body = await ReadAsync<ListSongsResponse>(response, "list-songs.php", ct);
        return body.Songs ?? [];
    }

    /// <summary>The shared genre pool.</summary>
    public async Task<IReadOnlyList<AdminGenre>> ListGenresAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-genres.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListGenresResponse>(response, "list-genres.php", ct);
        // A missing genres key gives an empty list.
        return body.Genres ?? [];
    }

    // ----------------------------------------------------------------- themes

    /// <summary>The filename of the default theme logo, as last reported by the server.</summary>
    public string? DefaultThemeLogoFile { get; private set; }

    /// <summary>Full URL of the current default theme logo.</summary>
    public string? DefaultThemeLogoUrl => AdminTheme.LogoUrlFor(DefaultThemeLogoFile);

    /// <summary>All themes; also refreshes the current default logo.</summary>
    public async Task<IReadOnlyList<AdminTheme>> ListThemesAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-themes.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListThemesResponse>(response, "list-themes.php", ct);
        // Overwritten on every successful list, including with null when the reply has no default
        // logo, so DefaultThemeLogoUrl follows the latest reply. The cache is left as it was if
        // ReadAsync throws.
        DefaultThemeLogoFile = body.DefaultLogoFile;
        return body.Themes ?? [];
    }

    /// <summary>Adds a song (null arguments let the server defaults apply); returns its id.</summary>
    public async Task<int> CreateSongAsync(string artist, string trackName, string? priority = null, string? spotifyTrackId = null,
        string? status = null, string? licensingInfo = null, int? energyLevel = null, int? releaseYear = null, string? notes = null,
        IReadOnlyList<int>? genreIds = null, IReadOnlyList<int>? themeIds = null, CancellationToken ct = default)
    {
        // Unlike UpdateSongAsync, this anonymous payload always carries every key, with JSON null
        // for each optional argument left unset. Genre and theme id lists become JSON arrays.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-song.php"))
        {
            Content = JsonContent(new { artist, track_name = trackName, priority, spotify_track_id = spotifyTrackId,
                status, licensing_info = licensingInfo, energy_level = energyLevel, release_year = releaseYear, notes, genre_ids = genreIds, theme_ids = themeIds }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The new song's id is read from the id-only envelope and is 0 if the reply omits it.
        var body = await ReadAsync<CreateSongResponse>(response, "create-song.php", ct);
        return body.Id;
    }

    /// <summary>Changes any subset of a song's editable fields (only non-null arguments are sent).</summary>
    public async Task UpdateSongAsync(int id, string? artist = null, string? trackName = null, string? priority = null, string? status = null,
        bool? isActive = null, string? spotifyTrackId = null, string? licensingInfo = null, int? energyLevel = null, int? releaseYear = null,
        string? notes = null, IReadOnlyList<int>? genreIds = null, IReadOnlyList<int>? themeIds = null, int? durationSecs = null, CancellationToken ct = default)
    {
        // A dictionary is used so a key is present only when its argument is non-null. An
        // anonymous object would write every member, nulls included. id is always present. The
        // naming policy does not rename dictionary keys, so each key is written here in its final
        // snake_case form.
        var payload = new Dictionary<string, object?> { ["id"] = id };
        // duration_secs can be set here but has no parameter in CreateSongAsync.
        if (durationSecs is { } dur) payload["duration_secs"] = dur;
        if (artist != null) payload["artist"] = artist;
        if (trackName != null) payload["track_name"] = trackName;
        if (priority != null) payload["priority"] = priority;
        if (status != null) payload["status"] = status;
        // is_active goes out as 1 or 0, not as a JSON boolean, the same encoding as the active
        // filter in ListSongsAsync.
        if (isActive is { } active) payload["is_active"] = active ? 1 : 0;
        if (spotifyTrackId != null) payload["spotify_track_id"] = spotifyTrackId;
        if (licensingInfo != null) payload["licensing_info"] = licensingInfo;
        if (energyLevel is { } energy) payload["energy_level"] = energy;
        if (releaseYear is { } year) payload["release_year"] = year;
        if (notes != null) payload["notes"] = notes;
        // An empty list still sends the key with an empty array, which is different from passing
        // null, where the key is left out.
        if (genreIds != null) payload["genre_ids"] = genreIds;
        if (themeIds != null) payload["theme_ids"] = themeIds;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-song.php"))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The updated flag in the reply is not read. Only success is checked.
        await ReadAsync<UpdatedResponse>(response, "update-song.php", ct);
    }

    /// <summary>Uploads a logo for one theme; returns the new filename.</summary>
    public async Task<string> UploadThemeLogoAsync(int themeId, string imagePath, CancellationToken ct = default)
    {
        // All checks run before any network call. The extension lookup ignores case, so .PNG
        // matches. A missing or unknown extension throws with a message fit to show.
        string extension = Path.GetExtension(imagePath);
        if (!LogoContentTypes.TryGetValue(extension, out var contentType))
            throw new SongLibraryException("A logo must be a PNG, JPEG, GIF or WebP image.");
        // The whole file is read into memory before the size check, so the limit applies to the
        // exact byte count. A file of 5,242,880 bytes passes, and one byte more throws.
        byte[] bytes = await File.ReadAllBytesAsync(imagePath, ct);
        if (bytes.Length > MaxLogoBytes) throw new SongLibraryException("That image is too large (5 MB at most).");
        using var fileContent = new ByteArrayContent(bytes);
        // The content type comes from the extension table, not from the file's contents.
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // theme_id is formatted with the invariant culture so the digits stay plain in any locale.
        // The file part is named logo and carries the local file name.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(themeId.ToString(CultureInfo.InvariantCulture)), "theme_id" },
            { fileContent, "logo", Path.GetFileName(imagePath) },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "upload-theme-logo.php")) { Content = form };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<UploadThemeLogoResponse>(response, "upload-theme-logo.php", ct);
        // A reply without logo_file gives an empty string rather than null.
        return body.LogoFile ?? "";
    }

    /// <summary>Replaces the default theme logo; returns the new filename.</summary>
    public async Task<string> UploadDefaultThemeLogoAsync(string imagePath, CancellationToken ct = default)
    {
        string extension = Path.GetExtension(imagePath);
        // Uses the same extension table and error text as the per-theme upload.
        if (!LogoContentTypes.TryGetValue(extension, out var contentType))
            throw new SongLibraryException("A logo must be a PNG, JPEG, GIF or WebP image.");
        byte[] bytes = await File.ReadAllBytesAsync(imagePath, ct);
        if (bytes.Length > MaxLogoBytes) throw new SongLibraryException("That image is too large (5 MB at most).");
        using var fileContent = new ByteArrayContent(bytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // There is no theme_id field: choosing this endpoint is what marks the upload as the
        // default logo.
        using var form = new MultipartFormDataContent { { fileContent, "logo", Path.GetFileName(imagePath) } };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "upload-default-theme-logo.php")) { Content = form };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<UploadThemeLogoResponse>(response, "upload-default-theme-logo.php", ct);
        // The cache is updated from the reply before returning, so DefaultThemeLogoUrl reflects
        // the upload without a fresh ListThemesAsync call. If the reply has no filename, the cache
        // becomes null while the return value is an empty string.
        DefaultThemeLogoFile = body.LogoFile;
        return body.LogoFile ?? "";
    }

    /// <summary>Uploads the animated logo for one theme (PNG, JPEG, GIF or WebP); returns the new filename.</summary>
    public async Task<string> UploadThemeAnimatedLogoAsync(int themeId, string imagePath, CancellationToken ct = default)
    {
        string extension = Path.GetExtension(imagePath);
        // Animated logos accept the same extensions as static ones, so the same table is used.
        if (!LogoContentTypes.TryGetValue(extension, out var contentType))
            throw new SongLibraryException("An animated logo must be a PNG, JPEG, GIF or WebP image.");
        byte[] bytes = await File.ReadAllBytesAsync(imagePath, ct);
        // Same type table as static logos but a 10 MB ceiling: 10,485,760 bytes pass, and one byte
        // more throws.
        if (bytes.Length > MaxAnimatedLogoBytes) throw new SongLibraryException("That image is too large (10 MB at most).");
        using var fileContent = new ByteArrayContent(bytes);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        // The form has the same shape as the static per-theme upload. Only the endpoint
        // distinguishes the two.
        using var form = new MultipartFormDataContent
        {
            { new StringContent(themeId.ToString(CultureInfo.InvariantCulture)), "theme_id" },
            { fileContent, "logo", Path.GetFileName(imagePath) },
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "upload-theme-animated-logo.php")) { Content = form };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // This reply carries the name under animated_logo_file, a different key from the static
        // logo reply, so it has its own envelope.
        var body = await ReadAsync<UploadThemeAnimatedLogoResponse>(response, "upload-theme-animated-logo.php", ct);
        return body.AnimatedLogoFile ?? "";
    }

    // ----------------------------------------------------------- social videos

    /// <summary>All social videos.</summary>
    public async Task<IReadOnlyList<AdminSocialVideo>> ListSocialVideosAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-social-videos.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListSocialVideosResponse>(response, "list-social-videos.php", ct);
        // A missing videos key gives an empty list.
        return body.Videos ?? [];
    }

    /// <summary>Client-side pre-flight for a video file (extension + size), throwing a message fit to show.</summary>
    private static void ValidateVideoFile(string? path)
    {
        // A null path means the slot is unused, so it passes silently. Callers decide for
        // themselves whether a file is required.
        if (path is null) return;
        // The extension check uses the case-insensitive keys of VideoContentTypes. The mapped
        // content type is not used, because chunks are always sent as octet-stream.
        if (!VideoContentTypes.ContainsKey(Path.GetExtension(path)))
            throw new SongLibraryException("A video must be an MP4, MOV, WebM or M4V file.");
        // FileInfo.Length throws FileNotFoundException for a missing file, so a bad path fails
        // here, before any upload starts. The ceiling is 419,430,400 bytes.
        if (new FileInfo(path).Length > MaxVideoBytes)
            throw new SongLibraryException("That video is too large (400 MB at most).");
    }

    /// <summary>
    /// Streams one file through upload-video-chunk.php 8 MB at a time, checking every chunk's
    /// response so a rejected chunk throws. Returns the token tying the chunks together.
    /// </summary>
    private async Task<string> UploadVideoChunksAsync(string path, Action<long> onBytesSent, CancellationToken ct)
    {
        // A new 32-hex-digit token for each file. Every chunk carries it, and the caller later
        // sends it to the create or slot endpoint to refer to the uploaded file.
        var token = Guid.NewGuid().ToString("N");
        // The chunk count is fixed from the length measured here, before the file is opened.
        long total = new FileInfo(path).Length;
        // Ceiling division. A 20 MB file of 20,971,520 bytes gives (20,971,520 + 8,388,607) /
        // 8,388,608 = 3 chunks of 8, 8 and 4 MB. Math.Max makes an empty file still send one empty
        // chunk, so a token is always produced.
        int totalChunks = Math.Max(1, (int)((total + VideoChunkBytes - 1) / VideoChunkBytes));
        await using var stream = File.OpenRead(path);
        // One buffer is reused for every chunk. That works because each request is fully sent and
        // answered before the next read overwrites the buffer.
        var buffer = new byte[VideoChunkBytes];
        for (int index = 0; index < totalChunks; index++)
        {
            // ReadFullyAsync fills the buffer unless the stream ends, so every chunk except the
            // last is exactly 8 MB.
            int read = await ReadFullyAsync(stream, buffer, ct);
            // A full read sends the buffer itself without copying. A short last read sends a copy
            // of just the bytes read, made by the range slice.
            using var chunkContent = new ByteArrayContent(read == buffer.Length ? buffer : buffer[..read]);
            chunkContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            // Each form carries the token, the zero-based index and the total count. The chunk
            // part's file name is the constant "chunk"; the real file name is sent only in the
            // later assignment request.
            using var form = new MultipartFormDataContent
            {
                { new StringContent(token), "upload_token" },
                { new StringContent(index.ToString(CultureInfo.InvariantCulture)), "chunk_index" },
                { new StringContent(totalChunks.ToString(CultureInfo.InvariantCulture)), "total_chunks" },
                { chunkContent, "chunk", "chunk" },
            };
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "upload-video-chunk.php")) { Content = form };
            request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
            using var response = await _http.SendAsync(request, ct);
            // Each chunk's reply is checked before the next read, so a rejected chunk stops the
            // upload with the server's message and no token is returned.
            await ReadAsync<UpdatedResponse>(response, "upload-video-chunk.php", ct);
            // Progress is reported only after the server accepts a chunk, and counts the bytes
            // actually sent in it.
            onBytesSent(read);
        }
        // The same token covers all chunks of this file. A second file gets its own token from a
        // separate call.
        return token;
    }

    /// <summary>stream.Read may legally return fewer bytes than asked; the last chunk needs the whole remainder.</summary>
    private static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        // Counts bytes placed in the buffer across several reads.
        int total = 0;
        while (total < buffer.Length)
        {
            // Each read fills the unfilled tail of the buffer, so short reads add up in place.
            int read = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), ct);
            // Zero bytes means end of stream, and the partial total is returned: 4,194,304 for the
            // last chunk of a 20 MB file, or 0 for an empty one.
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// Adds a video for a song, uploading any present file — at least one of the three is required.
    /// <paramref name="progress"/> reports fraction-of-all-bytes-uploaded across however many files are present.
    /// </summary>
    public async Task<int> CreateSocialVideoAsync(int songId, string? fullVideoPath, string? socialVideoPath,
        IProgress<double>? progress = null, CancellationToken ct = default, string? instagramVideoPath = null)
    {
        // Checked before validation, so a call with no files fails without touching the disk.
        if (fullVideoPath is null && socialVideoPath is null && instagramVideoPath is null)
            throw new SongLibraryException("Add at least one video (Full Video, Facebook or Instagram).");
        // All present files are validated before any upload, so a bad third file fails without
        // first spending time on the other two.
        ValidateVideoFile(fullVideoPath);
        ValidateVideoFile(socialVideoPath);
        ValidateVideoFile(instagramVideoPath);
        // Total size of the files that are present. With a 100 MB full video and a 50 MB social
        // cut, progress reads about 0.67 once the first finishes.
        long totalBytes = (fullVideoPath is null ? 0 : new FileInfo(fullVideoPath).Length) + (socialVideoPath is null ? 0 : new FileInfo(socialVideoPath).Length) + (instagramVideoPath is null ? 0 : new FileInfo(instagramVideoPath).Length);
        long sentSoFar = 0;
        // The local function captures sentSoFar, which adds up across all uploads. Min(1, …) caps
        // the fraction at 1. A zero total, when every present file is empty, reports 1.
        void OnBytes(long delta) { sentSoFar += delta; progress?.Report(totalBytes > 0 ? Math.Min(1, (double)sentSoFar / totalBytes) : 1); }

        // Chunks first, assignment last, so no half-assigned row is ever created.
        string? fullToken = fullVideoPath is null ? null : await UploadVideoChunksAsync(fullVideoPath, OnBytes, ct);
        // The uploads run one after another, never at once. That keeps the shared counter
        // consistent and the order fixed: full, then social, then Instagram.
        string? socialToken = socialVideoPath is null ? null : await UploadVideoChunksAsync(socialVideoPath, OnBytes, ct);
        string? instagramToken = instagramVideoPath is null ? null : await UploadVideoChunksAsync(instagramVideoPath, OnBytes, ct);

        // A filename is taken from the local path only for slots that got a token. Absent slots
        // send null for both token and filename.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-social-video.php"))
        {
            Content = JsonContent(new { song_id = songId, full_upload_token = fullToken, full_filename = fullToken is null ? null : Path.GetFileName(fullVideoPath),
                social_upload_token = socialToken, social_filename = socialToken is null ? null : Path.GetFileName(socialVideoPath),
                instagram_upload_token = instagramToken, instagram_filename = instagramToken is null ? null : Path.GetFileName(instagramVideoPath) }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // If this request fails, the uploaded chunks are already on the server but no video row
        // names their tokens.
        var body = await ReadAsync<CreateSocialVideoResponse>(response, "create-social-video.php", ct);
        // The final 1 is reported only after the row is created. The byte count alone can reach 1
        // while the assignment request is still running.
        progress?.Report(1);
        return body.Id;
    }

    /// <summary>
    /// Uploads one slot's file for an existing video, replacing any file already there. Returns the
    /// new filename. Uses the same chunked-upload path as a new video.
    /// </summary>
    public async Task<string> UploadSocialVideoSlotAsync(int id, string slot, string videoPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The single file is validated before its length is read below.
        ValidateVideoFile(videoPath);
        long totalBytes = new FileInfo(videoPath).Length;
        long sentSoFar = 0;
        // The lambda keeps the running total for this one file, so progress goes from 0 to 1 over
        // its chunks.
        var token = await UploadVideoChunksAsync(videoPath, delta =>
        {
            sentSoFar += delta;
            progress?.Report(totalBytes > 0 ? Math.Min(1, (double)sentSoFar / totalBytes) : 1);
        }, ct);
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "upload-social-video-slot.php"))
        {
            Content = JsonContent(new { id, slot, upload_token = token, filename = Path.GetFileName(videoPath) }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<UploadSocialVideoSlotResponse>(response, "upload-social-video-slot.php", ct);
        // Reported again after the slot request succeeds. The byte count may already have reached
        // 1 during the upload.
        progress?.Report(1);
        // A missing video_file key gives an empty string.
        return body.VideoFile ?? "";
    }

    /// <summary>Removes a social video.</summary>
    public async Task DeleteSocialVideoAsync(int id, CancellationToken ct = default)
    {
        // Only id is sent. A reply without success set throws through ReadAsync.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-social-video.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-social-video.php", ct);
    }

    // ----------------------------------------------------------- registrations

    /// <summary>Self-serve sign-up requests.</summary>
    public async Task<IReadOnlyList<RegistrationRequest>> ListRegistrationRequestsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-registrations.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListRegistrationsResponse>(response, "list-registrations.php", ct);
        // A missing requests key gives an empty list.
        return body.Requests ?? [];
    }

    /// <summary>Approves a pending request and reports the new user and whether the email went out.</summary>
    public async Task<RegistrationApproval> ApproveRegistrationAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "approve-registration.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ApproveRegistrationResponse>(response, "approve-registration.php", ct);
        // The reply is copied position by position into RegistrationApproval. Missing addresses
        // become empty strings, while EmailError stays nullable and passes through as null when
        // absent.
        return new RegistrationApproval(body.UserId, body.EmailSent, body.EmailError, body.SentTo ?? "", body.IntendedFor ?? "", body.Redirected);
    }

    /// <summary>Refuses a pending request.</summary>
    public async Task DenyRegistrationAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "deny-registration.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // Deny and delete differ only in endpoint. Both send just the id and check success.
        await ReadAsync<UpdatedResponse>(response, "deny-registration.php", ct);
    }

    /// <summary>Deletes a request row.</summary>
    public async Task DeleteRegistrationAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-registration.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-registration.php", ct);
    }

    // ------------------------------------------------------------ training videos

    /// <summary>File extensions accepted as a training video's custom poster image.</summary>
    public static readonly IReadOnlyCollection<string> PosterExtensions = [".jpg", ".jpeg", ".png", ".webp"];

    /// <summary>Upload ceiling for one poster image.</summary>
    public const long MaxPosterBytes = 8L * 1024 * 1024;

    /// <summary>
    /// PosterExtensions is a plain collection, not a case-insensitive dictionary, so the extension
    /// is lowercased before the lookup: .JPG becomes .jpg and passes. A null path passes, which
    /// keeps the poster optional. The ceiling is 8,388,608 bytes.
    /// </summary>
    private static void ValidatePosterFile(string? path)
    {
        if (path is null) return;
        if (!PosterExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
            throw new SongLibraryException("A poster frame must be a JPG, PNG or WebP image.");
        if (new FileInfo(path).Length > MaxPosterBytes)
            throw new SongLibraryException("That poster frame is too large (8 MB at most).");
    }

    /// <summary>
    /// Fetches the training library. A missing videos key gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<TrainingVideo>> ListTrainingVideosAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-training-videos.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListTrainingVideosResponse>(response, "list-training-videos.php", ct);
        return body.Videos ?? [];
    }

    /// <summary>Uploads the video (chunked) and optional poster, then creates the library row.</summary>
    public async Task<int> CreateTrainingVideoAsync(string title, string category, string description, string? videoPath, string? posterPath,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // A blank or whitespace-only title is rejected before any file work. The title is trimmed
        // when sent.
        if (string.IsNullOrWhiteSpace(title)) throw new SongLibraryException("A lesson name is required.");
        // Both files are validated before either upload starts.
        ValidateVideoFile(videoPath);
        ValidatePosterFile(posterPath);
        // Files go up first, and the row is created only after every chunk has been accepted, so a
        // failed upload leaves no library row.
        var (videoToken, posterToken) = await UploadTrainingFilesAsync(videoPath, posterPath, progress, ct);

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-training-video.php"))
        {
            Content = JsonContent(new { title = title.Trim(), category, description = description.Trim(),
                video_upload_token = videoToken, video_filename = Path.GetFileName(videoPath),
                poster_upload_token = posterToken, poster_filename = posterToken is null ? null : Path.GetFileName(posterPath) }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The reply only carries an id, so it reuses the social-video creation envelope.
        var body = await ReadAsync<CreateSocialVideoResponse>(response, "create-training-video.php", ct);
        progress?.Report(1);
        return body.Id;
    }

    /// <summary>Metadata can change alone (no files); a non-null file path swaps in a new file.</summary>
    public async Task UpdateTrainingVideoAsync(int id, string title, string category, string description,
        string? videoPath = null, string? posterPath = null, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The same title rule as creation applies even when only files change.
        if (string.IsNullOrWhiteSpace(title)) throw new SongLibraryException("A lesson name is required.");
        ValidateVideoFile(videoPath);
        ValidatePosterFile(posterPath);
        // With both paths null, no chunks are sent and only the metadata request goes out.
        // Progress then jumps straight to 1 after it.
        var (videoToken, posterToken) = await UploadTrainingFilesAsync(videoPath, posterPath, progress, ct);

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-training-video.php"))
        {
            Content = JsonContent(new { id, title = title.Trim(), category, description = description.Trim(),
                video_upload_token = videoToken, video_filename = videoToken is null ? null : Path.GetFileName(videoPath),
                poster_upload_token = posterToken, poster_filename = posterToken is null ? null : Path.GetFileName(posterPath) }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-training-video.php", ct);
        progress?.Report(1);
    }

    /// <summary>Sends the full ordering of training videos (ids in display order).</summary>
    public async Task ReorderTrainingVideosAsync(IEnumerable<int> idsInOrder, CancellationToken ct = default)
    {
        // ToList enumerates the sequence exactly once before serializing. The whole order is sent,
        // not just the moved items.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "reorder-training-videos.php"))
        {
            Content = JsonContent(new { ids = idsInOrder.ToList() }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "reorder-training-videos.php", ct);
    }

    /// <summary>
    /// Removes one training video by id. Only the success flag of the reply is checked.
    /// </summary>
    public async Task DeleteTrainingVideoAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-training-video.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-training-video.php", ct);
    }

    /// <summary>Poster first, then the video; progress stops at 0.99 until the row is saved.</summary>
    private async Task<(string? VideoToken, string? PosterToken)> UploadTrainingFilesAsync(
        string? videoPath, string? posterPath, IProgress<double>? progress, CancellationToken ct)
    {
        // Poster bytes count toward the same total as the video. A 2 MB poster with a 98 MB video
        // reads 0.02 once the poster is done.
        long totalBytes = (videoPath is null ? 0 : new FileInfo(videoPath).Length) + (posterPath is null ? 0 : new FileInfo(posterPath).Length);
        long sentSoFar = 0;
        // Capped at 0.99, not 1, so the bar cannot show complete before the create or update
        // request. A zero total reports 0.99 whenever a chunk is accepted, which happens even for
        // an empty file's single chunk.
        void Bytes(long delta) { sentSoFar += delta; progress?.Report(totalBytes > 0 ? Math.Min(0.99, (double)sentSoFar / totalBytes) : 0.99); }

        // The poster goes through the video chunk endpoint too; its checks happen earlier in
        // ValidatePosterFile. The poster is uploaded first and the video second.
        string? posterToken = posterPath is null ? null : await UploadVideoChunksAsync(posterPath, Bytes, ct);
        string? videoToken = videoPath is null ? null : await UploadVideoChunksAsync(videoPath, Bytes, ct);
        // Either token is null when its path was null, and the callers turn that into null fields
        // in their payloads.
        return (videoToken, posterToken);
    }

    // ----------------------------------------------------------- song download

    /// <summary>
    /// Downloads a song's audio package. A JSON reply is an error and comes back as
    /// <see cref="SongLibraryException"/> with the server's reason (flagged as an auth failure on 403).
    /// </summary>
    public async Task<DownloadedSongAudio> DownloadSongAudioAsync(int songId, CancellationToken ct = default)
    {
        // The song id is sent in a JSON body on a POST, not in the query string as the ZIP
        // download does.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "download-song-audio.php")) { Content = JsonContent(new { id = songId }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        // ResponseHeadersRead lets the content type be checked as soon as the headers arrive. The
        // body is still read in full below.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // A JSON content type means an error envelope instead of audio, whatever the status code.
        // Only the media type is compared, so a charset parameter does not matter.
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            string json = await response.Content.ReadAsStringAsync(ct);
            string? error = null;
            // A malformed JSON body is ignored on purpose, so the fallback message with the status
            // code is used instead, for example download-song-audio.php failed (500).
            try { error = JsonSerializer.Deserialize<UpdatedResponse>(json, JsonOptions)?.Error; } catch (JsonException) { }
            // The second argument is true only when the status is 403.
            throw new SongLibraryException(error ?? $"download-song-audio.php failed ({(int)response.StatusCode})", response.StatusCode == HttpStatusCode.Forbidden);
        }
        // A non-JSON failure, such as an HTML error page with status 500, throws
        // HttpRequestException here rather than SongLibraryException.
        response.EnsureSuccessStatusCode();
        // Only an explicit X-ZALNOLIN-Encrypted: 0 marks the unencrypted flavour.
        bool isEncrypted = !response.Headers.TryGetValues("X-ZALNOLIN-Encrypted", out var encryptedValues) || encryptedValues.FirstOrDefault() != "0";
        // The extended, already decoded filename parameter is preferred. Otherwise the plain
        // filename is used with its surrounding quotes trimmed. If both are absent, the name is
        // null.
        string? fileName = response.Content.Headers.ContentDisposition?.FileNameStar
            ?? response.Content.Headers.ContentDisposition?.FileName?.Trim('"');
        // The whole package is buffered in memory before the result is built.
        return new DownloadedSongAudio(await response.Content.ReadAsByteArrayAsync(ct), isEncrypted, fileName);
    }

    // ----------------------------------------------------------- playlist verbs

    /// <summary>The library song manifest, with deleted songs filtered out client-side.</summary>
    public async Task<IReadOnlyList<LibrarySongRef>> GetLibrarySongsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "fd-songs-manifest.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<LibrarySongsResponse>(response, "fd-songs-manifest.php", ct);
        // Deleted entries are filtered out here, so callers never see them. A missing songs key
        // gives an empty list.
        return (body.Songs ?? []).Where(s => !s.Deleted).ToList();
    }

    /// <summary>Every song's admin note.</summary>
    public async Task<IReadOnlyList<SongNoteEntry>> ListSongNotesAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-song-notes.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SongNotesResponse>(response, "list-song-notes.php", ct);
        return body.Songs ?? [];
    }

    /// <summary>Saves one song's admin note; returns the server's timestamp for it.</summary>
    public async Task<string> SaveSongNoteAsync(int songId, string note, CancellationToken ct = default)
    {
        // The note is sent as given, including an empty string.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "save-song-note.php")) { Content = JsonContent(new { song_id = songId, note }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SaveSongNoteResponse>(response, "save-song-note.php", ct);
        // Returns the timestamp string exactly as the server formats it. No date parsing happens
        // here.
        return body.NotedAt!;
    }

    /// <summary>Every song's rating summary.</summary>
    public async Task<IReadOnlyList<SongRatingEntry>> ListSongRatingsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-song-ratings.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SongRatingsResponse>(response, "list-song-ratings.php", ct);
        return body.Songs ?? [];
    }

    /// <summary>
    /// Rates <paramref name="songId"/> with <paramref name="stars"/>; the result reports whether a
    /// vote already existed, the saved rating, the average and the vote count.
    /// </summary>
    public async Task<SongRatingResult> RateSongAsync(string songId, int stars, CancellationToken ct = default)
    {
        // songId is a string here, unlike the integer ids elsewhere. stars is sent as rating with
        // no range check.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "rate-song.php")) { Content = JsonContent(new { song_id = songId, rating = stars }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<RateSongResponse>(response, "rate-song.php", ct);
        // MyRating and Rating stay nullable in the result. Votes is 0 when the reply omits it.
        return new SongRatingResult(body.AlreadyVoted, body.MyRating, body.Rating, body.Votes);
    }

    /// <summary>
    /// Downloads the ZIP for one library song by id. A JSON reply is an error and comes back as
    /// <see cref="SongLibraryException"/> with the server's reason.
    /// </summary>
    public async Task<byte[]> DownloadLibrarySongZipAsync(string songId, CancellationToken ct = default)
    {
        // The song id is a string placed straight into the query, so it is escaped.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "fd-song-zip.php?song_id=" + Uri.EscapeDataString(songId)));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // Same JSON-means-error rule as the audio download, including the 403 flag.
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            string json = await response.Content.ReadAsStringAsync(ct);
            string? error = null;
            try { error = JsonSerializer.Deserialize<UpdatedResponse>(json, JsonOptions)?.Error; } catch (JsonException) { }
            throw new SongLibraryException(error ?? $"fd-song-zip.php failed ({(int)response.StatusCode})", response.StatusCode == HttpStatusCode.Forbidden);
        }
        // No response headers are inspected here. The ZIP is buffered whole and returned as bytes.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>The saved playlists with their songs.</summary>
    public async Task<IReadOnlyList<PlaylistRecord>> ListPlaylistsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-playlists.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListPlaylistsResponse>(response, "list-playlists.php", ct);
        // A missing playlists key gives an empty list.
        return body.Playlists ?? [];
    }

    /// <summary>One folder's songs, shaped as playlist song rows.</summary>
    public async Task<IReadOnlyList<PlaylistSongRecord>> ListFolderSongsAsync(string category, CancellationToken ct = default)
    {
        // The category is escaped before it goes into the query.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-folder-songs.php?category=" + Uri.EscapeDataString(category)));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListFolderSongsResponse>(response, "list-folder-songs.php", ct);
        return body.Songs ?? [];
    }

    /// <summary>Saves a playlist to the server; returns the file it wrote.</summary>
    public async Task<string> SavePlaylistAsync(string? date, string? theme, IEnumerable<PlaylistSongRecord> songs, string? existingFile = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "save-playlist.php"))
        {
            Content = JsonContent(new
            {
                date,
                theme,
                file = existingFile,
                songs = songs.Select(s => new { title = s.Title, path = s.Path, duration_secs = s.DurationSecs }).ToArray(),
            }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SavePlaylistResponse>(response, "save-playlist.php", ct);
        // Returns the file name the server reports, or an empty string if it is missing.
        return body.File ?? "";
    }

    /// <summary>Removes a song.</summary>
    public async Task DeleteSongAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-song.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-song.php", ct);
    }

    /// <summary>Sets a song's choreographer by email; a null email clears it.</summary>
    public async Task SetSongChoreographerAsync(int songId, string? email, CancellationToken ct = default)
    {
        // The anonymous payload always has the email key, so a null email goes out as JSON null.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "set-song-choreographer.php")) { Content = JsonContent(new { song_id = songId, email }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "set-song-choreographer.php", ct);
    }

    /// <summary>Creates an account directly; returns the new user's id.</summary>
    public async Task<int> CreateUserAsync(string firstName, string lastName, string email,
        string? phone = null, int? songLimit = null, string? userStatus = null, string? experienceLevel = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-user.php"))
        {
            Content = JsonContent(new { first_name = firstName, last_name = lastName, email, phone, song_limit = songLimit, user_status = userStatus, experience_level = experienceLevel }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<CreateUserResponse>(response, "create-user.php", ct);
        // The new user's id is 0 if the reply omits it.
        return body.Id;
    }

    /// <summary>All users.</summary>
    public async Task<IReadOnlyList<AdminUserRecord>> ListUsersAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-users.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListUsersResponse>(response, "list-users.php", ct);
        return body.Users ?? [];
    }

    /// <summary>Partial update — only the non-null fields are written; pass <paramref name="clearSongLimit"/> to remove the cap entirely.</summary>
    public async Task UpdateUserAsync(int id, string? firstName = null, string? lastName = null, string? email = null,
        string? phone = null, int? songLimit = null, bool clearSongLimit = false, string? userStatus = null,
        string? experienceLevel = null, CancellationToken ct = default)
    {
        // Only supplied fields are added to the dictionary, so a key that is left out means that
        // field is not sent.
        var payload = new Dictionary<string, object?> { ["id"] = id };
        if (firstName != null) payload["first_name"] = firstName;
        if (lastName != null) payload["last_name"] = lastName;
        if (email != null) payload["email"] = email;
        if (phone != null) payload["phone"] = phone;
        // clearSongLimit takes priority over songLimit and writes an explicit JSON null under
        // song_limit, the only way this method sends null. Passing clearSongLimit true with
        // songLimit 50 still clears.
        if (clearSongLimit) payload["song_limit"] = null;
        else if (songLimit is { } limit) payload["song_limit"] = limit;
        if (userStatus != null) payload["user_status"] = userStatus;
        if (experienceLevel != null) payload["experience_level"] = experienceLevel;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-user.php"))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // Only success is checked. The updated flag is not read.
        await ReadAsync<UpdatedResponse>(response, "update-user.php", ct);
    }

    /// <summary>Removes an account.</summary>
    public async Task DeleteUserAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-user.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-user.php", ct);
    }

    // ----------------------------------------------------------- share queue

    /// <param name="statusFilter">null = every status.</param>
    public async Task<IReadOnlyList<AdminSongRequest>> ListRequestsAsync(string? statusFilter = null, CancellationToken ct = default)
    {
        // A single optional filter, escaped. Null gives the bare endpoint name.
        string path = "list-requests.php" + (statusFilter != null ? "?status=" + Uri.EscapeDataString(statusFilter) : "");
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, path));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListRequestsResponse>(response, "list-requests.php", ct);
        return body.Requests ?? [];
    }

    /// <summary>The request status names.</summary>
    public async Task<IReadOnlyList<string>> ListRequestStatusesAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-request-statuses.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListRequestStatusesResponse>(response, "list-request-statuses.php", ct);
        // A missing statuses key gives an empty list.
        return body.Statuses ?? [];
    }

    /// <summary>The song status names.</summary>
    public async Task<IReadOnlyList<string>> ListSongStatusesAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-song-statuses.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // Song statuses use the request-status envelope, since both replies carry a statuses list.
        var body = await ReadAsync<ListRequestStatusesResponse>(response, "list-song-statuses.php", ct);
        return body.Statuses ?? [];
    }

    /// <summary>Sets a request's status.</summary>
    public async Task UpdateRequestStatusAsync(int id, string status, CancellationToken ct = default)
    {
        // The status string is sent unchecked. ListRequestStatusesAsync supplies the known names.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-request-status.php")) { Content = JsonContent(new { id, status }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-request-status.php", ct);
    }

    /// <summary>Reassigns a request to the account with the given email.</summary>
    public async Task ReassignRequestAsync(int id, string email, CancellationToken ct = default)
    {
        // The account is identified by email, not by user id.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "reassign-request.php")) { Content = JsonContent(new { id, email }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "reassign-request.php", ct);
    }

    /// <summary>Removes a request.</summary>
    public async Task DeleteRequestAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-request.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-request.php", ct);
    }

    // ----------------------------------------------------------- packages

    /// <summary>
    /// Uploads a package ZIP (optionally under another filename) and returns the stored
    /// package's id, hash, size and linked song.
    /// </summary>
    public async Task<CreatePackageResult> CreatePackageAsync(string zipFilePath, string? filenameOverride = null, CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        // The ZIP is streamed from disk rather than loaded into memory. The stream stays open
        // until the method returns, after the request has finished.
        await using var fileStream = File.OpenRead(zipFilePath);
        using var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        // Sent as application/zip under the local file name, whatever the override.
        content.Add(fileContent, "zipfile", Path.GetFileName(zipFilePath));
        // The override only adds a filename field. The file part keeps the local name.
        if (filenameOverride != null) content.Add(new StringContent(filenameOverride), "filename");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-package.php")) { Content = content };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<CreatePackageResponse>(response, "create-package.php", ct);
        // A missing sha256 becomes an empty string. LinkedSongId stays null when the reply has
        // none.
        return new CreatePackageResult { Id = body.Id, Sha256 = body.Sha256 ?? "", FileSize = body.FileSize, LinkedSongId = body.LinkedSongId };
    }

    /// <summary>
    /// Uploads a song's encrypted and unencrypted audio files; the result reports how many
    /// requests the server updated.
    /// </summary>
    public async Task<UploadSongAudioResult> UploadSongAudioAsync(int songId, byte[] encryptedBytes, byte[] unencryptedBytes, CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(songId.ToString()), "song_id");
        using var encryptedContent = new ByteArrayContent(encryptedBytes);
        encryptedContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // Both parts are octet-stream with fixed file names, because the caller supplies bytes
        // rather than files.
        content.Add(encryptedContent, "encrypted_file", "encrypted.mp3");
        using var unencryptedContent = new ByteArrayContent(unencryptedBytes);
        unencryptedContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        content.Add(unencryptedContent, "unencrypted_file", "unencrypted.mp3");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "upload-song-audio.php")) { Content = content };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<UploadSongAudioResponse>(response, "upload-song-audio.php", ct);
        // Only the updated-request count is returned. The stored file paths in the reply are not
        // passed on.
        return new UploadSongAudioResult { RequestsUpdated = body.RequestsUpdated };
    }

    /// <summary>Retires a package.</summary>
    public async Task RetirePackageAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "retire-package.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // Retire, unassign and delete each send only the id and check success.
        await ReadAsync<UpdatedResponse>(response, "retire-package.php", ct);
    }

    /// <summary>All packages regardless of assignment.</summary>
    public async Task<IReadOnlyList<AdminPackageRecord>> ListAllPackagesAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-all-packages.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListAllPackagesResponse>(response, "list-all-packages.php", ct);
        // A missing packages key gives an empty list.
        return body.Packages ?? [];
    }

    /// <summary>Assigns a package to the account with the given email.</summary>
    public async Task AssignPackageAsync(int id, string email, CancellationToken ct = default)
    {
        // Assignment targets an account by email.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "assign-package.php")) { Content = JsonContent(new { id, email }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "assign-package.php", ct);
    }

    /// <summary>Unassigns a package.</summary>
    public async Task UnassignPackageAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "unassign-package.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "unassign-package.php", ct);
    }

    /// <summary>Deletes a package.</summary>
    public async Task DeletePackageAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-package.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-package.php", ct);
    }

    /// <summary>Removes one shared song.</summary>
    public async Task DeleteSharedSongAsync(int id, CancellationToken ct = default)
    {
        // Removes one shared song by id.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-shared-song.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-shared-song.php", ct);
    }

    /// <summary>
    /// Fetches submitted songs. A missing songs key gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<SubmittedSongEntry>> ListSubmittedSongsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-submitted-songs.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListSubmittedSongsResponse>(response, "list-submitted-songs.php", ct);
        return body.Songs ?? [];
    }

    /// <summary>
    /// Uploads a song's production files, one per kind (<c>ProductionFolderName.FileKinds</c>).
    /// When files already exist and <paramref name="replace"/> is false, the result has
    /// <c>Exists</c> set and lists what the server already holds.
    /// </summary>
    public async Task<ProductionImportResult> ImportProductionSongAsync(int songId, IReadOnlyDictionary<string, string> files, bool replace = false, CancellationToken ct = default)
    {
        // The song id goes in a field named id, formatted with the invariant culture.
        using var form = new MultipartFormDataContent { { new StringContent(songId.ToString(CultureInfo.InvariantCulture)), "id" } };
        // replace is added only when true, as the string 1. When it is absent, the reply may come
        // back as exists instead of overwriting.
        if (replace) form.Add(new StringContent("1"), "replace");
        foreach (var (kind, path) in files)
        {
            // Each kind is checked against ProductionFolderName.FileKinds before its file is read.
            // An unknown kind throws before any request is sent.
            if (!ProductionFolderName.FileKinds.Contains(kind))
                throw new SongLibraryException($"Can't import a '{kind}' file.");
            // Each file is read whole, and its form part is named by its kind. The dictionary's
            // unique keys allow only one file per kind.
            var content = new ByteArrayContent(await File.ReadAllBytesAsync(path, ct));
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            form.Add(content, kind, Path.GetFileName(path));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "import-production-song.php")) { Content = form };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);

        // An "exists" reply is not a failure: it carries what the server already has for the overwrite prompt.
        string body = await response.Content.ReadAsStringAsync(ct);
        // ReadAsync cannot be used here because it throws on success false, and the exists reply
        // is success false.
        ImportProductionResponse? parsed;
        try
        {
            parsed = JsonSerializer.Deserialize<ImportProductionResponse>(body, JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new SongLibraryException($"import-production-song.php returned an unrecognized response ({(int)response.StatusCode}): {ex.Message}");
        }
        // Checked before the general failure test. Success false with exists true returns the
        // folder and the server's has list, with Complete false and Missing empty.
        if (parsed is { Success: false, Exists: true })
            return new ProductionImportResult(parsed.Folder ?? "", AlreadyExists: true, false, [], parsed.Has ?? []);
        // Any other success false, or a body of literal null, throws with the server's error or a
        // status-code fallback. This path never sets the 403 flag.
        if (parsed is null || !parsed.Success)
            throw new SongLibraryException(parsed?.Error ?? $"import-production-song.php failed ({(int)response.StatusCode})");
        // On success, Has is empty and Missing lists the kinds the server still lacks.
        return new ProductionImportResult(parsed.Folder ?? "", AlreadyExists: false, parsed.Complete, parsed.Missing ?? [], []);
    }

    /// <summary>A submission's feedback history.</summary>
    public async Task<IReadOnlyList<ShareFeedback>> GetSubmissionFeedbackAsync(int id, CancellationToken ct = default)
    {
        // id is an int, so it needs no escaping.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, $"list-submission-feedback.php?id={id}"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SubmissionFeedbackResponse>(response, "list-submission-feedback.php", ct);
        return body.Feedback ?? [];
    }

    /// <summary>Posts feedback on a submission.</summary>
    public async Task AddSubmissionFeedbackAsync(int id, string message, CancellationToken ct = default)
    {
        // The message text is sent as given.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "add-submission-feedback.php")) { Content = JsonContent(new { id, message }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "add-submission-feedback.php", ct);
    }

    /// <summary>Sets a submission's status.</summary>
    public async Task UpdateSubmissionStatusAsync(int id, string status, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-submission-status.php")) { Content = JsonContent(new { id, status }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-submission-status.php", ct);
    }

    /// <summary>
    /// Records the committee's decision on a song; a null <paramref name="decision"/> or
    /// <paramref name="notes"/> is left out of the request.
    /// </summary>
    public async Task UpdateCommitteeReviewAsync(int songId, string? decision = null, string? notes = null, CancellationToken ct = default)
    {
        // Only song_id is always sent. Null decision or notes keys are left out, so the method can
        // update either one alone.
        var payload = new Dictionary<string, object?> { ["song_id"] = songId };
        if (decision is not null) payload["decision"] = decision;
        if (notes is not null) payload["notes"] = notes;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-committee-review.php"))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-committee-review.php", ct);
    }

    /// <summary>The committee listen records.</summary>
    public async Task<IReadOnlyList<CommitteeListenEntry>> ListCommitteeListensAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-committee-listens.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListCommitteeListensResponse>(response, "list-committee-listens.php", ct);
        // A missing listens key gives an empty list.
        return body.Listens ?? [];
    }

    /// <summary>Marks a song as listened to by the signed-in committee member.</summary>
    public async Task MarkCommitteeListenedAsync(int songId, CancellationToken ct = default)
    {
        // Only the song id is sent. The listener is not a parameter.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "mark-committee-listened.php")) { Content = JsonContent(new { song_id = songId }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "mark-committee-listened.php", ct);
    }

    /// <summary>Uploads a package ZIP for a submitted song; returns the track name the server read.</summary>
    public async Task<string> ImportSubmittedSongAsync(int songId, string zipFilePath, CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new StringContent(songId.ToString()), "song_id");
        // Like CreatePackageAsync, the ZIP is streamed from disk and held open until the request
        // finishes.
        await using var fileStream = File.OpenRead(zipFilePath);
        using var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
        content.Add(fileContent, "zipfile", Path.GetFileName(zipFilePath));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "import-submitted-song.php")) { Content = content };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ImportSubmittedSongResponse>(response, "import-submitted-song.php", ct);
        // Only the track name from the reply is returned. Its id fields are not passed on.
        return body.TrackName ?? "";
    }

    /// <summary>Sets a submission's credited choreographer by email; a null email clears it.</summary>
    public async Task UpdateSubmissionChoreographerAsync(int id, string? email, CancellationToken ct = default)
    {
        // The email is always sent, as JSON null when it is null.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-submission-choreographer.php")) { Content = JsonContent(new { id, email }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-submission-choreographer.php", ct);
    }

    /// <summary>Approves a submission.</summary>
    public async Task ApproveSubmissionAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "approve-submission.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "approve-submission.php", ct);
    }

    /// <summary>Rejects a submission with an optional note.</summary>
    public async Task RejectSubmissionAsync(int id, string? note = null, CancellationToken ct = default)
    {
        // A null note is sent as JSON null.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "reject-submission.php")) { Content = JsonContent(new { id, note }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "reject-submission.php", ct);
    }

    /// <summary>
    /// Downloads a submitted song's zip and writes it to <paramref name="destinationPath"/>,
    /// creating the folder if needed; throws if the server answers with JSON instead of a zip.
    /// </summary>
    public async Task DownloadSubmissionAsync(int id, string destinationPath, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, $"download-submission.php?id={id}"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        // Headers only, so a JSON error can be detected before a large body is buffered.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            // ReadAsync throws the server's error when the envelope reports failure. If it reports
            // success, the next line still throws, since a JSON body is never a zip.
            await ReadAsync<UpdatedResponse>(response, "download-submission.php", ct);
            throw new SongLibraryException("download-submission.php returned JSON instead of a zip.");
        }
        // A non-JSON error status throws HttpRequestException before anything is written to disk.
        response.EnsureSuccessStatusCode();
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        // GetDirectoryName gives an empty string for a bare file name, so CreateDirectory runs
        // only when there is a folder to create. CreateDirectory does nothing for a folder that
        // already exists.
        string? dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Overwrites any existing file at the destination.
        await File.WriteAllBytesAsync(destinationPath, bytes, ct);
    }

    /// <summary>Removes a submitted song.</summary>
    public async Task RemoveSubmissionAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "remove-submission.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "remove-submission.php", ct);
    }

    /// <summary>
    /// Links package id to the song songId and checks only the success flag.
    /// </summary>
    public async Task RelinkPackageAsync(int id, int songId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "relink-package.php")) { Content = JsonContent(new { id, song_id = songId }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "relink-package.php", ct);
    }

    // ----------------------------------------------------------- email

    /// <summary>The server's SMTP settings. <c>HasPassword</c> reports whether one is stored — the password itself is never returned.</summary>
    public async Task<AdminMailSettings> GetMailSettingsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "get-mail-settings.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<MailSettingsResponse>(response, "get-mail-settings.php", ct);
        // Missing strings become empty. SmtpPort stays 0 if the reply omits it.
        return new AdminMailSettings { SmtpHost = body.SmtpHost ?? "", SmtpPort = body.SmtpPort, SmtpUsername = body.SmtpUsername ?? "", HasPassword = body.HasPassword, FromDisplayName = body.FromDisplayName ?? "", Enabled = body.Enabled, RedirectAllTo = body.RedirectAllTo ?? "" };
    }

    /// <summary>Saves the server's SMTP settings. A null/empty <paramref name="smtpPassword"/> is not sent, so the stored one is kept.</summary>
    public async Task UpdateMailSettingsAsync(string smtpHost, int smtpPort, string smtpUsername, string? smtpPassword, string fromDisplayName, bool enabled, string redirectAllTo = "", CancellationToken ct = default)
    {
        // Every setting except the password is always sent, so leaving redirectAllTo at its
        // default writes an empty string rather than keeping a stored value.
        var payload = new Dictionary<string, object?> { ["smtp_host"] = smtpHost, ["smtp_port"] = smtpPort, ["smtp_username"] = smtpUsername, ["from_display_name"] = fromDisplayName, ["enabled"] = enabled, ["redirect_all_to"] = redirectAllTo };
        // IsNullOrEmpty is used, so an empty password box is treated like null and the stored
        // password is kept.
        if (!string.IsNullOrEmpty(smtpPassword)) payload["smtp_password"] = smtpPassword;
        // JsonContent serializes the dictionary, so its keys go out exactly as written.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-mail-settings.php")) { Content = JsonContent(payload) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-mail-settings.php", ct);
    }

    /// <summary>
    /// Posts an empty JSON object, since the endpoint takes no fields, and returns the address the
    /// test was sent to, or an empty string.
    /// </summary>
    public async Task<string> SendTestEmailAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "send-test-email.php")) { Content = JsonContent(new { }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SendTestEmailResponse>(response, "send-test-email.php", ct);
        return body.SentTo ?? "";
    }

    /// <summary>The log of sent emails.</summary>
    public async Task<IReadOnlyList<SentEmailRecord>> ListSentEmailsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-sent-emails.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListSentEmailsResponse>(response, "list-sent-emails.php", ct);
        // A missing emails key gives an empty list.
        return body.Emails ?? [];
    }

    /// <summary>Every email group plus the users they can draw from.</summary>
    public async Task<EmailGroupsData> ListEmailGroupsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-email-groups.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListEmailGroupsResponse>(response, "list-email-groups.php", ct);
        // Groups and users come from one reply, and either list is empty when its key is missing.
        return new EmailGroupsData { Groups = body.Groups ?? [], Users = body.Users ?? [] };
    }

    /// <summary>
    /// Saves an email group's name, message and membership list. Returns the group's id.
    /// </summary>
    public async Task<int> SaveEmailGroupAsync(int id, string name, string subject, string message, IEnumerable<int> userIds, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "save-email-group.php"))
        {
            Content = JsonContent(new { id, name, subject, message, user_ids = userIds.ToArray() }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<CreateSongResponse>(response, "save-email-group.php", ct);
        return body.Id;
    }

    /// <summary>
    /// Deletes one email group by id. Only success is checked.
    /// </summary>
    public async Task DeleteEmailGroupAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-email-group.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-email-group.php", ct);
    }

    /// <summary>Sends a group's email with the given subject and message; returns how many it went to.</summary>
    public async Task<int> SendGroupEmailAsync(int id, string? subject, string? message, CancellationToken ct = default)
    {
        // A null subject or message is sent as JSON null.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "send-group-email.php")) { Content = JsonContent(new { id, subject, message }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SendGroupEmailResponse>(response, "send-group-email.php", ct);
        // sent_to is a recipient count here, not an address as in the test-email reply.
        return body.SentTo;
    }

    /// <summary>Sends one of the built-in groups by name; returns how many it went to.</summary>
    public async Task<int> SendStockGroupEmailAsync(string groupName, CancellationToken ct = default)
    {
        // Same endpoint as SendGroupEmailAsync, told apart by a name field in place of id.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "send-group-email.php")) { Content = JsonContent(new { name = groupName }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<SendGroupEmailResponse>(response, "send-group-email.php", ct);
        return body.SentTo;
    }

    /// <summary>Adds to the shared genre pool and hands back the new id.</summary>
    public async Task<int> CreateGenreAsync(string name, CancellationToken ct = default)
    {
        // The new genre's id comes from the shared id-only envelope.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-genre.php")) { Content = JsonContent(new { name }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<CreateSongResponse>(response, "create-genre.php", ct);
        return body.Id;
    }

    /// <summary>
    /// Creates a theme by name and returns its id from the shared id-only envelope.
    /// </summary>
    public async Task<int> CreateThemeAsync(string name, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "create-theme.php")) { Content = JsonContent(new { name }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<CreateSongResponse>(response, "create-theme.php", ct);
        return body.Id;
    }

    /// <summary>
    /// Renames genre id. Only success is checked.
    /// </summary>
    public async Task UpdateGenreAsync(int id, string name, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-genre.php")) { Content = JsonContent(new { id, name }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-genre.php", ct);
    }

    /// <summary>
    /// Deletes genre id. Only success is checked.
    /// </summary>
    public async Task DeleteGenreAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-genre.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-genre.php", ct);
    }

    /// <summary>
    /// Renames theme id. Only success is checked.
    /// </summary>
    public async Task UpdateThemeAsync(int id, string name, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-theme.php")) { Content = JsonContent(new { id, name }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-theme.php", ct);
    }

    /// <summary>
    /// Deletes theme id. Only success is checked.
    /// </summary>
    public async Task DeleteThemeAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-theme.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "delete-theme.php", ct);
    }

    /// <summary>
    /// Emails API key id and returns SentTo and IntendedFor separately, with Redirected taken from
    /// the reply. Missing addresses become empty strings.
    /// </summary>
    public async Task<KeyEmailResult> EmailKeyAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "email-key.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<EmailKeyResponse>(response, "email-key.php", ct);
        return new KeyEmailResult(body.SentTo ?? "", body.IntendedFor ?? "", body.Redirected);
    }

    // ------------------------------------------------ Show Reports

    /// <summary>
    /// A date range of rows from one telemetry table. All telemetry endpoints share this
    /// response shape, so they share this one generic decoder.
    /// </summary>
    private async Task<IReadOnlyList<T>> ListTelemetryAsync<T>(string table, DateOnly fromDate, DateOnly toDate, CancellationToken ct)
    {
        // Both dates use the year-month-day pattern, and the table name is escaped. A fromDate
        // later than toDate is not checked here.
        string path = string.Create(CultureInfo.InvariantCulture, $"fd-telemetry-list.php?table={Uri.EscapeDataString(table)}&from_date={fromDate:yyyy-MM-dd}&to_date={toDate:yyyy-MM-dd}");
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, path));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The generic envelope deserializes each row straight into T, so every record type's
        // properties must match its table's snake_case columns.
        var body = await ReadAsync<ListTelemetryResponse<T>>(response, "fd-telemetry-list.php", ct);
        // A missing rows key gives an empty list.
        return body.Rows ?? [];
    }

    /// <summary>Every show report; see <see cref="ListShowReportsWithSyncAsync"/> for the sync summary that comes with it.</summary>
    public async Task<IReadOnlyList<ShowReportRecord>> ListShowReportsAsync(CancellationToken ct = default)
        => (await ListShowReportsWithSyncAsync(ct)).Shows;

    /// <summary>Every show report, plus the server's sync summary or sync error, if any.</summary>
    public async Task<ShowReportListResult> ListShowReportsWithSyncAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-show-reports.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListShowReportsResponse>(response, "list-show-reports.php", ct);
        // Sync is null when the reply has no summary, and SyncError passes through. Neither one
        // makes the call fail.
        return new ShowReportListResult(body.Shows ?? [], body.Sync?.ToResult(), body.SyncError);
    }

    /// <summary>One show report's song list.</summary>
    public async Task<IReadOnlyList<ShowReportSongRecord>> ListShowReportSongsAsync(int showReportId, CancellationToken ct = default)
    {
        // The report id is an int placed in the query.
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, $"list-show-report-songs.php?id={showReportId}"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListShowReportSongsResponse>(response, "list-show-report-songs.php", ct);
        return body.Songs ?? [];
    }

    /// <summary>Daily valve statistics for a date range; the other telemetry lists work the same way.</summary>
    public Task<IReadOnlyList<ValveDailyStatRecord>> ListValveTelemetryAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<ValveDailyStatRecord>("daily_valve_stats", fromDate, toDate, ct);

    /// <inheritdoc cref="ListValveTelemetryAsync"/>
    public Task<IReadOnlyList<WaveDailyStatRecord>> ListWaveTelemetryAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<WaveDailyStatRecord>("daily_wave_stats", fromDate, toDate, ct);

    /// <inheritdoc cref="ListValveTelemetryAsync"/>
    public Task<IReadOnlyList<SweepDailyStatRecord>> ListSweepTelemetryAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<SweepDailyStatRecord>("daily_sweep_stats", fromDate, toDate, ct);

    /// <inheritdoc cref="ListValveTelemetryAsync"/>
    public Task<IReadOnlyList<PumpDailyStatRecord>> ListPumpTelemetryAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<PumpDailyStatRecord>("daily_pump_stats", fromDate, toDate, ct);

    /// <inheritdoc cref="ListValveTelemetryAsync"/>
    public Task<IReadOnlyList<DxmDailyStatRecord>> ListDxmTelemetryAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<DxmDailyStatRecord>("daily_dxm_stats", fromDate, toDate, ct);

    /// <summary>Every computer's reported data.</summary>
    public async Task<IReadOnlyList<CpuDataRecord>> ListCpuDataAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-cpu-data.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<CpuDataResponse>(response, "list-cpu-data.php", ct);
        // A missing computers key gives an empty list.
        return body.Computers ?? [];
    }

    /// <summary>Fetches the system passwords.</summary>
    public async Task<IReadOnlyList<FdPasswordInfo>> GetFdPasswordsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "fd-passwords-get.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<FdPasswordsResponse>(response, "fd-passwords-get.php", ct);
        // A missing passwords key gives an empty list.
        return body.Passwords ?? [];
    }

    /// <summary>Saves a custom password for a role.</summary>
    public Task SetFdPasswordAsync(string role, string password, CancellationToken ct = default)
        => PostFdPasswordAsync(new { role, password }, ct);

    /// <summary>Clears a role's custom password.</summary>
    public Task ClearFdPasswordAsync(string role, CancellationToken ct = default)
        => PostFdPasswordAsync(new { role, clear = true }, ct);

    /// <summary>
    /// Set and clear share one endpoint, told apart by the body: a password field, or clear set to
    /// true.
    /// </summary>
    private async Task PostFdPasswordAsync(object body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "fd-passwords-set.php")) { Content = JsonContent(body) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "fd-passwords-set.php", ct);
    }

    /// <summary>
    /// Another table read through the shared telemetry reader, with the same date-range parameters
    /// as the valve statistics.
    /// </summary>
    public Task<IReadOnlyList<MaintenanceFindingRecord>> ListMaintenanceFindingsAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<MaintenanceFindingRecord>("maintenance_findings", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<WaterTestRecord>> ListWaterTestsAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<WaterTestRecord>("water_test_results", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<ValveFaultRecord>> ListValveFaultsAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<ValveFaultRecord>("valve_faults", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<ShowExceptionRecord>> ListShowExceptionsAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<ShowExceptionRecord>("show_exceptions", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<ValveUsageRecord>> ListValveUsageAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<ValveUsageRecord>("valve_usage_daily", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<DmxUsageRecord>> ListDmxUsageAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<DmxUsageRecord>("dmx_usage_daily", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<CrewMarkRecord>> ListCrewMarksAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<CrewMarkRecord>("crew_marks", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<ServiceLogRecord>> ListServiceLogAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<ServiceLogRecord>("valve_service_log", fromDate, toDate, ct);

    /// <inheritdoc cref="ListMaintenanceFindingsAsync"/>
    public Task<IReadOnlyList<FindingStateRecord>> ListFindingStatesAsync(DateOnly fromDate, DateOnly toDate, CancellationToken ct = default)
        => ListTelemetryAsync<FindingStateRecord>("finding_state", fromDate, toDate, ct);

    /// <summary>
    /// Edits a show report's theme, weather, temperature, wind speed and attendance. Returns who
    /// made the edit and when.
    /// </summary>
    public async Task<ShowReportEditResult> UpdateShowReportAsync(int id, string? theme, string? weatherConditions, int? temperature, int? windSpeed, int? attendance, CancellationToken ct = default)
    {
        // Every field is always sent. Null arguments go out as JSON null rather than being left
        // out.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-show-report.php"))
        {
            Content = JsonContent(new { id, theme, weather_conditions = weatherConditions, temperature, wind_speed = windSpeed, attendance }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<UpdateShowReportResponse>(response, "update-show-report.php", ct);
        // Missing editor name or time becomes an empty string.
        return new ShowReportEditResult(body.EditedByName ?? "", body.EditedAt ?? "");
    }

    /// <summary>
    /// Imports show reports on demand and returns the import summary. <paramref name="file"/>
    /// narrows it to one file.
    /// </summary>
    public async Task<ShowReportImportResult> ImportShowReportsAsync(string? file = null, CancellationToken ct = default)
    {
        // With no file the body is an empty object. Otherwise it holds just the file name.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "import-show-reports.php"))
        {
            Content = JsonContent(file is null ? new { } : new { file }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ImportShowReportsResponse>(response, "import-show-reports.php", ct);
        // ToResult copies the counts and turns a missing file name into an empty string.
        return body.ToResult();
    }

    /// <summary>Attendee places and dates, optionally narrowed by date and channel, with test-entry and per-channel counts.</summary>
    public async Task<AttendeeZipResult> ListAttendeeZipsAsync(string? date = null, string? channel = null, CancellationToken ct = default)
    {
        var query = new List<string>();
        if (date != null) query.Add("date=" + Uri.EscapeDataString(date));
        if (channel != null) query.Add("channel=" + Uri.EscapeDataString(channel));
        // Same query-building pattern as ListSongsAsync. With no filters the path is the bare
        // endpoint name.
        string path = "list-attendee-zips.php" + (query.Count > 0 ? "?" + string.Join('&', query) : "");
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, path));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListAttendeeZipsResponse>(response, "list-attendee-zips.php", ct);
        // Only the stadium and stream channel counts are kept. Other keys are dropped, and a
        // missing key gives 0.
        return new AttendeeZipResult(body.Places ?? [], body.Dates ?? [], body.TestEntries,
            new AttendeeChannelCounts(body.Channels?.GetValueOrDefault("stadium") ?? 0, body.Channels?.GetValueOrDefault("stream") ?? 0));
    }

    /// <summary>Clears the test attendee entries; returns how many were deleted.</summary>
    public async Task<int> ClearTestAttendeeZipsAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "clear-attendee-zips.php")) { Content = JsonContent(new { }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The clear reply has the same deleted-count shape as the sent-email delete, so it reuses
        // that envelope.
        var body = await ReadAsync<DeleteSentEmailsResponse>(response, "clear-attendee-zips.php", ct);
        return body.Deleted;
    }

    /// <summary>Deletes <paramref name="ids"/> from the sent-email log; returns rows actually deleted.</summary>
    public async Task<int> DeleteSentEmailsAsync(IEnumerable<int> ids, CancellationToken ct = default)
    {
        // The ids are enumerated once by ToArray. An empty sequence sends an empty array.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "delete-sent-emails.php")) { Content = JsonContent(new { ids = ids.ToArray() }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<DeleteSentEmailsResponse>(response, "delete-sent-emails.php", ct);
        // deleted is the server's count, which can be lower than the number of ids sent.
        return body.Deleted;
    }

    /// <summary>Creates an API key for someone; returns the new key.</summary>
    public async Task<string> GenerateKeyAsync(string fullName, string email, string role, string? label = null, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "generate-key.php"))
        {
            Content = JsonContent(new { full_name = fullName, email, role, label }),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<GenerateKeyResponse>(response, "generate-key.php", ct);
        // Only the key is returned. The role echoed in the reply is not passed on.
        return body.ApiKey ?? "";
    }

    /// <summary>Edits a key's name, role or label (only non-null fields are sent).</summary>
    public async Task UpdateKeyAsync(int id, string? fullName = null, string? role = null, string? label = null, CancellationToken ct = default)
    {
        // Only supplied fields are added, so the key to the right of id is present only for
        // non-null arguments.
        var payload = new Dictionary<string, object?> { ["id"] = id };
        if (fullName != null) payload["full_name"] = fullName;
        if (role != null) payload["role"] = role;
        if (label != null) payload["label"] = label;
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "update-key.php"))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "update-key.php", ct);
    }

    /// <summary>All API keys.</summary>
    public async Task<IReadOnlyList<AdminApiKey>> ListKeysAsync(CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, "list-keys.php"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<ListKeysResponse>(response, "list-keys.php", ct);
        // A missing keys key gives an empty list.
        return body.Keys ?? [];
    }

    /// <summary>Fetches one key.</summary>
    public async Task<string> GetKeyAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, $"get-key.php?id={id}"));
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        var body = await ReadAsync<GetKeyResponse>(response, "get-key.php", ct);
        // Returns the key text, or an empty string if the reply has none.
        return body.ApiKey ?? "";
    }

    /// <summary>Revokes a key.</summary>
    public async Task RevokeKeyAsync(int id, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "revoke-key.php")) { Content = JsonContent(new { id }) };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        await ReadAsync<UpdatedResponse>(response, "revoke-key.php", ct);
    }

    /// <summary>
    /// Serializes any payload with the shared options. Members with null values are written as JSON
    /// null, because no ignore condition is set.
    /// </summary>
    private static StringContent JsonContent(object payload)
        => new(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json");

    /// <summary>
    /// Used by every envelope-returning call. The constraint ensures each T exposes the success
    /// flag and error that the checks below read.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(HttpResponseMessage response, string endpointName, CancellationToken ct)
        where T : IApiResponse
    {
        // The body is read as a string whatever the status code, so a 400 or 500 carrying a JSON
        // envelope still yields the server's own error text.
        string json = await response.Content.ReadAsStringAsync(ct);
        T? body;
        try
        {
            body = JsonSerializer.Deserialize<T>(json, JsonOptions);
        }
        catch (JsonException ex)
        {
            // A non-JSON reply (an error page, a login redirect) is reported as an unrecognized response.
            throw new SongLibraryException($"{endpointName} returned an unrecognized response ({(int)response.StatusCode}): {ex.Message}");
        }
        // A body of literal null counts as failure. The 403 flag comes from the status code, not
        // from the body.
        if (body is null || !body.Success)
            throw new SongLibraryException(body?.Error ?? $"{endpointName} failed ({(int)response.StatusCode})", response.StatusCode == HttpStatusCode.Forbidden);
        return body;
    }

    /// <summary>
    /// Disposes only a client this instance created, so a caller-supplied client stays usable.
    /// </summary>
    public void Dispose()
    {
        if (_ownsHttpClient) _http.Dispose();
    }

    // Every response envelope in this API carries a success flag and, on failure, an error message.
    internal interface IApiResponse
    {
        /// <summary>
        /// Every envelope below implements these two members, so ReadAsync can check any reply the
        /// same way.
        /// </summary>
        bool Success { get; }
        string? Error { get; }
    }

    /// <summary>
    /// The whoami.php reply. full_name maps to FullName through the snake_case policy.
    /// </summary>
    private sealed class WhoAmIResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int Id { get; set; }
        public string? Email { get; set; }
        public string? Role { get; set; }
        public string? FullName { get; set; }
        /// <summary>
        /// Rights arrive as a JSON object of string pairs and stay null when absent; WhoAmIAsync
        /// turns null into an empty dictionary.
        /// </summary>
        public Dictionary<string, string>? Rights { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListSupportHostsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<SupportHost>? Hosts { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListSupportLogResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<SupportLogEntry>? Entries { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ConnectSupportResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? Machine { get; set; }
        /// <summary>
        /// remote_id maps here, and the connection secret arrives alongside it.
        /// </summary>
        public string? RemoteId { get; set; }
        public string? Secret { get; set; }
        public string? Error { get; set; }
    }

    private sealed class CpuDataResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public List<CpuDataRecord>? Computers { get; set; }
    }

    private sealed class FdPasswordsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public List<FdPasswordInfo>? Passwords { get; set; }
    }

    private sealed class ListRolesResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminRole>? Roles { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListSongsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminSongRecord>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListCommitteeListensResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<CommitteeListenEntry>? Listens { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListGenresResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminGenre>? Genres { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListThemesResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminTheme>? Themes { get; set; }
        /// <summary>
        /// default_logo_file is read here and copied into the client's cached default logo name.
        /// </summary>
        public string? DefaultLogoFile { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Carries only an id, so role, genre, theme and email-group saves read their replies through
    /// it as well.
    /// </summary>
    private sealed class CreateSongResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int Id { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListRequestsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminSongRequest>? Requests { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListRequestStatusesResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<string>? Statuses { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListUsersResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminUserRecord>? Users { get; set; }
        public string? Error { get; set; }
    }

    private sealed class CreateUserResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int Id { get; set; }
        public string? Error { get; set; }
    }

    private sealed class CreatePackageResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int Id { get; set; }
        public string? Sha256 { get; set; }
        /// <summary>
        /// A long, so package sizes above 2 GB still parse.
        /// </summary>
        public long FileSize { get; set; }
        /// <summary>
        /// Nullable, so a package with no linked song comes back as null rather than 0.
        /// </summary>
        public int? LinkedSongId { get; set; }
        public string? Error { get; set; }
    }

    private sealed class UploadSongAudioResponse : IApiResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Parsed, but UploadSongAudioAsync does not return these paths.
        /// </summary>
        public string? EncryptedFilePath { get; set; }
        public string? UnencryptedFilePath { get; set; }
        public int RequestsUpdated { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListAllPackagesResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminPackageRecord>? Packages { get; set; }
        public string? Error { get; set; }
    }

    private sealed class MailSettingsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? SmtpHost { get; set; }
        public int SmtpPort { get; set; }
        public string? SmtpUsername { get; set; }
        /// <summary>
        /// Only a flag is parsed. The reply type has no field for the password itself.
        /// </summary>
        public bool HasPassword { get; set; }
        public string? FromDisplayName { get; set; }
        public bool Enabled { get; set; }
        public string? RedirectAllTo { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SendTestEmailResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? SentTo { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListSentEmailsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<SentEmailRecord>? Emails { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListEmailGroupsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<EmailGroup>? Groups { get; set; }
        public List<EmailGroupUser>? Users { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SendGroupEmailResponse : IApiResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// An integer count, unlike SentTo in the test-email and key-email replies, which are
        /// addresses.
        /// </summary>
        public int SentTo { get; set; }
        public string? Error { get; set; }
    }

    private sealed class EmailKeyResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? SentTo { get; set; }
        public string? IntendedFor { get; set; }
        public bool Redirected { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListShowReportsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<ShowReportRecord>? Shows { get; set; }
        /// <summary>
        /// The sync summary has the import reply's shape, so it reuses that class and its ToResult.
        /// Its own success and error fields are not checked.
        /// </summary>
        public ImportShowReportsResponse? Sync { get; set; }
        public string? SyncError { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListShowReportSongsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<ShowReportSongRecord>? Songs { get; set; }
        public string? Error { get; set; }
    }

    /// <summary>
    /// Generic over the row type, so every telemetry table shares one envelope.
    /// </summary>
    private sealed class ListTelemetryResponse<T> : IApiResponse
    {
        public bool Success { get; set; }
        public List<T>? Rows { get; set; }
        public string? Error { get; set; }
    }

    private sealed class UpdateShowReportResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? EditedByName { get; set; }
        public string? EditedAt { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ImportShowReportsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? File { get; set; }
        public int ShowsInFile { get; set; }
        public int Inserted { get; set; }
        public int Updated { get; set; }
        public int KeptEdited { get; set; }
        public int SkippedInvalid { get; set; }
        public int SongsImported { get; set; }
        public int SongsMatchedToCatalog { get; set; }
        public int ShowsWithoutWeather { get; set; }
        public int FilledFromPlaylist { get; set; }
        public string? Error { get; set; }

        /// <summary>
        /// Copies every count unchanged and turns a missing file name into an empty string.
        /// </summary>
        public ShowReportImportResult ToResult() => new()
        {
            File = File ?? "", ShowsInFile = ShowsInFile, Inserted = Inserted, Updated = Updated,
            KeptEdited = KeptEdited, SkippedInvalid = SkippedInvalid, SongsImported = SongsImported,
            SongsMatchedToCatalog = SongsMatchedToCatalog, ShowsWithoutWeather = ShowsWithoutWeather,
            FilledFromPlaylist = FilledFromPlaylist,
        };
    }

    private sealed class UploadThemeLogoResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? LogoFile { get; set; }
        public string? Error { get; set; }
    }

    private sealed class UploadThemeAnimatedLogoResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? AnimatedLogoFile { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListSocialVideosResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminSocialVideo>? Videos { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListRegistrationsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<RegistrationRequest>? Requests { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ApproveRegistrationResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int UserId { get; set; }
        public bool EmailSent { get; set; }
        public string? EmailError { get; set; }
        public string? SentTo { get; set; }
        public string? IntendedFor { get; set; }
        public bool Redirected { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListTrainingVideosResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<TrainingVideo>? Videos { get; set; }
        public string? Error { get; set; }
    }

    private sealed class CreateSocialVideoResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int Id { get; set; }
        public string? Error { get; set; }
    }

    private sealed class UploadSocialVideoSlotResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? VideoFile { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListPlaylistsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<PlaylistRecord>? Playlists { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListFolderSongsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<PlaylistSongRecord>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SavePlaylistResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? File { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListAttendeeZipsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AttendeeZipRecord>? Places { get; set; }
        public List<AttendeeDateRecord>? Dates { get; set; }
        /// <summary>
        /// Keyed by channel name. The client keeps only the stadium and stream entries.
        /// </summary>
        public Dictionary<string, int>? Channels { get; set; }
        public int TestEntries { get; set; }
        public string? Error { get; set; }
    }

    private sealed class DeleteSentEmailsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public int Deleted { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ImportProductionResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        /// <summary>
        /// Read together with Success false to tell the overwrite prompt apart from a real failure.
        /// </summary>
        public bool Exists { get; set; }
        public string? Folder { get; set; }
        public List<string>? Has { get; set; }
        public bool Complete { get; set; }
        public List<string>? Missing { get; set; }
    }

    private sealed class SubmissionFeedbackResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<ShareFeedback>? Feedback { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListSubmittedSongsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<SubmittedSongEntry>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class GenerateKeyResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? ApiKey { get; set; }
        public string? Role { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ListKeysResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<AdminApiKey>? Keys { get; set; }
        public string? Error { get; set; }
    }

    private sealed class GetKeyResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? ApiKey { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SongNotesResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<SongNoteEntry>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SaveSongNoteResponse : IApiResponse
    {
        public bool Success { get; set; }
        public string? NotedAt { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SongRatingsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<SongRatingEntry>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class RateSongResponse : IApiResponse
    {
        public bool Success { get; set; }
        public bool AlreadyVoted { get; set; }
        /// <summary>
        /// Nullable, so a reply without the caller's own rating keeps that distinction.
        /// </summary>
        public int? MyRating { get; set; }
        public double? Rating { get; set; }
        public int Votes { get; set; }
        public string? Error { get; set; }
    }

    private sealed class LibrarySongsResponse : IApiResponse
    {
        public bool Success { get; set; }
        public List<LibrarySongRef>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class UpdatedResponse : IApiResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Shared by every call that only needs the success check. Updated is parsed but never
        /// read.
        /// </summary>
        public bool Updated { get; set; }
        public string? Error { get; set; }
    }

    private sealed class ImportSubmittedSongResponse : IApiResponse
    {
        public bool Success { get; set; }
        /// <summary>
        /// Both ids are parsed, but ImportSubmittedSongAsync returns only the track name.
        /// </summary>
        public int Id { get; set; }
        public int SongId { get; set; }
        public string? TrackName { get; set; }
        public string? Error { get; set; }
    }
}
