/*
 * MainWindow members whose callers survived without their declarations: edit guards, chip visuals,
 * effect toggle handlers, info-bar handlers, share markers, review actions and the Show Statistics
 * host. Each is written from its callers and neighbouring code.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.Core;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Shared.Controls;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    private const int WM_MOUSEHWHEEL = 0x020E;

    private static readonly Brush ChaseChipOn = new SolidColorBrush(Color.FromRgb(0x3A, 0x5A, 0x8A));

    /// <summary>True (and tells the user) when the open show is read-only.</summary>
    private bool BlockIfReadOnly()
    {
        if (!_currentShowIsReadOnly) return false;
        StatusText.Text = "This show is protected (shared) and can't be edited.";
        return true;
    }

    /// <summary>True (and tells the user) when the open show is a protected share.</summary>
    private bool BlockIfProtected()
    {
        if (_shareRestriction != ShareRestriction.Protected) return false;
        MessageBox.Show(this, "This show was shared as protected: it can be viewed and played, but not copied or exported.",
            "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    /// <summary>True (and tells the user) when the open show is a share that may not be submitted.</summary>
    private bool BlockIfCannotSubmit()
    {
        if (_shareRestriction == ShareRestriction.None) return false;
        MessageBox.Show(this, "This show was shared with you and can't be submitted.",
            "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Information);
        return true;
    }

    private void ApplyGlintChip(Border chip, string? hex, string slot)
    {
        chip.Background = hex is not null ? ToBrush(hex) : Brushes.Transparent;
        chip.BorderBrush = _armedSparkleSlot == slot ? Brushes.Yellow : Brushes.White;
    }

    private void ApplyChipVisual(Border chip, string? hex, string slot, bool locked)
    {
        chip.Background = hex is not null ? ToBrush(hex) : Brushes.Transparent;
        chip.BorderBrush = _armedGroupsSlot == slot ? Brushes.Yellow : Brushes.White;
        chip.Opacity = locked ? 0.35 : 1.0;
    }

    /// <summary>Sets a Start-screen status line; an empty text hides it.</summary>
    private static void SetStatus(TextBlock status, string text)
    {
        status.Text = text;
        status.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Shared toggle logic of the effect buttons, as in FlashEffectButton_Click.</summary>
    private void ToggleEffectButton(ToggleButton button)
    {
        if (button.IsChecked == true)
        {
            _activeFxRowLabel = _grid.GetLightingEffectsSelectionRowLabel() ?? _activeFxRowLabel;
            UpdateModuleButtonVisibilityForActiveFxRow();
        }
        ActivateEffectPanel(button);
    }

    private void GradientEffectButton_Click(object sender, RoutedEventArgs e) => ToggleEffectButton(GradientEffectButton);
    private void ScrollEffectButton_Click(object sender, RoutedEventArgs e) => ToggleEffectButton(ScrollEffectButton);
    private void BounceEffectButton_Click(object sender, RoutedEventArgs e) => ToggleEffectButton(BounceEffectButton);
    private void SparkleEffectButton_Click(object sender, RoutedEventArgs e) => ToggleEffectButton(SparkleEffectButton);
    private void FadeEffectButton_Click(object sender, RoutedEventArgs e) => ToggleEffectButton(FadeEffectButton);

    private void WorkTimeToggleButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        WorkTimeDetailsPanel.Visibility = WorkTimeDetailsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        e.Handled = true;
    }

    private void CpuStatsToggleButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        SystemStatsPanel.Visibility = SystemStatsPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        e.Handled = true;
    }

    private void ShowStatsToggleButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (ShowStatsHost.Visibility == Visibility.Visible) CloseShowStatistics();
        else ShowStatsHost.Visibility = Visibility.Visible;
    }

    private void MasterVolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _appSettings.MasterVolume = e.NewValue;
        if (_audioPlayer is not null) _audioPlayer.Volume = (float)e.NewValue;
    }

    /// <summary>Enables the Show Statistics button when the key is set, and hosts the panel with the key's client.</summary>
    private async void RefreshShowStatisticsAccessAsync()
    {
        var key = _appSettings.SongLibraryApiKey;
        ShowStatsToggleButton.Visibility = string.IsNullOrWhiteSpace(key) ? Visibility.Collapsed : Visibility.Visible;
        if (string.IsNullOrWhiteSpace(key)) { CloseShowStatistics(); return; }
        var adminClient = new AdminApiClient(key);
        bool canEdit;
        try
        {
            var me = await adminClient.WhoAmIAsync();
            canEdit = me.Rights.TryGetValue("show_statistics", out var level) && level == "full";
        }
        catch (Exception)
        {
            adminClient.Dispose();
            ShowStatsToggleButton.Visibility = Visibility.Collapsed;
            CloseShowStatistics();
            return;
        }
        var panel = new ShowStatisticsPanel();
        panel.Initialize(adminClient, canEdit);
        ShowStatsHost.Child = panel;
    }

    private void CloseShowStatistics() => ShowStatsHost.Visibility = Visibility.Collapsed;

    /// <summary>Shows the key's user name in the info bar and keeps the user's role and e-mail for
    /// the admin settings, Reset Ownership and the AI button.</summary>
    private async void RefreshUserNameAsync()
    {
        var key = _appSettings.SongLibraryApiKey;
        if (string.IsNullOrWhiteSpace(key)) { UserNameText.Text = _userRole = _userEmail = ""; ApplyAiButtonAccess(); return; }
        try
        {
            using var client = new AdminApiClient(key);
            var me = await client.WhoAmIAsync();
            (UserNameText.Text, _userRole, _userEmail) = (me.FullName, me.Role, me.Email);
        }
        catch (Exception) { UserNameText.Text = _userRole = _userEmail = ""; }
        ApplyAiButtonAccess();
    }

    // Share markers sit next to the fountain file: "<show>.share" holds the access level,
    // "<show>.collab" the collaborator's name.
    private static void WriteShareMarker(string fountainPath, string access) =>
        File.WriteAllText(fountainPath + ".share", access);

    private static void WriteCollabMarker(string fountainPath, string sharedByName) =>
        File.WriteAllText(fountainPath + ".collab", sharedByName);

    private static ShareRestriction ReadShareMarker(string? showPath)
    {
        if (showPath is null || !File.Exists(showPath + ".share")) return ShareRestriction.None;
        return File.ReadAllText(showPath + ".share").Trim() == "protected"
            ? ShareRestriction.Protected : ShareRestriction.Unprotected;
    }

    private async Task<bool> ApproveReviewSubmissionAsync(SubmittedSongEntry entry)
    {
        try
        {
            using var client = new AdminApiClient(_appSettings.SongLibraryApiKey);
            await client.ApproveSubmissionAsync(entry.Id);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't approve the submission:\n\n" + ex.Message, "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private async Task<bool> RejectReviewSubmissionAsync(SubmittedSongEntry entry)
    {
        var dialog = new Dialogs.RejectNoteDialog(entry.TrackName) { Owner = this };
        if (dialog.ShowDialog() != true) return false;
        try
        {
            using var client = new AdminApiClient(_appSettings.SongLibraryApiKey);
            await client.RejectSubmissionAsync(entry.Id, dialog.Note);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't reject the submission:\n\n" + ex.Message, "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>True when the key may be saved. The Fountain Director account's key also needs its
    /// password (FountainDirectorKeyGate); a key whose account can't be checked is not saved.</summary>
    private async Task<bool> ConfirmFountainDirectorKeyAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return true;
        try
        {
            using var client = new AdminApiClient(key);
            var me = await client.WhoAmIAsync();
            return !Dialogs.FountainDirectorKeyGate.IsFountainDirector(me.FullName)
                || Dialogs.FountainDirectorKeyGate.AskPassword(this);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Couldn't check the API key, so it was not saved:\n\n" + ex.Message,
                "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>The same refreshes as saving a key on the Start screen.</summary>
    private void ApplyApiKeyChanged()
    {
        ApplyMusicSourceTab();
        RefreshServerCardsIfKeyConfigured();
    }

    private void UpdateWorkTimeDisplay() =>
        WorkTimePanel.Visibility = _appSettings.TrackTimeEnabled ? Visibility.Visible : Visibility.Collapsed;

    private int ColumnNearestPlayhead() => (int)Math.Round(_grid.PlayheadColumn ?? 0);

    /// <summary>Shows the Start screen on one page and hides the others.</summary>
    private void ShowStartView(StartView view)
    {
        _startView = view;
        foreach (var (key, page) in _startViews)
            page.Visibility = key == view ? Visibility.Visible : Visibility.Collapsed;
        StartScreenHost.Visibility = Visibility.Visible;
        SyncFloatingWindowsWithStartScreen();
    }

    private int _wave2TimelineSignature;

    /// <summary>Wave2 valve states for the simulator: the running block preview, else the show's
    /// own Wave2 blocks at the playhead; null when there is neither.</summary>
    private bool?[]? Wave2ValveStates()
    {
        var timeline = _wave2PreviewTimeline;
        if (timeline is null && _show?.Wave2 is { Blocks.Count: > 0 } wave2)
        {
            // The show's timeline is kept in _wave2Timeline across frames and composed again only
            // when the blocks or reset columns change (edits also drop it).
            var resets = global::ZALNOLIN.Core.Wave2.Wave2Editing.ResetCols(_show);
            var signature = Wave2Signature(wave2.Blocks, resets);
            if (_wave2Timeline is null || signature != _wave2TimelineSignature)
            {
                _wave2Timeline = global::ZALNOLIN.Core.Wave2.Wave2Compositor.Compose(wave2.Blocks, null, resets);
                _wave2TimelineSignature = signature;
            }
            timeline = _wave2Timeline;
        }
        if (timeline is null) return null;
        double seconds = Wave2PreviewSeconds ?? (_grid.PlayheadColumn ?? 0) / 10.0;
        long sampleUs = global::ZALNOLIN.Core.Wave2.Wave2Compositor.ToMicroseconds(seconds);
        var states = new bool?[50];
        for (int v = 0; v < states.Length; v++)
            states[v] = timeline.StateAt(v, sampleUs);
        return states;
    }

    /// <summary>Preview is offered with steps, a chase selection and no preview running.</summary>
    private void RefreshChasePreviewButtonEnabled() =>
        ChasePreviewButton.IsEnabled = _chaseSteps.Count > 0 && _chaseTimelinePreviewTimeline == null
            && _grid.GetChaseSelectionRange() != null;

    private static string ColumnToTime(int column) => Timing.ColumnToTime(column);
}
