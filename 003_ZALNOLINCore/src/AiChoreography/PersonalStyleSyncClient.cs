/*
 * Moves a serialized personal-style profile between this machine and the account endpoint over
 * HTTP, then runs one two-way sync round. Pull, push and delete each send a request to the same
 * URL with the key header. Each passes the response to ReadAsync, which parses the JSON and throws
 * HttpRequestException unless both the HTTP status and the body's success flag agree. SyncAsync
 * chains the calls: pull, merge into the local profile when something came back, then push the
 * local profile.
 */
using System.Net.Http.Headers;
using System.Text;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// The account half of personal-style sync.
///
/// <para>This client moves the <see cref="PersonalStyleStore.Serialize(PersonalStyleProfile)">profile JSON</see> to and from
/// the account's ai-sync.php endpoint. How two profiles are woven together lives in <see cref="PersonalStyleProfile.Merge"/>,
/// not here.</para>
///
/// <para>Wire contract:
/// <code>
/// all:  X-ZALNOLIN-Api-Key: &lt;license key&gt;
/// GET   -> { success:true, profile:{...}|null }
/// POST  body: profile JSON -> { success:true }
/// DELETE-> { success:true }
/// </code></para>
/// </summary>
public sealed class PersonalStyleSyncClient : IDisposable
{
    static readonly Uri DefaultUrl = SongLibrary.SongLibraryClient.DefaultAddress("https://style-sync.example/api/zalnolin/ai-sync.php");

    readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the HttpClient, so Dispose leaves a caller-supplied
    /// client usable.
    /// </summary>
    readonly bool _owns;
    readonly string _apiKey;
    readonly Uri _url;

    public PersonalStyleSyncClient(string apiKey, HttpClient? http = null, Uri? url = null)
    {
        _apiKey = apiKey;
        _owns = http == null;
        // Only a client created here gets the 15-second timeout; a supplied one keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _url = url ?? DefaultUrl;
    }

    /// <summary>The stored profile JSON, or null when this account has none yet.</summary>
    public async Task<string?> PullAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, _url);
        req.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        using var doc = await ReadAsync(res, ct).ConfigureAwait(false);
        // Only an object-valued profile counts; a missing property, JSON null or any other kind
        // yields null. GetRawText copies the text out before the document is disposed.
        return doc.RootElement.TryGetProperty("profile", out var p) && p.ValueKind == System.Text.Json.JsonValueKind.Object
            ? p.GetRawText() : null;
    }

    /// <summary>Store (replacing whatever is there) the given profile JSON.</summary>
    public async Task PushAsync(string profileJson, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _url)
        {
            Content = new StringContent(profileJson, Encoding.UTF8, new MediaTypeHeaderValue("application/json")),
        };
        req.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // The response is parsed only so ReadAsync's checks can throw; the document itself is
        // discarded.
        using var doc = await ReadAsync(res, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Delete the stored profile. Throws, like the other calls, when the server refuses.
    /// </summary>
    public async Task DeleteAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Delete, _url);
        req.Headers.Add("X-ZALNOLIN-Api-Key", _apiKey);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        using var doc = await ReadAsync(res, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a document the caller must dispose. A JSON body is required even on error statuses,
    /// so the error text can be read.
    /// </summary>
    static async Task<System.Text.Json.JsonDocument> ReadAsync(HttpResponseMessage res, CancellationToken ct)
    {
        var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        System.Text.Json.JsonDocument doc;
        try
        {
            doc = System.Text.Json.JsonDocument.Parse(text);
        }
        catch (System.Text.Json.JsonException)
        {
            // Runs before the status check, so a non-JSON body under any status, such as an HTML
            // 500 page, reports this message instead.
            throw new HttpRequestException($"ai-sync.php answered {(int)res.StatusCode} with something that isn't JSON.");
        }
        // The success property must be the JSON literal true; "true" as a string or 1 still fails.
        if (!res.IsSuccessStatusCode || !(doc.RootElement.TryGetProperty("success", out var ok) && ok.ValueKind == System.Text.Json.JsonValueKind.True))
        {
            var error = doc.RootElement.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
            // Disposed here because the caller never receives the document on this path.
            doc.Dispose();
            // For example, a 403 with no error property gives "ai-sync.php: HTTP 403".
            throw new HttpRequestException("ai-sync.php: " + (error != "" ? error : "HTTP " + (int)res.StatusCode));
        }
        return doc;
    }

    public void Dispose()
    {
        if (_owns) _http.Dispose();
    }
}

/// <summary>
/// The sync round: pull what the account last saw, fold that into the local profile, and push the merge back up.
/// Pushing even when the pull brought nothing is what gives a brand-new account its first style.
/// </summary>
public static class PersonalStyleSync
{
    /// <summary>Sync once, in both directions. True when the pulled profile changed the local one.</summary>
    public static async Task<bool> SyncAsync(PersonalStyleSyncClient client, PersonalStyleProfile local, CancellationToken ct = default)
    {
        local.EnsureDevice();
        var pulled = PersonalStyleStore.Parse(await client.PullAsync(ct).ConfigureAwait(false));
        // Merge runs only when the pull produced a profile, and its result becomes the return
        // value.
        var changed = pulled != null && local.Merge(pulled);
        // Pushes whether or not anything changed, so the server ends with the merged local
        // profile. If the push throws, the local merge has already happened.
        await client.PushAsync(PersonalStyleStore.Serialize(local), ct).ConfigureAwait(false);
        return changed;
    }
}
