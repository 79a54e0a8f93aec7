/*
 * Manages the sweep blocks on the timeline grid: it builds the grid's sweep rows, applies undoable
 * block edits, drives the settings card that evaluates and commits a pending effect, plays a
 * single-block preview against the song, and feeds sampled valve states to the simulator. Every
 * edit goes through ApplySweepEdit, which snapshots the show before and after the edit for the
 * history and then rebuilds the grid. The card's pending evaluation (_sweepPendingEval) is
 * committed when the selection moves away or the card hides, and a running preview
 * (_sweepPreviewTimeline) takes over the simulator until it stops. Compiling the controller file
 * reports sweep and wave export failures instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    #region Advanced sweeps on the timeline grid

    private static bool AdvancedSweepsEnabled => true;

    /// <summary>
    /// Records which reveal flags were applied so RefreshChorusLineAccessIfChanged can compare
    /// against them, then rebuilds the grid rows and the chase card's visibility.
    /// </summary>
    private void ApplyChorusLineAccess()
    {
        _chorusLineAccessShown = AdvancedSweepsEnabled;
        _wave2AccessShown = Wave2Enabled;
        RefreshAdvancedSweepsGrid();
        RefreshChaseCardVisibility();
    }

    /// <summary>Only re-applies the access when one of the reveal flags has changed.</summary>
    private void RefreshChorusLineAccessIfChanged()
    {
        if (AdvancedSweepsEnabled != _chorusLineAccessShown || Wave2Enabled != _wave2AccessShown)
        {
            ApplyChorusLineAccess();
        }
    }

    private void RefreshAdvancedSweepsGrid()
    {
        // The wave rows are refreshed first, then the sweep rows; the grid height is recomputed
        // afterwards because the sweep data can change the row count.
        RefreshWave2Grid();

        var enabled = AdvancedSweepsEnabled;
        var data = enabled ? AdvancedSweepsView.Build(_show!, SweepCalibration.Assumed) : AdvancedSweepsView.Empty;
        _grid.SetAdvancedSweeps(enabled, data);
        _grid.Height = _grid.MaxRowCount * _viewport.RowHeight;
        // The native playback grid shares the same sweeps view, and its static buffer must be
        // invalidated or it keeps drawing the old blocks.
        _nativePlaybackGrid.SweepsView = _grid.SweepsView;
        _nativePlaybackGrid.InvalidateStaticBuffer();
    }

    /// <summary>
    /// Samples the sweep timeline - the single-block preview's while one runs, otherwise the show's at the
    /// playback position - and hands the resulting valve states to the simulator.
    /// </summary>
    private void ApplyAdvancedSweepsToSimulator()
    {
        var player = _audioPlayer;
        // While playing, the position is extrapolated from the last known position by the
        // stopwatch, scaled by the rate: 12.0 s plus 0.5 s elapsed at rate 2 gives 13.0 s.
        var seconds = player is not null && player.IsPlaying
            ? _lastKnownPositionSeconds + _positionStopwatch.Elapsed.TotalSeconds * player.PlaybackRate
            : _lastKnownPositionSeconds;

        // A running single-block preview takes precedence over the show and leaves the cached show
        // timeline untouched.
        if (_sweepPreviewTimeline is not null && SweepPreviewSeconds is { } previewSeconds)
        {
            _sweepPreviewTimeline.Sample(previewSeconds, _advancedSweepsStates);
            _chorusCutoffs.Apply(_advancedSweepsStates);
            _simRenderer.SetAdvancedSweepState(_advancedSweepsStates);
            return;
        }

        // A pinned wave preview only overrides the clock; the show's own sweep timeline is still
        // sampled below.
        if (_wave2PreviewTimeline is not null && Wave2PreviewSeconds is { } pinned)
        {
            seconds = pinned;
        }

        var show = _show;
        if (!AdvancedSweepsEnabled || show?.AdvancedSweeps is not { Blocks.Count: > 0 })
        {
            _advancedSweepsTimeline = null;
            _simRenderer.SetAdvancedSweepState(null);
            return;
        }

        // The timeline is cached across frames and rebuilt only when the signature of the blocks
        // and reset columns changes.
        var resetCols = AdvancedSweepsPlanner.ResetCols(show);
        var signature = AdvancedSweepsTimeline.Signature(show.AdvancedSweeps.Blocks, resetCols);
        if (_advancedSweepsTimeline is null || signature != _advancedSweepsTimelineSignature)
        {
            _advancedSweepsTimeline = new AdvancedSweepsTimeline(show.AdvancedSweeps.Blocks, SweepCalibration.Assumed, resetCols);
            _advancedSweepsTimelineSignature = signature;
        }

        // States are sampled into the shared buffer and the cutoffs are applied before the
        // renderer receives them, so the simulator never sees uncut states.
        _advancedSweepsTimeline.Sample(seconds, _advancedSweepsStates);
        _chorusCutoffs.Apply(_advancedSweepsStates);
        _simRenderer.SetAdvancedSweepState(_advancedSweepsStates);
    }

    private void WireAdvancedSweepsGrid()
    {
        // Deletes go through ApplySweepEdit so they are undoable, and a missing id is refused with
        // a message rather than recorded; afterwards the id is passed on so a card editing that
        // block closes.
        _grid.SweepBlockEditRequested += OpenSweepsCardForBlock;
        _grid.SweepBlockChangeRequested += HandleSweepBlockGridEdit;
        _grid.SweepBlockDeleteRequested += id =>
        {
            if (ApplySweepEdit("Delete sweep block", () =>
                AdvancedSweepsEditing.Delete(_show!, id)
                    ? new SweepEditResult(true, null, null, false, null)
                    : SweepEditResult.Refused("That block no longer exists.")))
            {
                AfterSweepBlocksChanged(id);
            }
        };
    }

    /// <summary>
    /// The edit delegate must change _show itself; the snapshots taken around it become the undo
    /// entry. A refused edit records nothing, only redraws the grid, and returns false.
    /// </summary>
    private bool ApplySweepEdit(string description, Func<SweepEditResult> edit)
    {
        if (_show is null || _history is null || !AdvancedSweepsEnabled || _currentShowIsReadOnly)
        {
            return false;
        }

        var before = AdvancedSweepsEditing.Snapshot(_show);
        var result = edit();
        if (!result.Ok)
        {
            _grid.InvalidateVisual();
            return false;
        }

        _history.RecordSweeps("sweeps", description, before, AdvancedSweepsEditing.Snapshot(_show), null);
        // The result's block becomes the selection, or the selection is cleared when the edit
        // produced no block, as a delete does.
        if (result.Block is { } changed)
        {
            _grid.SelectedSweepBlockId = changed.Id;
        }
        else
        {
            _grid.SelectedSweepBlockId = null;
        }
        RefreshAdvancedSweepsGrid();
        return true;
    }

    private bool IsPlaybackActive() => _audioPlayer?.IsPlaying == true;

    /// <summary>Keep the sweeps card and grid honest after an undo or redo landed.</summary>
    private void AfterUndoRedoForSweeps()
    {
        // Wave rows are brought up to date first, whether or not sweeps are enabled.
        AfterUndoRedoForWave2();
        if (!AdvancedSweepsEnabled)
        {
            return;
        }

        RefreshAdvancedSweepsGrid();
        // With no removed id, the card closes only if its block has vanished from the show.
        AfterSweepBlocksChanged(null);
    }

    /// <summary>
    /// A block changed or went away under the open card. Re-evaluate the card if the block it edits is
    /// still there, and close the card outright if it isn't.
    /// </summary>
    private void AfterSweepBlocksChanged(Guid? removedId)
    {
        if (_sweepCard is null || _sweepCard.Visibility != Visibility.Visible)
        {
            return;
        }

        var editing = _sweepCardEditing;
        // The comparison with false also treats a missing show or sweep list as the block being
        // gone, since the null-conditional chain then yields null.
        if (editing is not null
            && (editing.Id == removedId || _show?.AdvancedSweeps?.Blocks.All(b => b.Id != editing.Id) != false))
        {
            CloseSweepsCard();
            return;
        }

        EvaluateSweepsCard();
    }

    #endregion

    #region Sweep preview

    /// <summary>The clock the single-block preview is at, or null when no preview is running.</summary>
    private double? SweepPreviewSeconds
    {
        get
        {
            if (_sweepPreviewTimeline is not null)
            {
                // The preview clock is its start plus accumulated ticks, for example 4.8 s + 1.5 s
                // = 6.3 s; it is not read from the audio player.
                return _sweepPreviewStartSeconds + _sweepPreviewElapsed;
            }

            return null;
        }
    }

    /// <summary>
    /// Plays a block against the song together with the show's other sweep blocks, starting shortly before
    /// the block's first column and running until it and every block touching it have returned home.
    /// </summary>
    private void StartSweepPreview(AdvancedSweepBlock block)
    {
        if (_show is null)
        {
            return;
        }

        // Stopping first restores the audio position, so the capture below keeps the position from
        // before the first preview even when a preview is restarted.
        StopSweepPreview();
        var copy = block.Clone();
        // The block with the same id is left out of the others so the card's version stands in for
        // the stored one.
        var others = (_show.AdvancedSweeps?.Blocks ?? new List<AdvancedSweepBlock>())
            .Where(o => o.Id != copy.Id)
            .Select(o => o.Clone())
            .ToList();
        var timeline = new AdvancedSweepsTimeline(others.Append(copy).ToList(), SweepCalibration.Assumed, AdvancedSweepsPlanner.ResetCols(_show));

        // Columns are tenths of a second: column 50 starts at 5.0 s, and the preview begins 0.2 s
        // earlier, clamped at 0.
        var blockStart = copy.StartCol * 0.1;
        _sweepPreviewStartSeconds = Math.Max(0, blockStart - 0.2);
        var lastReturn = 0.0;
        foreach (var (planned, plan) in timeline.Planned)
        {
            // A block counts if it overlaps or ends in the column just before this one: with the
            // block at 50..80, a block at 30..49 counts, but one at 81..90 does not.
            var touches = planned.Id == copy.Id || (planned.StartCol <= copy.EndCol && planned.EndCol + 1 >= copy.StartCol);
            if (touches && plan.IsValid)
            {
                lastReturn = Math.Max(lastReturn, planned.EndMomentCol * 0.1 + plan.ReturnHomeSeconds);
            }
        }

        // The preview ends one second after the later of the last return home and the block's own
        // end: a start of 5.0 s with 20 cells ends at 7.0 s, so a return at 7.6 s gives 8.6 s.
        _sweepPreviewEndSeconds = Math.Max(lastReturn, blockStart + copy.Cells * 0.1) + 1;
        _sweepPreviewElapsed = 0;
        _sweepPreviewTimeline = timeline;
        if (_audioPlayer is not null)
        {
            _sweepPreviewOriginalPosition ??= _audioPlayer.Position;
            _audioPlayer.Position = TimeSpan.FromSeconds(_sweepPreviewStartSeconds);
            _audioPlayer.Play();
        }
    }

    /// <summary>
    /// Called with the elapsed seconds per frame; the preview stops itself once its clock reaches
    /// the computed end.
    /// </summary>
    private void TickSweepPreview(float dt)
    {
        if (_sweepPreviewTimeline is null)
        {
            return;
        }

        _sweepPreviewElapsed += dt;
        if (_sweepPreviewStartSeconds + _sweepPreviewElapsed >= _sweepPreviewEndSeconds)
        {
            StopSweepPreview();
        }
    }

    /// <summary>
    /// Pauses and restores the pre-preview audio position, clears the simulator, and drops the
    /// cached show timeline so the next sample rebuilds it.
    /// </summary>
    private void StopSweepPreview()
    {
        if (_sweepPreviewTimeline is null)
        {
            return;
        }

        _sweepPreviewTimeline = null;
        if (_audioPlayer is not null)
        {
            _audioPlayer.Pause();
            if (_sweepPreviewOriginalPosition is { } original)
            {
                _audioPlayer.Position = original;
            }
        }

        _sweepPreviewOriginalPosition = null;
        _simRenderer.SetAdvancedSweepState(null);
        _advancedSweepsTimeline = null;
    }

    #endregion

    /// <summary>
    /// Compares every listed setting but not the Id, and the targets in order; commit uses it to
    /// skip an unchanged edit without adding a history entry.
    /// </summary>
    private static bool SameSweepBlock(AdvancedSweepBlock a, AdvancedSweepBlock b)
    {
        return a.Effect == b.Effect
            && a.Variant == b.Variant
            && a.StartCol == b.StartCol
            && a.EndCol == b.EndCol
            && a.Width == b.Width
            && a.LegTenths == b.LegTenths
            && a.Position == b.Position
            && a.DrawOn == b.DrawOn
            && a.Arms == b.Arms
            && a.Cutoff == b.Cutoff
            && a.PauseTenths == b.PauseTenths
            && a.Tilt == b.Tilt
            && a.Spacing == b.Spacing
            && a.Pop == b.Pop
            && a.Targets.SequenceEqual(b.Targets);
    }

    private bool CommitPendingSweepEffect()
    {
        // The commit flag blocks re-entry while an edit is being applied, and the pending
        // evaluation is cleared before applying so it is consumed only once.
        if (_show is null || _sweepCommitting || _sweepPendingEval is not { CanApply: true } evaluation)
        {
            return false;
        }

        var editingId = _sweepPendingEditingId;
        _sweepPendingEval = null;
        var block = evaluation.Block;
        if (editingId is { } id)
        {
            var existing = _show.AdvancedSweeps?.Blocks.FirstOrDefault(b => b.Id == id);
            // The block being edited has been removed, so nothing is committed.
            if (existing is null)
            {
                return false;
            }

            if (SameSweepBlock(existing, block))
            {
                return true;
            }
        }

        var name = SweepNames.Name(block);
        var selected = _grid.SelectedSweepBlockId;
        _sweepCommitting = true;
        try
        {
            // A card with no block being edited adds a new block; otherwise it replaces the stored
            // one with the same id.
            var applied = editingId is null
                ? ApplySweepEdit("Add " + name, () => AdvancedSweepsEditing.Add(_show!, block, SweepCalibration.Assumed))
                : ApplySweepEdit("Edit " + name, () => AdvancedSweepsEditing.Replace(_show!, block, SweepCalibration.Assumed));
            // ApplySweepEdit selects the committed block, so the selection that was current before
            // the commit, often the one that triggered it, is put back.
            if (applied && selected != block.Id)
            {
                _grid.SelectedSweepBlockId = selected;
            }

            return applied;
        }
        finally
        {
            _sweepCommitting = false;
        }
    }

    private void InitAdvancedSweepsCard()
    {
        // Styles are looked up from the window's resources, and the card sits in the first row of
        // the palette host.
        _sweepCard = new AdvancedSweepsCard(key => TryFindResource(key) as Style);
        Grid.SetRow(_sweepCard, 0);
        PaletteControlsHost.Children.Add(_sweepCard);
        _sweepCard.SettingsChanged += () =>
        {
            // A settings change re-evaluates the card; a running preview restarts with the new
            // block or stops if it can no longer apply, but no preview starts here.
            var evaluation = EvaluateSweepsCard();
            if (_sweepPreviewTimeline is null)
            {
                return;
            }

            if (evaluation is { CanApply: true })
            {
                StartSweepPreview(evaluation.Block);
                return;
            }

            StopSweepPreview();
        };
        _sweepCard.PreviewClicked += ToggleSweepPreview;
        _sweepCard.ApplyClicked += ApplySweepsCard;
        _sweepCard.CancelClicked += CloseSweepsCard;
        _sweepCard.ExpandClicked += ExpandSweepSelection;
        _sweepCard.AdjustClicked += AdjustSweepSettings;
        _sweepCard.TimeDialogCancelClicked += CancelSweepTimeDialog;
    }

    private void HandleSweepBlockGridEdit(AdvancedSweepBlock candidate, string description)
    {
        // When the card cannot step in, as in a read-only show, during playback or with a block
        // under 2 cells, the edit goes straight to ApplySweepEdit, which refuses it under its own
        // guards.
        if (_show is null || _sweepCard is null || !AdvancedSweepsEnabled || _currentShowIsReadOnly || IsPlaybackActive() || candidate.Cells < 2)
        {
            ApplySweepEdit(description, () => AdvancedSweepsEditing.Replace(_show!, candidate, SweepCalibration.Assumed));
            return;
        }

        var check = AdvancedSweepsEditing.Check(_show, candidate, SweepCalibration.Assumed, candidate.Id);
        var tooShort = check.MinimumCells is { } minimum && candidate.Cells < minimum;
        // The clash is detected by matching the exact reason text from the check, so the two
        // strings must stay identical.
        var clashes = !check.Ok && !tooShort && check.Reason == "This effect can't be created because it uses valves\nthat are already in use.";
        if (!tooShort && !clashes)
        {
            ApplySweepEdit(description, () => AdvancedSweepsEditing.Replace(_show!, candidate, SweepCalibration.Assumed));
            return;
        }

        var existing = _show.AdvancedSweeps?.Blocks.FirstOrDefault(b => b.Id == candidate.Id);
        // A clash on a block that no longer exists is dropped without opening the card.
        if (!tooShort && existing is null)
        {
            return;
        }

        StopSweepPreview();
        _sweepFromGridEdit = true;
        // A too-short candidate is shown as dragged so its settings can be adjusted, while a clash
        // shows the stored block unchanged.
        var shown = tooShort ? candidate : existing!;
        _sweepCardEditing = shown.Clone();
        _grid.SelectedSweepBlockId = shown.Id;
        _grid.SelectSweepRange(shown.StartCol, shown.EndCol);
        if (clashes && _sweepCard.Visibility == Visibility.Visible)
        {
            // The verb comes from the edit description: one starting with Move reads Moving, and
            // anything else reads Resizing.
            var verb = description.StartsWith("Move", StringComparison.OrdinalIgnoreCase) ? "Moving" : "Resizing";
            _sweepCard.ShowTimeDialog("Does not fit here", verb + " this effect there would cross over into valves that are already assigned to another effect.", false, false);
        }
    }

    /// <summary>
    /// Shows the card only for a multi-column sweep selection in an editable show, and returns
    /// whether it is shown.
    /// </summary>
    private bool RefreshAdvancedSweepsCard(bool allowed)
    {
        if (_sweepCard is null)
        {
            return false;
        }

        var showCard = allowed && AdvancedSweepsEnabled && !_currentShowIsReadOnly && _grid.HasMultiColumnSweepSelection;
        var wasVisible = _sweepCard.Visibility == Visibility.Visible;
        if (!showCard)
        {
            // Hiding the card while the selection stays on the sweeps row commits the pending
            // effect first, unless the selection is being extended.
            if (wasVisible && allowed && AdvancedSweepsEnabled && !_currentShowIsReadOnly && !_sweepCardExtending && _grid.SelectionOnSweepsRow)
            {
                CommitPendingSweepEffect();
            }

            _sweepPendingEval = null;
            if (wasVisible)
            {
                _sweepCard.Visibility = Visibility.Collapsed;
                _sweepCard.HideTimeDialog();
                _sweepTimeFix = null;
                _sweepFromGridEdit = false;
                StopSweepPreview();
            }

            _grid.SetSweepPending(null);
            _sweepCardEditing = null;
            return false;
        }

        _grid.ExpandAdvancedSweepsGroup();
        (int StartCol, int EndCol) range = _grid.GetSweepSelectionRange()!.Value;
        var rangeChanged = !wasVisible || range.StartCol != _sweepCardRange.Item1 || range.EndCol != _sweepCardRange.Item2;
        // Moving the selection while the card is open commits the previous range's pending effect
        // before the card is reloaded.
        if (wasVisible && rangeChanged && !_sweepCardExtending)
        {
            CommitPendingSweepEffect();
        }

        _sweepCardRange = range;
        if (rangeChanged)
        {
            // The edited block is let go once the selected range no longer matches its columns.
            if (_sweepCardEditing is { } editing && (range.StartCol != editing.StartCol || range.EndCol != editing.EndCol))
            {
                _sweepCardEditing = null;
            }

            // If a block is still being edited, its settings are loaded; a card just opened starts
            // with no effect chosen; otherwise only the span text changes and the settings are
            // kept.
            if (_sweepCardEditing is { } current && !_sweepCardExtending)
            {
                _sweepCard.Load(SettingsFromBlock(current), SpanText(range), true);
            }
            else if (!wasVisible)
            {
                _sweepCard.Settings.EffectChosen = false;
                _sweepCard.Settings.Modules.Clear();
                _sweepCard.Load(_sweepCard.Settings, SpanText(range), false);
            }
            else
            {
                _sweepCard.SetSpan(SpanText(range));
            }

            _sweepCard.Visibility = Visibility.Visible;
            if (_sweepCardEditing is not null || _sweepCard.Settings.EffectChosen)
            {
                // For a new fan whose style conflicts here (a non-null entry), the first free
                // style is chosen, from the first three when sine or pinwheel is set, else from
                // all five, keeping the current style if none is free.
                if (_sweepCardEditing is null && _sweepCard.Settings.Effect == SweepEffect.Fan)
                {
                    var freeStyles = AvailableFanStyles(range.StartCol, range.EndCol, null);
                    if (freeStyles.GetValueOrDefault(_sweepCard.Settings.Style) != null)
                    {
                        var styles = new[] { FanStyle.Full, FanStyle.TwoToSix, FanStyle.ThreeToFive, FanStyle.SidesToCenter, FanStyle.CenterToSides };
                        var style = styles
                            .Take(_sweepCard.Settings.FanSine || _sweepCard.Settings.FanPinwheel ? 3 : 5)
                            .FirstOrDefault(s => freeStyles.GetValueOrDefault(s) == null, _sweepCard.Settings.Style);
                        _sweepCard.SetStyle(style);
                    }
                }
                else if (_sweepCardEditing is null && AdvancedSweepsCard.IsDefined(_sweepCard.Settings.Effect))
                {
                    var free = AvailableSweepGroups(range.StartCol, range.EndCol, null);
                    if (free.GetValueOrDefault(_sweepCard.Settings.Group) != null)
                    {
                        var groups = new[] { SweepCardGroup.Both, SweepCardGroup.A, SweepCardGroup.B };
                        // Groups are tried in the order Both, A, B, again keeping the current one
                        // if none is free.
                        var group = groups.FirstOrDefault(g => free.GetValueOrDefault(g) == null, _sweepCard.Settings.Group);
                        _sweepCard.SetGroup(group);
                    }
                }
            }

            EvaluateSweepsCard();
        }

        return true;
    }

    private static string SpanText((int StartCol, int EndCol) range)
    {
        // Converts a column to m:ss.t with integer division: column 725 gives 1:12.5.
        static string Clock(int col) => $"{col / 600:0}:{col / 10 % 60:00}.{col % 10}";

        var cols = range.EndCol - range.StartCol + 1;
        // The end is exclusive: columns 100..119 give "0:10.0 to 0:12.0   (2.0 s)".
        return $"{Clock(range.StartCol)} to {Clock(range.EndCol + 1)}   ({cols / 10.0:0.0} s)";
    }

    /// <summary>
    /// Compiles the show's CTL. When an effect cannot be exported, the reason is shown and null is returned.
    /// </summary>
    private string? CompileCtlOrReport(Show show, string appVersion)
    {
        try
        {
            return new CtlCompiler(show, appVersion).Compile();
        }
        catch (AdvancedSweepsExportException ex)
        {
            MessageBox.Show(this, ex.Message, "ZALNOLIN - Chorus Line", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        catch (Wave2ExportException ex)
        {
            MessageBox.Show(this, ex.Message, "ZALNOLIN - Wave", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }
}
