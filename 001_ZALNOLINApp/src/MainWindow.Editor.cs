/*
 * Editor helpers of the main window whose callers survived without them: which palette card shows,
 * the simulator diagnostics refreshes and lighting preview, finishing a simulator recording, the
 * blank-range check of the lighting effects panels, the Idea Assist palette, the sweep preview
 * toggle, the W shortcut for a new wave block and the notes flag overlay field.
 */
using System.Windows;
using ZALNOLIN.App.Recording;
using ZALNOLIN.App.Rendering;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>Draws the show's note flags above the grid; given by the constructor (needs the viewport).</summary>
    private NotesFlagOverlay _notesFlagOverlay;

    /// <summary>
    /// Shows the palette card that fits the current state: the sweep cards while a sweep column is
    /// open, else the Advanced Sweeps card, else the Wave 2.0 card, else the chase card for a chase
    /// selection. Nothing shows without a show.
    /// </summary>
    private void RefreshChaseCardVisibility()
    {
        bool loaded = _show is not null;
        bool sweepCards = loaded && _sweepCardsCol is not null;
        SweepCardsHost.Visibility = sweepCards ? Visibility.Visible : Visibility.Collapsed;
        if (sweepCards) RefreshSweepCards();
        bool cardShown = RefreshAdvancedSweepsCard(loaded && !sweepCards);
        cardShown = RefreshWave2Card(loaded && !sweepCards && !cardShown) || cardShown;
        ChaseSequenceHost.Visibility = loaded && !sweepCards && !cardShown && _grid.GetChaseSelectionRange() != null
            ? Visibility.Visible : Visibility.Collapsed;
        RefreshChasePreviewButtonEnabled();
    }

    /// <summary>Puts the per-module guide lines back on the renderer's offsets while an element is selected.</summary>
    private void RefreshSimComponentLines()
    {
        if (SimulatorDiagnosticOverlay.Children.Count == 0 || _simElements == null || _simSelectedElementIndex < 0)
            return;
        RefreshSimulatorDiagnosticOverlayPositions();
    }

    /// <summary>Lights the selected element (or all of them) again in diagnostic mode, over any preview levels.</summary>
    private void RefreshWaterSignalHighlight() => ApplySimulatorDiagnosticLevelOverride();

    /// <summary>
    /// The show's lighting levels at the live signal column, one entry per row, kept as the drag-shot
    /// recording timeline until that is dropped. Null without a show.
    /// </summary>
    private Dictionary<string, int[]>? PreviewLightingForSimulator()
    {
        if (_show is null) return null;
        return _dragShotRecordingTimeline ??= ZALNOLIN.Core.Editing.ChaseEditing.TargetRows.ToDictionary(row => row,
            row => new[] { _show.LastWaterLevelAtOrBefore(row, _liveSignalShowCol) ?? 0 });
    }

    /// <summary>
    /// Applies a lighting timeline (levels by column) at a column to the simulator. A column past a
    /// row's end holds its last level; a missing row reads as 0.
    /// </summary>
    private void ApplyLightingPreviewToEditor(Dictionary<string, int[]> timeline, int col)
    {
        ApplyChaseLevelsToSimulator(row => timeline.TryGetValue(row, out var levels) && levels.Length > 0
            ? levels[Math.Clamp(col, 0, levels.Length - 1)] : 0, col);
    }

    /// <summary>Ends the video at the given time and releases the writer; throws when the file could not be written.</summary>
    private static void FinishSimulatorRecording(SimulatorVideoWriter recorder, long end)
    {
        try
        {
            recorder.Complete(end);
        }
        finally
        {
            recorder.Dispose();
        }
    }

    /// <summary>Runs after the video was finished off the UI thread: reports the saved file, or the
    /// failure, in the status bar.</summary>
    private void SimulatorRecordingFinished(SimulatorVideoWriter recorder, long end, Task done) =>
        Dispatcher.BeginInvoke(() => StatusValueText.Text = done.IsFaulted
            ? "Couldn't save the video: " + done.Exception!.GetBaseException().Message
            : "Saved video to " + System.IO.Path.GetFileName(recorder.Path));

    /// <summary>True when no lighting effect lies on the active fx row within the range (or there is no range).</summary>
    private bool IsLightingEffectsRangeBlank((int FirstCol, int LastCol)? range)
    {
        if (_show is null || range is not { } r) return true;
        for (int c = r.FirstCol; c <= r.LastCol; c++)
        {
            if (_show.GetCell(_activeFxRowLabel, c)?.LightingEffectsStart is not null) return false;
        }
        return true;
    }

    /// <summary>Adds a colour once: a blank hex is skipped, and so is a hex already in the list.</summary>
    private static void AddIdeaAssistColor(List<(string Name, string Hex)> colors, string? name, string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return;
        if (colors.Any(c => string.Equals(c.Hex, hex, StringComparison.OrdinalIgnoreCase))) return;
        colors.Add((name ?? hex, hex));
    }

    /// <summary>Stops a running sweep preview, else starts one for the card's block when it can apply.</summary>
    private void ToggleSweepPreview()
    {
        if (_sweepPreviewTimeline is not null)
        {
            StopSweepPreview();
            return;
        }
        if (EvaluateSweepsCard() is { CanApply: true } evaluation)
            StartSweepPreview(evaluation.Block);
    }

    /// <summary>Opens the Wave 2.0 card for the current selection as a new block, not an edit.</summary>
    private void OpenWaveBuilderForNewSelection()
    {
        if (BlockIfReadOnly() || !Wave2Enabled) return;
        _wave2Editing = null;
        _wave2StartFresh = true;
        _grid.SelectedWave2BlockId = null;
        RefreshChaseCardVisibility();
    }
}
