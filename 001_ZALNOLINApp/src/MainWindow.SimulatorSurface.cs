/*
 * Runs the GPU fountain preview on a Direct3D drawing surface and the status controls around it.
 * LoadContent loads shaders from the Simulator/Shaders folder under the app directory and seeds
 * the frame clock. Each Draw then takes a frame delta and lets the quality tuner pick a level when
 * no fixed level is set. It advances the sweep, wave and chase previews, pushes the show state
 * into the renderer and renders. It then refreshes the time card and particle count and feeds
 * per-frame costs into a per-second perf summary. The quality mode, particle indicator and black
 * level are stored in the app settings.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;
using Vortice.Wpf;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    private void SimulatorSurface_LoadContent(object? sender, DrawingSurfaceEventArgs e)
    {
        string assetsRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Simulator", "Shaders");
        _simRenderer.LoadContent(e.Device, assetsRoot);
        // Seeding the clock here makes the first Draw measure its delta from load time.
        _simLastFrameTime = DateTime.UtcNow;
    }

    private void SimulatorSurface_Draw(object? sender, DrawEventArgs e)
    {
        var frameStopwatch = Stopwatch.StartNew();

        var now = DateTime.UtcNow;
        double deltaSeconds = (now - _simLastFrameTime).TotalSeconds;
        _simLastFrameTime = now;
        // The tuner gets the raw delta, stalls included. Particles and timers use a delta that is
        // zeroed for non-positive frames or frames over 0.1 s, so a 0.25 s hitch gives the tuner
        // 0.25 and the simulation 0.
        double dtForSim = deltaSeconds;
        if (deltaSeconds <= 0 || deltaSeconds > 0.1) deltaSeconds = 0; // long stalls don't advance particles / timers

        // The tuner runs only for a mode with no fixed level. Otherwise it is still called, with
        // enabled false, and its result does not touch the renderer's quality.
        var tunerEnabled = SimulatorQualityMode.FixedLevel(_simQualityMode) == null;
        var appliedLevel = _simQualityTuner.Update(dtForSim, adjust: tunerEnabled);
        _simFramesSinceSample++;
        if (tunerEnabled)
        {
            _simRenderer.Quality = appliedLevel;
        }

        TickSweepPreview((float)deltaSeconds);
        TickWave2Preview((float)deltaSeconds);

        // The wave preview stops one second after its timer has run out.
        if (_simWavePreviewConfig != null)
        {
            _simWavePreviewElapsed += (float)deltaSeconds;
            // The preview runs one extra second past its timer, so a timer of 5 s stops the
            // preview once 6 s have elapsed.
            float totalSecs = (float)_simWavePreviewConfig.Timer + 1f;
            if (_simWavePreviewElapsed >= totalSecs)
            {
                StopSimulatorWavePreview();
            }
        }

        // The chase timeline preview stops after its column range has been played.
        if (_chaseTimelinePreviewTimeline != null)
        {
            _chaseTimelinePreviewElapsed += (float)deltaSeconds;
            // The column range is inclusive and plays at ten columns per second, so columns 20 to
            // 39 play for 2.0 s.
            double chaseTotalSeconds = (_chaseTimelinePreviewLastCol - _chaseTimelinePreviewFirstCol + 1) / 10d;
            if (_chaseTimelinePreviewElapsed >= chaseTotalSeconds)
            {
                StopChaseTimelinePreview();
            }
        }

        // Set every frame from the current show. With no show it is false.
        _simRenderer.DovesAreCyclones = _show?.UsesCyclone ?? false;

        // Only the show-state application and the diagnostic override are timed here. The renderer
        // reports its own stage times.
        var applyShowStateStopwatch = Stopwatch.StartNew();
        ApplyShowStateToSimulator();
        ApplySimulatorDiagnosticLevelOverride();
        double applyShowStateMs = applyShowStateStopwatch.Elapsed.TotalMilliseconds;

        // The renderer gets the delta that was zeroed on stalls, so long stalls do not advance
        // particles.
        _simRenderer.Update(e.Context, e.Surface.ColorTextureView, e.Surface.TextureWidth, e.Surface.TextureHeight, deltaSeconds);

        UpdateSimPlaybackTimeCard();

        // Counts the clamped time, so stalled frames do not bring the half-second refresh any
        // closer.
        _simParticleCountRefreshTimer += deltaSeconds;
        if (_simParticleCountRefreshTimer >= 0.5)
        {
            _simParticleCountRefreshTimer = 0;
            ParticleCountText.Text = _simRenderer.ActiveParticleCount.ToString("N0");
            UpdateSimQualityText();
        }

        // The total covers the whole Draw, including the text updates above.
        LogSimulatorFramePerf(frameStopwatch.Elapsed.TotalMilliseconds, applyShowStateMs);
    }

    // -- Jank diagnostics ---------------------------------------------------------------
    // Writes a per-second summary of the simulator's frame costs and flushes it every two seconds.
    private void LogSimulatorFramePerf(double frameTotalMs, double applyShowStateMs)
    {
        // Stage times come from the renderer's latest frame. They are summed with the caller's
        // values and averaged once per second.
        double sessionSeconds = _simPerfSessionStopwatch.Elapsed.TotalSeconds;
        double nozzleMs = _simRenderer.LastNozzleBuildMs;
        double dispatchMs = _simRenderer.LastComputeDispatchMs;
        double drawMs = _simRenderer.LastParticleDrawMs;
        double warnMs = _simRenderer.LastWarningsDrawMs;

        _simPerfFrameCount++;
        _simPerfSumApplyMs += applyShowStateMs;
        _simPerfSumNozzleMs += nozzleMs;
        _simPerfSumDispatchMs += dispatchMs;
        _simPerfSumDrawMs += drawMs;
        _simPerfSumWarnMs += warnMs;
        _simPerfSumTotalMs += frameTotalMs;
        _simPerfWorstFrameMs = Math.Max(_simPerfWorstFrameMs, frameTotalMs);

        try
        {
            // Once at least a second has passed since the last summary, this writes the average
            // per stage, the worst frame and the frame count, then resets every accumulator for
            // the next interval. The frame count reads as fps because each interval lasts about a
            // second.
            if (sessionSeconds - _simPerfLastSummarySeconds >= 1.0 && _simPerfFrameCount > 0)
            {
                _simPerfLastSummarySeconds = sessionSeconds;
                bool playing = _audioPlayer?.IsPlaying == true;
                _simPerfLogLines.Add($"{sessionSeconds,7:F1}s  {(playing ? "PLAYING" : "idle   ")}  " +
                    $"fps~{_simPerfFrameCount,3}  avg ms: total={_simPerfSumTotalMs / _simPerfFrameCount,6:F2} " +
                    $"applyShowState={_simPerfSumApplyMs / _simPerfFrameCount,6:F2} nozzleBuild={_simPerfSumNozzleMs / _simPerfFrameCount,6:F2} " +
                    $"computeDispatch={_simPerfSumDispatchMs / _simPerfFrameCount,6:F2} particleDraw={_simPerfSumDrawMs / _simPerfFrameCount,6:F2} " +
                    $"warningsDraw={_simPerfSumWarnMs / _simPerfFrameCount,6:F2}   worst-frame={_simPerfWorstFrameMs,6:F2}  " +
                    $"quality={_simRenderer.Quality}  particles={_simRenderer.ActiveParticleCount:N0}");
                _simPerfFrameCount = 0;
                _simPerfSumApplyMs = _simPerfSumNozzleMs = _simPerfSumDispatchMs = _simPerfSumDrawMs = _simPerfSumWarnMs = _simPerfSumTotalMs = 0;
                _simPerfWorstFrameMs = 0;
            }

            // If the append throws, the lines stay buffered and the flush time has already moved
            // on. The next attempt therefore comes two seconds later with the extra lines
            // included.
            if (sessionSeconds - _simPerfLastFlushSeconds >= 2.0 && _simPerfLogLines.Count > 0)
            {
                _simPerfLastFlushSeconds = sessionSeconds;
                File.AppendAllLines(SimPerfLogPath, _simPerfLogLines);
                _simPerfLogLines.Clear();
            }
        }
        catch
        {
            // Shutdown/unwritable — ignored.
        }
    }

    private void ApplySimQualityMode()
    {
        // A fixed mode sets the level directly and leaves the tuner as it is.
        if (SimulatorQualityMode.FixedLevel(_simQualityMode) is { } level)
        {
            _simRenderer.Quality = level;
        }
        else
        {
            // Auto starts fresh from Low every time.
            _simQualityTuner.Reset(SimulatorQuality.Low);
            _simRenderer.Quality = SimulatorQuality.Low;
        }
        UpdateSimQualityText();
    }

    private void UpdateSimQualityText()
    {
        string currentLevelName = _simRenderer.Quality.ToString();
        // The fps suffix appears only once the tuner has a reading. Auto at Low with 58.6 fps
        // shows "· Auto: Low · 59 fps".
        string fps = _simQualityTuner.Fps > 0 ? $" · {_simQualityTuner.Fps:0} fps" : "";
        SimQualityText.Text = _simQualityMode == "Auto" ? $"· Auto: {currentLevelName}{fps}" : $"· {currentLevelName}{fps}";
    }

    private void ParticleToggleButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Flips the setting, saves it at once and applies it.
        _appSettings.ShowParticleIndicator = !_appSettings.ShowParticleIndicator;
        _appSettings.Save();
        ApplyParticleIndicatorVisibility();
    }

    // A click shortly after the popup closed (by that same click) must not reopen it.
    private void BlackLevelButton_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Mouse-down records whether the popup was open, or closed within the last 400 ms.
        // Mouse-up then opens it only when neither was true, and clears the flag for the next
        // click.
        _blackPopupWasOpen = BlackLevelPopup.IsOpen || (DateTime.UtcNow - _blackPopupClosedAt).TotalMilliseconds < 400;
    }

    private void BlackLevelButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_blackPopupWasOpen)
        {
            BlackLevelPopup.IsOpen = true;
        }

        _blackPopupWasOpen = false;
    }

    private void BlackLevelPopup_Closed(object? sender, EventArgs e)
    {
        // The close time feeds the 400 ms check. Settings are saved here, so black-level values
        // set by the slider persist when the popup closes.
        _blackPopupClosedAt = DateTime.UtcNow;
        _appSettings.Save();
    }

    private void BlackLevelSlider_ValueChanged(object? sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading, before these named elements
        // exist.
        if (BlackLevelValueText == null || BlackLevelIcon == null)
        {
            return;
        }

        // The slider's percent maps to 0..1, so 75 gives 0.75 and "75%". A value of 99.6 counts as
        // full and shows the default label.
        var value = Math.Clamp(e.NewValue / 100.0, 0, 1);
        GpuParticleRenderer.BlackLevel = (float)value;
        _appSettings.BlackLevel = value;

        // 100% is the default full brightness; lower values dim the simulator.
        BlackLevelValueText.Text = value >= 0.995 ? "100% (default)" : $"{Math.Round(value * 100)}%";
        BlackLevelIcon.Foreground = value >= 0.995 ? ShowStatsIconIdleBrush : ShowStatsIconActiveBrush;
    }

    private void ApplyParticleIndicatorVisibility()
    {
        // Only hides the overlay; the renderer keeps counting particles either way.
        bool enabled = _appSettings.ShowParticleIndicator;
        ParticleIndicator.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
        ParticleToggleIcon.Fill = enabled ? ShowStatsIconActiveBrush : ShowStatsIconIdleBrush;
    }

    // Clicking the particle indicator cycles the simulator quality mode, persisted in the app settings.
    private void ParticleIndicator_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _simQualityMode = SimulatorQualityMode.Next(_simQualityMode);
        _appSettings.SimQuality = _simQualityMode;
        _appSettings.Save();
        // The mode is saved before it is applied, so the choice persists even though Auto restarts
        // at Low.
        ApplySimQualityMode();
    }

    private void UpdateSimPlaybackTimeCard()
    {
        // Runs on every Draw. The record button is updated first, so it refreshes in every state,
        // including the early returns below.
        UpdateSimRecordButton();

        // Chase preview: show the card with its own caption and no play/pause icon.
        if (_chasePreviewActive)
        {
            SimFountainStack.Visibility = Visibility.Visible;
            SimNoSongLogo.Visibility = Visibility.Collapsed;
            SimPlaybackTimeCard.Visibility = Visibility.Visible;
            PeacockLightDotsHost.Visibility = Visibility.Visible;
            SimPlaybackIcon.Visibility = Visibility.Collapsed;
            SimPlaybackCurrentTimeText.Text = "Chase Sequence Preview";
            return;
        }

        SimPlaybackIcon.Visibility = Visibility.Visible;
        // With no song, the fountain and time card give way to the logo.
        if (_audioPlayer == null)
        {
            SimFountainStack.Visibility = Visibility.Collapsed;
            SimNoSongLogo.Visibility = Visibility.Visible;
            SimPlaybackTimeCard.Visibility = Visibility.Collapsed;
            PeacockLightDotsHost.Visibility = Visibility.Collapsed;
            return;
        }

        // A song is loaded: show the play state and the current time.
        SimFountainStack.Visibility = Visibility.Visible;
        SimNoSongLogo.Visibility = Visibility.Collapsed;
        SimPlaybackTimeCard.Visibility = Visibility.Visible;
        PeacockLightDotsHost.Visibility = Visibility.Visible;
        SimPlaybackIcon.Text = _audioPlayer.IsPlaying ? "⏸" : "▶";
        // During a wave preview the audio player's position is shown directly. Otherwise the card
        // shows the smoothed playhead from the frame handler, which never moves backwards.
        SimPlaybackCurrentTimeText.Text = FormatSimPlaybackTime(_simWavePreviewConfig != null ? _audioPlayer.Position.TotalSeconds : _lastDisplayedPlayheadSeconds);
    }

    // Formats as "m:ss.s".
    private static string FormatSimPlaybackTime(double totalSeconds)
    {
        // Negative and NaN times display as zero.
        if (totalSeconds < 0 || double.IsNaN(totalSeconds)) totalSeconds = 0;
        int minutes = (int)(totalSeconds / 60);
        double seconds = totalSeconds - minutes * 60;
        // Seconds are padded to two integer digits with one decimal, such as 05.3.
        return $"{minutes}:{seconds:00.0}";
    }
}
