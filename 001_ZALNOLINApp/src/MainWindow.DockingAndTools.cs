/*
 * Manages the main window's layout and tool actions. The simulator and color-controls panels can
 * sit docked or move into floating owned windows, the dock bar moves to the edge nearest where it
 * is dropped, and the simulator zooms and pans; each change is stored in _simulatorLayoutSettings
 * and saved through SaveSimulatorLayout. Tools actions open retime modes, step through
 * water-staircase cleanup with undo records, and compile the show to CTL text to view or write.
 * Playback swaps the editable grid and waveform for native controls while audio plays and a
 * per-frame handler runs. Columns are tenths of a second throughout, so column 125 is 12.5
 * seconds.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.Core.Editing;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    #region Simulator side, zoom/pan, undock

    /// <summary>
    /// Stores the simulator column's share of the two columns' combined width after a drag. It does
    /// not resize anything itself. For example, a 500 px simulator column out of 2000 px gives
    /// 0.25, while 300 of 2000 (0.15) is raised to the 0.2 minimum.
    /// </summary>
    private void SimulatorSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        var simulatorColumn = _simulatorSide == Persistence.SimulatorSide.Right ? RightColumnDef : LeftColumnDef;
        var totalWidth = LeftColumnDef.ActualWidth + RightColumnDef.ActualWidth;
        // A zero total means layout has not measured the columns yet, so the old fraction is kept
        // and only the save runs.
        if (totalWidth > 0)
        {
            _simulatorWidthFraction = Math.Clamp(simulatorColumn.ActualWidth / totalWidth, 0.2, 0.6);
        }
        SaveSimulatorLayout();
    }

    /// <summary>
    /// Same idea vertically: the simulator row's share of the simulator and palette rows, kept
    /// between 0.1 and 0.9. RedockSimulator later reads this value to rebuild the star heights.
    /// </summary>
    private void SimulatorPaletteSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        var totalHeight = SimulatorRowDef.ActualHeight + PaletteControlsRowDef.ActualHeight;
        if (totalHeight > 0)
        {
            _simulatorLayoutSettings.SimulatorHeightFraction = Math.Clamp(
                SimulatorRowDef.ActualHeight / totalHeight, 0.1, 0.9);
        }
        SaveSimulatorLayout();
    }

    private void SimulatorSideDockButton_Click(object sender, RoutedEventArgs e)
    {
        // Flips between the left and right sides. SaveSimulatorLayout then writes _simulatorSide,
        // which ApplySimulatorSide is expected to have updated.
        ApplySimulatorSide(_simulatorSide == Persistence.SimulatorSide.Right ? Persistence.SimulatorSide.Left : Persistence.SimulatorSide.Right);
        SaveSimulatorLayout();
    }

    private void SimZoomInButton_Click(object sender, RoutedEventArgs e)
    {
        // Multiplies the current scale by the step, capped to the 1x–4x range. Both axes always
        // get the same value, so the view zooms without stretching, and the scale is stored so it
        // is saved with the layout.
        var scale = Math.Clamp(SimZoomTransform.ScaleX * SimZoomStep, 1.0, 4.0);
        SimZoomTransform.ScaleX = scale;
        SimZoomTransform.ScaleY = scale;
        _simulatorLayoutSettings.SimZoomScale = scale;
        SaveSimulatorLayout();
    }

    private void SimZoomOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Mirror of zoom-in: divides by the step with the same 1x–4x bounds, so zooming out never
        // goes below the unscaled view.
        var scale = Math.Clamp(SimZoomTransform.ScaleX / SimZoomStep, 1.0, 4.0);
        SimZoomTransform.ScaleX = scale;
        SimZoomTransform.ScaleY = scale;
        _simulatorLayoutSettings.SimZoomScale = scale;
        SaveSimulatorLayout();
    }

    private void SimPanUpButton_Click(object sender, RoutedEventArgs e) => NudgeSimPan(0, -75);
    private void SimPanDownButton_Click(object sender, RoutedEventArgs e) => NudgeSimPan(0, SimPanStep);
    private void SimPanLeftButton_Click(object sender, RoutedEventArgs e) => NudgeSimPan(-75, 0);
    private void SimPanRightButton_Click(object sender, RoutedEventArgs e) => NudgeSimPan(SimPanStep, 0);

    /// <summary>
    /// Moves the pan transform by the given offset, clamps each axis to its own lower and upper
    /// limit, and saves the clamped result rather than the requested one. Repeated nudges past an
    /// edge therefore leave the saved pan unchanged.
    /// </summary>
    private void NudgeSimPan(double deltaX, double deltaY)
    {
        SimPanTransform.X = Math.Clamp(SimPanTransform.X + deltaX, -1300, SimPanRangeX);
        SimPanTransform.Y = Math.Clamp(SimPanTransform.Y + deltaY, -457.5, SimPanRangeY);
        _simulatorLayoutSettings.SimPanX = SimPanTransform.X;
        _simulatorLayoutSettings.SimPanY = SimPanTransform.Y;
        SaveSimulatorLayout();
    }

    private void SimulatorUndockButton_Click(object sender, RoutedEventArgs e)
    {
        // The one button both undocks and docks. While a floating window exists, closing it
        // triggers that window's Closed handler, which performs the redock.
        if (_simulatorUndockWindow is null)
        {
            UndockSimulator(_simulatorLayoutSettings.UndockedWidth, _simulatorLayoutSettings.UndockedHeight);
            SaveSimulatorLayout();
        }
        else
        {
            _simulatorUndockWindow.Close();
        }
    }

    /// <summary>
    /// Moves SimulatorHost out of its grid into a new owned window. It must leave
    /// SimulatorPaletteHost first because a WPF element can have only one parent. The row's
    /// MinHeight is saved before being zeroed so RedockSimulator can restore it; the simulator and
    /// splitter rows collapse to zero height.
    /// </summary>
    private void UndockSimulator(double width, double height)
    {
        SimulatorPaletteHost.Children.Remove(SimulatorHost);
        _simulatorRowMinHeightBeforeUndock = SimulatorRowDef.MinHeight;
        SimulatorRowDef.Height = new GridLength(0);
        SimulatorRowDef.MinHeight = 0;
        SimulatorPaletteSplitterRowDef.Height = new GridLength(0);
        SimulatorUndockButton.ToolTip = "Dock";

        var window = new Window
        {
            Title = "Simulator",
            Owner = this,
            Content = SimulatorHost,
            Width = width,
            Height = height,
            MinWidth = 400,
            MinHeight = 200,
            ResizeMode = ResizeMode.CanResizeWithGrip,
        };
        // Every resize is saved right away, so the next undock (which reads
        // UndockedWidth/UndockedHeight) reopens at the last size.
        window.SizeChanged += (_, e) =>
        {
            _simulatorLayoutSettings.UndockedWidth = e.NewSize.Width;
            _simulatorLayoutSettings.UndockedHeight = e.NewSize.Height;
            SaveSimulatorLayout();
        };
        // Restores the stored position under the "Simulator" key. Deactivation and closing store
        // it again, each time through a freshly loaded settings object.
        Persistence.WindowPositionSettings.Load().ApplyTo(window, "Simulator");
        window.Deactivated += (_, _) => Persistence.WindowPositionSettings.Load().Remember(window, "Simulator");
        // Closing runs before Closed, so the final size and position are saved while the window
        // still has them; Closed then hands the content back.
        window.Closing += (_, _) =>
        {
            _simulatorLayoutSettings.UndockedWidth = window.Width;
            _simulatorLayoutSettings.UndockedHeight = window.Height;
            SaveSimulatorLayout();
            Persistence.WindowPositionSettings.Load().Remember(window, "Simulator");
        };
        window.Closed += (_, _) => RedockSimulator();
        window.PreviewKeyDown += (_, e) =>
        {
            // F11 toggles Diagnostic mode and Escape ends a running sim recording, also while
            // keyboard focus is on the undocked Simulator window.
            if (e.Key == Key.F11)
            {
                ToggleSimulatorDiagnosticMode();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _simRecorder is not null)
            {
                StopSimulatorRecording(saveRecording: true);
                e.Handled = true;
            }
        };
        // The field is set before Show and before the state updates, so SaveSimulatorLayout and
        // the column/zoom-pan visibility updates treat the simulator as undocked.
        _simulatorUndockWindow = window;
        window.Show();
        SyncFloatingWindowsWithStartScreen();
        UpdateSimulatorColumnState();
        UpdateSimZoomPanControlsVisibility();
    }

    /// <summary>
    /// Called only from the floating window's Closed event. The null check makes a second call do
    /// nothing.
    /// </summary>
    private void RedockSimulator()
    {
        if (_simulatorUndockWindow is null)
        {
            return;
        }

        // The window's Content is cleared first so SimulatorHost has no parent and can be added
        // back to SimulatorPaletteHost further down. Nulling the field before SaveSimulatorLayout
        // makes IsUndocked save as false.
        _simulatorUndockWindow.Content = null;
        _simulatorUndockWindow = null;
        // Diagnostic mode is turned off whenever the simulator comes back in, hiding its overlay
        // and closing its dialog.
        if (_simDiagnosticMode)
        {
            _simDiagnosticMode = false;
            SimulatorDiagnosticOverlay.Visibility = Visibility.Collapsed;
            CloseSimulatorDiagnosticsDialog();
        }
        SimulatorUndockButton.ToolTip = "Undock";

        // Undoes UndockSimulator's forced RowDefinition changes.
        var fraction = Math.Clamp(_simulatorLayoutSettings.SimulatorHeightFraction, 0.1, 0.9);
        // The saved fraction becomes a pair of star heights. For example, 0.3 gives the simulator
        // 0.3* and the palette 0.7*, so the two rows split the space 30/70.
        SimulatorRowDef.Height = new GridLength(fraction, GridUnitType.Star);
        PaletteControlsRowDef.Height = new GridLength(1 - fraction, GridUnitType.Star);
        SimulatorRowDef.MinHeight = _simulatorRowMinHeightBeforeUndock;
        SimulatorPaletteSplitterRowDef.Height = GridLength.Auto;
        Grid.SetRow(SimulatorHost, 0);
        SimulatorPaletteHost.Children.Add(SimulatorHost);
        UpdateSimulatorColumnState();
        UpdateSimZoomPanControlsVisibility();
        SaveSimulatorLayout();
    }

    /// <summary>
    /// Copies the side, width fraction and docked state into the settings object before saving, so
    /// every caller saves the current values even if it only changed a zoom, pan or size field.
    /// </summary>
    private void SaveSimulatorLayout()
    {
        _simulatorLayoutSettings.Side = _simulatorSide;
        _simulatorLayoutSettings.SimulatorWidthFraction = _simulatorWidthFraction;
        _simulatorLayoutSettings.IsUndocked = _simulatorUndockWindow is not null;
        _simulatorLayoutSettings.Save();
    }

    /// <summary>
    /// Same toggle pattern as the simulator button: closing the floating window leads to
    /// RedockColorControls through its Closed handler.
    /// </summary>
    private void ColorControlsUndockButton_Click(object sender, RoutedEventArgs e)
    {
        if (_colorControlsUndockWindow is null)
        {
            UndockColorControls();
        }
        else
        {
            _colorControlsUndockWindow.Close();
        }
    }

    private void UndockColorControls()
    {
        // With no saved size, the window opens at the panel's current rendered size, plus 50 px of
        // width.
        var width = _simulatorLayoutSettings.ColorControlsUndockedWidth ?? PaletteControlsHost.ActualWidth + 50;
        var height = _simulatorLayoutSettings.ColorControlsUndockedHeight ?? PaletteControlsHost.ActualHeight;

        // Detach the color-controls panel from whichever parent it actually has now, and
        // remember a ContentControl parent so RedockColorControls can put it back there.
        if (PaletteControlsHost.Parent is ContentControl homeContentControl)
        {
            _paletteControlsHome = homeContentControl;
            homeContentControl.Content = null;
        }
        else if (PaletteControlsHost.Parent is Panel homePanel)
        {
            homePanel.Children.Remove(PaletteControlsHost);
        }
        // NaN is WPF's automatic width, and with Stretch the panel fills the floating window
        // instead of keeping its docked fixed width.
        PaletteControlsHost.Width = double.NaN;
        PaletteControlsHost.HorizontalAlignment = HorizontalAlignment.Stretch;
        ColorControlsUndockButton.ToolTip = "Dock";

        var window = new Window
        {
            Title = "Color Controls",
            Owner = this,
            Content = PaletteControlsHost,
            Width = width,
            Height = height,
            MinHeight = 200,
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
        };
        // As with the simulator window, the size is saved on every resize and again when closing,
        // under the separate ColorControlsUndocked settings and the "ColorControls" position key.
        window.SizeChanged += (_, e) =>
        {
            _simulatorLayoutSettings.ColorControlsUndockedWidth = e.NewSize.Width;
            _simulatorLayoutSettings.ColorControlsUndockedHeight = e.NewSize.Height;
            SaveSimulatorLayout();
        };
        Persistence.WindowPositionSettings.Load().ApplyTo(window, "ColorControls");
        window.Deactivated += (_, _) => Persistence.WindowPositionSettings.Load().Remember(window, "ColorControls");
        window.Closing += (_, _) =>
        {
            _simulatorLayoutSettings.ColorControlsUndockedWidth = window.Width;
            _simulatorLayoutSettings.ColorControlsUndockedHeight = window.Height;
            SaveSimulatorLayout();
            Persistence.WindowPositionSettings.Load().Remember(window, "ColorControls");
        };
        window.Closed += (_, _) => RedockColorControls();
        _colorControlsUndockWindow = window;
        window.Show();
        SyncFloatingWindowsWithStartScreen();
        UpdateSimulatorColumnState();
    }

    private void RedockColorControls()
    {
        if (_colorControlsUndockWindow is null)
        {
            return;
        }

        // Content is cleared so the panel is free to be given to its docked parent below.
        _colorControlsUndockWindow.Content = null;
        _colorControlsUndockWindow = null;
        ColorControlsUndockButton.ToolTip = "Undock";
        // Docking puts back a fixed width and centered alignment, replacing the automatic stretch
        // set while floating.
        PaletteControlsHost.Width = 398.52;
        PaletteControlsHost.HorizontalAlignment = HorizontalAlignment.Center;
        // Clears any Grid.Row value so a ContentControl home does not carry a stale row. The
        // fallback path sets row 2 again explicitly.
        PaletteControlsHost.ClearValue(Grid.RowProperty);

        if (_paletteControlsHome is not null)
        {
            _paletteControlsHome.Content = PaletteControlsHost;
        }
        else
        {
            Grid.SetRow(PaletteControlsHost, 2);
            SimulatorPaletteHost.Children.Add(PaletteControlsHost);
        }

        UpdateSimulatorColumnState();
    }

    /// <summary>
    /// Capturing the mouse makes the button-up event reach the grip even when the drag ends outside
    /// it.
    /// </summary>
    private void DockBarGrip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _isDraggingDock = true;
        ((UIElement)sender).CaptureMouse();
        e.Handled = true;
    }

    private void DockBarGrip_MouseMove(object sender, MouseEventArgs e)
    {
        // No live snapping while dragging — the bar only moves to a new side when you let go
        // (see DockBarGrip_MouseLeftButtonUp).
    }

    /// <summary>
    /// On release, the bar goes to whichever edge of TimelineArea is nearest the cursor.
    /// </summary>
    private void DockBarGrip_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDraggingDock)
        {
            return;
        }

        _isDraggingDock = false;
        ((UIElement)sender).ReleaseMouseCapture();

        var cursor = e.GetPosition(TimelineArea);
        var areaWidth = TimelineArea.ActualWidth;
        var areaHeight = TimelineArea.ActualHeight;
        // A timeline area with no size cannot say which edge is nearest, so the drop is ignored
        // and nothing is saved.
        if (areaWidth <= 0 || areaHeight <= 0)
        {
            return;
        }

        var distLeft = cursor.X;
        var distRight = areaWidth - cursor.X;
        var distTop = cursor.Y;
        var distBottom = areaHeight - cursor.Y;
        // Ties go to left, then right, then top, then bottom, following the order of the
        // comparisons. For example, in a 1000×600 area a drop at (900, 300) gives distances 900,
        // 100, 300 and 300, so the bar goes Right.
        var nearest = Math.Min(Math.Min(distLeft, distRight), Math.Min(distTop, distBottom));

        var newSide = nearest == distLeft ? Persistence.DockBarSide.Left
            : nearest == distRight ? Persistence.DockBarSide.Right
            : nearest == distTop ? Persistence.DockBarSide.Top
            : Persistence.DockBarSide.Bottom;

        if (newSide != _dockSide)
        {
            ApplyDockSide(newSide);
            // Layout is forced before the scroll range is recomputed, so UpdateScrollBarRange
            // reads sizes for the new dock position.
            UpdateLayout();
            UpdateScrollBarRange();
        }

        // The side is saved even when it did not change, beside the hidden icons.
        var settings = Persistence.DockBarSettings.Load();
        settings.Side = newSide;
        settings.Save();
    }


    /// <summary>The window-level dock bar's Play/Pause button.</summary>
    private void DockPlayButton_Click(object sender, RoutedEventArgs e) => TogglePlayback();
    #endregion

    #region Tools menu

    private void ToolsDockButton_Click(object sender, RoutedEventArgs e)
    {
        // The popup opens on the side away from the dock bar, so it is not placed over the bar.
        ToolsPopup.Placement = PlacementAwayFromDock();
        ToolsPopup.IsOpen = true;
    }

    /// <summary>Opens rearrange mode on the grid with the Sweeps scope.</summary>
    private void ToolsRearrange_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
        _grid.OpenRearrangeMode(RetimeScope.All);
    }

    /// <summary>Same as <see cref="ToolsRearrange_Click"/> but with the Music scope.</summary>
    private void ToolsRetimeMusic_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
        _grid.OpenRearrangeMode(RetimeScope.Water);
    }

    /// <summary>Same as <see cref="ToolsRearrange_Click"/> but with the Light scope.</summary>
    private void ToolsRetimeLights_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
        _grid.OpenRearrangeMode(RetimeScope.Lights);
    }

    /// <summary>Tools > Clean Up Water Steps... — scans the grid for multi-column water
    /// staircases (see <c>WaterStaircaseCleanup.FindNext</c>) and offers to clean each one up,
    /// one at a time with a prompt.</summary>
    private void ToolsCleanUp_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
        RunWaterStaircaseCleanup();
    }

    /// <summary>
    /// Loops over FindNext, each search starting from the last match's row and end column. Declined
    /// matches are passed over that way too. Only the matches the user accepts are changed.
    /// </summary>
    private void RunWaterStaircaseCleanup()
    {
        if (_show is null)
        {
            return;
        }

        string? fromRow = null;
        int fromCol = 0;
        var applied = 0;
        var found = false;
        var bulkMode = false;
        while (true)
        {
            // fromRow starts as null with column 0, which is the start of the search.
            var match = WaterStaircaseCleanup.FindNext(_show, fromRow, fromCol);
            if (match is null)
            {
                break;
            }
            found = true;

            bool apply;
            // Once the user picks Clean All, every later match is applied without selecting it,
            // scrolling to it or prompting.
            if (bulkMode)
            {
                apply = true;
            }
            else
            {
                // The match is selected and scrolled into view before the modal dialog opens, so
                // the user can see the cells the prompt describes.
                _grid.SelectWaterRange(match.Value.RowLabel, match.Value.StartCol, match.Value.EndCol);
                ScrollGridColumnsIntoView(match.Value.StartCol, match.Value.EndCol);

                var direction = match.Value.Ascending ? "up" : "down";
                // The wording depends on direction: a rising staircase is replaced by an immediate
                // jump to the end level, and a falling one holds and then drops straight to it.
                var unrounding = match.Value.Ascending
                    ? $"jumps straight to level {match.Value.EndLevel}"
                    : $"holds until it drops straight to level {match.Value.EndLevel}";
                var dialog = new WaterStaircaseCleanupDialog
                {
                    Owner = this,
                    Message =
                        $"{match.Value.RowLabel}, {ColumnToTime(match.Value.StartCol)}–{ColumnToTime(match.Value.EndCol)}:\n" +
                        $"steps {direction} from level {match.Value.StartLevel} to level {match.Value.EndLevel} " +
                        "one column at a time — a leftover manual-animation pattern from the old system.\n\n" +
                        $"Clean it up so it {unrounding} instead?",
                };
                dialog.ShowDialog();

                // Stop ends the loop without touching this match. Earlier applied cleanups stay in
                // place and are still counted in the summary.
                if (dialog.Result == WaterStaircaseCleanupDialog.CleanupChoice.Stop)
                {
                    break;
                }
                if (dialog.Result == WaterStaircaseCleanupDialog.CleanupChoice.CleanAll)
                {
                    bulkMode = true;
                }

                // Only CleanUp or CleanAll apply the match. Any other result, such as skipping or
                // closing the dialog, leaves it unchanged and the search moves on.
                apply = dialog.Result == WaterStaircaseCleanupDialog.CleanupChoice.CleanUp
                    || dialog.Result == WaterStaircaseCleanupDialog.CleanupChoice.CleanAll;
            }

            if (apply)
            {
                // Each cleanup becomes its own history record, so it can be undone one at a time.
                // If History is null the change is applied with no record.
                var changes = WaterStaircaseCleanup.Apply(_show, match.Value);
                _grid.History?.Record("cleanup", $"Clean Up Water Steps • {match.Value.RowLabel}", changes);
                applied++;
                _grid.InvalidateVisual();
            }

            // The next search resumes from this match's row and end column, whether it was applied
            // or not.
            fromRow = match.Value.RowLabel;
            fromCol = match.Value.EndCol;
        }

        // A message appears when nothing was found, or when at least one cleanup was applied. If
        // matches were found but all were declined or stopped, it stays silent.
        if (!found)
        {
            System.Windows.MessageBox.Show(
                this,
                "No legacy water staircases found — nothing to clean up.",
                "Clean Up Water Steps",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else if (applied > 0)
        {
            // The plural suffix keeps the count readable: 1 gives "1 water staircase", 3 gives "3
            // water staircases".
            System.Windows.MessageBox.Show(
                this,
                $"Cleaned up {applied} water staircase{(applied == 1 ? "" : "s")}.",
                "Clean Up Water Steps",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>Scrolls the grid minimally so columns <paramref name="firstCol"/>–<paramref name="lastCol"/>
    /// are fully visible — only when at least part of the range is actually off-screen, so a
    /// match already inside the current viewport isn't needlessly jumped.</summary>
    private void ScrollGridColumnsIntoView(int firstCol, int lastCol)
    {
        var visibleCols = VisibleColumns();
        // Example: with 100 visible columns and the view starting at column 0, a match at columns
        // 250–260 is off-screen, so the view moves to 250 − 15 = 235. That leaves the match's
        // start at 15% in from the left edge, and the scroll bar is kept in step with it.
        if (firstCol < _viewport.ScrollColumn || lastCol > _viewport.ScrollColumn + visibleCols)
        {
            _viewport.ScrollColumn = Math.Max(0, firstCol - (visibleCols * 0.15));
            HorizontalScrollBar.Value = _viewport.ScrollColumn;
        }
    }

    /// <summary>Tools > View CTL… — compile the current show to .ctl text for controller
    /// version 4.0.3537 and show it read-only in a CtlViewerWindow.</summary>
    private void ViewCtl_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
        if (_show is null)
        {
            return;
        }
        // A protected show stops here, before anything is compiled.
        if (BlockIfProtected())
        {
            return;
        }

        var controllerVersion = "4.0.3537";
        // A null result from CompileCtlOrReport ends the action without opening a viewer.
        var ctl = CompileCtlOrReport(_show, controllerVersion);
        if (ctl is null)
        {
            return;
        }
        var audioFile = _show.AudioFile;
        // The suggested name comes from the audio file's base name, or "sequence" if there is no
        // audio file, plus ".ctl".
        var name = (!string.IsNullOrEmpty(audioFile)
            ? Path.GetFileNameWithoutExtension(audioFile)
            : "sequence") + ".ctl";

        new CtlViewerWindow(ctl, name) { Owner = this }.Show();
    }

    /// <summary>Tools > Export .ctl… — compiles the show like <see cref="ViewCtl_Click"/>, but
    /// writes next to the saved show file instead of opening a viewer (no-op + explanation if
    /// the show hasn't been saved yet — there's no folder to write into).</summary>
    private void ExportCtl_Click(object sender, RoutedEventArgs e)
    {
        ToolsPopup.IsOpen = false;
        if (_show is null)
        {
            return;
        }
        if (BlockIfProtected())
        {
            return;
        }

        // Exporting needs a saved show path, because the output goes into that file's folder.
        var showPath = _currentShowPath;
        if (showPath is null)
        {
            System.Windows.MessageBox.Show(
                this,
                "Save the show first so there's a folder to export the CTL file into.",
                "ZALNOLIN",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var controllerVersion = "4.0.3537";
        var ctl = CompileCtlOrReport(_show, controllerVersion);
        if (ctl is null)
        {
            return;
        }
        var audioFile = _show.AudioFile;
        // When there is no audio file, the show file's own base name is used, so a show at
        // "Shows/finale.zalnolin" with no audio exports "Shows/finale.ctl".
        var name = (!string.IsNullOrEmpty(audioFile)
            ? Path.GetFileNameWithoutExtension(audioFile)
            : Path.GetFileNameWithoutExtension(showPath)) + ".ctl";
        var outputPath = Path.Combine(Path.GetDirectoryName(showPath)!, name);
        try
        {
            // File.WriteAllText replaces any existing file of that name. Write failures are caught
            // and shown in a message box; success is reported only in the status bar.
            File.WriteAllText(outputPath, ctl);
            StatusText.Text = $"CTL exported to {outputPath}";
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(
                this,
                $"Could not export CTL file:\n\n{exception.Message}",
                "ZALNOLIN",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }
    #endregion

    #region Settings menu > Bluetooth audio warning

    private void UpdateBluetoothWarningVisibility()
    {
        // The panel follows whatever the default output is when this is called, so it changes only
        // when something calls it again, such as each time playback starts.
        BluetoothWarningPanel.Visibility = AudioOutputInfo.IsDefaultOutputBluetooth()
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
    #endregion

    #region Power-battery warning

    /// <summary>Warns when this computer appears to be running on battery, since Windows often
    /// throttles CPU/GPU performance on battery power. Informational only.</summary>
    private void WarnIfRunningOnBattery()
    {
        // Only an Offline power-line status shows the warning. Online and Unknown both return
        // quietly.
        if (SystemParameters.PowerLineStatus != PowerLineStatus.Offline)
        {
            return;
        }

        System.Windows.MessageBox.Show(
            this,
            "This computer appears to be running on battery power. Windows often throttles CPU/GPU performance on battery, which can greatly diminish ZALNOLIN's performance — especially the Simulator's real-time rendering. For the best experience, plug in before working on a show.",
            "Running on Battery Power",
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }
    #endregion

    #region Playback

    /// <summary>
    /// With forcePause true, the pause branch runs even when nothing is playing, restoring the
    /// editing controls and playhead. A null player makes the call do nothing.
    /// </summary>
    // startPlaying or togglePause false only ever pauses; fromPlayButton and startOnFallingBeat change nothing here.
    private void TogglePlayback(bool forcePause = false, bool startPlaying = true, bool fromPlayButton = false,
        bool startOnFallingBeat = false, bool togglePause = true)
    {
        if (_audioPlayer is null)
        {
            return;
        }

        if (forcePause || !startPlaying || !togglePause || _audioPlayer.IsPlaying)
        {
            // Pausing ends any running sim recording without saving it. The per-frame handler is
            // removed so it stops updating the view.
            StopSimulatorRecording(saveRecording: false);
            _audioPlayer.Pause();
            CompositionTarget.Rendering -= OnRenderingFrame;
            FlushPerfLog();
            DockPlayIcon.Source = new BitmapImage(new Uri("/Assets/play.png", UriKind.Relative));
            _grid.IsPlaying = false;
            _waveform.IsPlaying = _nativeWaveform.IsPlaying = false;
            // The editable grid and waveform go back into their hosts in place of the native
            // playback controls.
            GridHost.Child = _grid;
            WaveformHost.Child = _waveform;
            // The last displayed time is rounded to the nearest whole column. For example, 12.34 s
            // gives 123.4, which rounds to column 123.
            var snappedCol = Math.Round(_lastDisplayedPlayheadSeconds * 10);
            _grid.PlayheadColumn = snappedCol;
            _waveform.PlayheadColumn = snappedCol;
            // The next play resumes from where the playhead was left.
            _lastKnownPositionSeconds = _lastDisplayedPlayheadSeconds;
            _positionStopwatch.Restart();
            _grid.InvalidateVisual();
            _waveform.InvalidateVisual();
            StatusValueText.Text = "Editing";
            StatusValueText.Foreground = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));
        }
        else
        {
            // The Bluetooth panel is refreshed on every play, but the message box appears only the
            // first time a Bluetooth output is found, because _bluetoothWarningShown is set then.
            UpdateBluetoothWarningVisibility();
            if (!_bluetoothWarningShown && AudioOutputInfo.IsDefaultOutputBluetooth())
            {
                _bluetoothWarningShown = true;
                System.Windows.MessageBox.Show(
                    this,
                    "Your default audio output is a Bluetooth device.\n\nBluetooth audio has variable, often 100–200ms+ of latency, which can cause the fountain's choreography to drift out of sync with the audio at the fountain. For an accurate show, use a wired audio connection.",
                    "ZALNOLIN",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            // If the audio device cannot play, the error is shown and the method returns before
            // any playback state, handler or control swap is changed.
            try
            {
                _audioPlayer.Play();
            }
            catch (AudioOutputUnavailableException audioError)
            {
                System.Windows.MessageBox.Show(this, audioError.Message, "Audio Device Unavailable",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            _simWaveForcedOff = false;
            // The player's position is read after Play, so the stopwatch, the start column
            // (seconds × 10) and the scroll origin all start from the same moment.
            _lastKnownPositionSeconds = _audioPlayer.Position.TotalSeconds;
            _lastDisplayedPlayheadSeconds = _lastKnownPositionSeconds;
            _playStartColumn = _lastKnownPositionSeconds * 10;
            _positionStopwatch.Restart();
            _scrollModeOrigin = _viewport.ScrollColumn;
            _viewAreaLoopIndex = 0;
            StartPerfSession();
            // Adding the per-frame handler here, and removing it on pause, keeps it attached only
            // while playing.
            CompositionTarget.Rendering += OnRenderingFrame;
            DockPlayIcon.Source = new BitmapImage(new Uri("/Assets/pause.png", UriKind.Relative));
            _grid.IsPlaying = true;
            _waveform.IsPlaying = _nativeWaveform.IsPlaying = true;
            // Rearrange mode is closed before the native grid takes over the host.
            _grid.CloseRearrangeMode();
            // The native grid is given the current show, row visibility, collapsed sections and
            // groups, and sweeps view before its static buffer is cleared, so it redraws with the
            // current view state.
            _nativePlaybackGrid.Show = _show;
            _nativePlaybackGrid.VisibleRows = _grid.VisibleRows;
            _nativePlaybackGrid.CollapsedSections = _grid.CollapsedSections;
            _nativePlaybackGrid.CollapsedGroups = _grid.CollapsedGroups;
            _nativePlaybackGrid.SweepsView = _grid.SweepsView;
            _nativePlaybackGrid.InvalidateStaticBuffer();
            GridHost.Child = _nativePlaybackGrid;
            // The native waveform reuses the editable waveform's peaks and beat-marker setting.
            _nativeWaveform.Peaks = _waveform.Peaks;
            _nativeWaveform.Show = _show;
            _nativeWaveform.HideBeatMarkers = _waveform.HideBeatMarkers;
            WaveformHost.Child = _nativeWaveform;
            StatusValueText.Text = "Playing";
            StatusValueText.Foreground = new SolidColorBrush(Color.FromRgb(0x34, 0xD3, 0x99));
        }
    }

    /// <summary>
    /// Moves the playhead to a column and, if there is a player, seeks the audio to match.
    /// </summary>
    private void SeekToColumn(double col)
    {
        if (_show is null)
        {
            return;
        }

        // The column is clamped to 0 through TotalCols − 1. For example, with 600 columns a
        // request for 700 lands on 599, which seeks to 59.9 s.
        col = Math.Clamp(col, 0, _show.TotalCols - 1);
        _simWaveForcedOff = false;
        if (_audioPlayer is not null)
        {
            // The position is read back from the player after setting it, so the stored times use
            // whatever position the player actually accepted.
            _audioPlayer.Position = TimeSpan.FromSeconds(col / 10.0);
            _lastKnownPositionSeconds = _audioPlayer.Position.TotalSeconds;
            _lastDisplayedPlayheadSeconds = _lastKnownPositionSeconds;
            _positionStopwatch.Restart();
        }

        _grid.PlayheadColumn = col;
        _waveform.PlayheadColumn = col;

        var visibleCols = VisibleColumns();
        // The view scrolls only when the new column is outside the visible range, and then puts it
        // 15% in from the left edge, using the same rule as ScrollGridColumnsIntoView.
        if (col < _viewport.ScrollColumn || col > _viewport.ScrollColumn + visibleCols)
        {
            _viewport.ScrollColumn = Math.Max(0, col - (visibleCols * 0.15));
            HorizontalScrollBar.Value = _viewport.ScrollColumn;
        }

        _grid.InvalidateVisual();
        _waveform.InvalidateVisual();
    }
    #endregion
}
