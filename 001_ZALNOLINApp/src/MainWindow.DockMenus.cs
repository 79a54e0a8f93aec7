/*
 * Hosts the main window's dock-bar handlers: each button opens a popup, dialog or inline panel,
 * and the choice made there is written back into shared state (_appSettings, _show, the grid, the
 * waveform, the ruler) and then redrawn. The settings panel is shown inside SettingsHost and
 * awaited through a TaskCompletionSource, and its values are copied into _appSettings, partly
 * after confirmation prompts, before a single Save. Range copy, paste, export and import begin in
 * the grid, which reports back through OnRangeStatusChanged and OnRangeExportReady. The lyrics
 * helper and the beat detection dialog are modeless, with one instance each, and their field is
 * cleared when they close. The rest places the dock bar on any side and sizes the simulator column
 * against the editor column, taking account of undocked windows.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Features;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using Vortice.MediaFoundation;
using Vortice.Wpf;
using Velopack;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Loads the dock settings fresh from storage and seeds the dialog with the hidden set. Saving
    /// and re-applying visibility happen only on OK, so Cancel leaves both the stored and the shown
    /// icons unchanged.
    /// </summary>
    private void SwitchesDockButton_Click(object sender, RoutedEventArgs e)
    {
        var settings = DockBarSettings.Load();
        var dlg = new DockIconSettingsDialog(settings.HiddenIcons) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            settings.HiddenIcons = dlg.HiddenIcons;
            settings.Save();
            ApplyDockIconVisibility(settings.HiddenIcons);
        }
    }

    /// <summary>
    /// The panel is placed inside SettingsHost rather than shown as a window. Returning while the
    /// host is visible stops a second click from stacking another panel on top.
    /// </summary>
    private async void SettingsDockButton_Click(object sender, RoutedEventArgs e)
    {
        if (SettingsHost.Visibility == Visibility.Visible) return;

        // The panel gets a snapshot of the current values. Relay availability depends on the user
        // role, while the PLC simulator gate depends on the first song library key as it stands
        // before editing.
        var dialog = new SettingsPanel(
            _appSettings.RightClickDeleteEnabled,
            _appSettings.DoveSpazMode,
            _appSettings.TrackTimeEnabled,
            _appSettings.SongLibraryApiKey,
            _appSettings.SongLibraryApiKey2,
            _appSettings.GridScrollHoverButtonsEnabled,
            _appSettings.LightingDotsEnabled,
            FdRelayGate.IsAvailableFor(_userRole),
            _appSettings.FdRelayEnabled,
            PlcSimulatorGate.IsEnabledFor(_appSettings.SongLibraryApiKey),
            _appSettings.FdPlcSimulatorEnabled,
            _appSettings.MarkerColor,
            _appSettings.UnderstudyEnabled,
            _appSettings.UnderstudySyncEnabled);
        // Turns the panel's Closed(bool saved) callback into something this method can await.
        // TrySetResult ignores any close after the first.
        var closed = new TaskCompletionSource<bool>();
        dialog.Closed += saved => closed.TrySetResult(saved);

        _settingsPanel = dialog;
        SettingsHost.Children.Add(dialog);
        // While the start screen is visible the panel is pushed 250 units from the left; otherwise
        // it fills the host.
        SettingsHost.Margin = StartScreenHost.Visibility == Visibility.Visible
            ? new Thickness(250, 0, 0, 0)
            : new Thickness(0);
        SettingsHost.Visibility = Visibility.Visible;
        dialog.Focus();

        // Execution resumes only once the panel closes. The host is torn down before saved is
        // checked, so Cancel also removes the panel.
        var saved = await closed.Task;
        SettingsHost.Visibility = Visibility.Collapsed;
        SettingsHost.Children.Clear();
        _settingsPanel = null;
        // On Cancel, no setting is touched and nothing is saved.
        if (!saved) return;

        _appSettings.RightClickDeleteEnabled = dialog.RightClickDeleteEnabled;
        _appSettings.LightingDotsEnabled = dialog.LightingDotsEnabled;

        // Understudy: toggling off asks for confirmation and deletes the
        // mirror folder behind us; toggling on re-pushes the whole local style.
        bool understudyNew = dialog.UnderstudyEnabled;
        // Switching off is only allowed if the user confirms the deletion. Declining forces the
        // new value back to true, so neither the off branch nor the on branch runs.
        if (_appSettings.UnderstudyEnabled && !understudyNew && !ConfirmDeleteUnderstudy())
        {
            understudyNew = true; // user backed out — leave it enabled
        }
        // Both flags must be computed from the old stored values before these are overwritten. For
        // example, with stored enabled=true and sync=false, choosing sync=true gives
        // understudyOn=true and re-pushes the style. With nothing changed, both flags are false.
        bool understudyOff = _appSettings.UnderstudyEnabled && !understudyNew;
        bool understudyOn = understudyNew &&
            (!_appSettings.UnderstudyEnabled ||
             (dialog.UnderstudySyncEnabled && !_appSettings.UnderstudySyncEnabled));
        _appSettings.UnderstudyEnabled = understudyNew;
        _appSettings.UnderstudySyncEnabled = dialog.UnderstudySyncEnabled;
        if (understudyOff)
        {
            // Started without awaiting, so the rest of the save continues straight away.
            _ = DeleteUnderstudyAsync();
        }
        else if (understudyOn)
        {
            _ = SyncPersonalStyleAsync();
        }
        _appSettings.MarkerColor = dialog.MarkerColorHex;
        // Pushes the colour into the shared renderer setting, so marker drawing picks it up
        // without a restart.
        ZALNOLIN.App.Rendering.MarkerColor.Set(_appSettings.MarkerColor);
        // Module warnings in the simulator follow the lighting-dots option.
        _simRenderer.ModuleWarningsEnabled = _appSettings.LightingDotsEnabled;
        _appSettings.DoveSpazMode = dialog.DoveSpazMode;
        _appSettings.FdRelayEnabled = dialog.FdRelayEnabled;
        _appSettings.FdPlcSimulatorEnabled = dialog.FdPlcSimulatorEnabled;
        _appSettings.TrackTimeEnabled = dialog.TrackTimeEnabled;
        // Each changed key must pass ConfirmFountainDirectorKeyAsync; a key that is declined
        // reverts to the stored one. An unchanged key is never re-confirmed.
        string newKey = dialog.SongLibraryApiKey;
        string newKey2 = dialog.SongLibraryApiKey2;
        // New keys must be confirmed before they are saved; a key that is
        // not confirmed keeps the previous value.
        if (newKey != _appSettings.SongLibraryApiKey && !await ConfirmFountainDirectorKeyAsync(newKey))
        {
            newKey = _appSettings.SongLibraryApiKey;
        }
        if (newKey2 != _appSettings.SongLibraryApiKey2 && !await ConfirmFountainDirectorKeyAsync(newKey2))
        {
            newKey2 = _appSettings.SongLibraryApiKey2;
        }
        // The comparison is made after confirmation, so a declined key never counts as a change.
        // Only the first key can trigger ApplyApiKeyChanged; the second is stored without it.
        bool apiKeyChanged = _appSettings.SongLibraryApiKey != newKey;
        _appSettings.SongLibraryApiKey = newKey;
        _appSettings.SongLibraryApiKey2 = newKey2;
        _appSettings.GridScrollHoverButtonsEnabled = dialog.GridScrollHoverButtonsEnabled;
        // Both refreshes start on every saved close, whether or not any key changed, and neither
        // is awaited.
        RefreshShowStatisticsAccessAsync();
        RefreshUserNameAsync();
        if (apiKeyChanged)
        {
            ApplyApiKeyChanged();
        }
        // Persisting comes after all fields are assigned; the live controls (grid, work-time
        // display, hover buttons, sweeps grid) are then updated from the saved values.
        _appSettings.Save();
        _grid.RightClickDeleteEnabled = _appSettings.RightClickDeleteEnabled;
        UpdateWorkTimeDisplay();
        ApplyGridScrollHoverButtonsSetting();
        RefreshAdvancedSweepsGrid();
    }

    /// <summary>Shows/hides the two grid-side scroll buttons and clamps the
    /// hover-scroll state when the setting is turned off.</summary>
    private void ApplyGridScrollHoverButtonsSetting()
    {
        Visibility v = _appSettings.GridScrollHoverButtonsEnabled ? Visibility.Visible : Visibility.Collapsed;
        GridScrollLeftIcon.Visibility = v;
        GridScrollRightIcon.Visibility = v;
        if (!_appSettings.GridScrollHoverButtonsEnabled)
        {
            // Clearing the direction and stopping the timer keeps a hover scroll that is already
            // running from continuing once its buttons are hidden. The timer may not exist yet,
            // hence the null check.
            _gridHoverScrollDirection = 0;
            _gridHoverScrollTimer?.Stop();
        }
    }

    private void AboutDockButton_Click(object sender, RoutedEventArgs e)
    {
        new AboutDialog { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Each Id must match the strings that DockIconSettingsDialog writes into HiddenIcons. Ids in
    /// the set with no entry here are ignored, and controls missing from this table are never
    /// hidden.
    /// </summary>
    private void ApplyDockIconVisibility(IReadOnlySet<string> hidden)
    {
        var icons = new (string Id, UIElement Control)[]
        {
            ("Audio", AudioDockButton),
            ("ZoomIn", ZoomInButton),
            ("ZoomOut", ZoomOutButton),
            ("NextMarker", NextMarkerDockButton),
            ("PrevMarker", PrevMarkerDockButton),
            ("Start", StartDockButton),
            ("End", EndDockButton),
            ("Lyrics", LyricsDockButton),
        };

        foreach (var (id, ctrl) in icons)
            ctrl.Visibility = hidden.Contains(id) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// A non-empty status replaces the status bar text. The ??= saves the original text only for
    /// the first message of a range operation, so later prompts can't overwrite it. A null or empty
    /// status restores it once and clears the saved copy.
    /// </summary>
    private void OnRangeStatusChanged(string? status)
    {
        if (!string.IsNullOrEmpty(status))
        {
            _statusTextBeforeRangeMode ??= StatusText.Text;
            StatusText.Text = status;
        }
        else if (_statusTextBeforeRangeMode != null)
        {
            StatusText.Text = _statusTextBeforeRangeMode;
            _statusTextBeforeRangeMode = null;
        }
    }

    /// <summary>
    /// Called by the grid once an export range has been chosen. The block is written as indented
    /// JSON. Cancelling the dialog writes nothing, and a write error shows a warning instead of
    /// propagating.
    /// </summary>
    private void OnRangeExportReady(ClipboardBlock block, string suggestedFileName)
    {
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Range Export (*.json)|*.json",
            FileName = suggestedFileName,
            Title = "Export Range",
        };
        if (sfd.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(sfd.FileName, JsonSerializer.Serialize(block, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save range export: {ex.Message}", "ZALNOLIN",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Copy and cut are refused while BlockIfProtected reports protection, but the popup still
    /// closes on both paths.
    /// </summary>
    private void EditingCopy_Click(object sender, RoutedEventArgs e)
    {
        if (BlockIfProtected()) { EditingPopup.IsOpen = false; return; }
        _grid.CopySelection();
        EditingPopup.IsOpen = false;
    }

    private void EditingCut_Click(object sender, RoutedEventArgs e)
    {
        if (BlockIfProtected()) { EditingPopup.IsOpen = false; return; }
        _grid.CutSelection();
        // Cut changes cells, so the grid is redrawn at once; copy leaves them alone and needs no
        // redraw.
        _grid.InvalidateVisual();
        EditingPopup.IsOpen = false;
    }

    /// <summary>
    /// Paste has no BlockIfProtected check here.
    /// </summary>
    private void EditingPaste_Click(object sender, RoutedEventArgs e)
    {
        _grid.PasteAtSelection();
        EditingPopup.IsOpen = false;
    }

    /// <summary>Persistent instruction dialog.</summary>
    private void ShowRangeInstructions(string message)
    {
        new RangeInstructionsDialog(message) { Owner = this }.ShowDialog();
    }

    private void EditingCopyRange_Click(object sender, RoutedEventArgs e)
    {
        // The popup is closed first so it does not sit over the modal instructions. Range
        // selection starts only after the user dismisses them.
        EditingPopup.IsOpen = false;
        if (BlockIfProtected()) return;
        ShowRangeInstructions("Select Beginning Column  >  Select Ending Column");
        _grid.BeginCopyRange();
    }

    private void EditingPasteRange_Click(object sender, RoutedEventArgs e)
    {
        EditingPopup.IsOpen = false;
        // The instructions appear only when a range clipboard exists. BeginPasteRange is called
        // either way, with null here rather than a loaded block as in the import path.
        if (_grid.HasRangeClipboard)
            ShowRangeInstructions(PasteRangeInstructions);
        _grid.BeginPasteRange(null);
    }

    private void EditingExportRange_Click(object sender, RoutedEventArgs e)
    {
        EditingPopup.IsOpen = false;
        if (BlockIfProtected()) return;
        ShowRangeInstructions("Select Beginning Column  >  Select Ending Column");
        _grid.BeginExportRange();
    }

    /// <summary>
    /// Paste range mode is entered only after the file has loaded.
    /// </summary>
    private void EditingImportRange_Click(object sender, RoutedEventArgs e)
    {
        EditingPopup.IsOpen = false;
        var ofd = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Range Export (*.json)|*.json|All files (*.*)|*.*",
            Title = "Import Range",
        };
        if (ofd.ShowDialog(this) != true) return;
        try
        {
            // A null result or a missing Rows list is thrown as an exception, so read errors, JSON
            // errors and incomplete data all end in the same warning message.
            var loaded = JsonSerializer.Deserialize<ClipboardBlock>(File.ReadAllText(ofd.FileName));
            if (loaded?.Rows == null) throw new InvalidOperationException("missing 'Rows' data");
            ShowRangeInstructions(PasteRangeInstructions);
            _grid.BeginPasteRange(loaded);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Invalid Range Export file: {ex.Message}", "ZALNOLIN",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Lyric & Notes toolbar
    private void LyricsDockButton_Click(object sender, RoutedEventArgs e)
    {
        // Keep the popup's label states in sync each time it opens.
        ToggleLyricsVisibilityButton.Content = NotesFlagHost.Visibility == Visibility.Visible
            ? "Hide Labels" : "Show Labels";
        // The label toggle reflects NotesFlagHost visibility, while the notes toggle reflects the
        // grid's ShowNotes flag.
        ToggleNotesVisibilityButton.Content = _grid.ShowNotes ? "Hide Notes" : "Show Notes";
        // Opens on the side facing away from the dock, wherever the dock currently sits.
        LyricsPopup.Placement = PlacementAwayFromDock();
        LyricsPopup.IsOpen = true;
    }

    private void AddLyrics_Click(object sender, RoutedEventArgs e)
    {
        LyricsPopup.IsOpen = false;
        // Without a loaded show nothing opens, though the popup is still closed.
        if (_show == null) return;

        // "Modeless singleton": re-clicking Lyric & Notes > Open Lyrics Helper
        // either creates it (first time), hides it if it's visible, or shows
        // and activates it again if it's been hidden — it never opens a
        // second copy.
        if (_lyricsHelper == null)
        {
            // The helper gets delegates rather than values, so it reads and drives this window's
            // live playback state. Time converts at ten columns per second: seeking to 2.5 s goes
            // to column 25, and column 37 reads as 3.7 s. The fourth delegate toggles playback
            // unconditionally; the fifth pauses only if audio is playing.
            _lyricsHelper = new LyricsHelperWindow(_show)
            {
                Owner = this,
                AudioPathProvider = () => CurrentAudioPath,
                Playback = new LyricsPlayback(
                    () => _waveform.Peaks,
                    () => _audioPlayer?.IsPlaying == true,
                    () => ColumnNearestPlayhead() / 10.0,
                    () => TogglePlayback(false),
                    () => { if (_audioPlayer?.IsPlaying == true) TogglePlayback(false); },
                    seconds => SeekToColumn(seconds * 10.0)),
            };
            // Notes placed by the helper redraw the grid, the playback grid and the flag overlay.
            _lyricsHelper.NotesPlaced += RefreshNoteDisplays;
            // Clearing the field on close makes the next click build a new helper instead of
            // showing a closed window.
            _lyricsHelper.Closed += (_, _) => _lyricsHelper = null;
            _lyricsHelper.Show();
        }
        else if (_lyricsHelper.IsVisible)
        {
            _lyricsHelper.Hide();
        }
        else
        {
            _lyricsHelper.Show();
            _lyricsHelper.Activate();
        }
    }

    private void ToggleLyricsVisibility_Click(object sender, RoutedEventArgs e)
    {
        LyricsPopup.IsOpen = false;
        // Only the overlay's visibility changes; the notes stored in the show are untouched.
        bool currentlyShowing = NotesFlagHost.Visibility == Visibility.Visible;
        NotesFlagHost.Visibility = currentlyShowing ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ToggleNotesVisibility_Click(object sender, RoutedEventArgs e)
    {
        LyricsPopup.IsOpen = false;
        // The editing grid and the playback grid are kept in the same state. The editing grid
        // redraws, while the playback grid has to rebuild its static buffer to show or drop the
        // notes.
        bool show = !_grid.ShowNotes;
        _grid.ShowNotes = show;
        _nativePlaybackGrid.ShowNotes = show;
        _grid.InvalidateVisual();
        _nativePlaybackGrid.InvalidateStaticBuffer();
    }

    // ==================================================================
    // Audio toolbar button
    // ==================================================================

    private void AudioDockButton_Click(object sender, RoutedEventArgs e)
    {
        // Markers of type "orange" are the beat markers, the same ones ClearBeatMarkers removes.
        // The clear and hide buttons appear only if at least one exists; with no show loaded they
        // stay hidden.
        bool hasOrange = _show?.Markers.Any(m => m.Type == "orange") == true;
        ClearBeatMarkersButton.Visibility = hasOrange ? Visibility.Visible : Visibility.Collapsed;
        ToggleBeatMarkersVisibilityButton.Visibility = hasOrange ? Visibility.Visible : Visibility.Collapsed;
        ToggleBeatMarkersVisibilityButton.Content = _waveform.HideBeatMarkers
            ? "Show Beat Markers"
            : "Hide Beat Markers";
        AudioPopup.Placement = PlacementAwayFromDock();
        AudioPopup.IsOpen = true;
    }


    private void PlaybackSpeedNormal_Click(object sender, RoutedEventArgs e)
    {
        AudioPopup.IsOpen = false;
        // With no player loaded, the speed buttons only close the popup.
        _audioPlayer?.SetPlaybackRate(1.0);
    }

    private void PlaybackSpeed25Slower_Click(object sender, RoutedEventArgs e)
    {
        AudioPopup.IsOpen = false;
        _audioPlayer?.SetPlaybackRate(0.75);
    }

    private void PlaybackSpeed50Slower_Click(object sender, RoutedEventArgs e)
    {
        AudioPopup.IsOpen = false;
        _audioPlayer?.SetPlaybackRate(0.5);
    }

    /// <summary>
    /// Cycles 1.0, then 0.75, then 0.5, then back to 1.0. Matching is exact, so any other current
    /// rate restarts the cycle at 1.0.
    /// </summary>
    private void CyclePlaybackSpeed()
    {
        if (_audioPlayer == null) return;
        double next = _audioPlayer.PlaybackRate switch
        {
            1.0 => 0.75,
            0.75 => 0.5,
            _ => 1.0,
        };
        _audioPlayer.SetPlaybackRate(next);
    }

    // Right-clicking the Play button opens Playback Mode.
    private void DockPlayButton_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        PlaybackModePopup.Placement = PlacementAwayFromDock();
        PlaybackModePopup.IsOpen = true;
        // Marking the event handled keeps the right-click from bubbling up to parent elements.
        e.Handled = true;
    }

    private void PlaybackModeScroll_Click(object sender, RoutedEventArgs e)
    {
        PlaybackModePopup.IsOpen = false;
        SetPlaybackScrollMode(PlaybackScrollMode.Scroll);
    }

    private void PlaybackModePageScroll_Click(object sender, RoutedEventArgs e)
    {
        PlaybackModePopup.IsOpen = false;
        SetPlaybackScrollMode(PlaybackScrollMode.PageScroll);
    }

    private void PlaybackModeViewArea_Click(object sender, RoutedEventArgs e)
    {
        PlaybackModePopup.IsOpen = false;
        SetPlaybackScrollMode(PlaybackScrollMode.ViewArea);
    }

    /// <summary>
    /// Advances Scroll, then PageScroll, then ViewArea; ViewArea and any other value wrap back to
    /// Scroll.
    /// </summary>
    private void CyclePlaybackScrollMode()
    {
        SetPlaybackScrollMode(_playbackScrollMode switch
        {
            PlaybackScrollMode.Scroll => PlaybackScrollMode.PageScroll,
            PlaybackScrollMode.PageScroll => PlaybackScrollMode.ViewArea,
            _ => PlaybackScrollMode.Scroll,
        });
    }

    private void SetPlaybackScrollMode(PlaybackScrollMode mode)
    {
        _playbackScrollMode = mode;
        // The current scroll column becomes the reference point for the new mode, and the
        // view-area loop counter starts again from zero, so switching modes never resumes stale
        // positions.
        _scrollModeOrigin = _viewport.ScrollColumn;
        _viewAreaLoopIndex = 0;
        PlaybackModeValueText.Text = mode switch
        {
            PlaybackScrollMode.PageScroll => "Page Scroll",
            PlaybackScrollMode.ViewArea => "View Area",
            _ => "Scroll",
        };
    }

    private void BeatDetection_Click(object sender, RoutedEventArgs e)
    {
        AudioPopup.IsOpen = false;
        if (_show == null) return;

        if (_beatDetectionDialog == null)
        {
            // The audio path is the show path with its extension swapped, so a show saved as
            // Intro.show yields Intro.mp3 beside it. An unsaved show passes null.
            string? mp3 = _currentShowPath != null ? Path.ChangeExtension(_currentShowPath, ".mp3") : null;
            // As with the lyrics helper, only one dialog exists. Later clicks re-show and activate
            // it, and Closed clears the field.
            _beatDetectionDialog = new BeatDetectionDialog(_show, mp3) { Owner = this };
            _beatDetectionDialog.MarkersChanged += () =>
            {
                // Only the waveform is redrawn when the dialog changes markers.
                _waveform.InvalidateVisual();
            };
            _beatDetectionDialog.Closed += (_, _) => _beatDetectionDialog = null;
            _beatDetectionDialog.Show();
        }
        else
        {
            _beatDetectionDialog.Show();
            _beatDetectionDialog.Activate();
        }
    }

    private void ClearBeatMarkers_Click(object sender, RoutedEventArgs e)
    {
        AudioPopup.IsOpen = false;
        if (_show == null) return;
        // Removes every orange marker from the show; markers of other types stay.
        _show.Markers.RemoveAll(m => m.Type == "orange");
        _waveform.InvalidateVisual();
    }

    private void ToggleBeatMarkersVisibility_Click(object sender, RoutedEventArgs e)
    {
        AudioPopup.IsOpen = false;
        // One shared flag for the top time ruler and the waveform.
        _waveform.HideBeatMarkers = !_waveform.HideBeatMarkers;
        // The ruler copies the waveform's flag, so both always show the same state after a toggle.
        _ruler.HideBeatMarkers = _waveform.HideBeatMarkers;
        _waveform.InvalidateVisual();
    }

    private void Grid_NoteCellClicked(int col)
    {
        // The column is held until AddManualNote_Click commits the text. The box is pre-filled
        // with any existing note for that column, or left empty, and fully selected so typing
        // replaces it.
        _pendingManualNoteCol = col;
        ManualNoteTextBox.Text = _show?.Notes.GetValueOrDefault(col) ?? "";
        ManualNoteTextBox.SelectAll();

        // Pin the popup right after the clicked column.
        ManualNotePopup.HorizontalOffset = _viewport.ColumnToX(col + 1);
        ManualNotePopup.VerticalOffset = 0;
        ManualNotePopup.IsOpen = true;
        ManualNoteTextBox.Focus();
    }

    private void AddManualNote_Click(object sender, RoutedEventArgs e)
    {
        // Text is trimmed, and blank input only closes the popup. An existing note is therefore
        // never cleared here, and nothing is stored when no show is loaded.
        string text = ManualNoteTextBox.Text.Trim();
        ManualNotePopup.IsOpen = false;
        if (text.Length > 0 && _show != null)
        {
            _show.Notes[_pendingManualNoteCol] = text;
            // The column is also recorded in ManualNoteColumns next to the note text.
            _show.ManualNoteColumns.Add(_pendingManualNoteCol);
            RefreshNoteDisplays();
        }
    }

    private void ManualNoteTextBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter commits through the same handler as the Add button, and Escape discards the text.
        if (e.Key == System.Windows.Input.Key.Enter)
            AddManualNote_Click(sender, e);
        else if (e.Key == System.Windows.Input.Key.Escape)
            ManualNotePopup.IsOpen = false;
    }

    private void RefreshNoteDisplays()
    {
        // Three surfaces show notes, and each must be refreshed: the editing grid, the playback
        // grid's cached static buffer and the flag overlay.
        _grid.InvalidateVisual();
        _nativePlaybackGrid.InvalidateStaticBuffer();
        _notesFlagOverlay.Refresh();
    }

    // =====================================================================
    // Dock-bar repositioning
    // =====================================================================

    private void ApplyDockSide(DockBarSide side)
    {
        _dockSide = side;
        bool vertical = side is DockBarSide.Left or DockBarSide.Right;

        // Any side other than Left, Top or Bottom docks Right.
        DockPanel.SetDock(DockBar, side switch
        {
            DockBarSide.Left => Dock.Left,
            DockBarSide.Top => Dock.Top,
            DockBarSide.Bottom => Dock.Bottom,
            _ => Dock.Right,
        });
        DockBarPanel.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        DockBarPanel.Margin = vertical ? new Thickness(0, 10, 0, 0) : new Thickness(10, 0, 0, 0);

        // Next comes before Prev on a vertical dock and after it on a
        // horizontal one.
        var kids = DockBarPanel.Children;
        int iNext = kids.IndexOf(NextMarkerDockButton);
        int iPrev = kids.IndexOf(PrevMarkerDockButton);
        bool wantNextFirst = vertical;
        // The buttons are reordered only when both are present and in the wrong order. The pair is
        // reinserted at the lower index: with Next at 5, Prev at 4 and a vertical dock, lo is 4,
        // so Next goes to 4 and Prev to 5.
        if (iNext >= 0 && iPrev >= 0 && (iNext < iPrev) != wantNextFirst)
        {
            int lo = Math.Min(iNext, iPrev);
            kids.Remove(NextMarkerDockButton);
            kids.Remove(PrevMarkerDockButton);
            kids.Insert(lo, wantNextFirst ? NextMarkerDockButton : PrevMarkerDockButton);
            kids.Insert(lo + 1, wantNextFirst ? PrevMarkerDockButton : NextMarkerDockButton);
        }

        DockBarPanel.VerticalAlignment = vertical ? VerticalAlignment.Top : VerticalAlignment.Center;

        if (vertical)
        {
            // NaN means auto size along the long axis. The one-pixel border sits on the edge
            // facing the content, so a left dock draws its right edge.
            DockBar.Width = 48;
            DockBar.Height = double.NaN;
            DockBar.BorderThickness = side == DockBarSide.Left
                ? new Thickness(0, 0, 1, 0)
                : new Thickness(1, 0, 0, 0);
        }
        else
        {
            DockBar.Width = double.NaN;
            DockBar.Height = 48;
            DockBar.BorderThickness = side == DockBarSide.Top
                ? new Thickness(0, 0, 0, 1)
                : new Thickness(0, 1, 0, 0);
        }

        // Re-orient only the divider and grip (tagged in XAML). Vertical
        // dock: short squat dividers/handle; horizontal dock: tall thin
        // dividers/handle.
        foreach (var child in DockBarPanel.Children.OfType<Border>())
        {
            // Only Borders tagged "Divider" or "Grip" are changed. Each "when vertical" case must
            // come before its unguarded case, or the guarded one would never be reached. Grips
            // read DockBar.Width or Height, which must already be set to 48 above.
            switch (child.Tag as string)
            {
                case "Divider" when vertical:
                    child.Width = double.NaN;
                    child.Height = 1;
                    child.Margin = new Thickness(4, 4, 4, 8);
                    break;
                case "Divider":
                    child.Width = 1;
                    child.Height = double.NaN;
                    child.Margin = new Thickness(4, 4, 8, 4);
                    break;
                case "Grip" when vertical:
                    child.Width = DockBar.Width;
                    child.Height = DefaultPixelsPerColumn;
                    child.Margin = new Thickness(0);
                    break;
                case "Grip":
                    child.Width = DefaultPixelsPerColumn;
                    child.Height = DockBar.Height;
                    child.Margin = new Thickness(0);
                    break;
            }
        }
    }

    private void ApplySimulatorSide(SimulatorSide side)
    {
        _simulatorSide = side;
        // Swaps columns 0 and 2 between the editor and the simulator. Sizing is then recomputed,
        // because which ColumnDefinition belongs to the simulator has changed.
        Grid.SetColumn(GridAreaHost, side == SimulatorSide.Right ? 0 : 2);
        Grid.SetColumn(SimulatorPaletteHost, side == SimulatorSide.Right ? 2 : 0);
        UpdateSimulatorColumnSizing();
    }

    /// <summary>Gives the simulator column its width fraction and the
    /// other column the remainder, with minimum widths taken from
    /// GridSimulatorSplit's actual width.</summary>
    private void UpdateSimulatorColumnSizing()
    {
        // With both the console and the color controls undocked, UpdateSimulatorColumnState holds
        // the column at zero width, so nothing is resized. Star widths split by fraction: 0.3
        // gives the editor 0.7* and the simulator 0.3*.
        if (_simulatorUndockWindow != null && _colorControlsUndockWindow != null) return;
        var simulatorCol = _simulatorSide == SimulatorSide.Right ? RightColumnDef : LeftColumnDef;
        var editorCol = _simulatorSide == SimulatorSide.Right ? LeftColumnDef : RightColumnDef;
        editorCol.Width = new GridLength(1.0 - _simulatorWidthFraction, GridUnitType.Star);
        simulatorCol.Width = new GridLength(_simulatorWidthFraction, GridUnitType.Star);

        // Minimums are 40% and 20% of the split's width, so 1000 gives 400 and 200. They are
        // skipped before the first layout, while the width is still 0.
        double availableWidth = GridSimulatorSplit.ActualWidth;
        if (availableWidth > 0)
        {
            editorCol.MinWidth = availableWidth * 0.4;
            simulatorCol.MinWidth = availableWidth * 0.2;
        }
    }

    private void GridSimulatorSplit_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Runs again on every resize so the minimum widths follow the current width.
        UpdateSimulatorColumnSizing();
    }

    /// <summary>Collapses the simulator column and hides its splitter while
    /// both the console and the color controls are undocked; otherwise
    /// restores the splitter and the column sizing.</summary>
    private void UpdateSimulatorColumnState()
    {
        bool consoleUndocked = _simulatorUndockWindow != null;
        bool colorControlsUndocked = _colorControlsUndockWindow != null;
        ColumnDefinition simulatorCol = _simulatorSide == SimulatorSide.Right ? RightColumnDef : LeftColumnDef;

        if (consoleUndocked && colorControlsUndocked)
        {
            // MaxWidth is reset to infinity in both branches, so no earlier limit can hold the
            // column below its intended width.
            simulatorCol.MaxWidth = double.PositiveInfinity;
            simulatorCol.Width = new GridLength(0);
            simulatorCol.MinWidth = 0;
            SimulatorSplitter.Visibility = Visibility.Collapsed;
            SimulatorSplitterLine.Visibility = Visibility.Collapsed;
        }
        else
        {
            SimulatorSplitter.Visibility = Visibility.Visible;
            SimulatorSplitterLine.Visibility = Visibility.Visible;
            SimulatorSplitter.IsEnabled = true;
            simulatorCol.MaxWidth = double.PositiveInfinity;
            UpdateSimulatorColumnSizing();
        }
    }

    private void SimulatorHost_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Max height = exactly enough for 16:9 content at the host's
        // current width.
        if (e.NewSize.Width <= 0) return;
        // A host 1600 wide limits the row to 900 high. Zero or negative widths are ignored so the
        // limit never collapses to zero.
        SimulatorRowDef.MaxHeight = e.NewSize.Width * 9.0 / 16.0;
    }

    private void UpdateSimZoomPanControlsVisibility()
    {
        // The zoom and pan controls are shown only while the simulator console is undocked.
        SimZoomPanControls.Visibility = _simulatorUndockWindow != null
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
