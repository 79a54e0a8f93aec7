/*
 * The song library jobs through the real SongLibraryClient and AdminApiClient against the
 * in-process stand-in server (stubs/SongLibraryServer): catalog and download, submission and its
 * review, sharing with feedback, registration, CPU report, admin key check and show reports. The
 * catalog, review and show report jobs run on a stand-in filled from its shipped seed.json.
 */
using System.IO.Compression;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Core.UsageReport;
using Xunit;
using ZALNOLIN.Stubs;

namespace ZALNOLIN.Core.Tests;

/// <summary>
/// Each test gets its own server holding two users, one an admin with full rights on submitted
/// songs, plus a temp folder that Dispose removes. Tests that need catalog, review or show report
/// data instead start a separate server from seed.json through Seeded. They dispose that server
/// with using and call it with keys the seed is expected to hold. The Client and Admin helpers bind
/// a key to the user API or the admin API base URL, so every call acts as that key's user. Uploads
/// and downloads are checked by comparing the bytes sent with the bytes read back.
/// </summary>
public sealed class SongLibraryTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test starts with a fresh server and its
    /// own user table.
    /// </summary>
    private readonly SongLibraryServer _server = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("zalnolin-songlib-").FullName;
    /// <summary>
    /// This is the id AddUser returned for the admin user; the sharing test expects it to be the
    /// one share target on offer.
    /// </summary>
    private readonly int _benId;

    public SongLibraryTests()
    {
        _server.AddUser("ana-key", "Ana");
        _benId = _server.AddUser("ben-key", "Ben", "admin", new() { ["submitted_songs"] = "full" });
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        // The recursive delete also removes the song folder, the zip and any downloads a test
        // wrote under it.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// The non-admin key is the default; tests pass another key to switch user, or an empty one for
    /// registration.
    /// </summary>
    private SongLibraryClient Client(string key = "ana-key") => new(key, null, _server.BaseUrl);
    private AdminApiClient Admin(string key = "ben-key") => new(key, null, _server.AdminBaseUrl);

    /// <summary>
    /// The caller owns and disposes this server. Its data comes from the seed.json copied next to
    /// the test binaries, not from the users the constructor adds.
    /// </summary>
    private static SongLibraryServer Seeded()
    {
        var server = new SongLibraryServer();
        server.Seed(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        server.Start();
        return server;
    }

    /// <summary>
    /// Builds a Rain folder holding Rain.fountain with the text "show" and zips it to Rain.zip. A
    /// second call in the same test would throw, because ZipFile.CreateFromDirectory refuses an
    /// existing zip file.
    /// </summary>
    private string SongZip()
    {
        string folder = Directory.CreateDirectory(Path.Combine(_dir, "Rain")).FullName;
        File.WriteAllText(Path.Combine(folder, "Rain.fountain"), "show");
        string zip = Path.Combine(_dir, "Rain.zip");
        ZipFile.CreateFromDirectory(folder, zip);
        return zip;
    }

    [Fact]
    public async Task CatalogSongIsRequestedAndDownloaded()
    {
        using var server = Seeded();
        using var client = new SongLibraryClient("user-key", null, server.BaseUrl);

        // The seed's first catalog entry is expected to be Rain, with no request made yet by this
        // key.
        var entry = (await client.GetCatalogAsync())[0];
        Assert.Equal(("Rain", "Cloud", "Pop", null), (entry.TrackName, entry.Artist, entry.Genres.Single(), entry.MyRequestStatus));
        await client.RequestSongAsync(entry.Id);
        var mine = Assert.Single(await client.GetMyMusicAsync());
        Assert.True(mine.IsDownloadable);
        // "Download Ready" is a status that the App's My Music list accepts for a pending request.
        Assert.Equal(("Pending", "Download Ready"), (mine.RequestStatus, mine.Status));

        // SongZip has not run in this test, so the Rain folder does not exist yet. The test
        // expects DownloadSongAsync to create it.
        string path = Path.Combine(_dir, "Rain", "Rain.mp3");
        await client.DownloadSongAsync(entry.Id, path);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "seed", "song.mp3")), File.ReadAllBytes(path));
        // Once requested, the catalog entry's request status changes from null to Pending.
        Assert.Equal("Pending", (await client.GetCatalogAsync())[0].MyRequestStatus);
    }

    [Fact]
    public async Task SubmittedSongIsDownloadedBack()
    {
        string zip = SongZip();
        using var client = Client();
        // SubmitSongAsync returns the track name the server recorded.
        Assert.Equal("Rain", await client.SubmitSongAsync(zip, "Rain"));

        using var admin = Admin();
        var submitted = Assert.Single(await admin.ListSubmittedSongsAsync());
        // The submission carries the submitting key's user name and is flagged as waiting for
        // review.
        Assert.Equal(("Rain", "Ana", true), (submitted.TrackName, submitted.ChoreographerName, submitted.NeedsReview));
        // The back folder does not exist yet, so the download has to create it for the byte
        // comparison to pass.
        string back = Path.Combine(_dir, "back", "submission.zip");
        await admin.DownloadSubmissionAsync(submitted.Id, back);
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(back));
    }

    [Fact]
    public async Task SubmissionsAreApprovedAndRejected()
    {
        using var server = Seeded();
        using var admin = new AdminApiClient("admin-key", null, server.AdminBaseUrl);

        // The seed is expected to hold exactly two submissions that still need review.
        var waiting = (await admin.ListSubmittedSongsAsync()).Where(s => s.NeedsReview).ToList();
        Assert.Equal(2, waiting.Count);
        await admin.ApproveSubmissionAsync(waiting[0].Id);
        await admin.RejectSubmissionAsync(waiting[1].Id, "Too quiet");
        Assert.DoesNotContain(await admin.ListSubmittedSongsAsync(), s => s.NeedsReview);
        // The reject note is not returned by the client, so it is read straight from the server's
        // submissions table.
        Assert.Equal("Too quiet", (string?)server.Table("submissions").Single(s => (int?)s["id"] == waiting[1].Id)["review_note"]);
    }

    [Fact]
    public async Task SharedSongIsListedDownloadedAndGivenFeedback()
    {
        string zip = SongZip();
        using var ana = Client();
        // The share list for the non-admin key holds exactly one entry, the admin user added in
        // the constructor.
        var ben = Assert.Single(await ana.GetShareUsersAsync());
        Assert.Equal((_benId, "Ben"), (ben.Id, ben.Name));
        await ana.ShareSongAsync(zip, "Rain", "collaborative", ben.Id);

        using var benClient = Client("ben-key");
        var shared = Assert.Single(await benClient.GetSharedSongsAsync());
        Assert.Equal(("Rain", "Ana", "collaborative", "Ben"), (shared.SongName, shared.SharedByName, shared.ShareMode, shared.Collaborators.Single()));
        string copy = Path.Combine(_dir, "shared", shared.Filename);
        // Downloading a shared song returns its share mode along with writing the file.
        Assert.Equal("collaborative", await benClient.DownloadSharedSongAsync(shared.Id, copy));
        Assert.Equal(File.ReadAllBytes(zip), File.ReadAllBytes(copy));

        await benClient.AddShareFeedbackAsync(shared.Id, "Lovely chorus");
        var feedback = Assert.Single(await ana.GetShareFeedbackAsync(shared.Id));
        Assert.Equal(("Ben", "Lovely chorus"), (feedback.AuthorName, feedback.Message));
        // The feedback count on the sharer's own shared list rises to 1 after one message.
        Assert.Equal(1, (await ana.GetSharedSongsAsync())[0].FeedbackCount);
    }

    [Fact]
    public async Task RegistrationIsSubmittedWithoutKey()
    {
        // An empty key shows that registration is accepted without an API key.
        using var client = Client("");
        await client.SubmitRegistrationAsync("Cleo Day", "cleo@example.com", agreedToTerms: true, licenseVersion: 2, privacyPolicyVersion: "2026-11-02");

        var row = Assert.Single(_server.Table("registrations"));
        Assert.Equal(("Cleo Day", "cleo@example.com", 2), ((string?)row["full_name"], (string?)row["email"], (int?)row["license_version"]));
    }

    [Fact]
    public async Task CpuReportIsSent()
    {
        using var client = Client();
        await client.ReportCpuAsync(new CpuReport { CpuName = "Ryzen 7", LogicalCores = 16, OsVersion = "Windows 11", AvgFps = 58.5 });

        var row = Assert.Single(_server.Table("cpu_reports"));
        // Server rows hold loosely typed values, so each column is cast to the type the report
        // field was sent as.
        Assert.Equal(("Ryzen 7", 16, 58.5), ((string?)row["cpu_name"], (int?)row["logical_cores"], (double?)row["avg_fps"]));
    }

    [Fact]
    public async Task WhoAmIAnswersGoodKeyAndRefusesWrongKey()
    {
        using var admin = Admin();
        var me = await admin.WhoAmIAsync();
        Assert.Equal(("Ben", "admin", "full"), (me.FullName, me.Role, me.Rights["submitted_songs"]));

        using var wrong = Admin("no-such-key");
        // A key the server does not know surfaces as SongLibraryException carrying the server's
        // message text.
        var error = await Assert.ThrowsAsync<SongLibraryException>(() => wrong.WhoAmIAsync());
        Assert.Equal("Invalid API key.", error.Message);
    }

    [Fact]
    public async Task ShowReportsAreListedAndOneIsUpdated()
    {
        using var server = Seeded();
        using var admin = new AdminApiClient("admin-key", null, server.AdminBaseUrl);

        // The seed is expected to hold one show report with two songs, Rain and Storm.
        var listed = await admin.ListShowReportsWithSyncAsync();
        Assert.Equal(("Summer", 2), (Assert.Single(listed.Shows).Theme, listed.Shows[0].SongCount));
        int showId = listed.Shows[0].Id;
        Assert.Equal(["Rain", "Storm"], (await admin.ListShowReportSongsAsync(showId)).Select(s => s.Title));

        // The edit reply names the editor as the seeded admin key's user. The later listing must
        // reflect the new theme, weather, temperature and attendance.
        var edit = await admin.UpdateShowReportAsync(showId, "Stars", "Rain", 18, 3, 900);
        Assert.Equal("Ada Lane", edit.EditedByName);
        var show = (await admin.ListShowReportsAsync()).Single();
        Assert.Equal(("Stars", "Rain", 18, 900, "Ada Lane"), (show.Theme, show.WeatherConditions, show.Temperature, show.Attendance, show.EditedByName));
    }
}
