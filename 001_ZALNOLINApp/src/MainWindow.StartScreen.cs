/*
 * Start-screen helpers of MainWindow: the small badge and song card the Start pages are built
 * from, the shared-songs list (fetched, then drawn with its feedback panels), the server filter
 * and library notice, hiding floating windows under the Start screen, the user and update info
 * bar clicks, edit activity (work time and recovery snapshot), and the SplashPad stage prompt
 * with its variation and apply requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Velopack;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    // Shared songs shown on the Start screen; the page that hosts the cards and status places them.
    private readonly StackPanel _startSharedCards = new();
    private readonly TextBlock _startSharedStatus = new();
    private IReadOnlyList<SharedSongEntry> _startShared = Array.Empty<SharedSongEntry>();
    private int _startSharedFetch;

    /// <summary>A small rounded label; with onClick it is clickable (hand cursor, click handled).
    /// The text brush defaults to white.</summary>
    private static Border StartBadge(string text, Brush fill, Action? onClick = null, Brush? textBrush = null, string? tip = null)
    {
        var badge = new Border
        {
            Background = fill, CornerRadius = new CornerRadius(3),
            Padding = new Thickness(6, 1, 6, 1), VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip,
            Child = new TextBlock
            {
                Text = text, FontSize = 10, FontWeight = FontWeights.Bold,
                Foreground = textBrush ?? Brushes.White,
            },
        };
        if (onClick != null)
        {
            badge.Cursor = Cursors.Hand;
            // Handled, so the click on the badge doesn't also reach the card under it.
            badge.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        }
        return badge;
    }

    /// <summary>One Start-screen card: icon, title and muted subtitle on the left, the badge (if
    /// any) on the right; clicking the card runs onClick.</summary>
    private Border BuildStartCard(string icon, string title, string subtitle, FrameworkElement? badge, Action onClick, string tip)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            Text = icon, FontSize = 20, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0),
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (!string.IsNullOrWhiteSpace(subtitle))
            text.Children.Add(new TextBlock
            {
                Text = subtitle, Foreground = StartMutedBrush, FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        if (badge != null)
        {
            badge.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(badge, 2);
            grid.Children.Add(badge);
        }
        var card = new Border
        {
            Background = StartCardBrush, BorderBrush = StartCardBorderBrush,
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10, 14, 10), Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand, ToolTip = tip, Child = grid,
        };
        card.MouseLeftButtonUp += (_, _) => onClick();
        return card;
    }

    /// <summary>Fetches the shared songs; as with the other Start lists, only the newest fetch is drawn.</summary>
    private async Task RefreshStartSharedAsync()
    {
        var ticket = ++_startSharedFetch;
        IReadOnlyList<SharedSongEntry> songs;
        try
        {
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            songs = await client.GetSharedSongsAsync();
        }
        catch (Exception error)
        {
            if (ticket != _startSharedFetch) return;
            _startSharedCards.Children.Clear();
            SetStatus(_startSharedStatus, "Couldn't load shared songs: " + error.Message);
            return;
        }
        if (ticket != _startSharedFetch) return;
        _startShared = songs;
        RenderStartShared();
    }

    /// <summary>Redraws the shared songs from _startShared, with the feedback panel under each
    /// expanded song (see _startSharedExpanded / _startSharedFeedback).</summary>
    private void RenderStartShared()
    {
        SetStatus(_startSharedStatus, _startShared.Count == 0 ? "No shared songs yet." : "");
        _startSharedCards.Children.Clear();
        foreach (var song in _startShared)
        {
            // A song already extracted into My Music is downloaded again only as a replacement.
            var inMyMusic = File.Exists(Path.Combine(DefaultShowsDir, song.SongName, song.SongName + ".fountain"));
            var badges = new StackPanel { Orientation = Orientation.Horizontal };
            var feedback = StartBadge("Feedback", PriorityBadgeBrush, () => LeaveSharedFeedback(song), null, "Leave feedback");
            feedback.Margin = new Thickness(0, 0, 8, 0);
            badges.Children.Add(feedback);
            badges.Children.Add(inMyMusic
                ? StartBadge("Download again", RequestedBadgeBrush, () => DownloadSharedStartSong(song, true), null, "Already in My Music")
                : StartBadge("Download", RequestBadgeBrush, () => DownloadSharedStartSong(song, false), null, "Download this shared song"));
            var subtitle = Join(new[] { "shared by " + song.SharedByName, ShareModeLabel(song),
                song.FeedbackCount == 0 ? null : song.FeedbackCount + " feedback" });
            _startSharedCards.Children.Add(BuildStartCard("🎵", song.SongName, subtitle, badges,
                () => ToggleSharedExpanded(song),
                song.FeedbackCount == 0 ? "No feedback yet" : "Click to show the feedback"));
            if (_startSharedExpanded.Contains(song.Id) && _startSharedFeedback.TryGetValue(song.Id, out var messages))
                _startSharedCards.Children.Add(BuildFeedbackPanel(messages));
        }
    }

    /// <summary>Keeps the Start screen in step with the server access: a server page needs the key
    /// (Needs Review, Archive and Testing Videos also their access flag); while the page shown is
    /// not available, Recent is shown instead.</summary>
    private void ApplyStartServerFilter()
    {
        var hidden = new HashSet<StartView>();
        if (string.IsNullOrWhiteSpace(_appSettings.SongLibraryApiKey))
            hidden.UnionWith(new[] { StartView.MyMusic, StartView.AvailableSongs, StartView.SharedSongs,
                StartView.NeedsReview, StartView.Archive, StartView.TestingVideos });
        if (!_needsReviewAccessGranted) hidden.Add(StartView.NeedsReview);
        if (!_archiveAccessGranted) hidden.Add(StartView.Archive);
        if (!_testingVideosAccessGranted) hidden.Add(StartView.TestingVideos);
        if (hidden.Contains(_startView)) ShowStartView(StartView.Recent);
    }

    /// <summary>
    /// Builds the Start screen once over the timeline: a column of page buttons beside the recent,
    /// catalog, shared-songs, testing-video and training-video pages, then fetches their lists.
    /// Close hides the screen and shows the editor.
    /// </summary>
    private void BuildStartScreen()
    {
        if (_startBuilt) return;
        _startBuilt = true;
        var pages = new Grid();
        // Recent: the recently opened songs; ApplyMusicSourceTab shows their host once it has rows.
        RefreshRecentSongsList();
        var recent = new StackPanel { Margin = new Thickness(16) };
        recent.Children.Add(new TextBlock { Text = "Recently opened songs", Foreground = StartMutedBrush, FontSize = 13, Margin = new Thickness(0, 0, 0, 10) });
        recent.Children.Add(RecentSongsHost);
        var recentPage = new ScrollViewer { Content = recent, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        pages.Children.Add(recentPage);
        _startViews[StartView.Recent] = recentPage;
        foreach (var (view, status, cards) in new[] { (StartView.AvailableSongs, _startCatalogStatus, _startCatalogCards), (StartView.SharedSongs, _startSharedStatus, _startSharedCards) })
        {
            var list = new StackPanel { Margin = new Thickness(16) };
            // As with the testing player, the catalog's preview is taken over onto the page whose cards it plays.
            if (view == StartView.AvailableSongs)
                foreach (var preview in new UIElement[] { CatalogPreviewPlaceholder, CatalogPreviewWebView })
                {
                    CatalogBodyPanel.Children.Remove(preview);
                    list.Children.Add(preview);
                }
            list.Children.Add(status);
            list.Children.Add(cards);
            var page = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            pages.Children.Add(page);
            _startViews[view] = page;
        }
        BuildTestingVideosPage(pages);
        BuildTrainingVideosPage(pages);

        var nav = new StackPanel { Width = 180, Margin = new Thickness(8) };
        foreach (var view in _startViews.Keys)
        {
            var button = new Button { Content = view.ToString(), Margin = new Thickness(0, 0, 0, 6) };
            button.Click += (_, _) => ShowStartView(view);
            nav.Children.Add(button);
        }
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => HideStartScreen();
        nav.Children.Add(close);
        DockPanel.SetDock(nav, Dock.Left);
        var screen = new DockPanel { Background = Brushes.Black };
        screen.Children.Add(nav);
        screen.Children.Add(pages);
        StartScreenHost.Children.Add(screen);
        ShowStartView(StartView.AvailableSongs);
        ApplyStartServerFilter();
        _ = LoadStartCatalogAsync();
        _ = RefreshStartSharedAsync();
        _ = RefreshStartVideosAsync();
        _ = RefreshTrainingVideosAsync();
    }

    /// <summary>The music library changed: the shared list's "already in My Music" badges follow it.</summary>
    private void NotifyStartLibraryChanged()
    {
        if (_startBuilt) RenderStartShared();
    }

    /// <summary>Floating (undocked) windows stay out of the way while the Start screen is up.</summary>
    private void SyncFloatingWindowsWithStartScreen()
    {
        var onStart = StartScreenHost.Visibility == Visibility.Visible;
        foreach (var window in new[] { _simulatorUndockWindow, _colorControlsUndockWindow })
            if (window != null) window.Visibility = onStart ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>The user name comes from the API key, so clicking it opens the settings where the key is set.</summary>
    private void UserSwitchHost_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
        SettingsDockButton_Click(sender, e);

    /// <summary>Applies the update Velopack has already downloaded, restarting the app; with none
    /// waiting the click does nothing.</summary>
    private void UpdateStatusText_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var manager = new UpdateManager(new UpdateOptions());
            if (!manager.IsInstalled || manager.UpdatePendingRestart is not { } pending) return;
            if (MessageBox.Show(this, "An update is ready. Restart ZALNOLIN now to install it?", "ZALNOLIN",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // The app exits at once, so the open show's recovery snapshot is written first.
            WriteRecoverySnapshot();
            manager.ApplyUpdatesAndRestart(pending);
        }
        catch (Exception error)
        {
            UpdateStatusText.Text = "Update failed: " + error.Message;
        }
    }

    /// <summary>Closes the Start screen over the editor, the floating windows in step.</summary>
    private void HideStartScreen()
    {
        StartScreenHost.Visibility = Visibility.Collapsed;
        SyncFloatingWindowsWithStartScreen();
    }

    /// <summary>Any edit counts as work activity, refreshes the recovery snapshot and ends the Coach's highlighted stretch.</summary>
    private void OnEditActivity()
    {
        _lastWorkActivityUtc = DateTime.UtcNow;
        WriteRecoverySnapshot();
        CoachNoticeEdit();
    }

    /// <summary>The SplashPad stage is open over the editor.</summary>
    private bool StagePromptActive => _stageView is { Visibility: Visibility.Visible };

    /// <summary>Opens the stage over the highlighted stretch, or asks for one first.</summary>
    private void BeginStagePrompt()
    {
        if (_grid.GetSelectedColumnRange() is not { } selection || selection.Last <= selection.First)
        {
            MessageBox.Show(this, "Click and drag across the part of the timeline you want SplashPad to work on, then click the SplashPad button.",
                "SplashPad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        _ = OpenStageAsync(selection.First, selection.Last);
    }

    /// <summary>Plans the requested variation and shows it in the stage's preview with its ownership.</summary>
    private async void StageVariationRequested(IReadOnlyList<StageRunner.StageSegment> segments)
    {
        if (_show is not { } show || _stageView is not { } view || _stageAnalysis is not { } analysis) return;
        // A close (or reopen) while planning changes the ticket, and the result is then dropped.
        var ticket = _stageTicket;
        try
        {
            var existing = ExistingChoreography.Capture(show);
            var personal = GetPersonalStyle();
            var cyclone = show.UsesCyclone;
            var (preview, report, _) = await Task.Run(() =>
                StageRunner.TryOutParts(show, StageRunner.PlanParts(analysis, existing, segments, cyclone, personal)));
            if (ticket != _stageTicket || !ReferenceEquals(_show, show)) return;
            view.ShowPreviewStatus(null);
            view.ShowPreviewBuild(preview, report);
        }
        catch (Exception error)
        {
            if (ticket == _stageTicket) view.ShowPreviewStatus("Couldn't build the variation: " + error.Message);
        }
    }

    /// <summary>Applies the chosen variation as one Undo step and closes the stage.</summary>
    private async void StageApplyRequested(IReadOnlyList<StageRunner.StageSegment> segments)
    {
        if (_stageBusy || _show is not { } show || _history is null || _stageAnalysis is not { } analysis
            || _stageRange is not { } range) return;
        _stageBusy = true;
        try
        {
            var existing = ExistingChoreography.Capture(show);
            var personal = GetPersonalStyle();
            var cyclone = show.UsesCyclone;
            var parts = await Task.Run(() => StageRunner.PlanParts(analysis, existing, segments, cyclone, personal));
            if (!ReferenceEquals(_show, show) || _history is null) return;
            StageRunner.ApplyParts(show, parts).RecordTo(_history, "SplashPad • " + Clock(range.First) + " to " + Clock(range.Last + 1), "ai");
            RefreshAdvancedSweepsGrid();
            OnEditActivity();
            CloseStage();
            _grid.InvalidateVisual();
            _nativePlaybackGrid.InvalidateStaticBuffer();
            RefreshIdeaAssistIndicator();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, "SplashPad couldn't apply the variation: " + error.Message, "SplashPad", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _stageBusy = false;
        }
    }
}
