/*
 * Runs the simulator's diagnostic mode: toggling it undocks the simulator window if needed, flips
 * `_simDiagnosticMode`, and then shows or hides a canvas overlay and a diagnostics dialog. The
 * overlay has one dashed line, label and drag handle per module, placed from the renderer's
 * per-module horizontal offsets. Dragging a handle writes the new offset straight into the
 * renderer, redraws every line and updates the dialog. Releasing the handle saves the calibration.
 * `_simDiagDragIndex` is -1 while no drag is active. The line, label and handle arrays are indexed
 * in step with the renderer's offset array.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json;
using ZALNOLIN.App.Audio;
using ZALNOLIN.Core;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Simulator;
using Vortice.Mathematics;
using Vortice.Wpf;
using Line = System.Windows.Shapes.Line;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;
using WpfPoint = System.Windows.Point;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    private void ApplySimulatorDiagnosticLevelOverride()
    {
        // The guard runs before the "all elements" branch, so even that mode does nothing unless a
        // selection index of 0 or more exists.
        if (!_simDiagnosticMode || _simElements == null || _simSelectedElementIndex < 0)
            return;

        // Clear all sources and every ring.
        _simRenderer.SetActiveWave(null, 0, 0f);
        _simRenderer.SetIndividualWaveValveOverrides(null);
        _simRenderer.SetWave2ValveStates(null);
        _simRenderer.SetAdvancedSweepState(null);
        _simRenderer.Ring1Level = _simRenderer.Ring1LevelB = 0f;
        _simRenderer.Ring3Level = _simRenderer.Ring3LevelB = 0f;
        _simRenderer.Ring4Level = _simRenderer.Ring4LevelB = 0f;
        _simRenderer.Ring5Level = _simRenderer.Ring5LevelB = 0f;
        _simRenderer.SweepLevel = _simRenderer.SweepLevelB = 0f;
        _simRenderer.CandelabraLevel = _simRenderer.CandelabraLevelB = 0f;
        _simRenderer.BazookaLevel = 0f;
        _simRenderer.HelixLevel = 0f;
        _simRenderer.DovesLevel = 0f;
        _simRenderer.PeacockLevel = 0f;
        _simRenderer.SpoutLevel = 0f;
        _simRenderer.WaveLevel = 0f;
        // Rings are hidden unless a ring-based case below turns them back on, because every level
        // was reset to 0 just above.
        _simRenderer.ShowRings = false;

        // "All elements" mode bypasses the per-element selection entirely.
        if (_simShowAllElements)
        {
            _simRenderer.Ring1Level = _simRenderer.Ring1LevelB = 5f;
            _simRenderer.Ring3Level = _simRenderer.Ring3LevelB = 5f;
            _simRenderer.Ring4Level = _simRenderer.Ring4LevelB = 5f;
            _simRenderer.Ring5Level = _simRenderer.Ring5LevelB = 5f;
            _simRenderer.SweepLevel = _simRenderer.SweepLevelB = 5f;
            _simRenderer.CandelabraLevel = _simRenderer.CandelabraLevelB = 5f;
            _simRenderer.BazookaLevel = 5f;
            _simRenderer.HelixLevel = 5f;
            _simRenderer.DovesLevel = 5f;
            _simRenderer.PeacockLevel = 5f;
            _simRenderer.SpoutLevel = 5f;
            _simRenderer.WaveLevel = 5f;
            _simRenderer.ShowRings = true;
            return;
        }

        // Activate only the selected element.
        switch (_simElements[_simSelectedElementIndex].Name)
        {
            // Lights only the features that have an A/B pair; Bazooka, Helix, Doves, Peacock,
            // Spout and Wave stay at 0.
            case "All Groups (A+B)":
                _simRenderer.Ring1Level = _simRenderer.Ring1LevelB = 5f;
                _simRenderer.Ring3Level = _simRenderer.Ring3LevelB = 5f;
                _simRenderer.Ring4Level = _simRenderer.Ring4LevelB = 5f;
                _simRenderer.Ring5Level = _simRenderer.Ring5LevelB = 5f;
                _simRenderer.SweepLevel = _simRenderer.SweepLevelB = 5f;
                _simRenderer.CandelabraLevel = _simRenderer.CandelabraLevelB = 5f;
                _simRenderer.ShowRings = true;
                break;
            case "Ring 1":
                _simRenderer.Ring1Level = _simRenderer.Ring1LevelB = 5f;
                _simRenderer.ShowRings = true;
                break;
            case "Ring 3":
                _simRenderer.Ring3Level = _simRenderer.Ring3LevelB = 5f;
                _simRenderer.ShowRings = true;
                break;
            case "Ring 4":
                _simRenderer.Ring4Level = _simRenderer.Ring4LevelB = 5f;
                _simRenderer.ShowRings = true;
                break;
            case "Ring 5":
                _simRenderer.Ring5Level = _simRenderer.Ring5LevelB = 5f;
                _simRenderer.ShowRings = true;
                break;
            case "Sweep":
                _simRenderer.SweepLevel = _simRenderer.SweepLevelB = 5f;
                break;
            case "Candelabra":
                _simRenderer.CandelabraLevel = _simRenderer.CandelabraLevelB = 5f;
                break;
            case "Bazooka":
                _simRenderer.BazookaLevel = 5f;
                break;
            case "Helix":
                _simRenderer.HelixLevel = 5f;
                break;
            case "Doves":
                _simRenderer.DovesLevel = 5f;
                break;
            case "Peacock":
                _simRenderer.PeacockLevel = 5f;
                break;
            case "Spout":
                _simRenderer.SpoutLevel = 5f;
                break;
            case "Wave":
                _simRenderer.WaveLevel = 5f;
                break;
        }
    }

    private void SimulatorSurface_UnloadContent(object sender, DrawingSurfaceEventArgs e)
        => _simRenderer.UnloadContent();

    private void ToggleSimulatorDiagnosticMode()
    {
        // Whether this call enters diagnostics is decided by whether an undocked window exists,
        // not by the current value of `_simDiagnosticMode`.
        bool enteringDiagnostic = _simulatorUndockWindow == null;
        if (enteringDiagnostic)
        {
            // Undocks at the saved size and then persists the layout.
            UndockSimulator(_simulatorLayoutSettings.UndockedWidth, _simulatorLayoutSettings.UndockedHeight);
            SaveSimulatorLayout();
        }
        else
        {
            // In this branch the window already exists, so it is only brought to the front before
            // the mode flips.
            _simulatorUndockWindow!.Activate();
        }

        _simDiagnosticMode = !_simDiagnosticMode;
        // Both branches leave `_simulatorUndockWindow` set at this point, so the title is set on
        // it directly.
        _simulatorUndockWindow!.Title = _simDiagnosticMode ? "Simulator Diagnostics" : "Simulator";

        if (enteringDiagnostic)
        {
            // Apply the visuals once the freshly undocked window has had a chance to lay out.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(ApplySimulatorDiagnosticModeVisuals));
        }
        else
        {
            // The existing window is already laid out, so the visuals are applied immediately.
            ApplySimulatorDiagnosticModeVisuals();
        }
    }

    private void ApplySimulatorDiagnosticModeVisuals()
    {
        // Leaving diagnostics only collapses the overlay and closes the dialog. The overlay
        // children stay in place and are reused on the next entry.
        SimulatorDiagnosticOverlay.Visibility = _simDiagnosticMode ? Visibility.Visible : Visibility.Collapsed;
        if (_simDiagnosticMode)
        {
            EnsureSimulatorDiagnosticOverlayBuilt();
            RefreshSimulatorDiagnosticOverlayPositions();
            OpenSimulatorDiagnosticsDialog();
        }
        else
        {
            CloseSimulatorDiagnosticsDialog();
        }
    }

    private void EnsureSimulatorDiagnosticOverlayBuilt()
    {
        // Any existing child counts as "already built", so the overlay elements are created once
        // for the overlay's lifetime.
        if (SimulatorDiagnosticOverlay.Children.Count > 0)
            return;

        // Lime Line/Rect/TextBlock per module, positioned from GpuParticleRenderer.PositionOffsetX[i].
        for (int i = 0; i < _simDiagLines.Length; i++)
        {
            // In a C# `for` loop, every lambda shares the same `i`. Copying it makes each handle's
            // lambda report its own module rather than the final loop value.
            int index = i;
            // The line is a height of 915 to match the handles. Its X coordinates are set later by
            // `RefreshSimulatorDiagnosticOverlayPositions`.
            var line = new Line
            {
                Y1 = 0,
                Y2 = 915,
                Stroke = Brushes.Lime,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = false,
            };
            _simDiagLines[i] = line;
            SimulatorDiagnosticOverlay.Children.Add(line);

            var label = new TextBlock
            {
                Text = $"Module {i + 1}",
                Foreground = Brushes.Lime,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(WpfColor.FromArgb(160, 0, 0, 0)),
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = false,
            };
            Canvas.SetTop(label, 8);
            _simDiagLabels[i] = label;
            SimulatorDiagnosticOverlay.Children.Add(label);

            // This is a 14-pixel-wide hit target; the refresh step centres it on the line. A
            // transparent fill still receives mouse input in WPF, whereas lines and labels here
            // have hit testing off so that clicks fall through to the handle.
            var handle = new Rectangle
            {
                Width = 14,
                Height = 915,
                Fill = Brushes.Transparent,
                Cursor = Cursors.SizeWE,
            };
            Canvas.SetTop(handle, 0);
            // Captures the copied `index`, so the drag code knows which module's offset to change.
            handle.MouseLeftButtonDown += (_, e) => BeginDragSimulatorDiagnosticLine(index, e);
            _simDiagHandles[i] = handle;
            SimulatorDiagnosticOverlay.Children.Add(handle);
        }

        // Orange full-width line with a drag handle for scaling.
        _simScaleLine = new Line
        {
            X1 = 0,
            X2 = SimCanvasWidth,
            Stroke = Brushes.Orange,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 6, 3 },
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // Created hidden, and only its horizontal extent is set here.
        SimulatorDiagnosticOverlay.Children.Add(_simScaleLine);

        _simScaleLabel = new TextBlock
        {
            Foreground = Brushes.Orange,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(WpfColor.FromArgb(160, 0, 0, 0)),
            Padding = new Thickness(4, 1, 4, 1),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        Canvas.SetLeft(_simScaleLabel, 8);
        SimulatorDiagnosticOverlay.Children.Add(_simScaleLabel);

        _simScaleHandle = new Rectangle
        {
            Width = SimCanvasWidth,
            Height = 14,
            Fill = Brushes.Transparent,
            Cursor = Cursors.SizeNS,
            Visibility = Visibility.Collapsed,
        };
        Canvas.SetLeft(_simScaleHandle, 0);
        // The scale handle starts its own drag through `BeginDragSimScaleLine`, separate from the
        // module-line drag state.
        _simScaleHandle.MouseLeftButtonDown += BeginDragSimScaleLine;
        SimulatorDiagnosticOverlay.Children.Add(_simScaleHandle);

        // Cyan full-height line with a drag handle for the global horizontal position.
        _simPositionLine = new Line
        {
            Y1 = 0,
            Y2 = 915,
            Stroke = Brushes.Cyan,
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 2, 2 },
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        SimulatorDiagnosticOverlay.Children.Add(_simPositionLine);

        _simPositionLabel = new TextBlock
        {
            Foreground = Brushes.Cyan,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(WpfColor.FromArgb(160, 0, 0, 0)),
            Padding = new Thickness(4, 1, 4, 1),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
        };
        // Placed at a top of 30 so it sits below the module labels, which are at a top of 8.
        Canvas.SetTop(_simPositionLabel, 30);
        SimulatorDiagnosticOverlay.Children.Add(_simPositionLabel);

        _simPositionHandle = new Rectangle
        {
            Width = 14,
            Height = 915,
            Fill = Brushes.Transparent,
            Cursor = Cursors.SizeWE,
            Visibility = Visibility.Collapsed,
        };
        Canvas.SetTop(_simPositionHandle, 0);
        // Like the scale handle, this one starts hidden and has its own drag handler.
        _simPositionHandle.MouseLeftButtonDown += BeginDragSimPositionLine;
        SimulatorDiagnosticOverlay.Children.Add(_simPositionHandle);
    }

    private void RefreshSimulatorDiagnosticOverlayPositions()
    {
        // Every module line is measured from the same base. For example, with `SimPanRangeX` 100,
        // `CenterXOffset` 20 and a module offset of -50, the line sits at x 70, its label at 74
        // and its handle at 63.
        double baseLeft = SimPanRangeX + _simRenderer.CenterXOffset;
        // Assumes `PositionOffsetX` has at least as many entries as `_simDiagLines`.
        for (int i = 0; i < _simDiagLines.Length; i++)
        {
            double left = baseLeft + _simRenderer.PositionOffsetX[i];
            _simDiagLines[i].X1 = left;
            _simDiagLines[i].X2 = left;
            Canvas.SetLeft(_simDiagLabels[i], left + 4);
            Canvas.SetLeft(_simDiagHandles[i], left - 7);
        }
    }

    private void BeginDragSimulatorDiagnosticLine(int index, MouseButtonEventArgs e)
    {
        // Records the mouse position and the offset at the start of the drag. Later moves then
        // compute the offset from the total displacement, not from accumulated small steps.
        _simDiagDragIndex = index;
        _simDiagDragStartMouse = e.GetPosition(SimulatorDiagnosticOverlay);
        _simDiagDragStartOffset = _simRenderer.PositionOffsetX[index];
        var handle = _simDiagHandles[index];
        // Mouse capture keeps move and release events coming even when the pointer leaves the
        // narrow handle. The handlers are attached per drag and removed when the drag ends.
        handle.CaptureMouse();
        handle.MouseMove += SimulatorDiagnosticHandle_MouseMove;
        handle.MouseLeftButtonUp += SimulatorDiagnosticHandle_MouseUp;
        handle.LostMouseCapture += SimulatorDiagnosticHandle_LostMouseCapture;
        e.Handled = true;
    }

    private void SimulatorDiagnosticHandle_MouseMove(object sender, MouseEventArgs e)
    {
        // Ignores moves that arrive when no drag is active.
        if (_simDiagDragIndex < 0)
            return;
        // Overlay pixels map one-to-one onto offset units. For example, a drag starting at x 200
        // with offset 10 that reaches x 235 gives a dx of 35 and a new offset of 45.
        double dx = e.GetPosition(SimulatorDiagnosticOverlay).X - _simDiagDragStartMouse.X;
        float newOffset = _simDiagDragStartOffset + (float)dx;
        _simRenderer.PositionOffsetX[_simDiagDragIndex] = newOffset;
        // All lines are redrawn, and the dialog display is updated only if the dialog is open.
        RefreshSimulatorDiagnosticOverlayPositions();
        _simDiagnosticsDialog?.SetModuleOffsetDisplay(_simDiagDragIndex, newOffset);
    }

    private void SimulatorDiagnosticHandle_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // A release with no active drag does nothing, so a duplicate mouse-up cannot save twice or
        // index the arrays with -1.
        if (_simDiagDragIndex < 0)
            return;
        var handle = _simDiagHandles[_simDiagDragIndex];
        handle.LostMouseCapture -= SimulatorDiagnosticHandle_LostMouseCapture;
        handle.ReleaseMouseCapture();
        handle.MouseMove -= SimulatorDiagnosticHandle_MouseMove;
        handle.MouseLeftButtonUp -= SimulatorDiagnosticHandle_MouseUp;
        _simDiagDragIndex = -1;
        // Calibration is saved once per drag, on release, not on every mouse move.
        SaveSimulatorCalibration();
    }

    private void SimulatorDiagnosticHandle_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_simDiagDragIndex < 0)
            return;
        var handle = _simDiagHandles[_simDiagDragIndex];
        handle.MouseMove -= SimulatorDiagnosticHandle_MouseMove;
        handle.MouseLeftButtonUp -= SimulatorDiagnosticHandle_MouseUp;
        handle.LostMouseCapture -= SimulatorDiagnosticHandle_LostMouseCapture;
        _simDiagDragIndex = -1;
        SaveSimulatorCalibration();
    }

    private void SaveSimulatorCalibration()
    {
        // Copies the renderer's current values into the settings object before writing it, so any
        // offsets changed by dragging are included.
        _simCalibrationSettings.CaptureFrom(_simRenderer);
        _simCalibrationSettings.Save();
    }
}
