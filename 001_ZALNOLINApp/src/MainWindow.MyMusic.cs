/*
 * Drives three tabs of the main window: My Music (the user's requested songs), Catalog (browse,
 * preview and request) and Library (archived packages). Each refresh method is guarded by its own
 * in-flight flag, fetches its list through a new Song Library client, then clears its panel and
 * rebuilds one row per item. A row's clickable badge starts a request or a download, and a
 * successful one calls the matching refresh again so the badge changes. My Music downloads try the
 * production zip first, then the single audio file, and only when the server reports missing
 * audio, a CTL Review package found through the admin API or the archive list. These My Music
 * paths extract into DefaultShowsDir under the same sanitized track-name folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Core.Audio;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    private readonly HashSet<string> _myMusicDownloadsInFlight = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Rebuilds the My Music tab from the Song Library — this user's requests that are
    /// Pending / Song Approved / Download Ready and ready on the production side, plus
    /// Download Ready ones that have audio or are already downloaded locally.
    /// </summary>
    private async Task RefreshMyMusicListAsync()
    {
        // A second call made while a refresh is running returns at once and is not queued. The
        // refresh that follows a download can therefore be skipped if another refresh is already
        // in progress. The flag is reset in finally, so a thrown exception cannot leave the tab
        // locked.
        if (_myMusicRefreshInFlight) return;
        _myMusicRefreshInFlight = true;
        try
        {
            IReadOnlyList<SongRecord> requests;
            try
            {
                // The client is disposed as soon as the fetch ends, before any UI work starts.
                using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                requests = await songLibrary.GetMyMusicAsync();
            }
            catch (Exception ex)
            {
                // The panel is cleared on failure so that stale rows are not left showing under
                // the error text.
                MyMusicListPanel.Children.Clear();
                MyMusicStatusText.Text = "Couldn't load your song library: " + ex.Message;
                return;
            }

            // Show every request that is:
            // - Pending / Song Approved / Download Ready with a Production Ready,
            //   Ready For Testing or Download Ready status
            // - Download Ready with audio on the server or already downloaded
            var ctlReleased = requests
                .Where(t =>
                    (t.RequestStatus == "Pending" || t.RequestStatus == "Song Approved" || t.RequestStatus == "Download Ready") &&
                    (string.Equals(t.Status, "Production Ready", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(t.Status, "Ready For Testing", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(t.Status, "Download Ready", StringComparison.OrdinalIgnoreCase)) ||
                    (t.RequestStatus == "Download Ready" && (t.HasAudio || IsMyMusicTrackDownloaded(t))))
                .ToList();

            // The filter above relies on && binding tighter than ||, so its two groups are
            // alternative routes into the list. RequestStatus is compared case-sensitively, while
            // Status is compared case-insensitively. Example: RequestStatus "Download Ready",
            // Status "In Progress", HasAudio false and a .fountain file in the local folder gets
            // in through the second group.
            MyMusicListPanel.Children.Clear();
            // The count picks the plural: 1 gives "1 song in My Music.", 3 gives "3 songs in My
            // Music.".
            MyMusicStatusText.Text = ctlReleased.Count == 0
                ? "Nothing here yet — request a song from Available Songs."
                : $"{ctlReleased.Count} song{(ctlReleased.Count == 1 ? "" : "s")} in My Music.";
            foreach (var track in ctlReleased)
            {
                MyMusicListPanel.Children.Add(BuildMyMusicRow(track));
            }
        }
        finally
        {
            _myMusicRefreshInFlight = false;
        }
    }

    /// <summary>Where a My Music track downloads to (the same per-track folder under the show directory the download flow uses).</summary>
    private static string MyMusicLocalPath(SongRecord song)
    {
        // Splitting on the invalid file-name characters and joining with "_" turns each invalid
        // character into "_". For example, "AC/DC: Live" becomes "AC_DC_ Live". The same
        // expression is repeated in both extract paths, and they must stay identical or downloads
        // land in a folder that this check never looks at.
        string safeName = string.Join("_", song.TrackName.Split(Path.GetInvalidFileNameChars()));
        return Path.Combine(DefaultShowsDir, safeName, safeName + ".mp3");
    }

    private static bool IsMyMusicTrackDownloaded(SongRecord song)
    {
        try
        {
            // The exact .mp3 path is tested first. If it is missing, any .mp3 or .fountain file in
            // the track folder also counts, so folders filled from a production zip or a CTL
            // package, whose file names differ, show as downloaded.
            if (File.Exists(MyMusicLocalPath(song))) return true;
            // GetDirectoryName cannot return null here, because the path was built by combining a
            // directory with a file name.
            string dir = Path.GetDirectoryName(MyMusicLocalPath(song))!;
            return Directory.Exists(dir) &&
                   Directory.EnumerateFiles(dir)
                       .Any(f => f.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ||
                                 f.EndsWith(".fountain", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private FrameworkElement BuildMyMusicRow(SongRecord track)
    {
        // Badges are chosen in a fixed order. Local files win over everything, then server
        // downloadability, then the Pending and Song Approved statuses, and finally the raw status
        // as a capitalized label.
        bool alreadyDownloaded = IsMyMusicTrackDownloaded(track);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = $"🎵 {track.TrackName} — {track.Artist}",
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 6, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 0);
        row.Children.Add(title);

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 10, 0)
        };
        Grid.SetColumn(trailing, 1);

        if (alreadyDownloaded)
        {
            trailing.Children.Add(BuildLibraryBadge("Downloaded", RequestedBadgeBrush));
        }
        else if (track.IsDownloadable)
        {
            // The lambda captures this row's track. DownloadMyMusicTrack is async void, so the
            // click returns at once while the download keeps running.
            trailing.Children.Add(BuildLibraryBadge("Download", RequestBadgeBrush, "Download this song",
                () => DownloadMyMusicTrack(track)));
        }
        else if (track.RequestStatus == "Pending")
        {
            trailing.Children.Add(BuildLibraryBadge("Pending", PendingBadgeBrush, foreground: Brushes.Black));
        }
        else if (track.RequestStatus == "Song Approved")
        {
            trailing.Children.Add(BuildLibraryBadge("Song Approved", ApprovedBadgeBrush));
        }
        else
        {
            // A null RequestStatus becomes an empty label rather than throwing.
            trailing.Children.Add(BuildLibraryBadge(CapitalizeFirst(track.RequestStatus ?? ""), RequestedBadgeBrush));
        }

        row.Children.Add(trailing);
        return row;
    }

    /// <summary>
    /// Downloads a My Music track. Tries the track's Production folder as one zip first;
    /// otherwise falls back to just the one song's audio file, and when the server has no
    /// audio for it, to a matching CTL Review package.
    /// </summary>
    private async void DownloadMyMusicTrack(SongRecord track)
    {
        string downloadKey = MyMusicLocalPath(track);
        if (!_myMusicDownloadsInFlight.Add(downloadKey)) return;
        try
        {
        // Three steps are tried in order: the production zip, the single audio file, then a CTL
        // Review package. The production failure reason only reaches the user if both later steps
        // fail through the missing-audio route.
        var production = await TryDownloadFromProductionFolderAsync(track);
        if (production.success)
        {
            // Both lists are refreshed so this row's badge is re-evaluated by
            // IsMyMusicTrackDownloaded and turns to Downloaded.
            await RefreshMyMusicListAsync();
            RefreshMusicLibraryList();
            MessageBox.Show(this,
                $"'{track.TrackName}' was downloaded with everything in its Production folder (audio, CTL and show file) and added to your Music Library.",
                "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            // The file is written to MyMusicLocalPath, the exact path that
            // IsMyMusicTrackDownloaded checks first.
            await songLibrary.DownloadSongAsync(track.Id, MyMusicLocalPath(track));
            // Only SongLibraryException is swallowed when marking. Any other failure falls into
            // the general catch below, after the file is already on disk.
            try { await songLibrary.MarkSongDownloadedAsync(track.Id); }
            catch (SongLibraryException) { /* marking is best-effort */ }
        }
        catch (Exception ex) when (IsMissingAudioFileError(ex))
        {
            // The when-filter sends only the "No audio file" and "not available for this track"
            // errors here. Every other download error goes to the general catch, whose message
            // leaves out the production reason.
            var fallback = await TryDownloadFromCtlReviewFallbackAsync(track);
            if (fallback.success)
            {
                await RefreshMyMusicListAsync();
                RefreshMusicLibraryList();
                MessageBox.Show(this,
                    $"'{track.TrackName}' had no audio file on the server, so the matching CTL Review package{(fallback.extractedPackage != null ? $" '{fallback.extractedPackage}'" : "")} was downloaded instead and added to your Music Library.",
                    "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The message stacks all three reasons: the single-file error, the production reason
            // and the fallback reason.
            MessageBox.Show(this,
                $"Couldn't download '{track.TrackName}':\n\n{ex.Message}\n\n{production.reason}\n\n{fallback.reason}",
                "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't download '{track.TrackName}':\n\n{ex.Message}", "ZALNOLIN",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Reached only after the single-file download succeeds. Both failure branches return
        // before this point.
        await RefreshMyMusicListAsync();
        RefreshMusicLibraryList();
        }
        finally
        {
            _myMusicDownloadsInFlight.Remove(downloadKey);
        }
    }

    /// <summary>
    /// Downloads the whole production folder for <paramref name="track"/> as a zip, extracts it
    /// into the same per-track folder the rest of the app uses and encrypts its audio in place.
    /// Returns (false, reason) when anything in that path fails — never throws — so the caller
    /// can fall back to a single-file download. The zip is deleted afterwards.
    /// </summary>
    private async Task<(bool success, string reason)> TryDownloadFromProductionFolderAsync(SongRecord track)
    {
        // Must match the sanitizing in MyMusicLocalPath so that the extracted files land in the
        // folder the My Music row checks.
        string safeName = string.Join("_", track.TrackName.Split(Path.GetInvalidFileNameChars()));
        // The zip is staged in ArchiveDownloadDir, for example "Hey Jude (production).zip", and
        // the finally block always removes it.
        string zipPath = Path.Combine(ArchiveDownloadDir, safeName + " (production).zip");
        try
        {
            using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            await songLibrary.DownloadProductionSongZipAsync(track.Id, zipPath);
            // Extract first and only then mark the song downloaded on the server.
            string extractDir = Path.Combine(DefaultShowsDir, safeName);
            Directory.CreateDirectory(extractDir);
            // overwriteFiles: true lets a repeat download replace existing files. Extraction runs
            // on the thread pool so the UI thread stays responsive.
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true));
            // The extracted folder is passed to ProductionFolderAudio.EncryptFolderInPlace on the
            // thread pool, and its return value is discarded.
            _ = await Task.Run(() => ProductionFolderAudio.EncryptFolderInPlace(extractDir));
            // The server is marked only after extraction and encryption have both completed
            // without throwing.
            try { await songLibrary.MarkSongDownloadedAsync(track.Id); }
            catch (SongLibraryException) { /* marking is best-effort */ }
            return (true, "");
        }
        catch (Exception ex)
        {
            // Every exception, including extraction and encryption errors, becomes a (false,
            // reason) result, so the caller can move on to the single-file download.
            return (false, "The Production folder couldn't be used: " + ex.Message);
        }
        finally
        {
            // The staged zip is deleted whether or not the attempt succeeded. Delete errors are
            // swallowed so they cannot replace the result being returned.
            try { if (File.Exists(zipPath)) File.Delete(zipPath); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The missing-audio case is recognized only by server message text, matched
    /// case-insensitively. Any other wording falls into the general error path and never reaches
    /// the CTL Review fallback.
    /// </summary>
    private static bool IsMissingAudioFileError(Exception ex) =>
        ex is SongLibraryException &&
        (ex.Message.Contains("No audio file", StringComparison.OrdinalIgnoreCase) ||
         ex.Message.Contains("not available for this track", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// For tracks without audio on the server: find a package whose filename (sans extension)
    /// matches the track name — first through the admin API, then through the archive list —
    /// download it and extract it into the track's folder.
    /// Matching is case-insensitive trim-and-equal.
    /// </summary>
    private async Task<(bool success, string reason, string? extractedPackage)> TryDownloadFromCtlReviewFallbackAsync(SongRecord track)
    {
        // packageFilename and packageId are always set together. A null packageFilename means no
        // match was found, and -1 is never used for a download.
        string? packageFilename = null;
        int packageId = -1;

        try
        {
            // The admin client uses the same API key. A non-admin key is expected to fail here
            // with access denied.
            using var admin = new AdminApiClient(_appSettings.SongLibraryApiKey);
            var adminPackages = await admin.ListAllPackagesAsync();
            // Prefer a package whose song status is "CTL Review"; fall back to any
            // package with the matching name.
            var adminMatch = adminPackages.FirstOrDefault(p =>
                string.Equals(p.SongStatus?.Trim(), "CTL Review", StringComparison.OrdinalIgnoreCase) &&
                PackageMatchesTrack(p.Filename, track.TrackName))
                ?? adminPackages.FirstOrDefault(p => PackageMatchesTrack(p.Filename, track.TrackName));
            // The admin list is searched in two passes. Example: two packages named "Hey
            // Jude.zip", the first with status "Done" and the second with " CTL Review ". The
            // second is chosen because SongStatus is trimmed before comparing. With no CTL Review
            // match, the first name match of any status is used.
            if (adminMatch != null)
            {
                packageFilename = adminMatch.Filename;
                packageId = adminMatch.Id;
            }
        }
        catch (SongLibraryException ex) when (ex.IsAccessDenied)
        {
            // Not an admin key — fall through to the archive check.
        }
        catch { /* treat as "not found" and try the archive */ }

        // The archive is consulted only when the admin lookup matched nothing, including when it
        // threw any exception. forceRefresh: true asks for a fresh list instead of reusing an
        // earlier one.
        if (packageFilename == null)
        {
            try
            {
                using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                var archivePkgs = await client.GetArchivePackagesAsync(forceRefresh: true);
                var archiveMatch = archivePkgs.FirstOrDefault(p => PackageMatchesTrack(p.Filename, track.TrackName));
                if (archiveMatch != null)
                {
                    packageFilename = archiveMatch.Filename;
                    packageId = archiveMatch.Id;
                }
            }
            catch (SongLibraryException ex) when (ex.IsAccessDenied)
            {
                // Unlike the admin step, access denied here ends the fallback with a reason the
                // user can act on.
                return (false, "No audio file is uploaded for this track yet, and the CTL Review packages can't be checked with this key (production/admin access required).", null);
            }
            catch (Exception ex)
            {
                return (false, $"No audio file is uploaded for this track yet, and checking the CTL Review packages failed: {ex.Message}", null);
            }
        }

        if (packageFilename == null)
            return (false, $"No audio file is uploaded for this track yet, and no matching song was found in the CTL Review packages.", null);

        try
        {
            // PackageLocalName strips any directory part of the server filename. Its
            // InvalidDataException is caught below and becomes the failure reason.
            string zipPath = Path.Combine(ArchiveDownloadDir, PackageLocalName(packageFilename));
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            await client.DownloadArchivePackageAsync(packageId, zipPath);
            // Extract first, mark after — see TryDownloadFromProductionFolderAsync.
            string safeName = string.Join("_", track.TrackName.Split(Path.GetInvalidFileNameChars()));
            // Extracts into the same sanitized track folder as the production path. Unlike that
            // path, no audio encryption step runs here.
            string extractDir = Path.Combine(DefaultShowsDir, safeName);
            Directory.CreateDirectory(extractDir);
            await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true));
            // As in the production path, marking happens after extraction and is best-effort.
            try { await client.MarkSongDownloadedAsync(track.Id); }
            catch (SongLibraryException) { /* marking is best-effort */ }
            return (true, "", packageFilename);
        }
        catch (Exception ex)
        {
            return (false, $"Found '{packageFilename}' in the CTL Review packages, but downloading it failed: {ex.Message}", null);
        }
    }

    /// <summary>
    /// Only the last extension is removed before trimming and comparing. "Hey Jude.zip" matches
    /// "hey jude", but "Hey Jude.v2.zip" leaves "Hey Jude.v2" and does not match.
    /// </summary>
    private static bool PackageMatchesTrack(string packageFilename, string trackName) =>
        string.Equals(Path.GetFileNameWithoutExtension(packageFilename).Trim(),
                      trackName.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The bare file name of a server package, without any directory part.</summary>
    private static string PackageLocalName(string packageFilename)
    {
        // A null name becomes an empty string, which the check below rejects. For example,
        // "uploads/Song.zip" becomes "Song.zip", so the zip stays inside ArchiveDownloadDir.
        string name = Path.GetFileName(packageFilename ?? "");
        if (name.Length == 0 || name == "." || name == "..")
            throw new InvalidDataException($"'{packageFilename}' is not a valid package filename.");
        return name;
    }

    // ---- Catalog tab (Song Library catalog: browse + request) ----

    /// <summary>
    /// Rebuilds the Catalog tab from the Song Library catalog and, unless the start screen
    /// is showing, limits the list's height to eight rows.
    /// </summary>
    private async Task RefreshCatalogListAsync()
    {
        // Uses the same drop-if-busy guard as My Music, so the refresh after a song request can be
        // skipped while another catalog refresh is still running.
        if (_catalogRefreshInFlight) return;
        _catalogRefreshInFlight = true;
        try
        {
            IReadOnlyList<CatalogEntry> entries;
            try
            {
                using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                entries = await songLibrary.GetCatalogAsync();
            }
            catch (Exception ex)
            {
                CatalogListPanel.Children.Clear();
                CatalogStatusText.Text = "Couldn't load the catalog: " + ex.Message;
                CatalogStatusText.Visibility = Visibility.Visible;
                return;
            }

            CatalogListPanel.Children.Clear();
            CatalogStatusText.Visibility = Visibility.Collapsed;
            foreach (var entry in entries)
            {
                CatalogListPanel.Children.Add(BuildCatalogRow(entry));
            }
            // UpdateLayout forces a layout pass so that the first row's ActualHeight is measured
            // rather than zero. That height is multiplied by 8 to give the cap. While the start
            // screen is visible, MaxHeight is left at whatever value it already had.
            if (CatalogListPanel.Children.Count > 0)
            {
                CatalogListPanel.UpdateLayout();
                double rowH = ((FrameworkElement)CatalogListPanel.Children[0]).ActualHeight;
                if (rowH > 0 && StartScreenHost.Visibility != Visibility.Visible)
                    CatalogListScrollViewer.MaxHeight = rowH * 8;
            }
        }
        finally
        {
            _catalogRefreshInFlight = false;
        }
    }

    private void PreviewCatalogSong(CatalogEntry entry)
    {
        // With no Spotify id, a click does nothing and the placeholder stays visible.
        if (string.IsNullOrWhiteSpace(entry.SpotifyTrackId))
        {
            return;
        }
        // The preview sits on the Start screen's Available page (BuildStartScreen), also for the palette's rows.
        ShowStartView(StartView.AvailableSongs);
        CatalogPreviewPlaceholder.Visibility = Visibility.Collapsed;
        CatalogPreviewWebView.Visibility = Visibility.Visible;
        CatalogPreviewWebView.DefaultBackgroundColor = System.Drawing.Color.Transparent;
        // The track id is inserted into the Spotify embed URL without escaping.
        CatalogPreviewWebView.Source = new Uri($"https://open.spotify.com/embed/track/{entry.SpotifyTrackId}?theme=0");
    }

    /// <summary>Two columns: song title (click to preview on Spotify) on the left; the priority badge and the Request / request-status badge on the right.</summary>
    private FrameworkElement BuildCatalogRow(CatalogEntry entry)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = $"{entry.TrackName} — {entry.Artist}",
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 6, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = Cursors.Hand,
            ToolTip = "Preview on Spotify"
        };
        // Marking the event handled stops the click from bubbling up to the row's ancestors.
        title.MouseLeftButtonUp += (_, e) => { e.Handled = true; PreviewCatalogSong(entry); };
        Grid.SetColumn(title, 0);
        row.Children.Add(title);

        var trailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 10, 0)
        };
        Grid.SetColumn(trailing, 1);
        // The priority badge is added only for a non-blank priority and sits to the left of the
        // request badge.
        if (!string.IsNullOrWhiteSpace(entry.Priority))
        {
            trailing.Children.Add(BuildLibraryBadge(entry.Priority, PriorityBadgeBrush, minWidth: 48));
        }
        // Only a null status offers Request. Any non-null status, even an empty one, shows as a
        // non-clickable label.
        if (entry.MyRequestStatus == null)
        {
            trailing.Children.Add(BuildLibraryBadge("Request", RequestBadgeBrush, "Request this song", () => RequestCatalogSong(entry)));
        }
        else
        {
            trailing.Children.Add(BuildLibraryBadge(CapitalizeFirst(entry.MyRequestStatus), RequestedBadgeBrush));
        }
        row.Children.Add(trailing);
        return row;
    }

    /// <summary>"pending" → "Pending" for badge labels.</summary>
    private static string CapitalizeFirst(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private async void RequestCatalogSong(CatalogEntry entry)
    {
        try
        {
            using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            // The client is disposed before the refresh runs, because the using scope ends with
            // the try block.
            await songLibrary.RequestSongAsync(entry.Id);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't request '{entry.TrackName}':\n\n{ex.Message}", "ZALNOLIN",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // The catalog is refreshed so this entry's MyRequestStatus comes back set and the Request
        // badge turns into a status badge, on the Start page's cards as well.
        await RefreshCatalogListAsync();
        await LoadStartCatalogAsync();
    }

    // ---- Library tab (admin only; server-hosted archive packages) ----

    /// <summary>Rebuilds the Library tab from the Song Library's archive list — uploaded packages waiting for a client to grab. Requires admin access (hidden otherwise).</summary>
    private async Task RefreshArchiveListAsync()
    {
        // Uses the same drop-if-busy guard as the other tabs, so the refresh after a package
        // download can be skipped while one is running.
        if (_archiveRefreshInFlight) return;
        _archiveRefreshInFlight = true;
        try
        {
            IReadOnlyList<ArchivePackage> packages;
            try
            {
                using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                // forceRefresh: false is used here, while the CTL Review fallback asks for a
                // forced refresh.
                packages = await songLibrary.GetArchivePackagesAsync(forceRefresh: false);
            }
            catch (SongLibraryException ex) when (ex.IsAccessDenied)
            {
                // Access denied records the denial and lets ApplyMusicSourceTab react to it. The
                // panel and status text are left untouched.
                _archiveAccessGranted = false;
                ApplyMusicSourceTab();
                return;
            }
            catch (Exception ex)
            {
                // A failure other than access denied still counts as access granted, so the tab
                // stays available and shows the error text.
                _archiveAccessGranted = true;
                ApplyMusicSourceTab();
                ArchiveListPanel.Children.Clear();
                ArchiveStatusText.Text = "Couldn't load the archive: " + ex.Message;
                ArchiveStatusText.Visibility = Visibility.Visible;
                return;
            }

            _archiveAccessGranted = true;
            ApplyMusicSourceTab();
            ArchiveListPanel.Children.Clear();

            // The status line is shown only when the list is empty. Otherwise it is cleared and
            // collapsed.
            ArchiveStatusText.Text = packages.Count == 0 ? "No archived packages waiting." : "";
            ArchiveStatusText.Visibility = packages.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach (var package in packages)
            {
                ArchiveListPanel.Children.Add(BuildArchiveRow(package));
            }
        }
        finally
        {
            _archiveRefreshInFlight = false;
        }
    }

    /// <summary>Two columns: filename (no extension) on the left; a Download badge on the right.</summary>
    private FrameworkElement BuildArchiveRow(ArchivePackage package)
    {
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = Path.GetFileNameWithoutExtension(package.Filename),
            FontSize = 13,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 6, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(title, 0);
        row.Children.Add(title);

        // This badge is built inline instead of through BuildLibraryBadge so the click handler can
        // change its text and disable it while downloading.
        var badgeText = new TextBlock
        {
            Text = "Download",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextAlignment = TextAlignment.Center
        };
        var badge = new Border
        {
            Background = RequestBadgeBrush,
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            Margin = new Thickness(6, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = "Download this package",
            Child = badgeText
        };
        Grid.SetColumn(badge, 1);
        badge.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            // Disabling the badge stops further clicks on it while the download runs.
            badge.IsEnabled = false;
            badgeText.Text = "Downloading…";
            try
            {
                using var songLibrary = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                string packageName = PackageLocalName(package.Filename);
                string zipPath = Path.Combine(ArchiveDownloadDir, packageName);
                await songLibrary.DownloadArchivePackageAsync(package.Id, zipPath);
                // The folder is named after the package file without its extension, not the
                // sanitized track name. For example, "Hey Jude.zip" extracts to
                // DefaultShowsDir\Hey Jude.
                string extractDir = Path.Combine(DefaultShowsDir, Path.GetFileNameWithoutExtension(packageName));
                Directory.CreateDirectory(extractDir);
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true));
                // Unlike the My Music paths, a failure when marking is not swallowed. It shows an
                // error and re-enables the badge even though the files were already extracted.
                await songLibrary.MarkArchiveDownloadedAsync(package.Id);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Couldn't download '{package.Filename}':\n\n{ex.Message}", "ZALNOLIN",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // The badge is restored only on failure. On success, the refresh rebuilds the rows
                // with fresh badges.
                badge.IsEnabled = true;
                badgeText.Text = "Download";
                return;
            }
            // The archive list is refreshed, along with the music library list, which is the list
            // the download feeds.
            await RefreshArchiveListAsync();
            RefreshMusicLibraryList();
        };
        row.Children.Add(badge);
        return row;
    }
}
