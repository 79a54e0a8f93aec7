/*
 * Drives several editor features from the main window, all working on the open show in _show and
 * saving choices through _appSettings. The ownership reset and the tips box both act on that show.
 * Understudy learns a choreography style profile from the user's own songs, caches it per API key,
 * saves it locally and syncs or deletes it on the server, with flags that let a failed sync or
 * delete be retried later. Simulator recording repaints the simulator host into bitmaps on each
 * rendering pass and hands them to a video writer, paced by the playhead. Conductor and SplashPad
 * run automatic choreography over the whole song or a chosen stretch, and re-check after each
 * await that the same show is still open.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Recording;
using ZALNOLIN.Core.AiChoreography;
using NAudio.Wave;
using System.Net.Http;
using System.Text.Json;
using System.Diagnostics;
using CoreModel = ZALNOLIN.Core.Model;
using Point = System.Windows.Point;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.SongLibrary;
using Microsoft.Web.WebView2.Core;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Checks run in order: an admin role, then the read-only block, then the user's confirmation.
    /// Only after all three pass are the idea-assist records cleared, the seal reset, the ownership
    /// bands hidden and the show saved.
    /// </summary>
    private void ResetOwnership()
    {
        if (_show is null)
        {
            return;
        }

        if (!string.Equals(_userRole, "admin", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this, "Setting Ownership back to zero needs an admin API key.", "Ownership", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (BlockIfReadOnly())
        {
            return;
        }

        if (MessageBox.Show(this, "Set this song's Ownership score back to zero?", "Ownership", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
        {
            return;
        }

        // All five idea-assist collections are emptied in place, so nothing stays behind for the
        // score to count. A show without idea-assist data skips this and still has its seal reset.
        IdeaAssistData? assist = _show.IdeaAssist;
        if (assist is not null)
        {
            assist.Cells.Clear();
            assist.Blocks.Clear();
            assist.CellQuarters.Clear();
            assist.BlockQuarters.Clear();
            assist.PlaceholderSpans.Clear();
        }

        _show.SealBroken = false;
        _ownershipBandsShown = false;
        _grid.SetOwnershipBands(null);
        RefreshIdeaAssistIndicator();
        SaveShow();
    }

    // Opens the song-making tips unless every one of them has been read.
    private void OfferOwnTips(bool placeholders)
    {
        HashSet<int> read = OwnTips.ParseRead(_appSettings.OwnTipsRead);
        if (OwnTips.AllRead(read, placeholders))
        {
            return;
        }
        OpenOwnTips(placeholders);
    }

    // Shows every song-making tip for this mode, starting from the ones not yet read.
    private void OpenOwnTips(bool placeholders)
    {
        ShowTipsBox(OwnTips.For(placeholders), splashPad: false);
    }

    private void OpenSplashPadTips()
    {
        ShowTipsBox(SplashPadTips.All, splashPad: true);
    }

    // The first SplashPad Stage opened shows the tips once.
    private void OfferSplashPadTips()
    {
        if (_appSettings.SplashPadTipsOffered)
        {
            return;
        }
        _appSettings.SplashPadTipsOffered = true;
        _appSettings.Save();
        OpenSplashPadTips();
    }

    // The one tips box. The two sets record what they have read under separate
    // settings.
    private void ShowTipsBox(IReadOnlyList<OwnTip> tips, bool splashPad)
    {
        // The field is read again each time TipShown fires, so the single handler attached below
        // follows whichever set is on display now.
        _tipsBoxIsSplashPad = splashPad;
        // The window and its handlers are created only once. Closing the window sets the field to
        // null, so the next call builds a fresh window rather than attaching the handlers twice.
        if (_ownTipsWindow is null)
        {
            _ownTipsWindow = new OwnTipsWindow { Owner = this };
            _ownTipsWindow.TipShown += tip =>
            {
                HashSet<int> read = OwnTips.ParseRead(
                    _tipsBoxIsSplashPad ? _appSettings.SplashPadTipsRead : _appSettings.OwnTipsRead);
                // Settings are saved only when the tip is newly read. For example, a read set of
                // {3, 1} plus tip 2 is stored as "1,2,3".
                if (read.Add(tip.Number))
                {
                    string saved = string.Join(",", read.OrderBy(n => n));
                    if (_tipsBoxIsSplashPad)
                    {
                        _appSettings.SplashPadTipsRead = saved;
                    }
                    else
                    {
                        _appSettings.OwnTipsRead = saved;
                    }
                    _appSettings.Save();
                }
                _ = PlayOwnTipVideoAsync(tip);
            };
            _ownTipsWindow.Closed += (_, _) => _ownTipsWindow = null;
        }

        HashSet<int> reading = OwnTips.ParseRead(
            splashPad ? _appSettings.SplashPadTipsRead : _appSettings.OwnTipsRead);
        // The box opens at the first tip not yet read in this set's own list.
        int start = OwnTips.FirstUnread(tips, reading);
        if (splashPad)
        {
            _ownTipsWindow.Display(tips, start, "SplashPad Tips", null);
        }
        else
        {
            _ownTipsWindow.Display(
                tips,
                start,
                "Make It Your Own",
                "Every change you make makes the song more your own.");
        }
        // Display updates a window that is already open, so calling Show again is skipped.
        if (!_ownTipsWindow.IsVisible)
        {
            _ownTipsWindow.Show();
        }
    }

    private void TipsDockButton_Click(object sender, RoutedEventArgs e)
    {
        TipsPopup.IsOpen = true;
    }

    private void TipsSplashPad_Click(object sender, RoutedEventArgs e)
    {
        TipsPopup.IsOpen = false;
        OpenSplashPadTips();
    }

    private void TipsMakeItYourOwn_Click(object sender, RoutedEventArgs e)
    {
        TipsPopup.IsOpen = false;
        OpenOwnTips(placeholders: true);
    }

    // Plays the training video that goes with this tip. The song library's
    // training videos are fetched once, then each tip is matched to a video
    // by its title.
    private async Task PlayOwnTipVideoAsync(OwnTip tip)
    {
        // The window is captured before any await. The tip check further down then compares
        // against the same window that raised the event.
        OwnTipsWindow? window = _ownTipsWindow;
        if (window is null)
        {
            return;
        }
        try
        {
            // The video list is fetched at most once while it stays cached. The client is disposed
            // as soon as the list is in hand.
            if (_ownTipVideos is null)
            {
                using SongLibraryClient client = new(_appSettings.SongLibraryApiKey);
                IReadOnlyList<TrainingVideo> videos = await client.GetTrainingVideosAsync();
                _ownTipVideos = videos;
            }
            // Only the videos for the set this box shows are of use.
            string category = _tipsBoxIsSplashPad ? "Tips: SplashPad" : "Make It Your Own";
            TrainingVideo? video = OwnTips.FindVideo(
                tip,
                _ownTipVideos.Where(v => string.Equals(v.Category, category, StringComparison.OrdinalIgnoreCase)),
                v => v.Title);
            if (video is null)
            {
                // Dropped, so the next tip fetches the list again.
                _ownTipVideos = null;
                return;
            }

            // The tip may have changed while the video was being found.
            if (window.CurrentTip?.Number != tip.Number)
            {
                return;
            }
            await window.PlayVideoAsync(video);
        }
        catch (Exception)
        {
            // The video is a nicety; the tip next to it still reads fine.
        }
    }

    // Where the learned choreography style is kept on this computer.
    private static string PersonalStyleFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNOLIN");

    private PersonalStyleProfile GetPersonalStyle()
    {
        // With Understudy off, an empty profile is returned and nothing is read from disk.
        return _appSettings.UnderstudyEnabled ? LoadPersonalStyle() : new PersonalStyleProfile();
    }

    private PersonalStyleProfile LoadPersonalStyle()
    {
        // The file path depends on the API key. Switching keys therefore changes the path and
        // forces a fresh load, while repeat calls with the same key reuse the cached profile.
        string path = PersonalStyleStore.PathFor(PersonalStyleFolder, _appSettings.SongLibraryApiKey);
        if (_personalStyle is null || _personalStylePath != path)
        {
            _personalStyle = PersonalStyleStore.Load(path);
            _personalStylePath = path;
        }
        return _personalStyle;
    }

    private bool CurrentSongIsTheirOwn()
    {
        // A song counts as the user's own only if all of these hold: a show is open, it is
        // writable, sharing is unrestricted, and it has a path outside ReviewDir.
        return _show is not null && !_currentShowIsReadOnly && _shareRestriction == ShareRestriction.None &&
            _currentShowPath is not null && !_currentShowPath.StartsWith(ReviewDir, StringComparison.OrdinalIgnoreCase);
    }

    private void LearnPersonalStyleBeforeSave()
    {
        try
        {
            if (!_appSettings.UnderstudyEnabled || !CurrentSongIsTheirOwn() || _show is null || _currentShowPath is null)
            {
                return;
            }
            DateTime now = DateTime.UtcNow;
            // Learning is throttled by the time since the last learn, so frequent saves don't
            // relearn every time.
            if ((now - _lastStyleLearnUtc).TotalSeconds < DefaultPixelsPerColumn)
            {
                return;
            }
            // The timestamp is set before learning runs. A learn that throws still restarts the
            // throttle.
            _lastStyleLearnUtc = now;
            PersonalStyleProfile profile = LoadPersonalStyle();
            PersonalStyleLearner.Learn(_show, profile, Path.GetFileNameWithoutExtension(_currentShowPath), now);
            PersonalStyleStore.Save(_personalStylePath!, profile);
            _styleDirty = true;
            // The sync is only requested here. SyncPersonalStyleSoon decides whether enough time
            // has passed to send it.
            SyncPersonalStyleSoon();
        }
        catch (Exception)
        {
            // Learning is a background nicety.
        }
    }

    // Once the window has settled, lets the style learner analyze a song that
    // was just opened, if it still needs analysis.
    private void AnalyzeOpenedSongForStyle()
    {
        // The show is captured now, and the deferred work runs only if that same instance is still
        // open. If the user opens another song first, the earlier one is not analyzed.
        CoreModel.Show? opened = _show;
        // Background priority lets the opening of the show and its first layout finish before the
        // analysis runs.
        _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
        {
            try
            {
                if (!_appSettings.UnderstudyEnabled || opened is null || !ReferenceEquals(opened, _show) ||
                    !CurrentSongIsTheirOwn() || _currentShowPath is null)
                {
                    return;
                }
                PersonalStyleProfile profile = LoadPersonalStyle();
                string name = Path.GetFileNameWithoutExtension(_currentShowPath);
                if (!profile.NeedsAnalysis(name))
                {
                    return;
                }
                bool added = PersonalStyleLearner.AnalyzeOpenedSong(opened, profile, name, DateTime.UtcNow);
                // The profile is saved whether or not anything was added. The notice and the sync
                // follow only when the song added something.
                PersonalStyleStore.Save(_personalStylePath!, profile);
                if (!added)
                {
                    return;
                }
                ShowCreativityNotice();
                _styleDirty = true;
                SyncPersonalStyleSoon();
            }
            catch (Exception)
            {
                // A background nicety; never worth interrupting the opening of a show.
            }
        }));
    }

    /// <summary>
    /// Unlike the before-save learn, this path has no throttle. It still updates the timestamp, so
    /// a save right after it is throttled.
    /// </summary>
    private void AddSubmittedSongToStyle()
    {
        try
        {
            if (!_appSettings.UnderstudyEnabled || !CurrentSongIsTheirOwn() || _show is null || _currentShowPath is null)
            {
                return;
            }
            PersonalStyleProfile profile = LoadPersonalStyle();
            DateTime now = DateTime.UtcNow;
            _lastStyleLearnUtc = now;
            bool improved = PersonalStyleLearner.Learn(_show, profile, Path.GetFileNameWithoutExtension(_currentShowPath), now);
            PersonalStyleStore.Save(_personalStylePath!, profile);
            if (improved)
            {
                ShowCreativityNotice();
            }
            _styleDirty = true;
            // A submitted song syncs at once instead of waiting for the 90-second gate in
            // SyncPersonalStyleSoon.
            _ = SyncPersonalStyleAsync();
        }
        catch (Exception)
        {
        }
    }

    // Understudy data can never be deleted by accident: this must confirm first.
    private bool ConfirmDeleteUnderstudy()
    {
        // The default result is No, so pressing Enter or closing the box keeps the data.
        return MessageBox.Show(
            this,
            "Turn off Understudy?\n\n" +
            "This deletes everything Understudy has learned about your choreography style, on this computer and on choreo.example. " +
            "It can't be undone, and if you turn Understudy on again it starts learning from the beginning.",
            "Understudy",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// Both keys are included, blanks are dropped and duplicates are removed. If both settings hold
    /// the same key, it is handled only once.
    /// </summary>
    private IEnumerable<string> UnderstudyKeys() =>
        new[] { _appSettings.SongLibraryApiKey, _appSettings.SongLibraryApiKey2 }
        .Where(k => !string.IsNullOrWhiteSpace(k))
        .Distinct(StringComparer.Ordinal);

    private async Task DeleteUnderstudyAsync()
    {
        // The cache is cleared first, so any later LoadPersonalStyle reads from disk instead of
        // handing back the deleted profile.
        _personalStyle = null;
        _personalStylePath = null;
        _styleDirty = false;
        foreach (string key in UnderstudyKeys())
        {
            try
            {
                // A file that fails to delete is skipped so the other key's file is still
                // attempted.
                File.Delete(PersonalStyleStore.PathFor(PersonalStyleFolder, key));
            }
            catch (Exception)
            {
            }
        }
        // Remember that the server copy still has to go, in case this teardown dies with the app.
        _appSettings.UnderstudyServerDeletePending = true;
        _appSettings.Save();
        await DeleteUnderstudyOnServerAsync();
    }

    private async Task DeleteUnderstudyOnServerAsync()
    {
        if (!_appSettings.UnderstudyServerDeletePending)
        {
            return;
        }
        try
        {
            // If any key's delete throws, the flag stays set. Next time every key is tried again,
            // including any that already succeeded.
            foreach (string key in UnderstudyKeys())
            {
                using PersonalStyleSyncClient client = new(key);
                await client.DeleteAsync();
            }
            _appSettings.UnderstudyServerDeletePending = false;
            _appSettings.Save();
        }
        catch (Exception)
        {
            // Stays pending; the next startup or sync retries.
        }
    }

    private void ShowCreativityNotice()
    {
        CreativityModelText.Visibility = Visibility.Visible;
        // The timer is created once. Removing the handler before adding it keeps only one
        // subscription, and Stop then Start restarts the three seconds when notices come quickly.
        _creativityNoticeTimer ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _creativityNoticeTimer.Tick -= HideCreativityNotice;
        _creativityNoticeTimer.Tick += HideCreativityNotice;
        _creativityNoticeTimer.Stop();
        _creativityNoticeTimer.Start();
    }

    private void HideCreativityNotice(object? sender, EventArgs e)
    {
        _creativityNoticeTimer?.Stop();
        _ = CreativityModelText.Visibility = Visibility.Collapsed;
    }

    private void SyncPersonalStyleSoon()
    {
        // The request is sent only when there are unsynced changes, both Understudy settings are
        // on and at least 90 seconds have passed since the last successful sync.
        if (_styleDirty && _appSettings.UnderstudyEnabled && _appSettings.UnderstudySyncEnabled
            && (DateTime.UtcNow - _lastStyleSyncUtc).TotalSeconds >= 90)
        {
            _ = SyncPersonalStyleAsync();
        }
    }

    private async Task SyncPersonalStyleAsync()
    {
        string key = _appSettings.SongLibraryApiKey;
        // _styleSyncing keeps two syncs from overlapping. A request made during a sync returns at
        // once and leaves _styleDirty as it was.
        if (!_appSettings.UnderstudyEnabled || !_appSettings.UnderstudySyncEnabled || string.IsNullOrWhiteSpace(key) || _styleSyncing)
        {
            return;
        }
        _styleSyncing = true;
        try
        {
            // A pending server delete is finished before the profile is uploaded again.
            if (_appSettings.UnderstudyServerDeletePending)
            {
                await DeleteUnderstudyOnServerAsync();
            }
            PersonalStyleProfile profile = LoadPersonalStyle();
            // The path is captured before the await, so the save goes to the file that was loaded
            // even if the cached path changes during the sync.
            string? path = _personalStylePath;
            using PersonalStyleSyncClient client = new(key);
            await PersonalStyleSync.SyncAsync(client, profile);
            _lastStyleSyncUtc = DateTime.UtcNow;
            _styleDirty = false;
            // The dirty flag is cleared and the time recorded before the save. A save that throws
            // is swallowed and leaves the profile marked as synced.
            PersonalStyleStore.Save(path!, profile);
        }
        catch (Exception)
        {
            // Stays dirty; the next sync retries.
        }
        finally
        {
            _styleSyncing = false;
        }
    }

    private static string RecordingsFolder => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.MyVideos), "ZALNOLIN Recordings");

    // Starts, or stops and saves, an MP4 of the simulator.
    private void SimRecordButton_Click(object sender, RoutedEventArgs e)
    {
        if (_simRecorder is not null)
        {
            StopSimulatorRecording(pausePlayback: true);
            return;
        }
        StartSimulatorRecording();
    }

    private void UpdateSimRecordButton()
    {
        // While recording, the button is left hidden. StopSimulatorRecording calls this again once
        // _simRecorder is null.
        if (_simRecorder is not null)
        {
            return;
        }
        SimRecordButton.Visibility = _audioPlayer is not null && !_chasePreviewActive
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void StartSimulatorRecording()
    {
        if (_audioPlayer is null || _show is null || _simRecorder is not null)
        {
            return;
        }
        // Playback is paused here so that the TogglePlayback call near the end always starts it
        // from the top.
        if (_audioPlayer.IsPlaying)
        {
            TogglePlayback(false);
        }
        // From the top of the timeline, whatever the playhead was last doing.
        SeekToColumn(0);

        DpiScale dpi = VisualTreeHelper.GetDpi(SimulatorHost);
        // Size is measured in device pixels, not DIPs. For example, a host of 1600 x 900 at 150%
        // scaling gives 2400 x 1350.
        double sideDips = SimulatorHost.ActualWidth * dpi.DpiScaleX;
        double heightDips = SimulatorHost.ActualHeight * dpi.DpiScaleY;
        if (sideDips < 64 || heightDips < 64)
        {
            return;
        }
        // The capture is kept within 1920 x 1080.
        const double MaxPixels = 1920;
        const double MaxPixelsHeight = 1080;
        // The scale never enlarges the capture. Continuing the example, 2400 x 1350 gives a scale
        // of 0.8 on both sides.
        double scale = Math.Min(1.0, Math.Min(MaxPixels / sideDips, MaxPixelsHeight / heightDips));
        // Each side is rounded to an even number. With the scale of 0.8, 2400 x 1350 becomes 1920
        // x 1080. At scale 1, a 1001 x 601 host gives Math.Round(500.5) = 500, and
        // Math.Round(300.5) = 300, so 1000 x 600.
        int width = (int)(Math.Round(sideDips * scale / 2) * 2);
        int height = (int)(Math.Round(heightDips * scale / 2) * 2);

        // Only the part before " — " is used for the file name. Any characters Windows forbids in
        // file names become '_', so "Intro: Part 1 — …" gives "Intro_ Part 1".
        string name = string.IsNullOrWhiteSpace(SongNameText.Text) ? "ZALNOLIN Simulator" : SongNameText.Text.Split(" — ")[0];
        foreach (char bad in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(bad, '_');
        }
        string file = Path.Combine(RecordingsFolder, $"{name} {DateTime.Now:yyyy-MM-dd HHmmss}.mp4");

        try
        {
            // If the writer fails to start, no recording state has been set yet. The editor is
            // left unchanged apart from the pause and the seek.
            _simRecorder = new SimulatorVideoWriter(file, width, height, RecordFps, _audioPlayer.OpenRecordingReader());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The recording could not be started: " + ex.Message, "Record", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _simRecordWidth = width;
        _simRecordHeight = height;
        _simRecordBitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        _simRecordVisual = new DrawingVisual();
        using (DrawingContext draw = _simRecordVisual.RenderOpen())
        {
            // The visual brush tracks the live simulator host. Rendering this one drawing each
            // frame captures its current look, stretched to the frame size.
            draw.DrawRectangle(new VisualBrush(SimulatorHost) { Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
        }

        // Negative infinity makes sure the first rendering pass always writes a frame.
        _simRecordLastSeconds = double.NegativeInfinity;
        // The buttons over the simulator are hidden while recording.
        SimRecordButton.Visibility = Visibility.Hidden;
        SimulatorUndockButton.Visibility = Visibility.Hidden;
        if (SimZoomPanControls.Visibility == Visibility.Visible)
        {
            SimZoomPanControls.Visibility = Visibility.Hidden;
        }
        // Recorded at normal speed; whatever the editing rate was goes back afterward.
        _simRecordRateBefore = _audioPlayer.PlaybackRate;
        // The old rate is kept so StopSimulatorRecording can put it back.
        if (_simRecordRateBefore != 1)
        {
            _audioPlayer.SetPlaybackRate(1);
        }
        _simRecordClock = Stopwatch.StartNew();
        TogglePlayback(false);
        // From here, OnSimRecordFrame runs on every WPF rendering pass until
        // StopSimulatorRecording unhooks it.
        CompositionTarget.Rendering += OnSimRecordFrame;
        StatusValueText.Text = "Recording (Esc to stop)";
        StatusValueText.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
    }

    // Paints the simulator into a frame on a rendering pass, paced by the song's playhead.
    private void OnSimRecordFrame(object? sender, EventArgs e)
    {
        if (_simRecorder is null || _simRecordClock is null || _simRecordBitmap is null || _simRecordVisual is null)
        {
            return;
        }
        double now = _lastDisplayedPlayheadSeconds;
        // Frames are timed by the playhead, not by render calls. A pass that comes before the
        // playhead has moved the minimum gap since the last frame writes nothing.
        if (now - _simRecordLastSeconds < 0.014666666666666666)
        {
            return;
        }
        _simRecordLastSeconds = now;

        _simRecordBitmap.Clear();
        _simRecordBitmap.Render(_simRecordVisual);
        byte[] buffer = _simRecorder.RentBuffer();
        // Pbgra32 uses four bytes per pixel, so a row's stride is width × 4.
        _simRecordBitmap.CopyPixels(buffer, _simRecordWidth * 4, 0);
        // The timestamp is in 100-nanosecond ticks, ten million per second. For example, a
        // playhead at 2.5 s gives 25,000,000.
        _simRecorder.AddFrame(buffer, (long)(now * 10_000_000));
    }

    // Stops recording and finishes the video file, waiting for it only when asked to.
    // saveRecording false drops the unfinished file; playAcknowledgeSound plays a short system sound.
    private void StopSimulatorRecording(bool pausePlayback = false, bool waitForFile = false, bool saveRecording = true,
        bool playAcknowledgeSound = false)
    {
        SimulatorVideoWriter? recorder = _simRecorder;
        if (recorder is null)
        {
            return;
        }
        // _simRecorder is cleared first. The frame handler and any repeated stop call then return
        // early, and the button logic sees that recording is over.
        _simRecorder = null;
        CompositionTarget.Rendering -= OnSimRecordFrame;
        // The playhead when recording stopped.
        long end = (long)(_lastDisplayedPlayheadSeconds * 10_000_000);
        if (_simRecordRateBefore != 1 && _audioPlayer is not null)
        {
            _audioPlayer.SetPlaybackRate(_simRecordRateBefore);
        }
        _simRecordClock = null;
        _simRecordBitmap = null;
        _simRecordVisual = null;
        SimulatorUndockButton.Visibility = Visibility.Visible;
        UpdateSimZoomPanControlsVisibility();
        UpdateSimRecordButton();
        if (pausePlayback && _audioPlayer?.IsPlaying == true)
        {
            TogglePlayback(false);
        }
        if (playAcknowledgeSound) System.Media.SystemSounds.Asterisk.Play();
        if (!saveRecording)
        {
            recorder.Dispose();
            try { File.Delete(recorder.Path); } catch (IOException) { }
            return;
        }

        // When asked to wait, the file is finished synchronously on the calling thread, and no
        // completion step runs afterwards.
        if (waitForFile)
        {
            FinishSimulatorRecording(recorder, end);
            return;
        }
        // The file is finished off the UI thread, so the editor is back immediately.
        StatusValueText.Text = "Saving video…";
        // SimulatorRecordingFinished gets the task through ContinueWith, whether it finished or
        // faulted.
        _ = Task.Run(() => FinishSimulatorRecording(recorder, end))
            .ContinueWith(done => SimulatorRecordingFinished(recorder, end, done));
    }

    private void DesignIntelligenceSplashPad_Click(object sender, RoutedEventArgs e)
    {
        DesignIntelligencePopup.IsOpen = false;
        SplashPadAsync();
    }

    /// <summary>
    /// Because this is async void, every failure after the checks is caught inside and shown to the
    /// user. _splashPadBusy blocks a second run while one is going.
    /// </summary>
    private async void SplashPadAsync()
    {
        if (_splashPadBusy)
        {
            return;
        }
        string? audioPath = CurrentAudioPath;
        if (_show is null || _history is null || audioPath is null)
        {
            MessageBox.Show(this, "Open a song first, then choose Conductor.", "Conductor", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (BlockIfReadOnly())
        {
            return;
        }
        AudioPlayer? player = _audioPlayer;
        if (player?.IsPlaying == true)
        {
            TogglePlayback(startOnFallingBeat: false);
        }
        if (!File.Exists(audioPath))
        {
            MessageBox.Show(this, "Conductor needs the song's audio, which wasn't found.", "Conductor", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        CoreModel.Show show = _show;
        int first = 0;
        int last = show.TotalCols - 1;
        (int Start, int End)? selected = _grid.GetSelectedColumnRange();
        // A selection is used only if it spans more than one column. A single selected column runs
        // over the whole song.
        if (selected.HasValue && selected.Value.End > selected.Value.Start)
        {
            first = selected.Value.Start;
            last = selected.Value.End;
        }
        bool wholeSong = first == 0 && last == show.TotalCols - 1;
        // This catches a show with no columns, where last is −1.
        if (last < first)
        {
            return;
        }
        // The confirmation appears only when the range already has choreography. An empty stretch
        // runs without asking.
        if (IdeaAssistRunner.StretchHasChoreography(ExistingChoreography.Capture(show), first, last)
            && MessageBox.Show(this,
                (wholeSong ? "Conductor will replace the choreography in the whole song." : "Conductor will replace the choreography in the highlighted part of the song.")
                    + " Ctrl+Z undoes it. Continue?",
                "Conductor", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        _splashPadBusy = true;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            bool cyclone = show.UsesCyclone;
            ExistingChoreography existing = ExistingChoreography.Capture(show);
            // Masking keeps the seed between 0 and 65535, and it changes from run to run.
            int seed = Environment.TickCount & 0xFFFF;
            MusicAnalysis? analysis = await GetIdeaAnalysisAsync(show, audioPath);
            // The analysis can take a while. If another show was opened or the history is gone,
            // the result is dropped without applying it.
            if (!ReferenceEquals(_show, show) || _history is null)
            {
                return;
            }
            (ChoreographyPlan plan, ChoreographyOptions options) = await Task.Run(() =>
                SplashPad.Plan(analysis, existing, seed, first, last, cyclone));
            if (!ReferenceEquals(_show, show) || _history is null)
            {
                return;
            }
            // The edit is recorded to the undo history with a label, which is what lets Ctrl+Z
            // undo it.
            SplashPad.Apply(show, plan, options, first, last).RecordTo(_history, "Conductor • " + Clock(first) + " to " + Clock(last + 1), "ai");
            RefreshAdvancedSweepsGrid();
            OnEditActivity();
            _grid.InvalidateVisual();
            _nativePlaybackGrid.InvalidateStaticBuffer();
            OfferOwnTips(placeholders: true);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "Conductor failed: " + exception.Message, "Conductor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            _splashPadBusy = false;
        }
    }

    private void StageDockButton_Click(object sender, RoutedEventArgs e)
    {
        if (_stageBusy)
        {
            return;
        }
        if (_show is null || _history is null || CurrentAudioPath is null)
        {
            MessageBox.Show(this, "Open a song first, then click the SplashPad button.", "SplashPad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (BlockIfReadOnly())
        {
            return;
        }
        AudioPlayer? player = _audioPlayer;
        if (player?.IsPlaying == true)
        {
            TogglePlayback(startOnFallingBeat: false);
        }
        // This check comes after the pause, so clicking while the prompt is already up only stops
        // the music.
        if (StagePromptActive)
        {
            return;
        }
        BeginStagePrompt();
    }

    private async Task OpenStageAsync(int first, int last)
    {
        if (_show is null || _history is null || CurrentAudioPath is not { } audioPath)
        {
            return;
        }
        // CheckStretch returns a message when the range can't be used, and null when it can.
        string? reason = new WaterCast().CheckStretch(first, last, _show.TotalCols);
        if (reason is not null)
        {
            MessageBox.Show(this, reason, "SplashPad", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!File.Exists(audioPath))
        {
            MessageBox.Show(this, "SplashPad needs the song's audio, which wasn't found.", "SplashPad", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        CoreModel.Show show = _show;
        _stageBusy = true;
        try
        {
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The analysis is kept in _stageAnalysis for later Stage actions. The wait cursor
                // is cleared in finally even if the analysis throws.
                _stageAnalysis = await GetIdeaAnalysisAsync(show, audioPath);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
            if (!ReferenceEquals(_show, show))
            {
                return;
            }

            // The stage view is created lazily, and its events are hooked only on that first
            // creation. Later opens reuse the same view.
            if (_stageView is null)
            {
                _stageView = new StageView { Visibility = Visibility.Collapsed };
                Grid.SetColumnSpan(_stageView, 3);
                _ = GridSimulatorSplit.Children.Add(_stageView);
                _stageView.VariationRequested += StageVariationRequested;
                _stageView.ApplyRequested += StageApplyRequested;
                _stageView.CloseRequested += CloseStage;
            }
            _stageRange = (first, last);
            bool hadChoreography = IdeaAssistRunner.StretchHasChoreography(ExistingChoreography.Capture(show), first, last);
            // _stageRange is set before Open, so it already holds the current stretch when the
            // view raises requests.
            _stageView.Open(hadChoreography, _waveform.Peaks, audioPath, first / 10.0, (last + 1) / 10.0, IdeaAssistTracker.Measure(show));
            _stageView.ConfigurePreview(audioPath, first, last, _chorusCutoffs, _simCalibrationSettings);
            _stageView.Visibility = Visibility.Visible;
            OfferSplashPadTips();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, "SplashPad couldn't be opened: " + exception.Message, "SplashPad", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _stageBusy = false;
        }
    }

    private void CloseStage()
    {
        // The counter changes on each close.
        _stageTicket++;
        // Audio is stopped and the range and analysis cleared, so the next open starts from a
        // fresh analysis and range.
        _stageView?.StopAudio();
        if (_stageView is not null)
        {
            _stageView.Visibility = Visibility.Collapsed;
        }
        _stageRange = null;
        _stageAnalysis = null;
    }
}
