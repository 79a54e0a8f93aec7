/*
 * Loads three lists from the song library service (testing videos, shared songs, and submitted
 * songs needing review) and rebuilds each panel's rows, with a per-list in-flight flag that drops
 * overlapping refreshes. Clicking a testing video streams it to a uniquely named temp file with a
 * progress bar, then plays it in the shared player from that file. A shared cancellation source
 * makes sure only the latest open or a close decides what the player shows, and the stored temp
 * path is the file the next open or close deletes. Shared songs download as a zip into the archive
 * folder and are extracted into the shows folder. Every path built from a server-supplied name
 * goes through CombineWithinFolder first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The in-flight flag is set and read on the UI thread, so a second call made while this
        /// one awaits returns at once rather than queuing; finally clears it on every return path.
        /// </summary>
        private async Task RefreshTestingVideosListAsync()
        {
            if (_testingVideosRefreshInFlight) return;
            _testingVideosRefreshInFlight = true;
            try
            {
                IReadOnlyList<TestingVideo> videos;
                try
                {
                    using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                    // Entries without a video file are dropped before counting, so the empty-list
                    // message reflects only playable entries.
                    videos = (await client.GetTestingVideosAsync()).Where(v => !string.IsNullOrEmpty(v.VideoFile)).ToList();
                }
                catch (SongLibraryException ex) when (ex.IsAccessDenied)
                {
                    // An access-denied reply only flips the access flag and returns, leaving the
                    // panel's old rows and status untouched.
                    _testingVideosAccessGranted = false;
                    ApplyMusicSourceTab();
                    return;
                }
                catch (Exception ex)
                {
                    // Any other failure still counts as access granted, so the panel is cleared
                    // and the error message is shown in its status text.
                    _testingVideosAccessGranted = true;
                    ApplyMusicSourceTab();
                    TestingVideosListPanel.Children.Clear();
                    TestingVideosStatusText.Text = "Couldn't load testing videos: " + ex.Message;
                    TestingVideosStatusText.Visibility = Visibility.Visible;
                    return;
                }

                _testingVideosAccessGranted = true;
                ApplyMusicSourceTab();
                TestingVideosListPanel.Children.Clear();
                // With zero videos the message is visible; with any rows the status text is
                // emptied and collapsed.
                TestingVideosStatusText.Text = videos.Count == 0 ? "No testing videos uploaded yet." : "";
                TestingVideosStatusText.Visibility = videos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                foreach (var video in videos)
                {
                    TestingVideosListPanel.Children.Add(BuildTestingVideoRow(video));
                }
            }
            finally
            {
                _testingVideosRefreshInFlight = false;
            }
        }

        /// <summary>
        /// The label takes the star column and trims with an ellipsis, and the optional badge sits
        /// in the auto column. The whole row is the click target, and the click is marked handled
        /// so it does not bubble further.
        /// </summary>
        private FrameworkElement BuildTestingVideoRow(TestingVideo video)
        {
            var grid = new Grid { Cursor = Cursors.Hand };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock
            {
                Text = video.TrackName + " — " + video.Artist,
                FontSize = 13,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 6, 0, 6),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            if (IsWithinLastNDays(video.UploadedAt, TestingVideoNewBadgeDays))
            {
                var badge = BuildLibraryBadge("NEW", NewBadgeBrush, "Uploaded in the last " + TestingVideoNewBadgeDays + " days");
                badge.Margin = new Thickness(6, 0, 10, 0);
                Grid.SetColumn(badge, 1);
                grid.Children.Add(badge);
            }
            grid.MouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                // The player sits on the Start screen's Testing page, so the row opens it there as its cards do.
                ShowStartView(StartView.TestingVideos);
                PlayStartVideo(video);
            };
            return grid;
        }

        /// <summary>
        /// Only the exact invariant pattern parses; null, empty or other formats give false and no
        /// badge. The parsed value has unspecified kind and is compared with local now. For
        /// example, with days 7, an upload 3 days ago gives 3 &lt;= 7 (true), 7.5 days gives false,
        /// and a future timestamp gives negative days and so true.
        /// </summary>
        private static bool IsWithinLastNDays(string? timestamp, int days)
        {
            if (string.IsNullOrEmpty(timestamp)) return false;
            if (!DateTime.TryParseExact(timestamp, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var uploaded)) return false;
            return (DateTime.Now - uploaded).TotalDays <= days;
        }

        /// <summary>
        /// Async void click path: it resets the player UI, streams the file with progress, and
        /// starts playback only if no later open or close cancelled this attempt.
        /// </summary>
        private async void OpenTestingVideoPlayer(TestingVideo video)
        {
            if (ShowStatsHost.Visibility == Visibility.Visible) CloseShowStatistics();

            // Cancel any previous video download still streaming in from a prior click before starting this one - otherwise both
            // could race to assign the shared player's Source once their file has finished downloading.
            _testingVideoLoadCts?.Cancel();
            _testingVideoLoadCts = new System.Threading.CancellationTokenSource();
            var ct = _testingVideoLoadCts.Token;

            // The current video is set before the download, so the Download button targets this
            // video even while it loads or after it fails.
            _currentTestingVideo = video;
            TestingVideoTitleText.Text = video.TrackName + " — " + video.Artist;
            TestingVideoErrorText.Visibility = Visibility.Collapsed;
            TestingVideoPlayer.Visibility = Visibility.Collapsed;
            TestingVideoPlayer.Stop();
            // Source is cleared before the previous temp file is deleted, so the player no longer
            // points at the file being removed.
            TestingVideoPlayer.Source = null;
            DeleteTestingVideoTempFile();
            TestingVideoSeekSlider.Value = 0;
            TestingVideoPositionText.Text = "0:00";
            TestingVideoDurationText.Text = "0:00";
            _testingVideoPositionTimer?.Stop();
            TestingVideoLoadingPanel.Visibility = Visibility.Visible;
            TestingVideoLoadingProgressFill.Width = 0;
            TestingVideoLoadingPercentText.Text = "0%";

            // Download to a temp file first and play from that instead of handing the URL straight to the MediaElement.
            var tempPath = Path.Combine(Path.GetTempPath(), $"zalnolin-testing-video-{Guid.NewGuid():N}{Path.GetExtension(video.VideoFile)}");
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, video.VideoUrl);
                // Reading only the headers first lets the body stream in 80 KB chunks, so progress
                // updates as data arrives instead of after the whole body is buffered.
                using var response = await TestingVideoDownloadHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength;
                await using var responseStream = await response.Content.ReadAsStreamAsync(ct);
                await using var fileStream = File.Create(tempPath);
                var buffer = new byte[81920];
                long readSoFar = 0;
                int read;
                while ((read = await responseStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    readSoFar += read;
                    // Progress only moves when the length header is known and positive; otherwise
                    // it stays at 0%. The continuations resume on the UI thread, so the controls
                    // can be set here. For example, 40,960 of 163,840 bytes gives 0.25, so the
                    // fill is a quarter of the panel width and the text reads 25%.
                    if (totalBytes is > 0)
                    {
                        var fraction = Math.Clamp((double)readSoFar / totalBytes.Value, 0, 1);
                        TestingVideoLoadingProgressFill.Width = TestingVideoLoadingPanel.ActualWidth * fraction;
                        TestingVideoLoadingPercentText.Text = ((int)Math.Round(fraction * 100)) + "%";
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // A newer video was opened (or this one's window closed) before the download finished - the newer call owns the
                // player now, just clean up this attempt's partial temp file.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { }
                return;
            }
            catch (Exception ex)
            {
                // The partial file is removed, and because the temp path was never recorded,
                // nothing else tracks it. The player stays collapsed while the error points to the
                // direct download.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch (IOException) { }
                TestingVideoLoadingPanel.Visibility = Visibility.Collapsed;
                TestingVideoErrorText.Text = "Couldn't load this video: " + ex.Message + "\n\nUse Download below to try saving it directly instead.";
                TestingVideoErrorText.Visibility = Visibility.Visible;
                return;
            }

            // Closed/switched away from while the file was still streaming in - don't reopen the player with this file now that
            // the user asked to go back to the library.
            if (ct.IsCancellationRequested) return;

            // Recording the path here makes this the file the next open or close deletes.
            _testingVideoTempPath = tempPath;
            TestingVideoLoadingPanel.Visibility = Visibility.Collapsed;
            TestingVideoPlayer.Visibility = Visibility.Visible;
            // Each video starts unmuted at the slider's current volume, with the mute label reset
            // to match.
            TestingVideoPlayer.Volume = TestingVideoVolumeSlider.Value;
            TestingVideoPlayer.IsMuted = false;
            TestingVideoMuteText.Text = "Mute";
            TestingVideoPlayer.Source = new Uri(tempPath);
            TestingVideoPlayer.Play();
            TestingVideoPlayPauseButton.Content = "Pause";

            // The timer is created once and reused; removing the handler before adding it keeps
            // exactly one subscription however many videos are opened.
            _testingVideoPositionTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _testingVideoPositionTimer.Tick -= TestingVideoPositionTimer_Tick;
            _testingVideoPositionTimer.Tick += TestingVideoPositionTimer_Tick;
            _testingVideoPositionTimer.Start();
        }

        private void CloseTestingVideoPlayer_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            CloseTestingVideoPlayer();
        }

        /// <summary>
        /// Cancelling first means a still-running open returns at its cancellation check instead of
        /// reshowing the player after the user has left it.
        /// </summary>
        private void CloseTestingVideoPlayer()
        {
            _testingVideoLoadCts?.Cancel();
            _testingVideoPositionTimer?.Stop();
            TestingVideoPlayer.Stop();
            TestingVideoPlayer.Source = null;
            DeleteTestingVideoTempFile();
            _currentTestingVideo = null;

            ShowStartVideoPlayer(false);
            // The start videos are only redrawn when their cards have already been loaded.
            if (_startVideoCards is not null) RenderStartVideos();
        }

        /// <summary>
        /// Delete failures from a locked or protected file are swallowed and the path is forgotten
        /// anyway, so such a file stays in the temp folder.
        /// </summary>
        private void DeleteTestingVideoTempFile()
        {
            if (_testingVideoTempPath is null) return;
            try { File.Delete(_testingVideoTempPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            _testingVideoTempPath = null;
        }

        private void TestingVideoPositionTimer_Tick(object? sender, EventArgs e)
        {
            // Skips while the thumb is being dragged so the tick does not pull it back, and skips
            // until the media reports a duration.
            if (_testingVideoSeekDragging || !TestingVideoPlayer.NaturalDuration.HasTimeSpan) return;
            TestingVideoSeekSlider.Value = TestingVideoPlayer.Position.TotalSeconds;
            TestingVideoPositionText.Text = FormatTestingVideoTime(TestingVideoPlayer.Position);
        }

        private void TestingVideoPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            var duration = TestingVideoPlayer.NaturalDuration.HasTimeSpan ? TestingVideoPlayer.NaturalDuration.TimeSpan : TimeSpan.Zero;
            // The floor of 1 keeps a usable slider range when the duration is unknown or under a
            // second.
            TestingVideoSeekSlider.Maximum = Math.Max(1, duration.TotalSeconds);
            TestingVideoDurationText.Text = FormatTestingVideoTime(duration);
        }

        /// <summary>
        /// Stop rewinds to the start, and the label goes back to Play so the next click replays
        /// from the beginning.
        /// </summary>
        private void TestingVideoPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            TestingVideoPlayer.Stop();
            TestingVideoPlayPauseButton.Content = "Play";
        }

        /// <summary>
        /// The Download button still works after a failure because the current video stays set.
        /// </summary>
        private void TestingVideoPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            _testingVideoPositionTimer?.Stop();
            TestingVideoPlayer.Visibility = Visibility.Collapsed;
            TestingVideoErrorText.Text = "This video can't be played on this computer - use Download below to save and watch it in another player.";
            TestingVideoErrorText.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// For example, 75 seconds gives 1:15 and 3,725 seconds gives 1:02:05.
        /// </summary>
        private static string FormatTestingVideoTime(TimeSpan time) =>
            time.TotalHours >= 1 ? time.ToString("h\\:mm\\:ss") : time.ToString("m\\:ss");

        private void TestingVideoPlayPauseButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's content doubles as the play state, so the label and the player must be
            // changed together.
            if ((string)TestingVideoPlayPauseButton.Content == "Pause")
            {
                TestingVideoPlayer.Pause();
                TestingVideoPlayPauseButton.Content = "Play";
            }
            else
            {
                TestingVideoPlayer.Play();
                TestingVideoPlayPauseButton.Content = "Pause";
            }
        }

        private void TestingVideoSeekSlider_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _testingVideoSeekDragging = true;
        }

        /// <summary>
        /// The seek is applied only on release, using the slider value in seconds; the slider's
        /// maximum is the media duration set when the media opened.
        /// </summary>
        private void TestingVideoSeekSlider_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _testingVideoSeekDragging = false;
            TestingVideoPlayer.Position = TimeSpan.FromSeconds(TestingVideoSeekSlider.Value);
        }

        private void TestingVideoMuteText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            TestingVideoPlayer.IsMuted = !TestingVideoPlayer.IsMuted;
            TestingVideoMuteText.Text = TestingVideoPlayer.IsMuted ? "Unmute" : "Mute";
        }

        /// <summary>
        /// ValueChanged can fire while the window is still being built, before the player element
        /// is assigned.
        /// </summary>
        private void TestingVideoVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (TestingVideoPlayer is null) return;
            TestingVideoPlayer.Volume = e.NewValue;
        }

        /// <summary>
        /// Downloads again from the URL rather than copying the temp file. The name comes from the
        /// last URL segment, unescaped, so a final segment My%20Clip.mp4 saves as My Clip.mp4, and
        /// File.Create overwrites any existing file with that name. The button is re-enabled in
        /// every case and keeps the Downloaded label on success.
        /// </summary>
        private async void TestingVideoDownloadButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentTestingVideo is not { } video || sender is not Button button) return;
            button.IsEnabled = false;
            var originalText = (string)button.Content;
            button.Content = "Downloading…";
            try
            {
                Directory.CreateDirectory(TestingVideoDownloadDir);
                var segments = new Uri(video.VideoUrl).Segments;
                var filename = Uri.UnescapeDataString(segments[segments.Length - 1]);
                // A segment that resolves outside the download folder, such as a trailing slash,
                // throws here and lands in the warning box.
                var destinationPath = CombineWithinFolder(TestingVideoDownloadDir, filename);
                await using var responseStream = await TestingVideoDownloadHttpClient.GetStreamAsync(video.VideoUrl);
                await using var fileStream = File.Create(destinationPath);
                await responseStream.CopyToAsync(fileStream);
                button.Content = "Downloaded ✓";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't download the video:\n\n" + ex.Message, "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
                button.Content = originalText;
            }
            finally
            {
                button.IsEnabled = true;
            }
        }

        /// <summary>
        /// Same guard pattern as the testing list, but there is no access check here: every failure
        /// clears the panel and shows the message.
        /// </summary>
        private async Task RefreshSharedSongsListAsync()
        {
            if (_sharedSongsRefreshInFlight) return;
            _sharedSongsRefreshInFlight = true;
            try
            {
                IReadOnlyList<SharedSongEntry> songs;
                try
                {
                    using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                    songs = await client.GetSharedSongsAsync();
                }
                catch (Exception ex)
                {
                    SharedSongsListPanel.Children.Clear();
                    SharedSongsStatusText.Text = "Couldn't load shared songs: " + ex.Message;
                    SharedSongsStatusText.Visibility = Visibility.Visible;
                    return;
                }

                SharedSongsListPanel.Children.Clear();
                SharedSongsStatusText.Text = songs.Count == 0 ? "No shared songs yet." : "";
                SharedSongsStatusText.Visibility = songs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                foreach (var song in songs)
                {
                    SharedSongsListPanel.Children.Add(BuildSharedSongRow(song));
                }
            }
            finally
            {
                _sharedSongsRefreshInFlight = false;
            }
        }

        /// <summary>
        /// Any mode other than the two named ones, null included, is labelled Unprotected;
        /// collaborators A and B give Collaborative with A, B.
        /// </summary>
        private static string ShareModeLabel(SharedSongEntry song) => song.ShareMode switch
        {
            "protected" => "Protected",
            "collaborative" => song.Collaborators.Count == 0
                ? "Collaborative"
                : "Collaborative with " + string.Join(", ", song.Collaborators),
            _ => "Unprotected",
        };

        private FrameworkElement BuildSharedSongRow(SharedSongEntry song)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var label = new TextBlock
            {
                Text = $"{song.SongName} — shared by {song.SharedByName} · {ShareModeLabel(song)}",
                FontSize = 13,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 6, 0, 6),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);
            var badgeText = new TextBlock
            {
                Text = "Download",
                FontSize = 9,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                TextAlignment = TextAlignment.Center,
            };
            var badge = new Border
            {
                Background = RequestBadgeBrush,
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(6, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                ToolTip = "Download this shared song",
                Child = badgeText,
            };
            Grid.SetColumn(badge, 1);
            // A disabled element receives no mouse input, so repeat clicks are ignored during the
            // download. DownloadSharedSongAsync catches its own errors, so the badge is always
            // restored, and its result is not used here.
            badge.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                badge.IsEnabled = false;
                badgeText.Text = "Downloading…";
                await DownloadSharedSongAsync(song);
                badge.IsEnabled = true;
                badgeText.Text = "Download";
            };
            grid.Children.Add(badge);
            return grid;
        }

        /// <summary>
        /// All three paths are validated before any network call, so a bad name throws before
        /// anything is downloaded. The zip lands in the archive folder and is then extracted, and
        /// marker files are written against the fountain file's path. Any failure shows a warning
        /// and returns false without refreshing the music library.
        /// </summary>
        private async Task<bool> DownloadSharedSongAsync(SharedSongEntry song)
        {
            try
            {
                using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
                var zipPath = CombineWithinFolder(ArchiveDownloadDir, song.Filename);
                var extractDir = CombineWithinFolder(DefaultShowsDir, song.SongName);
                var fountainPath = CombineWithinFolder(extractDir, song.SongName + ".fountain");

                var access = await client.DownloadSharedSongAsync(song.Id, zipPath);

                Directory.CreateDirectory(extractDir);
                // Extraction runs on the thread pool to keep the UI responsive; overwriting lets a
                // repeat download replace files from an earlier one.
                await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true));
                WriteShareMarker(fountainPath, access);
                // Only collaborative shares get the collaboration marker, which records who shared
                // the song.
                if (song.ShareMode == "collaborative") WriteCollabMarker(fountainPath, song.SharedByName);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Couldn't download '" + song.SongName + "':\n\n" + ex.Message, "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            RefreshMusicLibraryList();
            return true;
        }

        /// <summary>
        /// Resolves the name against the base folder and throws if the result escapes it. For
        /// example, with base C:\Shows, Song gives C:\Shows\Song, while ..\x resolves to C:\x and
        /// throws. Adding the separator to the prefix stops C:\ShowsOther from matching, and an
        /// empty name resolves to the base itself, which lacks the trailing separator and also
        /// throws. An empty base falls back to the current directory, and the comparison ignores
        /// case.
        /// </summary>
        private static string CombineWithinFolder(string baseDir, string name)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("'" + name + "' is not a valid file or folder name.");
            return fullPath;
        }

        /// <summary>
        /// Checks rights before listing. A missing submitted_songs right gives null, and any value
        /// other than exactly full marks access denied and returns, leaving the panel as it was. On
        /// success, only entries flagged as needing review are shown.
        /// </summary>
        private async Task RefreshNeedsReviewListAsync()
        {
            if (_needsReviewRefreshInFlight) return;
            _needsReviewRefreshInFlight = true;
            try
            {
                IReadOnlyList<SubmittedSongEntry> songs;
                try
                {
                    using var admin = new AdminApiClient(_appSettings.SongLibraryApiKey);
                    var whoami = await admin.WhoAmIAsync();
                    if (whoami.Rights.GetValueOrDefault("submitted_songs") != "full")
                    {
                        _needsReviewAccessGranted = false;
                        ApplyMusicSourceTab();
                        return;
                    }
                    _needsReviewAccessGranted = true;
                    var all = await admin.ListSubmittedSongsAsync();
                    songs = all.Where(s => s.NeedsReview).ToList();
                }
                catch (Exception ex)
                {
                    // The access flag keeps whatever value it had when the failure happened, and
                    // the tab is reapplied with it.
                    NeedsReviewListPanel.Children.Clear();
                    NeedsReviewStatusText.Text = "Couldn't load submitted songs: " + ex.Message;
                    NeedsReviewStatusText.Visibility = Visibility.Visible;
                    ApplyMusicSourceTab();
                    return;
                }

                ApplyMusicSourceTab();
                NeedsReviewListPanel.Children.Clear();
                NeedsReviewStatusText.Text = songs.Count == 0 ? "No songs waiting for review." : "";
                NeedsReviewStatusText.Visibility = songs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                foreach (var song in songs)
                {
                    NeedsReviewListPanel.Children.Add(BuildNeedsReviewRow(song));
                }
            }
            finally
            {
                _needsReviewRefreshInFlight = false;
            }
        }
    }
}
