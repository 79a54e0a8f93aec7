/*
 * Handles the main window's transport buttons, keyboard shortcuts and per-frame playback updates.
 * Dock buttons and navigation keys all end in SeekToColumn or JumpToAdjacentMarker, with timeline
 * columns at ten per second. While audio plays or the F9 synthetic test runs, OnRenderingFrame
 * runs once per UI frame. It turns the audio position or a stopwatch into a playhead that never
 * moves backwards, scrolls the viewport according to the playback scroll mode, and updates the
 * playhead of the grid and waveforms. It also logs slow frames and garbage collections to a perf
 * log that is flushed every two seconds. PreviewKeyDown checks shortcuts in a fixed order, so
 * earlier checks win.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;
using CorePoint = System.Drawing.Point;
using MediaColor = System.Windows.Media.Color;
using Microsoft.Web.WebView2.Core;
using Point = System.Windows.Point;
using System.Windows.Media;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using Slider = System.Windows.Controls.Slider;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using TextBoxBase = System.Windows.Controls.Primitives.TextBoxBase;
using UserControl = System.Windows.Controls.UserControl;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>Direction &gt; 0 jumps forward to the next marker, &lt;= 0 jumps back to the previous one.</summary>
    private void JumpToAdjacentMarker(int direction)
    {
        // Nothing to do without a show or markers. The playhead column converts to seconds at ten
        // columns per second, so column 55 is 5.5 s.
        if (_show == null || _show.Markers.Count == 0) return;
        double currentSeconds = (_waveform.PlayheadColumn ?? 0) / 10d;
        // The 1e-6 margin excludes a marker sitting exactly at the playhead, so repeated presses
        // move on instead of sticking. With markers at 3, 5.5 and 8 s and the playhead at 5.5 s,
        // forward picks 8 and back picks 3.
        Marker target = direction > 0
            ? _show.Markers.Where(m => m.Time > currentSeconds + 1e-6).OrderBy(m => m.Time).FirstOrDefault()
            : _show.Markers.Where(m => m.Time < currentSeconds - 1e-6).OrderByDescending(m => m.Time).FirstOrDefault();
        // If there is no marker in that direction, the playhead stays where it is. Otherwise
        // seconds convert back to a column, so 8 s becomes column 80.
        if (target != null) SeekToColumn(target.Time * 10d);
    }

    private void DockNextMarkerButton_Click(object sender, RoutedEventArgs e) => JumpToAdjacentMarker(1);

    private void DockPrevMarkerButton_Click(object sender, RoutedEventArgs e) => JumpToAdjacentMarker(-1);

    private void DockStartButton_Click(object sender, RoutedEventArgs e) => SeekToColumn(0);

    /// <summary>
    /// Seeks to the last column, 599 for a 600-column show. With no show the null propagates and
    /// the ?? falls back to column 0.
    /// </summary>
    private void DockEndButton_Click(object sender, RoutedEventArgs e)
        => SeekToColumn(_show?.TotalCols - 1 ?? 0);

    /// <summary>
    /// F9: toggle a synthetic scroll test. Drives the playhead from a stopwatch, with no audio at all
    /// (neither playback nor decoding).
    /// </summary>
    private void ToggleSyntheticScrollTest()
    {
        // Stopping detaches the Rendering handler before flushing, so no frame can add lines after
        // the final flush.
        if (_syntheticPlaybackActive)
        {
            _syntheticPlaybackActive = false;
            CompositionTarget.Rendering -= OnRenderingFrame;
            FlushPerfLog();
            _grid.IsPlaying = false;
            _waveform.IsPlaying = false;
            StatusValueText.Text = "Editing";
            StatusText.Text = "Synthetic scroll test stopped";
        }
        else
        {
            // The stopwatch restarts before the flag is set, and the perf session starts before
            // the frame handler is attached, so the first frame already measures from zero with
            // fresh GC baselines.
            _syntheticPlaybackStopwatch.Restart();
            _lastDisplayedPlayheadSeconds = 0d;
            _syntheticPlaybackActive = true;
            StartPerfSession();
            CompositionTarget.Rendering += OnRenderingFrame;
            _grid.IsPlaying = true;
            _waveform.IsPlaying = true;
            StatusValueText.Text = "Playing";
            StatusText.Text = "Synthetic scroll test running (no audio) — F9 to stop";
        }
    }

    // -- Jank diagnostics ---------------------------------------------------------------
    // The Rendering event fires once per UI frame; slow frames and GC collections during
    // playback are logged.

    private void StartPerfSession()
    {
        // Restarting the gap stopwatch here keeps the first frame gap from including the time
        // since the previous session.
        _perfFrameGapStopwatch.Restart();
        _perfSessionStopwatch.Restart();
        _perfLastFlushSeconds = 0d;
        // Baseline GC counts, so the first logged frame reports only collections made since
        // playback started.
        _perfGen0 = GC.CollectionCount(0);
        _perfGen1 = GC.CollectionCount(1);
        _perfGen2 = GC.CollectionCount(2);
        _perfLogLines.Clear();
        _perfLogLines.Add($"--- playback started {DateTime.Now:HH:mm:ss} ---");
    }

    private void FlushPerfLog()
    {
        if (_perfLogLines.Count == 0) return;
        // Lines are cleared even when the write fails, so the buffer does not keep growing on an
        // unwritable path.
        try { File.AppendAllLines(PerfLogPath, _perfLogLines); } catch { /* shutdown/unwritable — ignored */ }
        _perfLogLines.Clear();
    }

    private void OnRenderingFrame(object? sender, EventArgs e)
    {
        // Does nothing unless audio is loaded or the synthetic test is running.
        if (_audioPlayer == null && !_syntheticPlaybackActive) return;

        // The gap is the wall time since the previous frame, while work times only this handler's
        // own body.
        double gapMs = _perfFrameGapStopwatch.Elapsed.TotalMilliseconds;
        _perfFrameGapStopwatch.Restart();
        var workStopwatch = Stopwatch.StartNew();

        double playheadSeconds;
        if (_syntheticPlaybackActive)
        {
            playheadSeconds = _syntheticPlaybackStopwatch.Elapsed.TotalSeconds;
        }
        else
        {
            // Only accept a polled position that isn't behind the stopwatch prediction by more
            // than the buffering latency; otherwise keep extrapolating from the last known one.
            double polled = _audioPlayer!.Position.TotalSeconds;
            // A polled position within 0.5 ms of the last accepted one is treated as unchanged,
            // and the stopwatch extrapolation keeps running.
            if (Math.Abs(polled - _lastKnownPositionSeconds) > 0.0005)
            {
                double predicted = _lastKnownPositionSeconds + _positionStopwatch.Elapsed.TotalSeconds * _audioPlayer!.PlaybackRate;
                // Example: a last known position of 10.00 s plus 0.05 s on the stopwatch at rate 1
                // predicts 10.05 s. A poll of 10.02 s is accepted only when
                // MaxBufferingLatencySeconds is at least 0.03 s, and accepting it restarts
                // extrapolation from that poll.
                if (polled >= predicted - MaxBufferingLatencySeconds)
                {
                    _lastKnownPositionSeconds = polled;
                    _positionStopwatch.Restart();
                }
            }
            // The playback rate scales the extrapolation, so at rate 0.5 the same 0.05 s of
            // stopwatch time advances the playhead by 0.025 s.
            playheadSeconds = _lastKnownPositionSeconds + _positionStopwatch.Elapsed.TotalSeconds * _audioPlayer!.PlaybackRate;
        }
        // Hard monotonicity clamp regardless of branch: the displayed playhead never moves backwards.
        playheadSeconds = Math.Max(playheadSeconds, _lastDisplayedPlayheadSeconds);
        _lastDisplayedPlayheadSeconds = playheadSeconds;

        // FdRelayTick receives the clamped seconds, and it runs before the end-of-song check can
        // return.
        FdRelayTick(playheadSeconds);

        // Reaching the song's end stops recording, toggles playback, parks the playhead on the
        // audio's last column and switches the simulator wave off. ViewArea is excluded because it
        // loops inside the view. The early return skips the playhead updates below.
        if (!_syntheticPlaybackActive && _audioPlayer != null && _playbackScrollMode != PlaybackScrollMode.ViewArea && playheadSeconds >= _audioPlayer.Duration.TotalSeconds)
        {
            StopSimulatorRecording(playAcknowledgeSound: false);
            TogglePlayback(fromPlayButton: true);
            SeekToColumn(_audioPlayer.Duration.TotalSeconds * 10d);
            _simWaveForcedOff = true;
            _simRenderer.SetActiveWave(null, 0);
            return;
        }

        // From here the playhead is in columns, ten per second.
        double playhead = playheadSeconds * 10d;
        double visible = VisibleColumns();
        double displayedHead = playhead;
        switch (_playbackScrollMode)
        {
            case PlaybackScrollMode.Scroll:
                // Keep the playhead at 15% of the viewport: once it drifts past that line,
                // scroll just enough to pull it back onto it.
                double playHeadTarget = _viewport.ScrollColumn + visible * 0.15;
                // With 200 visible columns and scroll at 0, the line sits at column 30, and a
                // playhead at 45 scrolls the view to 15. This mode only ever scrolls forward.
                if (playhead > playHeadTarget)
                {
                    _viewport.ScrollColumn = playhead - visible * 0.15;
                    HorizontalScrollBar.Value = _viewport.ScrollColumn;
                }
                break;
            case PlaybackScrollMode.PageScroll:
                // The page index counts whole viewports since the scroll-mode origin. An origin of
                // 100, 200 visible columns and a playhead at 350 give page 1 and a scroll of 300.
                // A playhead before the origin gives a negative page.
                double page = Math.Floor((playhead - _scrollModeOrigin) / visible);
                double pageScroll = _scrollModeOrigin + page * visible;
                // The viewport and scroll bar are only touched when the page actually changes.
                if (pageScroll != _viewport.ScrollColumn)
                {
                    _viewport.ScrollColumn = pageScroll;
                    HorizontalScrollBar.Value = _viewport.ScrollColumn;
                }
                break;
            case PlaybackScrollMode.ViewArea:
            {
                // Each time the playhead crosses one more viewport width past the origin, real
                // audio is rewound to the origin so the view-area range loops.
                double iteration = Math.Floor((playhead - _scrollModeOrigin) / visible);
                if (iteration > _viewAreaLoopIndex && !_syntheticPlaybackActive && _audioPlayer != null)
                {
                    double originRealSeconds = _scrollModeOrigin / 10d;
                    _audioPlayer.Position = TimeSpan.FromSeconds(originRealSeconds);
                    _lastKnownPositionSeconds = _audioPlayer.Position.TotalSeconds;
                    // The displayed playhead is reset too. Otherwise the monotonic clamp would
                    // hold the playhead at the loop end on the next frame.
                    _lastDisplayedPlayheadSeconds = _lastKnownPositionSeconds;
                    _positionStopwatch.Restart();
                    playhead = _scrollModeOrigin;
                    iteration = 0;
                }
                _viewAreaLoopIndex = iteration;

                // C# % keeps the dividend's sign, so a playhead before the origin is folded back.
                // An origin of 100, 200 visible columns and a playhead at 90 give -10, then 190,
                // shown at column 290.
                double wrapped = (playhead - _scrollModeOrigin) % visible;
                if (wrapped < 0D) wrapped += visible;
                displayedHead = _scrollModeOrigin + wrapped;
                if (_viewport.ScrollColumn != _scrollModeOrigin)
                {
                    _viewport.ScrollColumn = _scrollModeOrigin;
                    HorizontalScrollBar.Value = _viewport.ScrollColumn;
                }
                break;
            }
        }

        // The waveform keeps the unwrapped playhead, while the playback grid and native waveform
        // show the wrapped one. The two differ only in ViewArea mode.
        _waveform.PlayheadColumn = playhead;
        _nativePlaybackGrid.PlayheadColumn = displayedHead;
        _nativeWaveform.PlayheadColumn = displayedHead;

        _fpsFrameCount++;
        if (!_fpsStopwatch.IsRunning) _fpsStopwatch.Restart();
        // The fps readout updates about twice a second, for example 31 frames over 0.52 s shows 60
        // fps.
        if (_fpsStopwatch.Elapsed.TotalSeconds >= 0.5)
        {
            double fps = _fpsFrameCount / _fpsStopwatch.Elapsed.TotalSeconds;
            StatusValueText.Text = $"Playing ({fps:F0} fps)";
            _fpsFrameCount = 0;
            _fpsStopwatch.Restart();
        }

        workStopwatch.Stop();

        double sessionSeconds = _perfSessionStopwatch.Elapsed.TotalSeconds;
        int gen0 = GC.CollectionCount(0), gen1 = GC.CollectionCount(1), gen2 = GC.CollectionCount(2);
        bool gcDidCollect = gen0 != _perfGen0 || gen1 != _perfGen1 || gen2 != _perfGen2;
        // A frame is logged when its gap exceeds 18 ms, its work exceeds 8 ms, or any GC
        // generation count changed since the previous frame.
        if (gapMs > 18 || workStopwatch.Elapsed.TotalMilliseconds > 8 || gcDidCollect)
        {
            _perfLogLines.Add($"{sessionSeconds,7:F2}s  gap={gapMs,6:F2}ms  work={workStopwatch.Elapsed.TotalMilliseconds,5:F2}ms  gen0={gen0}(+{gen0 - _perfGen0}) gen1={gen1}(+{gen1 - _perfGen1}) gen2={gen2}(+{gen2 - _perfGen2})");
        }
        // Baselines move every frame, so each (+n) in a line is the change since the previous
        // frame, not since the session started.
        _perfGen0 = gen0; _perfGen1 = gen1; _perfGen2 = gen2;

        // Flushing at most every two seconds of session time keeps disk writes off most frames.
        if (sessionSeconds - _perfLastFlushSeconds >= 2d)
        {
            _perfLastFlushSeconds = sessionSeconds;
            FlushPerfLog();
        }
    }

    // -- Input --------------------------------------------------------------------------

    private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape goes to an active recording before anything else, even with a text box focused.
        if (e.Key == Key.Escape && _simRecorder != null)
        {
            // Escape stops an active simulator recording first.
            StopSimulatorRecording(playAcknowledgeSound: true);
            e.Handled = true;
            return;
        }

        ModifierKeys modifiers = Keyboard.Modifiers;
        bool ctrl = modifiers.HasFlag(ModifierKeys.Control);
        // Shortcuts guarded by this flag leave their keys to a focused text box or rich text box,
        // so typing works.
        bool textFocused = Keyboard.FocusedElement is TextBoxBase;

        // F11 works whatever has focus.
        if (e.Key == Key.F11)
        {
            ToggleSimulatorDiagnosticMode();
            e.Handled = true;
            return;
        }

        // Ownership keys are checked before every later shortcut. When they take the key, nothing
        // below runs.
        if (TryHandleOwnershipKeys(e)) return;

        // F1+F2 together open the encrypt dialog.
        if ((e.Key == Key.F1 && Keyboard.IsKeyDown(Key.F2)) || (e.Key == Key.F2 && Keyboard.IsKeyDown(Key.F1)))
        {
            new EncryptDropDialog { Owner = this }.ShowDialog();
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.C && !textFocused)
        {
            // Copy tries a sweep section, then a sweep block. It falls back to the grid selection
            // only when neither copied.
            if (!TryCopySweepSection() && !TryCopySweepBlock())
            {
                _grid.CopySelection();
            }
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.O && !textFocused)
        {
            // Without a show the open dialog is shown directly. With a show, the dock open
            // button's handler runs instead.
            if (_show == null)
            {
                OpenShowDialog();
            }
            else
            {
                DockOpenButton_Click(this, new RoutedEventArgs());
            }
            e.Handled = true;
            return;
        }

        if (ctrl && e.Key == Key.S && !textFocused)
        {
            SaveShow();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space && !textFocused)
        {
            TogglePlayback(fromPlayButton: false);
            e.Handled = true;
            return;
        }

        // F9 is checked before the playing gate further down, so the synthetic test can be stopped
        // while it runs.
        if (e.Key == Key.F9)
        {
            ToggleSyntheticScrollTest();
            e.Handled = true;
            return;
        }

        // Player transport buttons as shortcuts: speed and scroll mode.
        if (e.Key == Key.S && !ctrl && !textFocused)
        {
            // This is plain S only, since Ctrl+S was already taken by save above.
            CyclePlaybackSpeed();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.V && !ctrl && !textFocused)
        {
            CyclePlaybackScrollMode();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.M && !textFocused)
        {
            // M adds a marker at the playhead.
            if (_grid.IsPlaying)
            {
                // While playing, a marker is appended straight to the show at the playhead's time
                // in seconds, so column 123 becomes 12.3 s. While stopped, the grid places the
                // marker and the waveform redraws.
                if (_show != null && _waveform.PlayheadColumn != null)
                {
                    _show.Markers.Add(new Marker
                    {
                        Time = _waveform.PlayheadColumn.Value / 10d,
                    });
                }
            }
            else
            {
                _grid.PlaceMarkerAtPlayhead();
                _waveform.InvalidateVisual();
            }
            e.Handled = true;
            return;
        }

        // Navigation keys: arrows step/jump columns, Home/End go to start/end, PageUp/PageDown go to next/previous marker.
        if (!textFocused && e.Key is Key.PageUp or Key.PageDown or Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down)
        {
            // Steps start from the whole column under the playhead, so from 42.7 Left goes to 41
            // and Right to 43.
            double currentColumn = Math.Floor(_waveform.PlayheadColumn ?? 0);
            switch (e.Key)
            {
                case Key.Left: // Shift snaps to the play start column, if set
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) && _playStartColumn is { } selectionStart)
                    {
                        SeekToColumn(selectionStart);
                        break;
                    }
                    SeekToColumn(currentColumn - 1);
                    break;
                case Key.Right:
                    SeekToColumn(currentColumn + 1);
                    break;
                case Key.Down:
                    // Up and Down jump 100 columns, which is ten seconds.
                    SeekToColumn(currentColumn - 100);
                    break;
                case Key.Up:
                    SeekToColumn(currentColumn + 100);
                    break;
                case Key.Home:
                    SeekToColumn(0);
                    break;
                case Key.End:
                    SeekToColumn(_show?.TotalCols - 1 ?? 0);
                    break;
                case Key.PageUp:
                    // PageUp moves forward to the next marker and PageDown back to the previous
                    // one.
                    JumpToAdjacentMarker(1);
                    break;
                case Key.PageDown:
                    JumpToAdjacentMarker(-1);
                    break;
            }
            e.Handled = true;
            return;
        }

        // While the grid is playing, every key that reaches this point is marked handled and goes
        // no further. The editing shortcuts below therefore only run when playback is stopped.
        if (_grid.IsPlaying)
        {
            e.Handled = true;
            return;
        }

        // Ctrl+X cuts the selection, Ctrl+V pastes a sweep block or the grid clipboard.
        if (ctrl && textFocused is false && e.Key is Key.X or Key.V)
        {
            // Paste prefers a sweep block and falls back to the grid clipboard. Both branches
            // redraw the grid afterwards.
            if (e.Key == Key.X)
            {
                _grid.CutSelection();
            }
            else if (!TryPasteSweepBlock())
            {
                _grid.PasteAtSelection();
            }
            _grid.InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            // Escape cancels range mode, then closes the water-level popup, then the sweep cards,
            // then clears the selection.
            if (_grid.RangeModeActive)
            {
                _grid.CancelRangeMode();
            }
            else if (WaterLevelPopup.IsOpen)
            {
                WaterLevelPopup.IsOpen = false;
            }
            else if (_sweepCardsCol is { } sweepCardsCol)
            {
                _sweepCardsCol = null;
                RefreshChaseCardVisibility();
            }
            else if (_grid.HasSelection)
            {
                _grid.ClearSelection();
            }
            e.Handled = true;
            return;
        }

        // Digits 0-5 apply to the selection, and the water-level popup is closed first.
        if (!textFocused && TryGetDigit(e.Key, out int digit))
        {
            WaterLevelPopup.IsOpen = false;
            _grid.ApplySelectionDigit(digit);
            _grid.InvalidateVisual();
            e.Handled = true;
            return;
        }

        // Backspace / Delete clear the cell under the mouse cursor (or the selection).
        if (!textFocused && e.Key is Key.Back or Key.Delete)
        {
            _grid.ClearSelectionOrHoverCell();
            _grid.InvalidateVisual();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.W && !textFocused)
        {
            OpenWaveBuilderForNewSelection();
            e.Handled = true;
            return;
        }

        // Colour shortcuts need a colour panel and use its current hex colour.
        if (_colorPanel is { } panel && !textFocused)
        {
            // F paints the current colour, G applies the effect gradient, U fades the current colour
            // and then to black, D fades the current colour.
            if (e.Key == Key.F)
            {
                _grid.PaintSelectionColor(panel.CurrentHex);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.G)
            {
                ApplyEffectGradient();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.U)
            {
                _grid.ApplyFadeToSelection(panel.CurrentHex, fadeUp: false);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.D)
            {
                _grid.ApplyFadeToSelection(panel.CurrentHex, fadeUp: true);
                e.Handled = true;
                return;
            }
        }

        // Undo and redo need a history and Ctrl held.
        if (_history == null) return;
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        if (!ctrl) return;
        // Redo is tested first, because Ctrl+Shift+Z would otherwise match the plain Ctrl+Z undo
        // branch. After either step the sweeps are resynced and the grid redrawn.
        if ((e.Key == Key.Z && shift) || e.Key == Key.Y)
        {
            _history.Redo();
            AfterUndoRedoForSweeps();
            _grid.InvalidateVisual();
            e.Handled = true;
        }
        else if (e.Key == Key.Z)
        {
            _history.Undo();
            AfterUndoRedoForSweeps();
            _grid.InvalidateVisual();
            e.Handled = true;
        }
    }

    private static bool TryGetDigit(Key key, out int digit)
    {
        // Top-row 0-5 and numpad 0-5 share the same digit values.
        if (key is >= Key.D0 and <= Key.D5)
        {
            // Relies on D0-D5 being consecutive in the Key enum, so D3 minus D0 gives 3. Keys 6-9
            // fall through and return false.
            digit = (int)key - (int)Key.D0;
            return true;
        }
        if (key is >= Key.NumPad0 and <= Key.NumPad5)
        {
            digit = (int)key - (int)Key.NumPad0;
            return true;
        }
        // Any other key reports false with digit 0.
        digit = 0;
        return false;
    }
}
