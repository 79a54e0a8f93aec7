/*
 * Wraps the song library web service for ordinary (non-admin) keys: the catalog and the key
 * owner's requested songs, song, archive and shared-song downloads, training and testing videos,
 * song submissions and shares with their feedback, sign-up requests, chorus cutoffs and CPU
 * reports. Like AdminApiClient, each call adds the API key header and passes the reply to
 * ReadAsync, which turns a snake_case JSON envelope into a private response class and throws
 * SongLibraryException unless its success flag is set. Zips go up as multipart forms; binary
 * downloads treat a JSON content type as an error reply.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.UsageReport;

namespace ZALNOLIN.Core.SongLibrary;

/// <summary>
/// HTTP client for the song library API, authenticated by an X-ZALNOLIN-Api-Key header.
/// It disposes its HTTP client only when it created that client itself.
/// </summary>
public sealed class SongLibraryClient : IDisposable
{
    /// <summary>The folder beside AdminApiClient's admin/ folder; the trailing slash keeps endpoints inside it.</summary>
    private static readonly Uri DefaultBaseUrl = DefaultAddress("https://songlibrary.example/api/zalnolin/");

    /// <summary>The written address, or its path on the server that the ZALNOLIN_SERVER environment
    /// variable names (e.g. http://localhost:5080/) when it is set; used by the clients' defaults.</summary>
    internal static Uri DefaultAddress(string written) =>
        Environment.GetEnvironmentVariable("ZALNOLIN_SERVER") is { Length: > 0 } server
            ? new(new Uri(server), new Uri(written).AbsolutePath.TrimStart('/')) : new(written);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http;
    private readonly bool _ownsHttpClient;
    private readonly string _apiKey;
    private readonly Uri _baseUrl;

    public SongLibraryClient(string apiKey, HttpClient? httpClient = null, Uri? baseUrl = null)
    {
        _apiKey = apiKey;
        _http = httpClient ?? new HttpClient(new NetworkErrorHandler(new HttpClientHandler()));
        _ownsHttpClient = httpClient is null;
        _baseUrl = baseUrl ?? DefaultBaseUrl;
    }

    /// <summary>Songs that can be requested, each with this key's own request status.</summary>
    public async Task<IReadOnlyList<CatalogEntry>> GetCatalogAsync(CancellationToken ct = default)
        => (await GetAsync<SongsResponse<CatalogEntry>>("catalog.php", ct)).Songs ?? [];

    /// <summary>The songs this key has requested.</summary>
    public async Task<IReadOnlyList<SongRecord>> GetMyMusicAsync(CancellationToken ct = default)
        => (await GetAsync<SongsResponse<SongRecord>>("my-music.php", ct)).Songs ?? [];

    public Task RequestSongAsync(int songId, CancellationToken ct = default)
        => PostAsync<UpdatedResponse>("request-song.php", new { id = songId }, ct);

    /// <summary>Writes a requested song's audio file to <paramref name="destinationPath"/>.</summary>
    public Task DownloadSongAsync(int songId, string destinationPath, CancellationToken ct = default)
        => DownloadAsync("download-song.php", songId, destinationPath, ct);

    /// <summary>Writes the zip of a requested song's Production folder to <paramref name="destinationPath"/>.</summary>
    public Task DownloadProductionSongZipAsync(int songId, string destinationPath, CancellationToken ct = default)
        => DownloadAsync("download-production-zip.php", songId, destinationPath, ct);

    public Task MarkSongDownloadedAsync(int songId, CancellationToken ct = default)
        => PostAsync<UpdatedResponse>("mark-song-downloaded.php", new { id = songId }, ct);

    /// <summary>Archived packages waiting for this key; <paramref name="forceRefresh"/> asks the server to rescan first.</summary>
    public async Task<IReadOnlyList<ArchivePackage>> GetArchivePackagesAsync(bool forceRefresh, CancellationToken ct = default)
        => (await GetAsync<PackagesResponse>($"archive-packages.php?refresh={(forceRefresh ? 1 : 0)}", ct)).Packages ?? [];

    public Task DownloadArchivePackageAsync(int packageId, string destinationPath, CancellationToken ct = default)
        => DownloadAsync("download-archive-package.php", packageId, destinationPath, ct);

    public Task MarkArchiveDownloadedAsync(int packageId, CancellationToken ct = default)
        => PostAsync<UpdatedResponse>("mark-archive-downloaded.php", new { id = packageId }, ct);

    public async Task<IReadOnlyList<TrainingVideo>> GetTrainingVideosAsync(CancellationToken ct = default)
        => (await GetAsync<VideosResponse<TrainingVideo>>("training-videos.php", ct)).Videos ?? [];

    public async Task<IReadOnlyList<TestingVideo>> GetTestingVideosAsync(CancellationToken ct = default)
        => (await GetAsync<VideosResponse<TestingVideo>>("testing-videos.php", ct)).Videos ?? [];

    /// <summary>Uploads a song folder's zip for review; returns the name the server filed it under.</summary>
    public async Task<string> SubmitSongAsync(string zipPath, string songName, CancellationToken ct = default)
    {
        var body = await UploadAsync<SubmitResponse>("submit-song.php", zipPath, new() { ["song_name"] = songName }, ct);
        return body.TrackName ?? songName;
    }

    /// <summary>Shares a song folder's zip as "protected", "unprotected" or "collaborative" (with <paramref name="collaboratorId"/>).</summary>
    public Task ShareSongAsync(string zipPath, string songName, string shareMode, int? collaboratorId, CancellationToken ct = default)
        => UploadAsync<UpdatedResponse>("share-song.php", zipPath, new()
        {
            ["song_name"] = songName,
            ["share_mode"] = shareMode,
            ["collaborator_id"] = collaboratorId?.ToString() ?? "",
        }, ct);

    public async Task<IReadOnlyList<SharedSongEntry>> GetSharedSongsAsync(CancellationToken ct = default)
        => (await GetAsync<SongsResponse<SharedSongEntry>>("shared-songs.php", ct)).Songs ?? [];

    /// <summary>Writes a shared song's zip to <paramref name="destinationPath"/>; returns its share mode.</summary>
    public async Task<string> DownloadSharedSongAsync(int shareId, string destinationPath, CancellationToken ct = default)
    {
        var headers = await DownloadAsync("download-shared-song.php", shareId, destinationPath, ct);
        return headers.TryGetValues("X-ZALNOLIN-Share-Mode", out var values) ? values.First() : "unprotected";
    }

    /// <summary>The other users a song can be shared with.</summary>
    public async Task<IReadOnlyList<ShareUser>> GetShareUsersAsync(CancellationToken ct = default)
        => (await GetAsync<UsersResponse>("share-users.php", ct)).Users ?? [];

    public async Task<IReadOnlyList<ShareFeedback>> GetShareFeedbackAsync(int shareId, CancellationToken ct = default)
        => (await GetAsync<FeedbackResponse>($"share-feedback.php?id={shareId}", ct)).Feedback ?? [];

    public Task AddShareFeedbackAsync(int shareId, string message, CancellationToken ct = default)
        => PostAsync<UpdatedResponse>("share-feedback.php", new { id = shareId, message }, ct);

    /// <summary>Sends a sign-up request; needs no key.</summary>
    public Task SubmitRegistrationAsync(string fullName, string email, bool agreedToTerms, int licenseVersion, string privacyPolicyVersion, CancellationToken ct = default)
        => PostAsync<UpdatedResponse>("submit-registration.php", new
        {
            full_name = fullName, email, agreed_to_terms = agreedToTerms,
            license_version = licenseVersion, privacy_policy_version = privacyPolicyVersion,
        }, ct);

    /// <summary>The account's chorus cutoff angles, in the shape ChorusCutoffs.Parse reads.</summary>
    public async Task<ChorusCutoffs> GetChorusCutoffsAsync(CancellationToken ct = default)
    {
        var body = await GetAsync<CutoffsResponse>("chorus-cutoffs.php", ct);
        return ChorusCutoffs.Parse(body.Cutoffs is { } c ? "{\"cutoffs\":" + c.GetRawText() + "}" : null);
    }

    public Task ReportCpuAsync(CpuReport report, CancellationToken ct = default)
        => PostAsync<UpdatedResponse>("report-cpu.php", report, ct);

    private async Task<T> GetAsync<T>(string endpoint, CancellationToken ct) where T : AdminApiClient.IApiResponse
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_baseUrl, endpoint));
        return await SendAsync<T>(request, endpoint, ct);
    }

    private async Task<T> PostAsync<T>(string endpoint, object payload, CancellationToken ct) where T : AdminApiClient.IApiResponse
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, endpoint))
        {
            Content = new StringContent(JsonSerializer.Serialize(payload, JsonOptions), Encoding.UTF8, "application/json"),
        };
        return await SendAsync<T>(request, endpoint, ct);
    }

    /// <summary>Posts the zip as the "file" part of a multipart form, beside the given text fields.</summary>
    private async Task<T> UploadAsync<T>(string endpoint, string zipPath, Dictionary<string, string> fields, CancellationToken ct) where T : AdminApiClient.IApiResponse
    {
        using var form = new MultipartFormDataContent();
        foreach (var (name, value) in fields) form.Add(new StringContent(value), name);
        var file = new ByteArrayContent(await File.ReadAllBytesAsync(zipPath, ct));
        file.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        form.Add(file, "file", Path.GetFileName(zipPath));
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, endpoint)) { Content = form };
        return await SendAsync<T>(request, endpoint, ct);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, string endpoint, CancellationToken ct) where T : AdminApiClient.IApiResponse
    {
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, ct);
        // The error label leaves out any query string.
        return await AdminApiClient.ReadAsync<T>(response, endpoint.Split('?')[0], ct);
    }

    /// <summary>
    /// Posts the id, writes the binary reply to <paramref name="destinationPath"/> (creating its
    /// folder) and returns the reply's headers. A JSON reply is the server's error.
    /// </summary>
    private async Task<HttpResponseHeaders> DownloadAsync(string endpoint, int id, string destinationPath, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, endpoint))
        {
            Content = new StringContent(JsonSerializer.Serialize(new { id }, JsonOptions), Encoding.UTF8, "application/json"),
        };
        request.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.Content.Headers.ContentType?.MediaType == "application/json")
        {
            await AdminApiClient.ReadAsync<UpdatedResponse>(response, endpoint, ct);
            throw new SongLibraryException($"{endpoint} returned JSON instead of a file.");
        }
        response.EnsureSuccessStatusCode();
        byte[] bytes = await response.Content.ReadAsByteArrayAsync(ct);
        string? dir = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        await File.WriteAllBytesAsync(destinationPath, bytes, ct);
        return response.Headers;
    }

    public void Dispose()
    {
        if (_ownsHttpClient) _http.Dispose();
    }

    private sealed class UpdatedResponse : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SongsResponse<T> : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public List<T>? Songs { get; set; }
        public string? Error { get; set; }
    }

    private sealed class VideosResponse<T> : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public List<T>? Videos { get; set; }
        public string? Error { get; set; }
    }

    private sealed class PackagesResponse : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public List<ArchivePackage>? Packages { get; set; }
        public string? Error { get; set; }
    }

    private sealed class UsersResponse : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public List<ShareUser>? Users { get; set; }
        public string? Error { get; set; }
    }

    private sealed class FeedbackResponse : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public List<ShareFeedback>? Feedback { get; set; }
        public string? Error { get; set; }
    }

    private sealed class SubmitResponse : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public string? TrackName { get; set; }
        public string? Error { get; set; }
    }

    private sealed class CutoffsResponse : AdminApiClient.IApiResponse
    {
        public bool Success { get; set; }
        public JsonElement? Cutoffs { get; set; }
        public string? Error { get; set; }
    }
}
