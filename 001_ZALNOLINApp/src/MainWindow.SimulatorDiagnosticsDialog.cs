/*
 * Lets the user calibrate the simulator's element heights and positions, and pushes the show's
 * state at the current column into the simulator renderer. OpenSimulatorDiagnosticsDialog builds
 * one dialog and hooks its events to the renderer's offset array and to the element descriptors in
 * _simElements. Each edit redraws the overlay guides and saves the calibration. The drag handlers
 * share start values through fields: a press captures the mouse and subscribes move and release
 * handlers, and the release unsubscribes them and saves. ApplyShowStateToSimulator picks a column
 * in tenths of a second, hands off to a chase preview when one is active, and otherwise reads
 * levels, sweep settings, wave state and fixture colours from the show into the renderer.
 */
using System.IO.Compression;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core;
using NAudio.Wave;
using Vortice.Direct3D11;
using Vortice.Mathematics;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Shared;
using Microsoft.Web.WebView2.Core;
using SystemDiagnostics = System.Diagnostics;
using Point = System.Windows.Point;
using Colors = System.Windows.Media.Colors;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Canvas = System.Windows.Controls.Canvas;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    // ------------------------------------------------------------------
    // Simulator diagnostics dialog
    // ------------------------------------------------------------------

    private void OpenSimulatorDiagnosticsDialog()
    {
        // Only one dialog exists at a time: a second request brings the open one to the front
        // instead of building another, and the Closed handler below clears the field so the next
        // call builds a fresh one.
        if (_simDiagnosticsDialog != null)
        {
            _simDiagnosticsDialog.Activate();
            return;
        }

        var dialog = new SimulatorDiagnosticsWindow
        {
            Owner = _simulatorUndockWindow,
        };
        dialog.ResetPositionsRequested += ResetSimulatorDiagnosticPositions;
        // Module offsets are written straight into the renderer's live PositionOffsetX array at
        // the index the dialog reports, so the simulator moves at once; the overlay is then
        // redrawn and the calibration saved.
        dialog.ModuleOffsetEdited += (index, value) =>
        {
            var offsets = _simRenderer.PositionOffsetX;
            offsets[index] = (float)value;
            RefreshSimulatorDiagnosticOverlayPositions();
            SaveSimulatorCalibration();
        };
        dialog.Closed += delegate
        {
            _simDiagnosticsDialog = null;
        };
        _simDiagnosticsDialog = dialog;

        // Seeds the dialog's offset fields with the renderer's current values, one per entry in
        // PositionOffsetX.
        for (int i = 0; i < _simRenderer.PositionOffsetX.Length; i++)
        {
            dialog.SetModuleOffsetDisplay(i,
                i < _simRenderer.PositionOffsetX.Length ? _simRenderer.PositionOffsetX[i] : 0f);
        }

        dialog.SetShowAllElementsDisplay(_simShowAllElements);
        // Toggling show-all drops the cached drag-shot recording timeline and re-applies the
        // lighting preview, from the shot editor's timeline when there is one or from a freshly
        // built simulator preview. The water signal highlight is then refreshed to match.
        dialog.ShowAllElementsChanged += b =>
        {
            _simShowAllElements = b;
            _dragShotRecordingTimeline = null;
            var ed = _shotEditorPreviewTimeline ?? PreviewLightingForSimulator();
            if (ed != null)
                ApplyLightingPreviewToEditor(ed, _liveSignalShowCol);
            RefreshWaterSignalHighlight();
        };

        // Descriptors are rebuilt on every open and their names are passed in the same order, so
        // an index from the dialog is an index into _simElements.
        _simElements = BuildSimElementDescriptors();
        dialog.SetElements(_simElements.Select(d => d.Name).ToList());

        // Stores the selection before redrawing, because all three refresh methods read
        // _simSelectedElementIndex to find the descriptor.
        void SelectElement(int index)
        {
            _simSelectedElementIndex = index;
            dialog.SetExtraParams(_simElements[index].ExtraParams?.Select(p => (p.Label, (double)p.Get(), (double)p.Min, (double)p.Max)).ToList() ?? []);
            RefreshSimScaleLine();
            RefreshSimPositionLine();
            RefreshSimComponentLines();
        }

        dialog.ElementSelected += index => SelectElement(index);
        // The edited value is ignored here; the handler only redraws the height guide and the
        // component lines from the descriptor's current state, then saves.
        dialog.ElementScaleEdited += _ =>
        {
            RefreshSimScaleLine();
            RefreshSimComponentLines();
            SaveSimulatorCalibration();
        };
        dialog.ElementPositionEdited += _ =>
        {
            RefreshSimPositionLine();
            RefreshSimScaleLine();
            RefreshSimComponentLines();
            SaveSimulatorCalibration();
        };
        // Extra parameters are applied only when an element is selected and that element has an
        // ExtraParams set; a null setter at paramIndex is skipped by the null-conditional call.
        // The calibration is saved in every case.
        dialog.ExtraParamEdited += (paramIndex, value) =>
        {
            if (_simSelectedElementIndex >= 0
                && _simElements[_simSelectedElementIndex].ExtraParams is { } ep)
                ep[paramIndex].Set?.Invoke((float)value);
            SaveSimulatorCalibration();
        };
        // Unchecking animate sets CenterElementForTesting, and checking it clears the flag again.
        dialog.ElementAnimateChanged += b => _simRenderer.CenterElementForTesting = !b;
        // Resets the scale and then the position, and reads both back into the dialog. When a
        // getter is missing the dialog shows 1.0 for scale and 0 for position. Every extra
        // parameter is re-read by setter index, with 0 shown for a missing getter.
        dialog.ResetElementRequested += () =>
        {
            if (_simSelectedElementIndex >= 0)
            {
                var ed = _simElements[_simSelectedElementIndex];
                ed.Reset?.Invoke();
                ed.ResetPosition?.Invoke();
                dialog.SetElementScaleDisplay(ed.GetScale?.Invoke() ?? 1.0f);
                dialog.SetElementPositionDisplay(ed.GetPosition?.Invoke() ?? 0f);
                if (ed.ExtraParams is { } epr)
                    for (int ei = 0; ei < epr.Count; ei++)
                        dialog.SetExtraParamDisplay(ei, epr[ei].Get?.Invoke() ?? 0f);
                RefreshSimScaleLine();
                RefreshSimPositionLine();
                RefreshSimComponentLines();
                SaveSimulatorCalibration();
            }
        };

        dialog.SelectElementIndex(0); // pre-select without re-firing display callbacks
        // The dialog was pre-selected silently, so the selection field and the overlay guides are
        // set here directly before the window is shown.
        SelectElement(0);
        dialog.Show();
    }

    /// <summary>
    /// Returns early when the overlay lines have not been built, no descriptors exist, or nothing
    /// is selected. An element without a height getter hides its line, label and handle.
    /// </summary>
    private void RefreshSimScaleLine()
    {
        if (_simScaleLine == null || _simElements == null || _simSelectedElementIndex < 0)
            return;

        var desc = _simElements[_simSelectedElementIndex];
        if (desc.GetHeightPx == null)
        {
            _simScaleLine.Visibility = Visibility.Collapsed;
            _simScaleLabel.Visibility = Visibility.Collapsed;
            _simScaleHandle.Visibility = Visibility.Collapsed;
            return;
        }

        _simScaleLine.Visibility = Visibility.Visible;
        _simScaleLabel.Visibility = Visibility.Visible;
        _simScaleHandle.Visibility = Visibility.Visible;

        // Baseline in screen-space: 880 is the renderer's base; subtract height px to get top
        double yOffset = 880.0 + _simRenderer.BaselineYOffset + (desc.GetBaselineYAdjust?.Invoke() ?? 0f);
        // The line is drawn at baseline minus height. Example: BaselineYOffset 20, no adjustment,
        // height 300 px gives y = 880 + 20 - 300 = 600. The handle then sits at 593 and the label
        // at 578.
        double y = yOffset - desc.GetHeightPx();

        _simScaleLine.Y1 = y;
        _simScaleLine.Y2 = y;
        Canvas.SetTop(_simScaleHandle, y - 7);
        Canvas.SetTop(_simScaleLabel, y - 22);
        _simScaleLabel.Text = desc.Name + " height";
    }

    /// <summary>
    /// Records the pointer Y in overlay coordinates and the height at the moment of the press.
    /// Every move works from these start values, so errors do not build up over the drag. Capturing
    /// the mouse keeps move and release events coming when the pointer leaves the handle. The
    /// handlers are attached only for the drag and removed on release.
    /// </summary>
    private void BeginDragSimScaleLine(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_simElements == null || _simSelectedElementIndex < 0)
            return;
        var desc = _simElements[_simSelectedElementIndex];
        if (desc.GetHeightPx == null)
            return;

        _simScaleDragStartMouseY = e.GetPosition(SimulatorDiagnosticOverlay).Y;
        _simScaleDragStartHeightPx = desc.GetHeightPx();
        _simScaleHandle.CaptureMouse();
        _simScaleHandle.MouseMove += SimScaleHandle_MouseMove;
        _simScaleHandle.MouseLeftButtonUp += SimScaleHandle_MouseUp;
        _simScaleHandle.LostMouseCapture += SimScaleHandle_LostMouseCapture;
        e.Handled = true;
    }

    /// <summary>
    /// Height is recomputed from the start height on each move, not added step by step, and clamped
    /// at zero. Example: start 300 px, pointer 40 px lower gives 260 px, and 350 px lower gives 0.
    /// </summary>
    private void SimScaleHandle_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_simElements == null || _simSelectedElementIndex < 0)
            return;
        var desc = _simElements[_simSelectedElementIndex];
        if (desc.SetHeightPx == null)
            return;

        double deltaY = e.GetPosition(SimulatorDiagnosticOverlay).Y - _simScaleDragStartMouseY;
        // Moving up (negative deltaY) increases height; moving down decreases it
        float newHeightPx = MathF.Max(0f, _simScaleDragStartHeightPx - (float)deltaY);
        desc.SetHeightPx(newHeightPx);
        RefreshSimScaleLine();
        // The dialog shows the resulting scale factor, not the pixel height.
        _simDiagnosticsDialog?.SetElementScaleDisplay(desc.GetScale());
    }

    /// <summary>
    /// Releasing capture and detaching both handlers ends the drag, and the calibration is saved
    /// once per drag rather than on every move.
    /// </summary>
    private void SimScaleHandle_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _simScaleHandle.LostMouseCapture -= SimScaleHandle_LostMouseCapture;
        _simScaleHandle.ReleaseMouseCapture();
        _simScaleHandle.MouseMove -= SimScaleHandle_MouseMove;
        _simScaleHandle.MouseLeftButtonUp -= SimScaleHandle_MouseUp;
        SaveSimulatorCalibration();
    }

    /// <summary>
    /// Capture lost mid-drag, as when the window is switched away, ends the drag as a release does.
    /// </summary>
    private void SimScaleHandle_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _simScaleHandle.MouseMove -= SimScaleHandle_MouseMove;
        _simScaleHandle.MouseLeftButtonUp -= SimScaleHandle_MouseUp;
        _simScaleHandle.LostMouseCapture -= SimScaleHandle_LostMouseCapture;
        SaveSimulatorCalibration();
    }

    /// <summary>
    /// Same guards as the height line. An element without a position getter hides its vertical
    /// guide, label and handle.
    /// </summary>
    private void RefreshSimPositionLine()
    {
        if (_simPositionLine == null || _simElements == null || _simSelectedElementIndex < 0)
            return;

        var desc = _simElements[_simSelectedElementIndex];
        if (desc.GetPosition == null)
        {
            _simPositionLine.Visibility = Visibility.Collapsed;
            _simPositionLabel.Visibility = Visibility.Collapsed;
            _simPositionHandle.Visibility = Visibility.Collapsed;
            return;
        }

        _simPositionLine.Visibility = Visibility.Visible;
        _simPositionLabel.Visibility = Visibility.Visible;
        _simPositionHandle.Visibility = Visibility.Visible;

        // The guide's X is the pan margin plus the renderer's center offset plus the element's own
        // offset. Example: SimPanRangeX 200, CenterXOffset 0 and offset -50 give X = 150, with the
        // handle at 143 and the label at 154.
        double xOffset = SimPanRangeX + _simRenderer.CenterXOffset + desc.GetPosition();

        _simPositionLine.X1 = xOffset;
        _simPositionLine.X2 = xOffset;
        Canvas.SetLeft(_simPositionHandle, xOffset - 7);
        Canvas.SetLeft(_simPositionLabel, xOffset + 4);
        _simPositionLabel.Text = desc.Name + " center";
    }

    /// <summary>
    /// Stores the full press point, though only its X is used while dragging, along with the
    /// element's offset at the moment of the press.
    /// </summary>
    private void BeginDragSimPositionLine(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_simElements == null || _simSelectedElementIndex < 0)
            return;
        var desc = _simElements[_simSelectedElementIndex];
        if (desc.GetPosition == null)
            return;

        _simPositionDragStartMouse = e.GetPosition(SimulatorDiagnosticOverlay);
        _simPositionDragStartOffset = desc.GetPosition();
        _simPositionHandle.CaptureMouse();
        _simPositionHandle.MouseMove += SimPositionHandle_MouseMove;
        _simPositionHandle.MouseLeftButtonUp += SimPositionHandle_MouseUp;
        _simPositionHandle.LostMouseCapture += SimPositionHandle_LostMouseCapture;
        e.Handled = true;
    }

    /// <summary>
    /// Only horizontal motion counts. Example: start offset 10 and pointer 25 px to the right gives
    /// 35. No clamp is applied, so negative offsets are allowed. The height line is redrawn as
    /// well, and the dialog is given the raw offset.
    /// </summary>
    private void SimPositionHandle_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (_simElements == null || _simSelectedElementIndex < 0)
            return;
        var desc = _simElements[_simSelectedElementIndex];
        if (desc.SetPosition == null)
            return;

        double deltaX = e.GetPosition(SimulatorDiagnosticOverlay).X - _simPositionDragStartMouse.X;
        float newCenterOffset = _simPositionDragStartOffset + (float)deltaX;
        desc.SetPosition(newCenterOffset);
        RefreshSimPositionLine();
        RefreshSimScaleLine();
        _simDiagnosticsDialog?.SetElementPositionDisplay(newCenterOffset);
    }

    /// <summary>
    /// Ends the position drag the same way as the height drag, and saves once on release.
    /// </summary>
    private void SimPositionHandle_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        _simPositionHandle.LostMouseCapture -= SimPositionHandle_LostMouseCapture;
        _simPositionHandle.ReleaseMouseCapture();
        _simPositionHandle.MouseMove -= SimPositionHandle_MouseMove;
        _simPositionHandle.MouseLeftButtonUp -= SimPositionHandle_MouseUp;
        SaveSimulatorCalibration();
    }

    /// <summary>
    /// Capture lost mid-drag, as when the window is switched away, ends the drag as a release does.
    /// </summary>
    private void SimPositionHandle_LostMouseCapture(object sender, System.Windows.Input.MouseEventArgs e)
    {
        _simPositionHandle.MouseMove -= SimPositionHandle_MouseMove;
        _simPositionHandle.MouseLeftButtonUp -= SimPositionHandle_MouseUp;
        _simPositionHandle.LostMouseCapture -= SimPositionHandle_LostMouseCapture;
        SaveSimulatorCalibration();
    }

    /// <summary>
    /// Clearing the descriptors and the selection makes the overlay refresh and drag methods return
    /// early until the dialog is opened again.
    /// </summary>
    private void CloseSimulatorDiagnosticsDialog()
    {
        _simDiagnosticsDialog?.Close();
        _simDiagnosticsDialog = null;
        _simElements = null;
        _simSelectedElementIndex = -1;
    }

    /// <summary>
    /// Copies the defaults into the renderer's existing array in place, element by element, so the
    /// renderer keeps using the same array. The copy is bounded by the length of the defaults.
    /// </summary>
    private void ResetSimulatorDiagnosticPositions()
    {
        var offsets = _simRenderer.PositionOffsetX;

        for (int i = 0; i < ZALNOLIN.App.Simulator.GpuParticleRenderer.DefaultPositionOffsetX.Length; i++)
            offsets[i] = ZALNOLIN.App.Simulator.GpuParticleRenderer.DefaultPositionOffsetX[i];

        RefreshSimulatorDiagnosticOverlayPositions();

        for (int i = 0; i < offsets.Length; i++)
        {
            _simDiagnosticsDialog?.SetModuleOffsetDisplay(i, offsets[i]);
        }

        SaveSimulatorCalibration();
    }

    /// <summary>
    /// Drives the wave animation and plays the song mp3 from the startCol time
    /// so the audio stays in sync. _simWavePreviewElapsed tracks how far into
    /// the song we've played.
    /// </summary>
    public void StartSimulatorWavePreview(WaveConfig config, int startCol)
    {
        // A non-null config switches ApplyShowStateToSimulator into its preview branch until
        // StopSimulatorWavePreview clears it.
        _simWavePreviewConfig = config;
        _simWavePreviewElapsed = 0f;
        _simWavePreviewStartColReal = startCol;
        // The generation goes up on every start. ApplyShowStateToSimulator subtracts it from the
        // preview start column, so each start hands the renderer a different start column.
        _simWavePreviewGeneration++;
        // Record the real audio position before overriding it.
        if (!_simWavePreviewOriginalAudioPosition.HasValue)
            _simWavePreviewOriginalAudioPosition = _audioPlayer?.Position;
        // The original audio position is kept only when none is stored yet, so restarting while a
        // preview runs does not overwrite it. Stop can then return to the position from before the
        // first start.
        RestartSimulatorWavePreviewAudio();
    }

    /// <summary>
    /// Restarts the song mp3 from the wave preview start position.
    /// </summary>
    private void RestartSimulatorWavePreviewAudio()
    {
        if (_audioPlayer == null) return;
        // Columns are tenths of a second: column 1234 starts the song at 123.4 s. Nothing happens
        // when no audio player is loaded.
        _audioPlayer.Position = TimeSpan.FromSeconds(_simWavePreviewStartColReal / 10.0);
        _audioPlayer.Play();
    }

    /// <summary>
    /// Stops the wave preview animation and restores the audio to where it was
    /// before the test started.
    /// </summary>
    public void StopSimulatorWavePreview()
    {
        // Clearing the config returns the simulator to the show's own wave state on the next
        // apply. The audio is left paused whether or not it was playing before the preview.
        // Clearing the stored position lets the next preview record a fresh one.
        _simWavePreviewConfig = null;
        if (_audioPlayer != null)
        {
            _audioPlayer.Pause();
            if (_simWavePreviewOriginalAudioPosition.HasValue)
                _audioPlayer.Position = _simWavePreviewOriginalAudioPosition.Value;
        }
        _simWavePreviewOriginalAudioPosition = null;
    }

    /// <summary>
    /// Applies lighting and wave state from the loaded show at the current column
    /// and pushes it to the simulator renderer so the simulator view reflects
    /// the current show state.
    /// </summary>
    private void ApplyShowStateToSimulator()
    {
        // Priority order: the timeline chase preview, then the play-head chase preview, then the
        // loaded show. Both chase paths return before the show is checked.
        if (_chaseTimelinePreviewTimeline != null)
        {
            ApplyChaseTimelinePreviewToSimulator();
            return;
        }

        if (_chasePreviewActive)
        {
            ApplyChasePreviewToSimulator();
            return;
        }

        if (_show is null) return;

        // During a wave preview use the simulated song position.
        int col;
        // Preview time is converted to a column and truncated. Example: start column 500 and 2.35
        // s elapsed give 500 + 23 = 523. Otherwise a sweep preview time wins over a Wave2 preview
        // time, and both win over the play position; 12.37 s gives column 123.
        if (_simWavePreviewConfig is not null)
            col = _simWavePreviewStartColReal + (int)(_simWavePreviewElapsed * 10f);
        else
            col = SweepPreviewSeconds is double sp            ? (int)(sp * 10.0)
                : Wave2PreviewSeconds  is double wp            ? (int)(wp * 10.0)
                :                                                (int)(_lastKnownPositionSeconds * 10.0);

        // The last reset at or before the column bounds every lookup below. A negative value is
        // treated as no reset so far, and the colour fallbacks depend on that.
        int resetCol = _show.LastResetColumnAtOrBefore(col);

        // Lighting levels
        float Level(string rowLabel) => _show.LastWaterLevelAtOrBefore(rowLabel, col, resetCol) ?? 0f;
        // Rows with no value at or before the column read as 0, so channels that have not been set
        // are off.
        _simRenderer.Ring1Level  = Level("Ring 1 -> A");
        _simRenderer.Ring1LevelB = Level("Ring 1 -> B");
        _simRenderer.Ring3Level  = Level("Ring 3 -> A");
        _simRenderer.Ring3LevelB = Level("Ring 3 -> B");
        _simRenderer.Ring4Level  = Level("Ring 4 -> A");
        _simRenderer.Ring4LevelB = Level("Ring 4 -> B");
        _simRenderer.Ring5Level  = Level("Ring 5 -> A");
        _simRenderer.Ring5LevelB = Level("Ring 5 -> B");
        _simRenderer.CandelabraLevel  = Level("Candelabra -> A");
        _simRenderer.CandelabraLevelB = Level("Candelabra -> B");
        _simRenderer.SweepLevel  = Level("Sweeps -> A");
        _simRenderer.SweepLevelB = Level("Sweeps -> B");

        // Sweep speed — edge-to-edge seconds by speed index.
        int speed = (_show.LastSweepSpeedAtOrBefore(col) ?? 0);
        // A missing speed becomes index 0, and out-of-range values are clamped to 0–7 so the table
        // lookup cannot overrun.
        _simRenderer.SweepEdgeToEdgeSecondsLong =
            SweepSpeedEdgeToEdgeSecondsLong[Math.Clamp(speed, 0, 7)];

        // Sweep distance — S=short amplitude, otherwise long amplitude
        string? dist = _show.LastSweepDistanceAtOrBefore(col);
        // A missing distance is null, not "S", so it gets the long amplitude.
        _simRenderer.SweepAmplitudeDegrees = dist == "S"
            ? _simRenderer.SweepAmplitudeDegreesShort
            : _simRenderer.SweepAmplitudeDegreesLong;

        // Sweep direction — O=opposing
        string dir = _show.LastSweepDirectionAtOrBefore(col) ?? "";
        // A missing direction becomes an empty string, which means not opposing.
        _simRenderer.SweepOpposing = dir == "O";

        // Special effects
        _simRenderer.PeacockLevel = Level("Peacock");
        _simRenderer.HelixLevel   = Level("Helix");
        _simRenderer.SpoutLevel   = Level("Spout");
        _simRenderer.DovesLevel   = Level("Doves");
        // Called with the level just set, so the rising-edge check compares this column's Doves
        // level with the previous apply's.
        UpdateDoveSpazMode(_simRenderer.DovesLevel);
        _simRenderer.BazookaLevel = Level("Bazookas");
        _simRenderer.WaveLevel    = Level("Curtain");

        // Wave config — set directly from preview config, or look up at current column.
        // StopSimulatorWavePreview sets _simWavePreviewConfig = null
        // so we switch to real show state naturally when the test ends.
        (WaveConfig Config, int StartCol)? activeWave = null;
        // The pin is cleared on every call so that only the paused show-state branch below can set
        // it again.
        _simRenderer.PinActiveWaveElapsed(null);
        // A preview does not look up the show; it uses the preview config and a virtual start
        // column shifted by the generation.
        if (_simWavePreviewConfig is { } previewWave)
        {
            // Pass a virtual start column offset by the preview generation;
            // the mp3 is played separately.
            _simRenderer.SetActiveWave(previewWave, SimWavePreviewStartCol - _simWavePreviewGeneration);
        }
        else if (_simWaveForcedOff)
        {
            // A forced-off wave clears the active wave whatever the show holds.
            _simRenderer.SetActiveWave(null, 0);
        }
        else
        {
            // The last "Wave" entry at or before the column. Example: StartCol 400 at column 437
            // gives an elapsed time of 3.7 s.
            activeWave = _show.LastWaveAtOrBefore("Wave", col);
            // Elapsed = (col - StartCol) / 10, derived from the actual song column.
            _simRenderer.SetActiveWave(
                activeWave?.Config,
                activeWave?.StartCol ?? 0,
                activeWave is null ? 0f : (col - activeWave.Value.StartCol) / 10f);
            // While paused, pin the elapsed time to the scrubbed column;
            // during playback leave it unpinned.
            bool playing = _audioPlayer?.IsPlaying == true;
            // Pinned only while paused and strictly after the wave's start. During playback, at
            // the start column, or with no wave, the renderer is left unpinned.
            _simRenderer.PinActiveWaveElapsed(
                !playing && activeWave.HasValue && col > activeWave.Value.StartCol
                    ? (col - activeWave.Value.StartCol) / 10f
                    : null);
        }
        // Per-valve overrides come from the show only when neither a preview nor forced-off is
        // active. When there is no active wave, -1 is passed as its start column.
        _simRenderer.SetIndividualWaveValveOverrides(
            _simWavePreviewConfig is not null || _simWaveForcedOff
                ? null
                : _show.IndividualWaveValveStateAtOrBefore(
                    col, activeWave?.StartCol ?? -1));
        _simRenderer.SetWave2ValveStates(Wave2ValveStates());
        ApplyAdvancedSweepsToSimulator();

        // Ring visibility — show rings if any ring has a level
        _simRenderer.ShowRings = _simRenderer.Ring1Level > 0f || _simRenderer.Ring1LevelB > 0f ||
                                  _simRenderer.Ring3Level > 0f || _simRenderer.Ring3LevelB > 0f ||
                                  _simRenderer.Ring4Level > 0f || _simRenderer.Ring4LevelB > 0f ||
                                  _simRenderer.Ring5Level > 0f || _simRenderer.Ring5LevelB > 0f;

        // Module side colors — resolved individually per Module N - Left/Right Side label
        UpdateSimulatorModuleColors(col, resetCol);

        // Every colour update below uses the same column and reset column as the levels above, so
        // colours and water stay in step.
        UpdateSimulatorBackRowColor(col, resetCol);
        UpdateSimulatorDoveAndSpoutHelixColors(col, resetCol);
        UpdateSimulatorPeacockLightColors(col, resetCol);
        UpdatePeacockLightDots(col, resetCol);
    }

    /// <summary>
    /// Acts only on the rising edge where the Doves level crosses 5. For example, 3 → 6 triggers
    /// but 6 → 7 does not. The last level is stored before any early return, so edges are tracked
    /// even with the setting off. Each rising edge first clears the unit index to -1. If the
    /// setting is on, there is a 15% chance of picking unit 0 or 1, with a 50% chance of fast mode.
    /// </summary>
    private void UpdateDoveSpazMode(float doveLevel)
    {
        bool risingEdge = doveLevel >= 5f && _lastDovesLevel < 5f;
        _lastDovesLevel = doveLevel;
        if (!risingEdge) return;

        _simRenderer.DoveSpazUnitIndex = -1;
        if (!_appSettings.DoveSpazMode) return;
        if (_doveSpazRandom.NextDouble() >= 0.15) return;

        _simRenderer.DoveSpazUnitIndex = _doveSpazRandom.Next(2);
        _simRenderer.DoveSpazFast = _doveSpazRandom.Next(2) == 0;
    }

    /// <summary>
    /// Modules are named from 1 to 7 and stored at array indices 0 to 6. Each side is resolved on
    /// its own, with its module as the parent label.
    /// </summary>
    private void UpdateSimulatorModuleColors(int col, int resetCol)
    {
        if (_show is null) return;
        for (int i = 1; i <= 7; i++)
        {
            string mod = $"Module {i}";
            _simRenderer.ModuleLeftColors[i - 1]  = ResolveModuleSideDisplayColor(mod, $"{mod} - Left Side",  col, resetCol);
            _simRenderer.ModuleRightColors[i - 1] = ResolveModuleSideDisplayColor(mod, $"{mod} - Right Side", col, resetCol);
        }
    }

    /// <summary>
    /// A resolved hex is scaled to 0–1 floats; for example, bytes (255, 128, 0) become (1, 0.502,
    /// 0). Without a colour, the side is tinted with WaterBaseTint before any reset and is black
    /// after one. The reset column is clamped to 0 for the lookup.
    /// </summary>
    private (float R, float G, float B) ResolveModuleSideDisplayColor(
        string parentLabel, string sideLabel, int col, int resetCol)
    {
        string? hex = LightingResolution.ResolveModuleSideForSimulator(
            _show!, sideLabel, parentLabel, col, Math.Max(0, resetCol));
        if (hex is not null && TryToSimColor(hex, out var c)) return (c.R / 255f, c.G / 255f, c.B / 255f);
        return resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
    }

    /// <summary>
    /// Scans backwards for the Back Row colour. Unlike the module sides, the fallback is black even
    /// before any reset.
    /// </summary>
    private void UpdateSimulatorBackRowColor(int col, int resetCol)
    {
        if (_show is null) return;
        string? hex = _show.BackwardScanColor("Back Row", col, Math.Max(0, resetCol));
        _simRenderer.BackRowColor = hex is not null && TryToSimColor(hex, out var c)
            ? (c.R / 255f, c.G / 255f, c.B / 255f)
            : (0f, 0f, 0f);
    }

    /// <summary>
    /// Each fixture pair is resolved into a left and right colour, each with a flag the renderer
    /// gets alongside it.
    /// </summary>
    private void UpdateSimulatorDoveAndSpoutHelixColors(int col, int resetCol)
    {
        if (_show is null) return;

        var (doveLeft, doveLeftHas, doveRight, doveRightHas) = ResolveDoveDisplayColors(col, resetCol);
        _simRenderer.DoveColor = doveLeft;
        _simRenderer.DoveHasOwnColor = doveLeftHas;
        _simRenderer.DoveRightColor = doveRight;
        _simRenderer.DoveRightHasOwnColor = doveRightHas;

        var (spoutLeft, spoutLeftHas, spoutRight, spoutRightHas) = ResolveSpoutHelixDisplayColors(col, resetCol);
        _simRenderer.SpoutHelixLeftColor = spoutLeft;
        _simRenderer.SpoutHelixLeftHasOwnColor = spoutLeftHas;
        _simRenderer.SpoutHelixRightColor = spoutRight;
        _simRenderer.SpoutHelixRightHasOwnColor = spoutRightHas;
    }

    /// <summary>
    /// Resolves Dove Left and Dove Right as children of "Dove", with fades excluded. A found colour
    /// sets hasOwn to true. Without one, the flag is still true after a reset, where the colour is
    /// black, and false before any reset, where the colour is WaterBaseTint.
    /// </summary>
    private ((float R, float G, float B) color, bool hasOwn,
             (float R, float G, float B) rightColor, bool rightHasOwn)
        ResolveDoveDisplayColors(int col, int resetCol)
    {
        int effectiveReset = Math.Max(0, resetCol);
        string? hex = LightingResolution.ResolveGreenChild(
            _show!, "Dove Left", "Dove", col, effectiveReset).Hex;
        string? rightHex = LightingResolution.ResolveGreenChild(
            _show!, "Dove Right", "Dove", col, effectiveReset).Hex;
        (float R, float G, float B) color;
        bool hasOwn;
        if (hex is not null && TryToSimColor(hex, out var c))
        {
            color = (c.R / 255f, c.G / 255f, c.B / 255f);
            hasOwn = true;
        }
        else
        {
            color = resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
            hasOwn = resetCol >= 0;
        }

        (float R, float G, float B) rightColor;
        bool rightHasOwn;
        if (rightHex is not null && TryToSimColor(rightHex, out var rc))
        {
            rightColor = (rc.R / 255f, rc.G / 255f, rc.B / 255f);
            rightHasOwn = true;
        }
        else
        {
            rightColor = resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
            rightHasOwn = resetCol >= 0;
        }

        return (color, hasOwn, rightColor, rightHasOwn);
    }

    /// <summary>
    /// Same resolution and fallback rules as the doves, applied to the Spout/Helix Left and Right
    /// children of "Spout/Helix".
    /// </summary>
    private ((float R, float G, float B) color, bool hasOwn,
             (float R, float G, float B) rightColor, bool rightHasOwn)
        ResolveSpoutHelixDisplayColors(int col, int resetCol)
    {
        int effectiveReset = Math.Max(0, resetCol);
        string? hex = LightingResolution.ResolveGreenChild(
            _show!, "Spout/Helix Left", "Spout/Helix", col, effectiveReset).Hex;
        string? rightHex = LightingResolution.ResolveGreenChild(
            _show!, "Spout/Helix Right", "Spout/Helix", col, effectiveReset).Hex;
        (float R, float G, float B) color;
        bool hasOwn;
        if (hex is not null && TryToSimColor(hex, out var c))
        {
            color = (c.R / 255f, c.G / 255f, c.B / 255f);
            hasOwn = true;
        }
        else
        {
            color = resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
            hasOwn = resetCol >= 0;
        }

        (float R, float G, float B) rightColor;
        bool rightHasOwn;
        if (rightHex is not null && TryToSimColor(rightHex, out var rc))
        {
            rightColor = (rc.R / 255f, rc.G / 255f, rc.B / 255f);
            rightHasOwn = true;
        }
        else
        {
            rightColor = resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
            rightHasOwn = resetCol >= 0;
        }

        return (color, hasOwn, rightColor, rightHasOwn);
    }

    /// <summary>
    /// In individual mode each light looks up its own label; otherwise every light shares the
    /// compact colour. The fallbacks follow the dove rules: black counts as an own colour after a
    /// reset, and WaterBaseTint with no own colour applies before any reset.
    /// </summary>
    private void UpdateSimulatorPeacockLightColors(int col, int resetCol)
    {
        if (_show is null) return;
        var displayState = LightingResolution.ResolvePeacock(
            _show,
            col,
            Math.Max(0, resetCol),
            null);

        for (int i = 0; i < LightingResolution.PeacockLightLabels.Length; i++)
        {
            string? hex = displayState.Individual
                ? displayState.LightHex.GetValueOrDefault(LightingResolution.PeacockLightLabels[i])
                : displayState.CompactHex;
            if (hex is not null && TryToSimColor(hex, out var c))
            {
                _simRenderer.PeacockLightColors[i] = (c.R / 255f, c.G / 255f, c.B / 255f);
                _simRenderer.PeacockLightHasOwnColor[i] = true;
            }
            else if (resetCol >= 0)
            {
                _simRenderer.PeacockLightColors[i] = (0, 0, 0);
                _simRenderer.PeacockLightHasOwnColor[i] = true;
            }
            else
            {
                _simRenderer.PeacockLightColors[i] = WaterBaseTint;
                _simRenderer.PeacockLightHasOwnColor[i] = false;
            }
        }
    }

    /// <summary>
    /// Dots one to six follow the peacock labels by index. Dots seven and eight show only the
    /// compact colour and are hidden in individual mode.
    /// </summary>
    private void UpdatePeacockLightDots(int col, int resetCol)
    {
        if (_show is null) return;

        var displayState = LightingResolution.ResolvePeacock(
            _show,
            col,
            Math.Max(0, resetCol),
            null);

        var peacockDots = new[] { PeacockLightDot1, PeacockLightDot2, PeacockLightDot3, PeacockLightDot4, PeacockLightDot5, PeacockLightDot6 };
        for (int i = 0; i < LightingResolution.PeacockLightLabels.Length; i++)
        {
            string? hex = displayState.Individual
                ? displayState.LightHex.GetValueOrDefault(LightingResolution.PeacockLightLabels[i])
                : displayState.CompactHex;
            SetPeacockLightDotColor(peacockDots[i], hex);
        }
        SetPeacockLightDotColor(PeacockLightDot7, displayState.Individual ? null : displayState.CompactHex);
        SetPeacockLightDotColor(PeacockLightDot8, displayState.Individual ? null : displayState.CompactHex);
    }

    /// <summary>
    /// Null, unparseable or pure black colours hide the dot rather than drawing a black ellipse.
    /// WPF colours are parsed here, not simulator colours.
    /// </summary>
    private static void SetPeacockLightDotColor(System.Windows.Shapes.Ellipse dot, string? hex)
    {
        if (hex is not null && TryToColor(hex, out var c)
            && !(c.R == 0 && c.G == 0 && c.B == 0))
        {
            dot.Fill = new System.Windows.Media.SolidColorBrush(c);
            dot.Visibility = Visibility.Visible;
        }
        else
        {
            dot.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Shared tail for both the play-head-driven chase preview (<see
    /// cref="ApplyChasePreviewToSimulator"/>) and the timeline chase preview
    /// (<see cref="ApplyChaseTimelinePreviewToSimulator"/>):
    /// applies the already-resolved per-row lighting levels and then runs
    /// the same module / back-row / dove-spout color resolution
    /// <see cref="ApplyShowStateToSimulator"/> uses.
    /// </summary>
    private void ApplyChaseLevelsToSimulator(Func<string, int> Level, int lightingCol)
    {
        // The levels arrive as integers from the callback and are stored in the renderer's float
        // level properties.
        _simRenderer.Ring1Level  = Level("Ring 1 -> A");
        _simRenderer.Ring1LevelB = Level("Ring 1 -> B");
        _simRenderer.Ring3Level  = Level("Ring 3 -> A");
        _simRenderer.Ring3LevelB = Level("Ring 3 -> B");
        _simRenderer.Ring4Level  = Level("Ring 4 -> A");
        _simRenderer.Ring4LevelB = Level("Ring 4 -> B");
        _simRenderer.Ring5Level  = Level("Ring 5 -> A");
        _simRenderer.Ring5LevelB = Level("Ring 5 -> B");
        _simRenderer.CandelabraLevel  = Level("Candelabra -> A");
        _simRenderer.CandelabraLevelB = Level("Candelabra -> B");
        _simRenderer.SweepLevel  = Level("Sweeps -> A");
        _simRenderer.SweepLevelB = Level("Sweeps -> B");
        _simRenderer.HelixLevel   = Level("Helix");
        _simRenderer.DovesLevel   = Level("Doves");
        _simRenderer.BazookaLevel = Level("Bazookas");
        // The peacock is not driven by the chase and is held at zero.
        _simRenderer.PeacockLevel = 0f;
        _simRenderer.SpoutLevel   = Level("Spout");
        // Wave valve is not driven by the chase; skip spray during chase preview.
        _simRenderer.WaveLevel = 0f;
        // Clearing the active wave, valve overrides and advanced sweep state keeps show-derived
        // water state from a previous apply out of the chase view.
        _simRenderer.SetActiveWave(null, 0);
        _simRenderer.SetIndividualWaveValveOverrides(null);
        _simRenderer.SetAdvancedSweepState(null);
        _simRenderer.ShowRings = _simRenderer.Ring1Level > 0f || _simRenderer.Ring1LevelB > 0f ||
                                 _simRenderer.Ring3Level  > 0f || _simRenderer.Ring3LevelB  > 0f ||
                                 _simRenderer.Ring4Level  > 0f || _simRenderer.Ring4LevelB  > 0f ||
                                 _simRenderer.Ring5Level  > 0f || _simRenderer.Ring5LevelB  > 0f;
        // With no show loaded the reset column is -1 and the colour updates below return early, so
        // the fixture colours keep their previous values. Peacock colours and dots are not updated
        // on this path.
        int resetCol = _show?.LastResetColumnAtOrBefore(lightingCol) ?? -1;
        UpdateSimulatorModuleColors(lightingCol, resetCol);
        UpdateSimulatorBackRowColor(lightingCol, resetCol);
        UpdateSimulatorDoveAndSpoutHelixColors(lightingCol, resetCol);
    }

    private void ApplyChasePreviewToSimulator()
    {
        // A missing row, or no chase levels at all, reads as 0. The lighting column comes from the
        // play position, truncated, so 12.37 s gives column 123.
        ApplyChaseLevelsToSimulator(rowLabel => _chasePreviewLevels
            is { } levels
            ? levels.GetValueOrDefault(rowLabel)
            : 0, (int)(_lastKnownPositionSeconds * 10));
    }
}
