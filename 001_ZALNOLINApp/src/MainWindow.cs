/*
 * Builds and fills three Start-screen pages as part of MainWindow: the feedback panel and actions
 * for shared songs, the Testing Videos page, and the Training Videos page. The Build*Page methods
 * create each page's controls once. They store the controls in fields and register the page in
 * _startViews and its prompt holder in _startPromptSlots. The Refresh*Async methods fetch lists
 * through a short-lived SongLibraryClient. Each one bumps a ticket counter so that only the newest
 * response is rendered. The Render* methods then rebuild the card panels from those lists.
 * Feedback state lives in _startSharedExpanded and _startSharedFeedback, and RenderStartShared
 * redraws from them. Training order is kept in _trainingOrder, which OpenTrainingVideo uses to
 * find the lesson that comes next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows;
using System.Windows;
using ZALNOLIN.Core.SongLibrary;
using System.Windows.Controls;
using ZALNOLIN.Core;
using ZALNOLIN.Core.SongLibrary;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using NAudio.Wave;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.Core.SongLibrary;
using Velopack;
using System.Linq;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    // ----- Shared library -----

    private static Border BuildFeedbackPanel(IReadOnlyList<ShareFeedback> messages)
    {
        // Each message gets an author/time line and a wrapped body, stacked in the order given.
        var box = new StackPanel();
        foreach (var message in messages)
        {
            // CreatedAt is read as a UTC stamp in exactly this pattern and shown in local time. A
            // stamp that doesn't parse gives an empty time part instead of throwing.
            var date = DateTime.TryParseExact(message.CreatedAt, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                                              DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when)
                ? when.ToLocalTime().ToString("MMM d, h:mm tt") : "";
            var item = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            item.Children.Add(new TextBlock
            {
                Text = Join(new[] { message.AuthorName, date }),
                Foreground = StartMutedBrush, FontSize = 11,
            });
            item.Children.Add(new TextBlock
            {
                Text = message.Message, Foreground = Brushes.White,
                FontSize = 13, TextWrapping = TextWrapping.Wrap,
            });
            box.Children.Add(item);
        }
        // The -2 top margin pulls the panel up against the song card above it, and the 14 left
        // margin indents it under that card.
        return new Border
        {
            Background = Hex("#FF0F1522"),
            BorderBrush = StartCardBorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 2),
            Margin = new Thickness(14, -2, 0, 8),
            Child = box,
        };
    }

    private async void ToggleSharedExpanded(SharedSongEntry song)
    {
        // A song with no feedback has nothing to show, so clicking it never expands.
        if (song.FeedbackCount == 0) return;
        // HashSet.Add returns false when the id is already present, so a second click collapses
        // the row and re-renders without any network call.
        if (!_startSharedExpanded.Add(song.Id))
        {
            _startSharedExpanded.Remove(song.Id);
            RenderStartShared();
            return;
        }
        try
        {
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            // Feedback is fetched fresh on every expand. It replaces whatever was cached for this
            // song.
            _startSharedFeedback[song.Id] = await client.GetShareFeedbackAsync(song.Id);
        }
        catch (Exception error)
        {
            // The expansion is undone on failure so the row isn't drawn open with no loaded
            // messages.
            _startSharedExpanded.Remove(song.Id);
            MessageBox.Show(this, "Couldn't load the feedback:\n\n" + error.Message,
                            "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RenderStartShared();
    }

    private async void LeaveSharedFeedback(SharedSongEntry song)
    {
        var dialog = new FeedbackDialog(song.SongName) { Owner = this };
        // ShowDialog returns true only when the user confirms. Cancelling or closing the dialog
        // sends nothing.
        if (dialog.ShowDialog() != true) return;
        try
        {
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            await client.AddShareFeedbackAsync(song.Id, dialog.Message);
            // Marking the song expanded makes the just-sent message visible once the list is drawn
            // again.
            _startSharedExpanded.Add(song.Id);
            try
            {
                _startSharedFeedback[song.Id] = await client.GetShareFeedbackAsync(song.Id);
            }
            catch (Exception)
            {
                // The message was sent; only the fetch failed, so the row is not left open empty.
                _startSharedExpanded.Remove(song.Id);
            }
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "Couldn't send your feedback:\n\n" + error.Message,
                            "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Returning here skips the list reload, since nothing was added.
            return;
        }
        // Reload the shared list so its feedback count is current.
        await RefreshStartSharedAsync();
        // Feedback is fetched again after the list reload and drawn. A failure here is swallowed
        // because the message was already sent.
        try
        {
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            _startSharedFeedback[song.Id] = await client.GetShareFeedbackAsync(song.Id);
            RenderStartShared();
        }
        catch (Exception) { }
    }

    private async void DownloadSharedStartSong(SharedSongEntry song, bool replace)
    {
        // replace means the song is already in My Music. Only an explicit Yes lets the download
        // overwrite the local copy and its edits.
        if (replace && MessageBox.Show(this,
                $"\"{song.SongName}\" is already in My Music. Downloading it again replaces your copy, "
                + "including any changes you made. Continue?",
                "Download again", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // The list is re-rendered only when the download reports success.
        if (await DownloadSharedSongAsync(song))
            RenderStartShared();
    }

    // ----- Start left nav: Testing Videos -----

    private void BuildTestingVideosPage(Panel parent)
    {
        // Two rows (header of auto height, content filling the rest) and two columns (a fixed
        // 400-unit card list, with the preview taking the remaining width). The page starts
        // hidden.
        var page = new Grid { Visibility = Visibility.Collapsed };
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var header = new StackPanel { Margin = new Thickness(28, 24, 28, 14) };
        header.Children.Add(new TextBlock
        {
            Text = "Testing Videos", Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"), FontSize = 24, FontWeight = FontWeights.Bold,
        });
        var promptSlot = new Border();
        header.Children.Add(promptSlot);
        // The empty Border is registered under this view so prompts can be placed under the page
        // title.
        _startPromptSlots[StartView.TestingVideos] = promptSlot;
        Grid.SetRow(header, 0);
        Grid.SetColumnSpan(header, 2);
        page.Children.Add(header);

        var left = new StackPanel { Margin = new Thickness(28, 0, 14, 20) };
        _startVideoStatus = new TextBlock
        {
            Foreground = StartMutedBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed,
        };
        left.Children.Add(_startVideoStatus);
        _startVideoCards = new StackPanel();
        left.Children.Add(_startVideoCards);
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = left,
        };
        // The thin scrollbar style is applied as an implicit style only when the resource exists.
        // Otherwise the default scrollbar remains.
        if (TryFindResource("ThinScrollBarStyle") is Style thinScrollBar)
            scroll.Resources.Add(typeof(ScrollBar), thinScrollBar);
        Grid.SetRow(scroll, 1);
        page.Children.Add(scroll);

        var right = new Grid { Margin = new Thickness(0, 0, 28, 20) };
        _startVideoPlaceholder = new Border
        {
            BorderBrush = StartCardBorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = new TextBlock
            {
                Text = "Click a video to preview it", Foreground = StartMutedBrush,
                FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        right.Children.Add(_startVideoPlaceholder);
        // Take MainWindow's testing-video player over rather than building a second
        // one; on the Start screen it plays inside this panel.
        var videoPlayer = TestingVideoPlayerHost.Child;
        // If the host has no child (for example, when it was already taken), the page keeps only
        // the placeholder and _startVideoPlayer is left unchanged.
        if (videoPlayer != null)
        {
            // A WPF element can have only one logical parent. It must be detached from the host
            // before being added to this grid, or the add throws.
            TestingVideoPlayerHost.Child = null;
            // Hidden until a video is picked.
            videoPlayer.Visibility = Visibility.Collapsed;
            _startVideoPlayer = videoPlayer;
            right.Children.Add(videoPlayer);
        }
        Grid.SetRow(right, 1);
        Grid.SetColumn(right, 1);
        page.Children.Add(right);

        parent.Children.Add(page);
        _startViews[StartView.TestingVideos] = page;
    }

    private void ShowStartVideoPlayer(bool show)
    {
        // Without a taken-over player there is nothing to toggle. The placeholder then stays as it
        // is.
        if (_startVideoPlayer == null) return;
        _startVideoPlayer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _startVideoPlaceholder!.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        // Hiding the player clears the selection, so the next render highlights no card.
        if (!show) _startVideoSelected = null;
    }

    private async Task RefreshStartVideosAsync()
    {
        // Each call increments _startVideoFetch. A response whose ticket is no longer current is
        // discarded, so a slow older request can't overwrite a newer one.
        var ticket = ++_startVideoFetch;
        List<TestingVideo> videos;
        try
        {
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            // Entries without a video file are filtered out, so only videos that have a file get
            // cards.
            videos = (await client.GetTestingVideosAsync())
                     .Where(v => !string.IsNullOrEmpty(v.VideoFile)).ToList();
        }
        catch (SongLibraryException ex) when (ex.IsAccessDenied)
        {
            // On a denied request the access flag is cleared and the tab state reapplied. The card
            // list is left untouched.
            _testingVideosAccessGranted = false;
            ApplyMusicSourceTab();
            return;
        }
        catch (Exception error)
        {
            if (ticket != _startVideoFetch) return;
            // Any other error still counts as access granted. The cards are cleared and the error
            // is shown in the status line.
            _testingVideosAccessGranted = true;
            ApplyMusicSourceTab();
            _startVideoCards!.Children.Clear();
            SetStatus(_startVideoStatus!, "Couldn't load testing videos: " + error.Message);
            return;
        }
        if (ticket != _startVideoFetch) return;
        _testingVideosAccessGranted = true;
        ApplyMusicSourceTab();
        _startVideos = videos;
        RenderStartVideos();
    }

    private void RenderStartVideos()
    {
        // An empty list shows a message instead of cards.
        SetStatus(_startVideoStatus!,
                  _startVideos.Count == 0 ? "No testing videos uploaded yet." : "");
        // All cards are rebuilt on each render, so the highlight always follows
        // _startVideoSelected.
        _startVideoCards!.Children.Clear();
        foreach (var video in _startVideos)
        {
            FrameworkElement? badge = null;
            // Only videos uploaded within TestingVideoNewBadgeDays get the NEW badge.
            if (IsWithinLastNDays(video.UploadedAt, TestingVideoNewBadgeDays))
                badge = StartBadge("NEW", NewBadgeBrush, tip: "Uploaded in the last 15 days");
            // A foreach variable is fresh on each iteration in C#, so each card's click plays its
            // own video.
            var card = BuildStartCard("🎬", video.TrackName, video.Artist, badge,
                                      () => PlayStartVideo(video), "Click to preview");
            if (_startVideoSelected == video.Id)
                card.Background = Hex("#FF1D2740");
            _startVideoCards.Children.Add(card);
        }
    }

    private void PlayStartVideo(TestingVideo video)
    {
        // The selection is set before the re-render so the clicked card comes out highlighted.
        _startVideoSelected = video.Id;
        ShowStartVideoPlayer(true);
        OpenTestingVideoPlayer(video);
        RenderStartVideos();
    }

    // ----- Start left nav: Training Videos -----

    private void BuildTrainingVideosPage(Panel parent)
    {
        // The whole page is a single scroll viewer around this stack. The viewer itself is
        // registered as the view and starts hidden.
        var left = new StackPanel { Margin = new Thickness(28, 24, 28, 28) };
        left.Children.Add(new TextBlock
        {
            Text = "Training Videos", Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"), FontSize = 24, FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 14),
        });
        var promptSlot = new Border();
        left.Children.Add(promptSlot);
        _startPromptSlots[StartView.TrainingVideos] = promptSlot;
        _trainingStatus = new TextBlock
        {
            Foreground = StartMutedBrush, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10), Visibility = Visibility.Collapsed,
        };
        left.Children.Add(_trainingStatus);
        _trainingGroups = new StackPanel();
        left.Children.Add(_trainingGroups);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = left, Visibility = Visibility.Collapsed,
        };
        if (TryFindResource("ThinScrollBarStyle") is Style thinScroll)
            scroll.Resources.Add(typeof(ScrollBar), thinScroll);
        parent.Children.Add(scroll);
        _startViews[StartView.TrainingVideos] = scroll;
    }

    private async Task RefreshTrainingVideosAsync()
    {
        // Same ticket scheme as the testing videos: the response of a superseded call is dropped.
        // "Loading…" shows right away.
        var ticket = ++_trainingFetch;
        SetStatus(_trainingStatus!, "Loading…");
        IReadOnlyList<TrainingVideo> videos;
        try
        {
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            videos = await client.GetTrainingVideosAsync();
        }
        catch (Exception error)
        {
            if (ticket != _trainingFetch) return;
            _trainingGroups!.Children.Clear();
            SetStatus(_trainingStatus!, "Couldn't load the training videos: " + error.Message);
            return;
        }
        if (ticket != _trainingFetch) return;
        // The fresh list is passed to TrainingVideoCache.Prune before rendering.
        TrainingVideoCache.Prune(videos);
        RenderTrainingVideos(videos);
    }

    private void RenderTrainingVideos(IReadOnlyList<TrainingVideo> videos)
    {
        SetStatus(_trainingStatus!, videos.Count == 0 ? "No training videos yet." : "");
        _trainingGroups!.Children.Clear();
        // The badge map is cleared because the cards that owned those badges are discarded with
        // the old groups.
        _trainingSavedBadges.Clear();
        // Lessons only; videos in a tip category aren't listed as lessons.
        videos = videos.Where(v => !TrainingVideo.IsTipCategory(v.Category)).ToList();
        // _trainingOrder is rebuilt in display order: group by group, then by SortOrder within a
        // group. For example, header group A with SortOrder 2 and 1, followed by one unmatched
        // lesson X, gives A(1), A(2), X.
        _trainingOrder = new List<TrainingVideo>();
        // A lesson whose category none of the fixed headers list goes in a final
        // catch-all group rather than being dropped.
        foreach (var (category, title) in TrainingGroups
                     .Append(("", "More training videos")))
        {
            // Real headers match categories ignoring case. The catch-all entry (empty category)
            // takes each lesson whose category equals no header.
            var inGroup = videos.Where(v => category.Length > 0
                    ? string.Equals(v.Category, category, StringComparison.OrdinalIgnoreCase)
                    : !TrainingGroups.Any(g => string.Equals(g.Item1, v.Category, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(v => v.SortOrder).ToList();
            // Groups with no lessons get no heading and add nothing to the order.
            if (inGroup.Count == 0) continue;
            _trainingOrder.AddRange(inGroup);
            _trainingGroups.Children.Add(new TextBlock
            {
                Text = title, Foreground = Brushes.White,
                FontSize = 18, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 10, 0, 10),
            });
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 14) };
            foreach (var lesson in inGroup)
                row.Children.Add(BuildTrainingCard(lesson));
            _trainingGroups.Children.Add(row);
        }
    }

    private void OpenTrainingVideo(TrainingVideo lesson)
    {
        // FindIndex returns -1 when the lesson isn't in the current order. That case, like the
        // last lesson, gives no next lesson.
        var index = _trainingOrder.FindIndex(v => v.Id == lesson.Id);
        var next = index >= 0 && index + 1 < _trainingOrder.Count ? _trainingOrder[index + 1] : null;
        // OpenTrainingVideo is passed as the callback, so a lesson opened from inside the window
        // goes through this same method and gets its own window.
        var window = new TrainingVideoWindow(lesson, next, OpenTrainingVideo) { Owner = this };
        // On close, the lesson's badge, if one is registered, is shown or hidden according to
        // TrainingVideoCache.IsSaved.
        window.Closed += (_, _) =>
        {
            // The lesson's saved state may have changed in its window.
            if (_trainingSavedBadges.TryGetValue(lesson.Id, out var badge))
                badge.Visibility = TrainingVideoCache.IsSaved(lesson)
                    ? Visibility.Visible : Visibility.Collapsed;
        };
        // Open right over the Training Videos page so it reads as taking its place.
        if (_startViews.TryGetValue(StartView.TrainingVideos, out var slot)
            && slot.IsVisible
            && PresentationSource.FromVisual(slot) is { } source)
        {
            // PointToScreen gives device pixels, while Window.Left/Top use device-independent
            // units. TransformFromDevice converts between them. At 150% scaling, a point at 300 px
            // becomes 200.
            var m = source.CompositionTarget.TransformFromDevice;
            var topLeft = m.Transform(slot.PointToScreen(new Point(0, 0)));
            var bottomRight = m.Transform(slot.PointToScreen(new Point(slot.ActualWidth, slot.ActualHeight)));
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = topLeft.X;
            window.Top = topLeft.Y;
            // The size is clamped to the window's minimums, so on a small page the window may
            // extend past the page.
            window.Width = Math.Max(window.MinWidth, bottomRight.X - topLeft.X);
            window.Height = Math.Max(window.MinHeight, bottomRight.Y - topLeft.Y);
        }
        // The window is non-modal, so the main window stays usable. It is placed over the page
        // only when the page is visible and attached to a presentation source; otherwise it uses
        // its default startup location.
        window.Show();
    }

}
