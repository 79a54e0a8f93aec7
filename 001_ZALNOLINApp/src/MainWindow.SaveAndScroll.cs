/*
 * Builds the rows of the Music Library and review lists, opens, saves and converts shows, and
 * keeps a recovery snapshot beside the current show. It also drives horizontal scrolling and zoom
 * of the timeline grid, and zips a song's folder to submit or share it. Each library row's badges
 * lead into the same load, convert or recover paths the menus use, and each finishes by rebuilding
 * the lists. The current show (`_show`) and its path (`_currentShowPath`) are shared by saving,
 * snapshots and upload. A successful save must set the path before snapshots or uploads can work.
 * After any zoom change `UpdateScrollBarRange` must be rerun, because the scroll limits depend on
 * pixels per column.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Persistence;
using ZALNOLIN.Core.SongLibrary;
using Microsoft.Win32;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    // A review row shows a "Download" badge until this exact submission has
    // been downloaded, then "Approve" and "Reject" badges.
    private System.Windows.FrameworkElement BuildNeedsReviewRow(SubmittedSongEntry entry)
    {
        // Local badge factory for review rows; unlike BuildLibraryBadge it always shows a hand
        // cursor and tooltip, and callers attach their own click handlers.
        System.Windows.Controls.Border MakeBadge(string text, System.Windows.Media.Brush background, string tooltip)
        {
            var badge = new System.Windows.Controls.Border
            {
                Background = background,
                CornerRadius = new System.Windows.CornerRadius(3),
                Padding = new System.Windows.Thickness(5, 1, 5, 1),
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = tooltip,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = text, FontSize = 9, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = System.Windows.Media.Brushes.White,
                    TextAlignment = System.Windows.TextAlignment.Center,
                },
            };
            return badge;
        }

        // Two columns: the name takes the remaining width and is trimmed with an ellipsis, while
        // the badge tray sizes to its content on the right.
        var row = new System.Windows.Controls.Grid { Height = 34 };
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
        });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto,
        });

        var nameLabel = new System.Windows.Controls.TextBlock
        {
            Text = entry.TrackName + " — " + entry.ChoreographerName,
            FontSize = 13,
            Foreground = System.Windows.Media.Brushes.White,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(8, 0, 0, 0),
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            ToolTip = $"{entry.TrackName} by {entry.Artist} - submitted {entry.SubmittedAt}",
        };
        System.Windows.Controls.Grid.SetColumn(nameLabel, 0);
        row.Children.Add(nameLabel);

        var badges = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Margin = new System.Windows.Thickness(6, 0, 10, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        System.Windows.Controls.Grid.SetColumn(badges, 1);
        row.Children.Add(badges);

        // The stored value must equal this entry's SubmittedAt, not merely exist. If the submitter
        // resubmits, the timestamps differ and the row falls back to the Download badge.
        bool alreadyDownloaded =
            _appSettings.ReviewDownloadedSubmissions.TryGetValue(entry.Id, out var downloadedAt)
            && downloadedAt == entry.SubmittedAt;

        if (!alreadyDownloaded)
        {
            // Download this exact submission into the shows folder and remember
            // which submission it was; a resubmission (new SubmittedAt)
            // naturally shows up again.
            var reviewBadge = MakeBadge("Download", RequestBadgeBrush,
                "Download this submission into your Music Library to try it");
            // Kept so the handler can switch the caption to "Downloading…" and restore it on
            // failure.
            var reviewLabel = (System.Windows.Controls.TextBlock)reviewBadge.Child;
            reviewBadge.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                // Disabling the badge stops a second click from starting an overlapping download
                // while this one is awaited.
                reviewBadge.IsEnabled = false;
                reviewLabel.Text = "Downloading…";
                // The zip name depends only on the submission Id, so a repeated download of the
                // same Id writes to the same file.
                string zipPath = Path.Combine(ArchiveDownloadDir, $"submission_{entry.Id}.zip");
                try
                {
                    using (var client = new AdminApiClient(_appSettings.SongLibraryApiKey))
                    {
                        await client.DownloadSubmissionAsync(entry.Id, zipPath);
                    }
                    // Invalid filename characters become separators, so "A/B" yields "A_B" as the
                    // folder name under the shows directory.
                    string safeName = string.Join("_", entry.TrackName.Split(Path.GetInvalidFileNameChars()));
                    string extractDir = Path.Combine(DefaultShowsDir, safeName);
                    Directory.CreateDirectory(extractDir);
                    // overwriteFiles lets a re-download replace files from an earlier extraction
                    // into the same folder instead of throwing.
                    await Task.Run(() => ZipFile.ExtractToDirectory(zipPath, extractDir, overwriteFiles: true));
                    // The submission is recorded and settings saved only after both download and
                    // extraction succeed, so a failed attempt still shows Download.
                    _appSettings.ReviewDownloadedSubmissions[entry.Id] = entry.SubmittedAt;
                    _appSettings.Save();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, $"Couldn't download '{entry.TrackName}':\n\n{ex.Message}",
                        "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
                    reviewBadge.IsEnabled = true;
                    reviewLabel.Text = "Download";
                    // Returning here skips the list refreshes; the restored badge stays usable for
                    // a retry.
                    return;
                }
                // Both lists are rebuilt so the new song appears in the library and this row is
                // replaced by one carrying Approve and Reject.
                RefreshMusicLibraryList();
                await RefreshNeedsReviewListAsync();
            };
            badges.Children.Add(reviewBadge);
        }
        else
        {
            var approveBadge = MakeBadge("Approve", ReviewApproveBadgeBrush,
                "Approve - moves it to testing (Ready For Testing)");
            approveBadge.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                // The list is reloaded only when the approval call reports success; on false the
                // row stays as it is.
                bool ok = await ApproveReviewSubmissionAsync(entry);
                if (ok) await RefreshNeedsReviewListAsync();
            };
            var rejectBadge = MakeBadge("Reject", RecoveryBadgeBrush,
                "Reject - retires the song in the catalog and emails the submitter");
            rejectBadge.MouseLeftButtonUp += async (_, e) =>
            {
                e.Handled = true;
                bool ok = await RejectReviewSubmissionAsync(entry);
                if (ok) await RefreshNeedsReviewListAsync();
            };
            badges.Children.Add(approveBadge);
            badges.Children.Add(rejectBadge);
        }

        return row;
    }

    /// <summary>
    /// Builds one library row: the main button opens the audio file, and badges at the right offer
    /// recovery, show the show version, or offer CTL conversion.
    /// </summary>
    private System.Windows.FrameworkElement BuildSongRow(string audioPath)
    {
        // Sibling files share the audio's base name: "song.mp3" gives "song.fountain", "song.ctl"
        // and "song.fountain.recovery".
        string fountain = Path.ChangeExtension(audioPath, ".fountain");
        string ctl = Path.ChangeExtension(audioPath, ".ctl");
        string recovery = fountain + ".recovery";

        var row = new System.Windows.Controls.Grid();
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star),
        });
        row.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition
        {
            Width = System.Windows.GridLength.Auto,
        });

        var openButton = new System.Windows.Controls.Button
        {
            Content = "🎵 " + Path.GetFileNameWithoutExtension(audioPath),
            Style = (System.Windows.Style)FindResource("MusicLibraryRowButtonStyle"),
        };
        openButton.Click += (_, _) => OpenSongFile(audioPath);
        System.Windows.Controls.Grid.SetColumn(openButton, 0);
        row.Children.Add(openButton);

        // Tray the indicators (recovery / .fountain / convert-CTL) live in.
        var indicators = new System.Windows.Controls.StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(6, 0, 10, 0),
        };
        System.Windows.Controls.Grid.SetColumn(indicators, 1);

        bool hasFountain = File.Exists(fountain);
        // The recovery badge loads the snapshot but keeps the real .fountain as the show path, so
        // a later save writes to the show file rather than the snapshot.
        if (File.Exists(recovery))
            indicators.Children.Add(BuildLibraryBadge("Recovery", RecoveryBadgeBrush, "Load this recovery snapshot",
                () => LoadShowAndAudio(recovery, fountain, audioPath)));
        if (hasFountain)
            indicators.Children.Add(BuildLibraryBadge(PeekShowVersionLabel(fountain), FountainBadgeBrush, null, null));
        // The CTL conversion badge is offered only when no .fountain exists yet, so an existing
        // show is not offered for reconversion from this row.
        if (!hasFountain && File.Exists(ctl))
            indicators.Children.Add(BuildLibraryBadge("CTL", CtlBadgeBrush, "Convert this legacy CTL file",
                () => ConvertCtlBadgeClicked(audioPath, ctl, fountain)));

        row.Children.Add(indicators);

        return row;
    }

    /// <summary>
    /// Shared badge builder. The tooltip, hand cursor and click handler are applied only when
    /// onClick is given, so passive badges show no tooltip even if one is passed.
    /// </summary>
    private static System.Windows.Controls.Border BuildLibraryBadge(
        string text, System.Windows.Media.Brush background, string? tooltip = null,
        System.Action? onClick = null, double? minWidth = null, System.Windows.Media.Brush? foreground = null)
    {
        var badge = new System.Windows.Controls.Border
        {
            Background = background,
            CornerRadius = new System.Windows.CornerRadius(3),
            Padding = new System.Windows.Thickness(5, 1, 5, 1),
            Margin = new System.Windows.Thickness(3, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new System.Windows.Controls.TextBlock
            {
                Text = text, FontSize = 9, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = foreground ?? System.Windows.Media.Brushes.White,
                TextAlignment = System.Windows.TextAlignment.Center,
            },
        };
        if (minWidth != null) badge.MinWidth = minWidth.Value;
        if (onClick != null)
        {
            badge.Cursor = System.Windows.Input.Cursors.Hand;
            badge.ToolTip = tooltip;
            // Marking the event handled stops the click from bubbling to the row's open button
            // underneath.
            badge.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        }
        return badge;
    }

    // Lightweight badge-only read (no full Show deserialize), used to label
    // each Music Library row as AC3 or ZALNOLIN by the file's own "version" field
    // rather than by guessing from filename conventions.
    private static string PeekShowVersionLabel(string fountainPath)
    {
        // Any failure here (missing file, invalid JSON, or a "version" that is not a string, which
        // makes GetString throw) is swallowed and yields "ZALNOLIN".
        try
        {
            using var stream = File.OpenRead(fountainPath);
            using var doc = JsonDocument.Parse(stream);
            if (doc.RootElement.TryGetProperty("version", out var v) && v.GetString() is { } version
                && IsLegacyVersion(version))
            {
                return "AC3";
            }
        }
        catch
        {
            // Unreadable/malformed file -- just fall back to the default label.
        }
        // Files with no "version" property, or a version of 4 or higher, are labelled ZALNOLIN.
        return "ZALNOLIN";
    }

    private static bool IsLegacyVersion(string version)
    {
        // A leading major version (optionally prefixed with "v") below 4 marks
        // a legacy file.
        if (string.IsNullOrEmpty(version)) return false;
        // The match is not anchored, so the first "digits followed by a dot" anywhere counts.
        // "v3.2" gives 3 and is legacy, "10.1" gives 10 and is not, and "3" alone has no dot and
        // is not legacy.
        var match = System.Text.RegularExpressions.Regex.Match(version, @"[vV]?(\d+)\.");
        return match.Success && int.TryParse(match.Groups[1].Value, out int major) && major < 4;
    }

    private void ConvertCtlBadgeClicked(string audioPath, string ctlPath, string fountainPath)
    {
        // The row only offers conversion when no show exists, but the file may have appeared since
        // the row was built, so overwriting needs explicit confirmation.
        if (File.Exists(fountainPath)
            && MessageBox.Show(this,
                $"'{Path.GetFileName(fountainPath)}' already exists. Converting the CTL file will " +
                $"overwrite it with a fresh conversion, discarding anything already in that show. Continue?",
                "Overwrite Existing Show?", MessageBoxButton.YesNo, MessageBoxImage.Warning)
            != MessageBoxResult.Yes)
            return;

        // After a successful import both lists are rebuilt, so this row's CTL badge becomes a
        // version badge.
        if (TryImportLegacyCtl(fountainPath, audioPath, ctlPath))
        {
            LoadShowAndAudio(fountainPath);
            RefreshMusicLibraryList();
            RefreshRecentSongsList();
        }
    }

    private void OpenRecoveryDialog()
    {
        // Ensures the dialog's starting folder exists before the dialog opens.
        Directory.CreateDirectory(DefaultShowsDir);
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Recovery files (*.recovery)|*.recovery|All files (*.*)|*.*",
            Title = "Open Recovery File",
            InitialDirectory = DefaultShowsDir,
        };
        if (dialog.ShowDialog(this) != true) return;

        string recoveryPath = dialog.FileName;
        // The show path stays pointed at the real show file (not the
        // .recovery file being opened) so Save writes back to the original.
        string showPath = recoveryPath.EndsWith(".recovery", StringComparison.OrdinalIgnoreCase)
            ? recoveryPath[..^".recovery".Length]
            : recoveryPath;
        // The audio is assumed to be an .mp3 beside the show: "x.fountain.recovery" gives show
        // "x.fountain" and audio "x.mp3".
        string audioPath = Path.ChangeExtension(showPath, ".mp3");
        LoadShowAndAudio(recoveryPath, showPath, audioPath);
    }

    private static void CreateBlankShowFile(string showPath, string audioPath)
    {
        // Duration stays 0 if the audio cannot be probed, and the show is still written.
        double duration = 0;
        try
        {
            using var probe = new AudioPlayer(audioPath);
            duration = probe.Duration.TotalSeconds;
        }
        catch
        {
            // Unreadable/missing audio -- fall back to an empty file rather than
            // refusing to save at all.
        }

        var show = new Show
        {
            Version = "4.0.0",
            Timestamp = DateTimeOffset.Now,
            AudioFile = Path.GetFileName(audioPath),
            TotalCols = Math.Max(1, (int)Math.Ceiling(duration * 10)),
            DurationSec = duration,
            DoveFixture = "doves",
            CreatedAt = DateTimeOffset.Now,
        };
        ShowFileWriter.Save(show, showPath);
    }

    /// <summary>
    /// An unsaved show (no path yet) goes through Save As. Otherwise it is written in place, unless
    /// it is read-only.
    /// </summary>
    private void SaveShow()
    {
        if (_show == null) return;
        if (BlockIfReadOnly()) return;
        if (_currentShowPath == null) SaveShowAs();
        else SaveShowTo(_currentShowPath);
    }

    private void SaveShowAs()
    {
        if (_show == null) return;
        // Save As is gated by the protected check rather than the read-only check SaveShow uses.
        if (BlockIfProtected()) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Fountain show files (*.fountain)|*.fountain|All files (*.*)|*.*",
            FileName = _currentShowPath != null ? Path.GetFileName(_currentShowPath) : "show.fountain",
            Title = "Save Show As",
        };
        if (dialog.ShowDialog(this) == true) SaveShowTo(dialog.FileName);
    }

    private void SetSaveNotice(string text)
    {
        SaveNoticeText.Text = text;
        SaveNoticeText.Visibility = Visibility.Visible;

        // The timer is created once and reused; each call restarts the 2-second window, so
        // repeated saves keep the notice up.
        _saveNoticeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _saveNoticeTimer.Stop();  // restart the fade window if Save/Save As is hit again
        // Removing before adding keeps exactly one Tick handler however many times the notice is
        // shown.
        _saveNoticeTimer.Tick -= SaveNoticeTimer_Tick;
        _saveNoticeTimer.Tick += SaveNoticeTimer_Tick;
        _saveNoticeTimer.Start();
    }

    /// <summary>
    /// Hides the notice when the timer fires and stops the timer so it does not tick again.
    /// </summary>
    private void SaveNoticeTimer_Tick(object? sender, EventArgs e)
    {
        _saveNoticeTimer?.Stop();
        SaveNoticeText.Text = "";
        SaveNoticeText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The caller must have checked that `_show` is not null; the null-forgiving operators assume
    /// it.
    /// </summary>
    private void SaveShowTo(string path)
    {
        try
        {
            // Legacy or empty versions are stamped with the current version before writing, so
            // saving an AC3 show stores it as ZALNOLIN from then on.
            if (IsLegacyVersion(_show!.Version) || string.IsNullOrEmpty(_show.Version))
                _show.Version = "4.0.3537";
            LearnPersonalStyleBeforeSave();
            ShowFileWriter.Save(_show!, path);
            // The path is adopted only after the write succeeds; a failed save leaves the previous
            // path in place.
            _currentShowPath = path;
            SetSaveNotice("Saved to " + Path.GetFileName(path));
            // A successful save makes the snapshot outdated, so it is removed and the library row
            // stops offering Recovery. A failed delete is ignored.
            try { File.Delete(path + ".recovery"); }
            catch { }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save show: {ex.Message}", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void WriteRecoverySnapshot()
    {
        // Only shows with a save path get snapshots, written beside the show with a ".recovery"
        // suffix.
        if (_show == null || _currentShowPath == null) return;
        try { ShowFileWriter.Save(_show, _currentShowPath + ".recovery"); }
        catch { /* best-effort: a failed recovery write is ignored */ }
    }

    private double VisibleColumns()
    {
        // Width left for columns after the row header. The floor of 1 keeps scroll math sane when
        // the grid is narrow or not laid out; 1000 px wide, a 200 px header and 8 px per column
        // give 100 columns.
        double availableWidth = _grid.ActualWidth - _viewport.HeaderWidth;
        return Math.Max(1.0, availableWidth / _viewport.PixelsPerColumn);
    }

    private void UpdateScrollBarRange()
    {
        if (_show == null) return;
        double visibleCols = VisibleColumns();
        HorizontalScrollBar.Minimum = 0;
        // With 1240 total columns and 100 visible, the scroll range is 0 to 1140, so the last page
        // ends at the show's final column.
        HorizontalScrollBar.Maximum = Math.Max(0, _show.TotalCols - visibleCols);
        HorizontalScrollBar.ViewportSize = visibleCols;
        HorizontalScrollBar.LargeChange = visibleCols;
        // Arrow and wheel steps are a twentieth of the visible width, at least 1 column; 100
        // visible columns give a step of 5.
        HorizontalScrollBar.SmallChange = Math.Max(1.0, visibleCols / 20.0);  // arrow buttons/drag movement
    }

    private void HorizontalScrollBar_Scroll(object sender, ScrollEventArgs e)
    {
        // The scroll bar's value maps straight to the first visible column.
        _viewport.ScrollColumn = e.NewValue;
    }

    private void GridScrollIcon_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
    {
        // The left icon scrolls backward (-1); any other sender scrolls forward.
        _gridHoverScrollDirection = sender == GridScrollLeftIcon ? -1 : 1;
        // Keep scrolling on a timer for as long as the pointer hovers the icon.
        _gridHoverScrollTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        // Re-subscribing after unsubscribing keeps a single handler across repeated hovers.
        _gridHoverScrollTimer.Tick -= TickGridHoverScroll;
        _gridHoverScrollTimer.Tick += TickGridHoverScroll;
        _gridHoverScrollTimer.Start();
    }

    private void GridScrollIcon_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _gridHoverScrollDirection = 0;
        _gridHoverScrollTimer?.Stop();
    }

    private void TickGridHoverScroll(object? sender, EventArgs e)
    {
        // The timer stops itself once the pointer has left or no show is open.
        if (_gridHoverScrollDirection == 0 || _show == null)
        {
            _gridHoverScrollTimer?.Stop();
            return;
        }
        // Two columns every 50 ms tick, about 40 columns per second, clamped to the scroll bar's
        // range.
        double step = _gridHoverScrollDirection * 2;
        _viewport.ScrollColumn = Math.Clamp(
            _viewport.ScrollColumn + step,
            HorizontalScrollBar.Minimum,
            HorizontalScrollBar.Maximum);
    }

    /// <summary>
    /// The window handle exists only from SourceInitialized on, so the message hook is attached
    /// here.
    /// </summary>
    private void MainWindow_SourceInitialized(object? sender, EventArgs e)
    {
        (PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource)
            ?.AddHook(HorizontalWheelHook);
    }

    /// <summary>
    /// Handles the horizontal (tilt) mouse wheel, which WPF does not expose as a routed event, by
    /// reading the raw window message.
    /// </summary>
    private nint HorizontalWheelHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Any other message passes through with `handled` left false.
        if (msg != WM_MOUSEHWHEEL) return IntPtr.Zero;

        // Only claim the message when the pointer is actually over the
        // timeline grid itself, so other controls keep their own tilt-wheel
        // handling.
        int xPx = unchecked((short)(lParam.ToInt64() & 0xFFFF));
        // lParam packs screen x in the low 16 bits and y in the high 16 bits. Casting through
        // short keeps negative coordinates on monitors left of or above the primary display.
        int yPx = unchecked((short)((lParam.ToInt64() >> 16) & 0xFFFF));
        var screen = new Point(xPx, yPx);
        var clientPoint = PointFromScreen(screen);
        // Both points are now in this window's coordinates, so their difference is the pointer's
        // position within the grid host.
        var gridScreenOrigin = GridAreaHost.TranslatePoint(new Point(0, 0), this);
        double relX = clientPoint.X - gridScreenOrigin.X;
        double relY = clientPoint.Y - gridScreenOrigin.Y;
        if (relX < 0 || relY < 0 || relX > GridAreaHost.ActualWidth || relY > GridAreaHost.ActualHeight)
        {
            return IntPtr.Zero;
        }

        // The wheel delta is the signed high word of wParam, 120 per notch. One notch right with a
        // small step of 5 scrolls 5 columns, and a negative delta scrolls left.
        short delta = unchecked((short)((wParam.ToInt64() >> 16) & 0xFFFF));
        double step = delta / 120.0 * HorizontalScrollBar.SmallChange;
        _viewport.ScrollColumn = Math.Clamp(
            _viewport.ScrollColumn + step,
            HorizontalScrollBar.Minimum,
            HorizontalScrollBar.Maximum);

        // Marking the message handled stops it from reaching other handlers once the grid has
        // scrolled.
        handled = true;
        return IntPtr.Zero;
    }

    private void ZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        AdjustZoom(+4.0);
    }

    private void ZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        AdjustZoom(-4.0);
    }

    /// <summary>
    /// Changes the column width by `delta` pixels, kept between 4 and MaxPixelsPerColumn. The
    /// scroll range is then recomputed, since the number of visible columns changed.
    /// </summary>
    private void AdjustZoom(double delta)
    {
        if (_grid == null) return;
        _viewport.PixelsPerColumn = Math.Clamp(
            _viewport.PixelsPerColumn + delta,
            4.0, MaxPixelsPerColumn);
        UpdateScrollBarRange();
    }

    /// <summary>
    /// Opens popups on the side opposite the dock bar so they extend into the window instead of off
    /// its edge; an unknown side defaults to below.
    /// </summary>
    private PlacementMode PlacementAwayFromDock() => _dockSide switch
    {
        DockBarSide.Right => PlacementMode.Left,
        DockBarSide.Left => PlacementMode.Right,
        DockBarSide.Top => PlacementMode.Bottom,
        DockBarSide.Bottom => PlacementMode.Top,
        _ => PlacementMode.Bottom,
    };

    private void EditingDockButton_Click(object sender, RoutedEventArgs e)
    {
        EditingPopup.Placement = PlacementAwayFromDock();
        EditingPopup.IsOpen = true;
    }

    private void PackageDockButton_Click(object sender, RoutedEventArgs e)
    {
        PackagePopup.Placement = PlacementAwayFromDock();
        PackagePopup.IsOpen = true;
    }

    /// <summary>Validates what submit/share needs: a show is open, there's an
    /// API key to submit/share with, and the song's own folder exists to zip.
    /// Returns <c>true</c> with the song's folder on success, showing its own
    /// specific message and returning <c>false</c> otherwise.</summary>
    private bool TryGetSongFolderForUpload(string verb, out string songName, out string songFolder)
    {
        // The outputs are empty strings whenever the method returns false.
        songName = "";
        songFolder = "";
        string? showPath = _currentShowPath;
        if (showPath == null)
        {
            MessageBox.Show(this, "Open a show before " + verb + " it.", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        if (string.IsNullOrWhiteSpace(_appSettings.SongLibraryApiKey))
        {
            MessageBox.Show(this, "Add a Song Library API key (Server tab) before " + verb + " a song.", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        string? dir = Path.GetDirectoryName(showPath);
        if (dir == null || !Directory.Exists(dir))
        {
            MessageBox.Show(this, "Couldn't find this show's own folder to zip.", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        // The whole folder holding the show file is what gets zipped, so every file in it is
        // uploaded along with the show.
        songName = Path.GetFileNameWithoutExtension(showPath);
        songFolder = dir;
        return true;
    }

    /// <summary>
    /// Checks run in order (show and key, submit permission, assist limit, user confirmation) and
    /// the first failure ends the submission before anything is zipped.
    /// </summary>
    private async void UploadSong_Click(object sender, RoutedEventArgs e)
    {
        PackagePopup.IsOpen = false;
        if (!TryGetSongFolderForUpload("submitting", out string songName, out string songFolder))
            return;
        if (BlockIfCannotSubmit())
            return;
        string? showPath = _currentShowPath;
        if (showPath is not null && BlockIfTooMuchIdeaAssist(showPath, songName, "submitted"))
            return;

        if (MessageBox.Show(this,
                $"Submit \"{songName}\" for review?\n\nThis uploads the song's folder and marks it Ready For Review.",
                "Upload Song Package", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // A GUID-based temporary name keeps concurrent or repeated uploads from colliding; the
        // finally block removes the file whatever the outcome.
        string tempZipPath = Path.Combine(Path.GetTempPath(), $"zalnolin_submit_{Guid.NewGuid():N}.zip");
        try
        {
            await Task.Run(() => ZipFile.CreateFromDirectory(songFolder, tempZipPath));
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            string result = await client.SubmitSongAsync(tempZipPath, songName);
            // Count the just-submitted song toward the choreography style right away.
            AddSubmittedSongToStyle();
            // `result` is the name returned by the server, which is what the confirmation shows.
            MessageBox.Show(this, $"\"{result}\" was submitted and is now Ready For Review.", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't submit \"{songName}\":\n\n{ex.Message}", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            try { File.Delete(tempZipPath); } catch { }
        }
    }

    private async void ShareProtected_Click(object sender, RoutedEventArgs e)
        => await ShareCurrentSongAsync("protected");

    private async void ShareUnprotected_Click(object sender, RoutedEventArgs e)
        => await ShareCurrentSongAsync("unprotected");

    private async void ShareCollaborative_Click(object sender, RoutedEventArgs e)
        => await ShareCurrentSongAsync("collaborative");

    /// <summary>
    /// The three share buttons all come here, differing only in the mode string sent to the server.
    /// </summary>
    private async Task ShareCurrentSongAsync(string shareMode)
    {
        PackagePopup.IsOpen = false;
        if (!TryGetSongFolderForUpload("sharing", out string songName, out string songFolder))
            return;
        if (BlockIfCannotSubmit())
            return;
        string? showPath = _currentShowPath;
        if (showPath is not null && BlockIfTooMuchIdeaAssist(showPath, songName, "shared"))
            return;

        int? collaboratorId = null;
        string? collaboratorName = null;
        if (shareMode == "collaborative")
        {
            var picker = new CollaboratorPickerDialog(_appSettings.SongLibraryApiKey, songName) { Owner = this };
            // Cancelling the picker, or closing it with no user selected, abandons the share
            // before anything is zipped.
            if (picker.ShowDialog() != true || picker.SelectedUser is not { } pickedUser)
                return;
            collaboratorId = pickedUser.Id;
            collaboratorName = pickedUser.Name;
        }

        string tempZipPath = Path.Combine(Path.GetTempPath(), $"zalnolin_share_{Guid.NewGuid():N}.zip");
        try
        {
            await Task.Run(() => ZipFile.CreateFromDirectory(songFolder, tempZipPath));
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey);
            await client.ShareSongAsync(tempZipPath, songName, shareMode, collaboratorId);
            if (shareMode == "collaborative")
            {
                // The trust marker is written only to this local copy of the show.
                WriteCollabMarker(Path.Combine(songFolder, songName + ".fountain"), collaboratorName!);
            }
            // The fallback case covers "collaborative", the only other mode these handlers pass.
            string followUp = shareMode switch
            {
                "protected" => "was shared as protected: everyone can view and play it.",
                "unprotected" => "was shared as unprotected: everyone can edit and copy it, but not submit it.",
                _ => $"was shared with {collaboratorName}. They have full access and were emailed.",
            };
            MessageBox.Show(this, $"\"{songName}\" {followUp}", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
            // The shared-songs list is refreshed only after a successful share.
            await RefreshSharedSongsListAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Couldn't share \"{songName}\":\n\n{ex.Message}", "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            try { File.Delete(tempZipPath); } catch { }
        }
    }
}
