/*
 * Turns stored lighting effects, show files and song files into window state. The four edit
 * openers copy a LightingEffectsConfig into one panel's fields and controls, select the effect's
 * range on the grid and activate that panel. LoadShowAndAudio checks the song against
 * AudioLoadPolicy and parses the show before tearing down the old player, then hands the show and
 * a new UndoHistory to the grid, waveform, ruler and overlays, builds the player and extracts
 * peaks on a background task. CloseCurrentShow saves the show and resets that same state.
 * OpenSongFile finds, imports or creates the show beside an MP3, and the music panel lists library
 * folders and recent songs.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Legacy;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Persistence;
using ZALNOLIN.Shared;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using RadioButton = System.Windows.Controls.RadioButton;
using Slider = System.Windows.Controls.Slider;
using TextBox = System.Windows.Controls.TextBox;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    /// <summary>Restores the Bounce panel — the "edit the existing effect" path.</summary>
    private void OpenBouncePanelForEdit(int start, int end, LightingEffectsConfig existing)
    {
        // A config saved without a row falls back to "Lighting Effects". The grid selection below
        // is made in this row, so the label must be set before it.
        _activeFxRowLabel = existing.FxRow ?? "Lighting Effects";
        UpdateModuleButtonVisibilityForActiveFxRow();
        _grid.SelectLightingEffectsRange(_activeFxRowLabel, start, end);
        // A missing module array becomes seven false entries, so no module ends up checked. A
        // saved array shorter than the picker list leaves the remaining pickers unchecked because
        // of the i < modules.Length guard.
        var modules = existing.BounceModules ?? new bool[7];
        // Every picker is cleared first so that checks left from a previously opened effect do not
        // carry over into this one.
        foreach (var (toggle, _) in BounceModulePickers)
            toggle.IsChecked = false;
        for (int i = 0; i < BounceModulePickers.Length; i++)
            if (i < modules.Length && modules[i])
                BounceModulePickers[i].Item1.IsChecked = true;

        // The working colour list is replaced rather than merged. A null saved list leaves it
        // empty, and the armed flag is dropped so no pending colour pick survives the reload.
        _bounceColors.Clear();
        if (existing.BounceColors is { } colors) _bounceColors.AddRange(colors);
        _armedBounceNewColor = false;

        // The direction is taken exactly as saved, even when null. Each toggle is checked only on
        // an exact string match, so a null or unknown direction leaves all three unchecked.
        _bounceDirection = existing.BounceDirection;
        BounceDirectionLeftButton.IsChecked = _bounceDirection == "Left";
        BounceDirectionRightButton.IsChecked = _bounceDirection == "Right";
        BounceDirectionPingPongButton.IsChecked = _bounceDirection == "PingPong";
        // When no ping-pong start side was saved, it starts on the left.
        _bounceLastLeftRightIsLeft = existing.BouncePingPongStartLeft ?? true;
        _bounceFillType = existing.BounceFillType ?? "Flow";
        _bounceBlendMode = existing.BounceBlendMode ?? "Loop";
        // Fill type and blend mode together pick the combo entry: ("Blend","OffEnd") gives 2, any
        // other Blend gives 1, Single gives 3, and everything else gives 0, including the defaults
        // ("Flow","Loop"). The OffEnd arm has to stay above ("Blend", _), or it could never match.
        BounceFillTypeCombo.SelectedIndex = (_bounceFillType, _bounceBlendMode) switch
        {
            ("Blend", "OffEnd") => 2,
            ("Blend", _) => 1,
            ("Single", _) => 3,
            _ => 0,
        };
        // The background label and chip are shown only for the Single fill type.
        BounceBackgroundLabel.Visibility = _bounceFillType == "Single" ? Visibility.Visible : Visibility.Collapsed;
        BounceBackgroundChip.Visibility = _bounceFillType == "Single" ? Visibility.Visible : Visibility.Collapsed;
        // Both background fields are copied as saved, hex and gradient alike, and the chip is
        // redrawn from them after the armed flag is cleared.
        _bounceBackgroundHex = existing.BounceBackground;
        _bounceBackgroundGradient = existing.BounceBackgroundGradient;
        _armedBounceBackground = false;
        RefreshBounceBackgroundChip();
        UpdateBounceDirectionAvailability();
        // The minimum is set before the value, so the slider's range already matches the fill type
        // when the saved speed is applied: 1 s for Blend, 0 s otherwise.
        BounceSpeedSlider.Minimum = _bounceFillType == "Blend" ? 1.0 : 0.0;
        _bounceSpeedSeconds = existing.BounceSpeedSeconds ?? 0.0;
        BounceSpeedSlider.Value = _bounceSpeedSeconds;
        // The "0.#" format shows at most one decimal place, so 1.5 becomes "1.5s" and 2.0 becomes
        // "2s".
        BounceSpeedText.Text = $"{_bounceSpeedSeconds:0.#}s";
        RefreshBounceColorChips();

        // This runs after all controls are restored and records which start and end columns the
        // panel's current settings belong to.
        _lastBounceConfiguredRange = (start, end);

        // Checking the effect button and activating its panel come last, once every field and
        // control already holds the saved values.
        BounceEffectButton.IsChecked = true;
        ActivateEffectPanel(BounceEffectButton);
    }

    /// <summary>Restores the Scroll panel — the "edit the existing effect" path.</summary>
    private void OpenScrollPanelForEdit(int start, int end, LightingEffectsConfig existing)
    {
        // Same row fallback and ordering as the Bounce path: the row label must exist before the
        // grid selection is made in it.
        _activeFxRowLabel = existing.FxRow ?? "Lighting Effects";
        UpdateModuleButtonVisibilityForActiveFxRow();
        _grid.SelectLightingEffectsRange(_activeFxRowLabel, start, end);
        // Same module rule as Bounce. Null gives seven unchecked modules, and a short array leaves
        // the rest unchecked.
        var modules = existing.ScrollModules ?? new bool[7];
        foreach (var (toggle, _) in ScrollModulePickers)
            toggle.IsChecked = false;
        for (int i = 0; i < ScrollModulePickers.Length; i++)
            if (i < modules.Length && modules[i])
                ScrollModulePickers[i].Item1.IsChecked = true;

        _scrollColors.Clear();
        if (existing.ScrollColors is { } scrollColors) _scrollColors.AddRange(scrollColors);
        _armedScrollNewColor = false;

        // Four directions, each matched exactly. A null or unknown saved direction leaves every
        // direction toggle unchecked.
        _scrollDirection = existing.ScrollDirection;
        ScrollDirectionLeftButton.IsChecked = _scrollDirection == "Left";
        ScrollDirectionRightButton.IsChecked = _scrollDirection == "Right";
        ScrollDirectionCenterInButton.IsChecked = _scrollDirection == "CenterIn";
        ScrollDirectionCenterOutButton.IsChecked = _scrollDirection == "CenterOut";
        UpdateScrollDirectionAvailability();

        _scrollFillType = existing.ScrollFillType ?? "Solid";
        _scrollCycleMode = existing.ScrollCycleMode ?? "Loop";
        // ("Solid","Once") gives 1, ("Blend","Loop") gives 2 and ("Blend","Once") gives 3. Every
        // other pair, including the default ("Solid","Loop") and unknown fill types, gives 0.
        ScrollFillTypeCombo.SelectedIndex = (_scrollFillType, _scrollCycleMode) switch
        {
            ("Solid", "Once") => 1,
            ("Blend", "Loop") => 2,
            ("Blend", "Once") => 3,
            _ => 0,
        };
        _scrollSpeedSeconds = existing.ScrollSpeedSeconds ?? 0.0;
        ScrollSpeedSlider.Value = _scrollSpeedSeconds;
        ScrollSpeedText.Text = $"{_scrollSpeedSeconds:0.#}s";
        // The width defaults to 1 when none was saved and is shown as a plain number with no unit.
        _scrollWidth = existing.ScrollWidth ?? 1;
        ScrollWidthSlider.Value = _scrollWidth;
        ScrollWidthText.Text = _scrollWidth.ToString();
        RefreshScrollColorChips();

        _lastScrollConfiguredRange = (start, end);

        ScrollEffectButton.IsChecked = true;
        ActivateEffectPanel(ScrollEffectButton);
    }

    /// <summary>Restores the Gradient panel from a selected existing gradient effect.</summary>
    private void OpenModulesGradientForEdit(int start, int end, LightingEffectsConfig existing)
    {
        // Unlike the other three panels, this one fixes the row to "Lighting Effects" without
        // reading the saved FxRow and without refreshing module-button visibility.
        _activeFxRowLabel = "Lighting Effects";
        _grid.SelectLightingEffectsRange(_activeFxRowLabel, start, end);

        // The first entry is the start colour and the last is the end colour; the second is the
        // centre only when there are three or more. ["#FF0000","#00FF00","#0000FF"] gives a centre
        // of #00FF00, a two-entry list gives no centre, one entry gives that start with a black
        // end, and an empty or null list gives black at both ends.
        var gradientColors = existing.GradientColors ?? new List<string>();
        _effectGradientStartHex = gradientColors.Count > 0 ? gradientColors[0] : "#000000";
        _effectGradientEndHex = gradientColors.Count > 1 ? gradientColors[^1] : "#000000";
        _effectGradientCenterHex = gradientColors.Count > 2 ? gradientColors[1] : null;
        _armedGradientSlot = null;
        RefreshEffectGradientVisuals();

        // Exactly one of the five buttons ends up checked: the one matching the saved value, or
        // 1-7 for null or any other string.
        GradientModules13Button.IsChecked = existing.GradientModules == "1-3";
        GradientModules35Button.IsChecked = existing.GradientModules == "3-5";
        GradientModules57Button.IsChecked = existing.GradientModules == "5-7";
        GradientModulesSplitButton.IsChecked = existing.GradientModules == "split";
        GradientModules17Button.IsChecked = existing.GradientModules is not ("1-3" or "3-5" or "5-7" or "split");

        GradientEffectButton.IsChecked = true;
        ActivateEffectPanel(GradientEffectButton);
    }

    /// <summary>Restores the Flash panel from a selected existing flash effect.</summary>
    private void OpenFlashPanelForEdit(int start, int end, LightingEffectsConfig existing)
    {
        _activeFxRowLabel = existing.FxRow ?? "Lighting Effects";
        UpdateModuleButtonVisibilityForActiveFxRow();
        _grid.SelectLightingEffectsRange(_activeFxRowLabel, start, end);

        // Same module rule as the other panels: null or short arrays leave the missing modules
        // unchecked after every picker is cleared.
        var modules = existing.FlashModules ?? new bool[7];
        foreach (var (toggle, _) in FlashModulePickers)
            toggle.IsChecked = false;
        for (int i = 0; i < FlashModulePickers.Length; i++)
            if (i < modules.Length && modules[i])
                FlashModulePickers[i].Item1.IsChecked = true;

        // The colour is copied as saved, null included, and the chip is redrawn after the armed
        // flag is cleared.
        _flashColorHex = existing.FlashColor;
        _armedFlashColor = false;
        RefreshFlashColorChip();

        _flashEffect = existing.FlashEffect ?? "Strobe";
        _flashDirection = existing.FlashDirection ?? "Left";
        // The combo order is QuickRamp 0, Strobe 1, SoundStrobe 2, Pulsate 3, EQ 4, EQ with
        // direction "Right" 5 and Fire 6. Unknown effects fall back to Strobe's index 1, and the
        // ("EQ","Right") arm must stay above ("EQ", _).
        FlashEffectCombo.SelectedIndex = (_flashEffect, _flashDirection) switch
        {
            ("Strobe", _) => 1,
            ("QuickRamp", _) => 0,
            ("SoundStrobe", _) => 2,
            ("Pulsate", _) => 3,
            ("EQ", "Right") => 5,
            ("EQ", _) => 4,
            ("Fire", _) => 6,
            _ => 1,
        };
        // Sub-control visibility follows the effect just chosen, and any running flash audio
        // preview is stopped as the panel is reloaded.
        UpdateFlashSubControlVisibility();
        StopFlashAudioPreview();

        _flashSpeedSeconds = existing.FlashSpeedSeconds ?? 0.0;
        FlashSpeedSlider.Value = _flashSpeedSeconds;
        FlashSpeedText.Text = $"{_flashSpeedSeconds:0.#}s";
        // Sensitivity defaults to 6. For the EQ style, only "Solid" selects index 1; null, "Fade"
        // or any other value selects 0.
        _flashSensitivity = existing.FlashSensitivity ?? 6;
        FlashSensitivitySlider.Value = _flashSensitivity;
        FlashSensitivityText.Text = _flashSensitivity.ToString();
        _flashEqStyle = existing.FlashEqStyle ?? "Fade";
        FlashEqStyleCombo.SelectedIndex = _flashEqStyle == "Solid" ? 1 : 0;

        _lastFlashConfiguredRange = (start, end);

        FlashEffectButton.IsChecked = true;
        ActivateEffectPanel(FlashEffectButton);
    }

    /// <summary>
    /// The single-path form reads and records the same path and expects the MP3 beside it with the
    /// same name, so Shows\Song.fountain pairs with Shows\Song.mp3.
    /// </summary>
    private void LoadShowAndAudio(string showPath) => LoadShowAndAudio(showPath, showPath, Path.ChangeExtension(showPath, ".mp3"));

    /// <summary>Loads the show data from <paramref name="dataPath"/>, which may differ from
    /// <paramref name="currentShowPath"/> (the path recorded as the open show). The audio path is where the matching MP3 lives.</summary>
    private void LoadShowAndAudio(string dataPath, string currentShowPath, string audioPath)
    {
        // A missing data file only sets the status text; whatever show is already open stays
        // loaded.
        if (!File.Exists(dataPath))
        {
            StatusText.Text = $"Show file not found: {dataPath}";
            return;
        }

        Show show;
        if (File.Exists(audioPath))
        {
            // A song that fails the audio load policy is refused up front rather than
            // half-loading the show and half-refusing audio.
            try
            {
                // The whole file is read and run through the policy only as a gate, and its result
                // is discarded. A refusal returns before anything of the current show is touched.
                // Any other exception is swallowed so the AudioPlayer construction below reports
                // it.
                AudioLoadPolicy.DecryptOrThrow(File.ReadAllBytes(audioPath), Path.GetFileName(audioPath), AudioLoadPolicy.IsUnencryptedBypassHeld());
            }
            catch (UnauthorizedAudioException ex)
            {
                MessageBox.Show(this, ex.Message, "Song Not Authorized", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch
            {
                // Couldn't even read the file — let the player's own error path report it.
            }
        }

        try
        {
            // Parsing happens before any teardown, so a bad file leaves the previous show, its
            // player and its history fully in place.
            show = ShowFileReader.Load(dataPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open '{Path.GetFileName(dataPath)}' — it doesn't look like a valid show file.\n\n{ex.Message}",
                "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Tear down the previously loaded show's playback before swapping it out.
        if (_audioPlayer is { IsPlaying: true })
            TogglePlayback(startPlaying: false);
        // Playback stops before the frame handler is detached and the player disposed. Playheads
        // and peaks are cleared so nothing from the old song is drawn over the new one.
        CompositionTarget.Rendering -= OnRenderingFrame;
        _audioPlayer?.Dispose();
        _audioPlayer = null;
        DockPlayButton.IsEnabled = false;
        DockPlayIcon.Source = new BitmapImage(new Uri("/Assets/play.png", UriKind.Relative));
        _grid.PlayheadColumn = null;
        _waveform.PlayheadColumn = null;
        _nativeWaveform.PlayheadColumn = null;
        _waveform.Peaks = null;

        // Each view receives the same Show instance. The UndoHistory is built over it before the
        // grid is given that history.
        _show = show;
        _currentShowPath = currentShowPath;
        // The share marker is read from the recorded show path, not the data path. Only Protected
        // makes the grid read-only; Unprotected shows stay editable.
        _shareRestriction = ReadShareMarker(currentShowPath);
        _currentShowIsReadOnly = _shareRestriction == ShareRestriction.Protected;
        _grid.IsReadOnly = _currentShowIsReadOnly;
        _nativePlaybackGrid.Show = _show;
        _history = new UndoHistory(_show);
        _grid.Show = _show;
        RefreshAdvancedSweepsGrid();
        _grid.AudioFilePath = audioPath;
        _grid.History = _history;
        _waveform.Show = _show;
        _ruler.Show = _show;
        _lyricsHelper?.SetShow(_show);
        _notesFlagOverlay.Show = _show;
        _notesFlagOverlay.Refresh();

        // The scroll range is recalculated for the new show's length, and the view returns to
        // column 0.
        UpdateScrollBarRange();
        _viewport.ScrollColumn = 0;
        HorizontalScrollBar.Value = 0;
        _grid.InvalidateVisual();

        // MinValue marks that no edit has happened yet. The Changed handlers are attached to the
        // new history so work time and the idea-assist indicator track edits from here on.
        _lastWorkActivityUtc = DateTime.MinValue;    // fresh load
        _history.Changed += OnEditActivity;
        _history.Changed += ScheduleIdeaAssistIndicatorRefresh;
        UpdateWorkTimeDisplay();
        RefreshIdeaAssistIndicator();
        AnalyzeOpenedSongForStyle();

        // Top-bar song header.
        SongNameText.Text = Path.GetFileNameWithoutExtension(audioPath) + _shareRestriction switch
        {
            ShareRestriction.Protected => " — Protected (Shared)",
            ShareRestriction.Unprotected => " — Shared (no submitting)",
            _ => "",
        };

        // The status is cleared once the show is in place; the audio steps below may set it again.
        UpdateBluetoothWarningVisibility();
        StatusText.Text = "";
        // With a show in place the Start screen gives way to the editor.
        HideStartScreen();

        // Without audio the show stays loaded and editable. This return skips both player creation
        // and peak extraction.
        if (!File.Exists(audioPath))
        {
            StatusText.Text = "Audio file not found — waveform/playback unavailable.";
            RefreshChaseCardVisibility();
            return;
        }

        try
        {
            // Volume comes from the master setting. A song of 3 min 7.4 s shows as "(3:07)"
            // because only whole seconds are printed.
            _audioPlayer = new AudioPlayer(audioPath) { Volume = (float)_appSettings.MasterVolume };
            DockPlayButton.IsEnabled = true;
            var duration = _audioPlayer.Duration;
            SongLengthText.Text = $"({(int)duration.TotalMinutes}:{duration.Seconds:00})";
        }
        catch (UnauthorizedAudioException ex)
        {
            // Belt-and-braces (the pre-load gate above should catch this first).
            MessageBox.Show(this, ex.Message, "Song Not Authorized", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Each catch below leaves _audioPlayer null, with playback disabled and no length
            // shown; that null is what stops peak extraction further down.
            StatusText.Text = "Only approved songs can be loaded — this song does not have the required DRM encryption.";
            DockPlayButton.IsEnabled = false;
            SongLengthText.Text = "";
        }
        catch (AudioOutputUnavailableException ex)
        {
            // No working output device — show a clear dialog and carry on with the rest of the show data.
            MessageBox.Show(this, ex.Message, "Audio Device Unavailable", MessageBoxButton.OK, MessageBoxImage.Warning);
            StatusText.Text = "Audio unavailable — no working output device.";
            DockPlayButton.IsEnabled = false;
            SongLengthText.Text = "";
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Audio unavailable: {ex.Message}";
            DockPlayButton.IsEnabled = false;
            SongLengthText.Text = "";
        }
        // The chase card is refreshed on every path that reaches here, whether the player was
        // created or not.
        RefreshChaseCardVisibility();

        if (_audioPlayer is null) return;

        // Extract waveform peaks off the UI thread.
        var allowUnencryptedBypass = AudioLoadPolicy.IsUnencryptedBypassHeld();
        // The bypass flag is read on the UI thread before the task starts. The continuation runs
        // on the UI synchronization context, so assigning _waveform.Peaks and redrawing happen on
        // the UI thread.
        _ = Task.Run(() => WaveformPeakExtractor.Extract(audioPath, allowUnencryptedBypass))
            .ContinueWith(t =>
            {
                // A faulted task carries an AggregateException; its InnerException holds the
                // extractor's own error, and no peaks are assigned.
                if (t.Exception is not null)
                {
                    Dispatcher.Invoke(() => StatusText.Text = $"Waveform unavailable: {t.Exception.InnerException?.Message}");
                    return;
                }
                _waveform.Peaks = t.Result;
                _waveform.InvalidateVisual();
            }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    /// <summary>
    /// This button doubles as Close: with R held it opens Recovery and leaves the show open,
    /// otherwise it closes the current show.
    /// </summary>
    private void DockOpenButton_Click(object sender, RoutedEventArgs e)
    {
        // Holding R opens the Recovery picker instead (leaves the open show untouched).
        if (Keyboard.IsKeyDown(Key.R))
        {
            OpenRecoveryDialog();
            return;
        }

        // Close the current show and return to the blank start state.
        CloseCurrentShow();
    }

    /// <summary>Tears down the currently loaded show only — saves it, clears grid/waveform/player, and
    /// returns to the blank-start state.</summary>
    private void CloseCurrentShow()
    {
        // The blank-start state is the Start screen, brought back also when no show is open.
        ShowStartView(_startView);
        // With no show loaded there is nothing to save or tear down.
        if (_show is null) return;

        // Closing a song always tears the stage down.
        _coachWindow?.Close();
        // The coach window and stage close first. SaveShow then runs while _show and
        // _currentShowPath are still set.
        CloseStage();

        SaveShow();

        // Player teardown matches LoadShowAndAudio, but this also clears the native waveform's
        // peaks and show.
        if (_audioPlayer is { IsPlaying: true })
            TogglePlayback(startPlaying: false);

        CompositionTarget.Rendering -= OnRenderingFrame;
        _audioPlayer?.Dispose();
        _audioPlayer = null;
        DockPlayButton.IsEnabled = false;
        DockPlayIcon.Source = new BitmapImage(new Uri("/Assets/play.png", UriKind.Relative));
        _grid.PlayheadColumn = null;
        _waveform.PlayheadColumn = null;
        _nativeWaveform.PlayheadColumn = null;
        _waveform.Peaks = null;
        _nativeWaveform.Peaks = null;
        _nativeWaveform.Show = null;
        _lyricsHelper?.Close();

        // OnEditActivity is detached from the history before the reference is dropped below.
        if (_history is not null)
            _history.Changed -= OnEditActivity;

        // Protection state goes back to None and the grid becomes editable again, so the next show
        // starts without the old restriction.
        _show = null;
        _currentShowPath = null;
        _currentShowIsReadOnly = false;
        _shareRestriction = ShareRestriction.None;
        _grid.IsReadOnly = false;
        _history = null;
        _grid.Show = null;
        RefreshAdvancedSweepsGrid();
        _grid.AudioFilePath = null;
        _grid.History = null;
        _waveform.Show = null;
        _ruler.Show = null;
        _notesFlagOverlay.Show = null;
        _notesFlagOverlay.Refresh();
        _grid.InvalidateVisual();
        _waveform.InvalidateVisual();
        SongNameText.Text = "";
        SongLengthText.Text = "";
        StatusText.Text = "";
        IdeaAssistIndicator.Visibility = Visibility.Collapsed;
        UpdateWorkTimeDisplay();
        RefreshChaseCardVisibility();
    }

    private void DockSaveButton_Click(object sender, RoutedEventArgs e) => SaveShow();

    private void MusicLibraryRefreshButton_Click(object sender, RoutedEventArgs e) => RefreshMusicLibraryList();

    private void MyMusicRefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a library API key the refresh does nothing and the list is left as it is.
        if (string.IsNullOrWhiteSpace(_appSettings.SongLibraryApiKey))
            return;
        RefreshMyMusicListAsync();
    }

    private void OpenShowDialog()
    {
        // Holding R opens the Recovery picker instead of the normal Open Show dialog.
        if (Keyboard.IsKeyDown(Key.R))
        {
            OpenRecoveryDialog();
            return;
        }

        // Opens the music-library folder in a file dialog filtered to MP3 files.
        Directory.CreateDirectory(DefaultShowsDir);
        // The library folder is created beforehand so the dialog can start in it. A cancelled
        // dialog returns without touching the open show.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "MP3 audio files (*.mp3)|*.mp3|All files (*.*)|*.*",
            Title = "Open Song",
            InitialDirectory = DefaultShowsDir,
        };
        if (dialog.ShowDialog(this) != true) return;
        OpenSongFile(dialog.FileName);
    }

    /// <summary>Shared "user picked this song's audio file" path. The show file sits beside the song:
    /// &lt;name&gt;.fountain — imported from a legacy .ctl or created blank when missing.</summary>
    private void OpenSongFile(string audioPath)
    {
        // The song is recorded as recent before opening, even if the open then fails. The show
        // path swaps the extension, so Song.mp3 gives Song.fountain.
        _recentSongs.Touch(audioPath);
        var showPath = Path.ChangeExtension(audioPath, ".fountain");

        if (!File.Exists(showPath))
        {
            var legacyCtl = Path.ChangeExtension(audioPath, ".ctl");
            // An existing .fountain always wins. A .ctl is imported only when no .fountain exists,
            // and a declined or failed import falls through to creating a blank show.
            if (File.Exists(legacyCtl) && TryImportLegacyCtl(showPath, audioPath, legacyCtl))
            {
                LoadShowAndAudio(showPath);
                return;
            }
            try
            {
                CreateBlankShowFile(showPath, audioPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Could not create a new show file for '{Path.GetFileName(audioPath)}':\n\n{ex.Message}",
                    "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        // Reached for an existing show or a newly created blank one; both load through the
        // single-path overload.
        LoadShowAndAudio(showPath);
    }

    /// <summary>Converts a legacy .ctl show into the song's show file, then archives the .ctl as .ctl.old.
    /// Returns false if the user cancels or the conversion can't be read or saved.</summary>
    private bool TryImportLegacyCtl(string showPath, string audioPath, string ctlPath)
    {
        string text;
        CtlImportResult result;
        try
        {
            // A read or parse failure returns false, which makes the caller create a blank show
            // instead.
            text = File.ReadAllText(ctlPath);
            result = CtlImporter.Import(text);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not read '{Path.GetFileName(ctlPath)}':\n\n{ex.Message}",
                "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The dialog shows the import result alongside the raw .ctl text. On OK, its Result
        // replaces the original import result.
        var reportDialog = new CtlImportReportDialog(result, Path.GetFileName(ctlPath), text) { Owner = this };
        if (reportDialog.ShowDialog() != true) return false;
        result = reportDialog.Result;

        // Measure the MP3 the show plays over (when we can).
        var roundTripDurationSec = 0.0;
        try
        {
            // The measuring player is disposed at the end of the try. If no MP3 exists or it
            // cannot be read, the duration stays 0.
            using var measurePlayer = new AudioPlayer(audioPath);
            roundTripDurationSec = measurePlayer.Duration.TotalSeconds;
        }
        catch { /* no/unreadable MP3 — duration stays 0 */ }

        // Identity stamp: version, timestamp and audio file.
        var show = result.Show;
        show.Version = "4.0.3537";
        show.Timestamp = DateTimeOffset.Now;
        show.AudioFile = Path.GetFileName(audioPath);

        // The measured duration replaces the .ctl line's value.
        show.DurationSec = roundTripDurationSec;

        // Defaults are filled in only where the imported show left these values null.
        show.DoveFixture ??= "doves";
        show.CreatedAt ??= DateTimeOffset.Now;

        // The show needs at least ten columns per second of measured audio: 187.42 s gives
        // ceil(1874.2) = 1875. A larger imported TotalCols is kept, and a 0 s duration still
        // yields at least 1.
        show.TotalCols = Math.Max(show.TotalCols, Math.Max(1, (int)Math.Ceiling(roundTripDurationSec * 10.0)));

        try
        {
            // If the save fails, this returns false before the rename, so the .ctl keeps its name
            // and is offered again next time.
            ShowFileWriter.Save(show, showPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not save the converted show for '{Path.GetFileName(audioPath)}':\n\n{ex.Message}",
                "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Archive the .ctl — keep it in the same folder under a new extension.
        try { File.Move(ctlPath, ctlPath + ".old", overwrite: true); }
        catch { /* file locked — leave it */ }

        // Returns true once the show file is saved, whether or not the rename worked. A .ctl left
        // behind is not re-imported because OpenSongFile only checks for it when no .fountain
        // exists.
        return true;
    }

    // ==================== Music (song-file library) panel ====================

    /// <summary>Refreshes the Music panel's file browser — subfolders of the music-library folder as folder buttons,
    /// that folder's MP3s as song buttons.</summary>
    private void RefreshMusicLibraryList()
    {
        // If the browsed folder has vanished, browsing resets to the library root.
        Directory.CreateDirectory(DefaultShowsDir);
        if (!Directory.Exists(_musicLibraryCurrentDir))
            _musicLibraryCurrentDir = DefaultShowsDir;

        MusicLibraryListPanel.Children.Clear();
        // Up is enabled only below the root. Full paths are compared case-insensitively with
        // trailing backslashes removed, so C:\Music\ equals C:\Music.
        MusicLibraryUpButton.IsEnabled = !string.Equals(
            Path.GetFullPath(_musicLibraryCurrentDir).TrimEnd('\\'),
            Path.GetFullPath(DefaultShowsDir).TrimEnd('\\'),
            StringComparison.OrdinalIgnoreCase);
        // At the root the relative path is ".", shown as "Music". A subfolder Rock\Live is shown
        // as Music\Rock\Live.
        var rel = Path.GetRelativePath(DefaultShowsDir, _musicLibraryCurrentDir);
        MusicLibraryPathText.Text = rel == "." ? "Music" : $@"Music\{rel}";

        IEnumerable<string> subDirs, songFiles;
        try
        {
            subDirs = Directory.EnumerateDirectories(_musicLibraryCurrentDir).OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
            songFiles = Directory.EnumerateFiles(_musicLibraryCurrentDir, "*.mp3").OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            MusicLibraryListPanel.Children.Add(new TextBlock
            {
                Text = $"Can't read this folder: {ex.Message}",
                Foreground = Brushes.Gray, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            });
            return;
        }

        // Folders are listed first, then MP3s, each sorted by name ignoring case.
        var rowStyle = (Style)FindResource("MusicLibraryRowButtonStyle");
        foreach (var dir in subDirs)
        {
            var folderButton = new Button
            {
                Content = "📁 " + Path.GetFileName(dir),
                Style = rowStyle,
                Tag = dir,
            };
            // The button's Tag holds the folder's full path, which the click handler reads back.
            folderButton.Click += MusicLibraryFolderButton_Click;
            MusicLibraryListPanel.Children.Add(folderButton);
        }

        foreach (var audioPath in songFiles)
            MusicLibraryListPanel.Children.Add(BuildSongRow(audioPath));

        // The placeholder appears only when the folder has neither subfolders nor MP3s.
        if (MusicLibraryListPanel.Children.Count == 0)
            MusicLibraryListPanel.Children.Add(new TextBlock
            {
                Text = "No folders or MP3 files here yet.",
                Foreground = Brushes.Gray, FontSize = 12,
                Margin = new Thickness(8, 6, 8, 6),
            });

        // Keep the start-screen library in step.
        NotifyStartLibraryChanged();
    }

    /// <summary>
    /// True while the scattered-songs dialog is open; its Closed handler resets it.
    /// </summary>
    private bool _scatteredSongsDialogOpen;

    /// <summary>Shows the scattered-songs recovery panel when the music-library folder is missing or empty.</summary>
    private void CheckForScatteredSongs()
    {
        // Guard against opening the dialog twice.
        if (_scatteredSongsDialogOpen) return;

        // Any entry in the music-library folder counts as songs being present.
        if (Directory.Exists(DefaultShowsDir) && Directory.EnumerateFileSystemEntries(DefaultShowsDir).Any()) return;

        // Any file or folder in the library counts as songs being present. A missing or empty
        // library opens the dialog.
        _scatteredSongsDialogOpen = true;
        var dialog = new ScatteredSongsDialog(DefaultShowsDir) { Owner = this };
        // Each moved song refreshes both the library list and the recent list.
        dialog.SongMoved += () => { RefreshMusicLibraryList(); RefreshRecentSongsList(); };
        dialog.Closed += (_, _) => _scatteredSongsDialogOpen = false;
        // Show is non-modal, so this returns at once. The flag stops a second dialog until the
        // first one closes.
        dialog.Show();
    }

    private void MusicLibraryUpButton_Click(object sender, RoutedEventArgs e)
    {
        // Trimming the trailing backslash makes C:\Music\Rock\ step up to C:\Music rather than to
        // itself. A drive root has no parent, so nothing changes.
        var parent = Path.GetDirectoryName(_musicLibraryCurrentDir.TrimEnd('\\'));
        if (parent is null) return;
        _musicLibraryCurrentDir = parent;
        RefreshMusicLibraryList();
    }

    private void MusicLibraryFolderButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag holds the folder's full path, set when the button was built.
        _musicLibraryCurrentDir = (string)((Button)sender).Tag;
        RefreshMusicLibraryList();
    }

    private void RefreshRecentSongsList()
    {
        RecentSongsListPanel.Children.Clear();
        // The first ten recorded paths are taken before the existence check, so missing files make
        // the list shorter than ten rather than pulling in older songs.
        foreach (var audioPath in _recentSongs.AudioPaths.Take(10))
        {
            if (!File.Exists(audioPath)) continue;   // song file moved/deleted since it was recorded — skip silently
            RecentSongsListPanel.Children.Add(BuildSongRow(audioPath));
        }
    }
}
