/*
 * Builds the start page's training-video cards and drives the Wave2 card, which adds, edits and
 * deletes wave blocks on the timeline grid. A grid selection reaches RefreshWave2Card, which
 * decides whether the card shows and which layer it targets. EvaluateWave2Card then checks the
 * candidate block and draws the grid's pending marker. Every committed change goes through
 * ApplyWave2Edit, which snapshots the blocks before and after, records both in the undo history
 * and republishes the layers with RefreshWave2Grid. Card and grid share the selection range, the
 * loaded block, the forced span and the fresh-start flag. The preview composes a temporary
 * timeline, plays the song from just before the block and, when it stops, puts the playback
 * position back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.App.Rendering;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    /// <summary>One training card on the start page: the poster thumbnail with
    /// a play mark and a saved-on-this-computer badge, then the title and the
    /// first lines of the description. Clicking it opens the video.</summary>
    private Border BuildTrainingCard(TrainingVideo lesson)
    {
        var body = new StackPanel();
        // The thumbnail area is 9/16 of the card width, a 16:9 frame, so cards keep one height
        // whether or not a poster loads.
        var thumbHost = new Grid { Height = TrainingCardWidth * 9 / 16, Background = Brushes.Black };
        if (lesson.PosterUrl is { } posterUrl)
        {
            try
            {
                var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(posterUrl);
                // Decoding at 560 pixels wide keeps the bitmap near thumbnail size instead of the
                // poster's full resolution.
                bitmap.DecodePixelWidth = 560;
                bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmap.EndInit();
                var poster = new Image
                {
                    Source = bitmap,
                    Stretch = Stretch.Uniform,
                };
                thumbHost.Children.Add(poster);
            }
            catch (Exception ex) when (ex is UriFormatException or NotSupportedException)
            {
                // A vanished frame degrades to the empty dark the thumbnail sat on before.
            }
        }
        // The round play mark is centred over the poster; its glyph is shifted 3 px right inside
        // the circle.
        thumbHost.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
            Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = "▶", Foreground = Brushes.White, FontSize = 18,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(3, 0, 0, 0),
            },
        });
        Border savedBadge;
        // The badge starts visible only when TrainingVideoCache reports the lesson as saved at the
        // moment the card is built.
        thumbHost.Children.Add(savedBadge = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
            CornerRadius = new CornerRadius(5), Padding = new Thickness(7, 2, 7, 2),
            Margin = new Thickness(8), HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            ToolTip = "Saved on this computer: it plays without downloading again",
            Child = new TextBlock { Text = "✓ Saved", Foreground = Brushes.White, FontSize = 11, FontWeight = FontWeights.SemiBold },
            Visibility = TrainingVideoCache.IsSaved(lesson) ? Visibility.Visible : Visibility.Collapsed,
        });
        // The badge is stored under the lesson id, so building a card again for the same id
        // replaces the stored entry.
        _trainingSavedBadges[lesson.Id] = savedBadge;
        body.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(7, 7, 0, 0),
            ClipToBounds = true,
            Child = thumbHost,
        });
        var text = new StackPanel { Margin = new Thickness(12, 10, 12, 12) };
        text.Children.Add(new TextBlock
        {
            Text = lesson.Title, Foreground = Brushes.White, FontSize = 15,
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // A blank or whitespace-only description adds no second line, and MaxHeight 66 caps a long
        // one at a few wrapped lines.
        if (!string.IsNullOrWhiteSpace(lesson.Description))
            text.Children.Add(new TextBlock
            {
                Text = lesson.Description, Foreground = StartMutedBrush, FontSize = 12,
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 66, Margin = new Thickness(0, 4, 0, 0),
            });
        body.Children.Add(text);
        var card = new Border
        {
            Width = TrainingCardWidth,
            Background = StartCardBrush, BorderBrush = StartCardBorderBrush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 14, 14),
            Cursor = Cursors.Hand, Child = body, ToolTip = "Click to watch",
        };
        card.MouseEnter += (_, _) => card.BorderBrush = StartAccentBrush;
        card.MouseLeave += (_, _) => card.BorderBrush = StartCardBorderBrush;
        // Marking the mouse-up handled keeps it from bubbling to the page around the card before
        // the video opens.
        card.MouseLeftButtonUp += (_, e) => { e.Handled = true; OpenTrainingVideo(lesson); };
        return card;
    }

    /// <summary>
    /// This is constant true, so every Wave2Enabled check in this class passes and the
    /// Wave2View.Empty branch is never taken.
    /// </summary>
    private static bool Wave2Enabled => true;

    /// <summary>
    /// Builds the Wave card, adds it to the palette column and wires its
    /// buttons and the grid's Wave2 block requests.
    /// </summary>
    private void InitWave2Card()
    {
        // Style lookups return null when a key is missing or its resource is not a Style, because
        // of the as cast.
        _wave2Card = new Wave2Card(key => TryFindResource(key) as System.Windows.Style);
        Grid.SetRow(_wave2Card, 0);
        PaletteControlsHost.Children.Add(_wave2Card);
        _wave2Card.PreviewClicked += StartWave2CardPreview;
        _wave2Card.ApplyClicked += ApplyWave2Card;
        _wave2Card.DeleteClicked += DeleteWave2CardBlock;
        _wave2Card.CancelClicked += CloseWave2Card;
        // After any card setting changes, the card is re-validated first; the preview restarts
        // only if one is already running.
        _wave2Card.SettingsChanged += () =>
        {
            EvaluateWave2Card();
            // A live preview follows every change; re-run it so the playing preview becomes the new effect.
            if (_wave2PreviewTimeline is not null) StartWave2CardPreview();
        };

        // The grid's Wave2 requests wire once; the handlers read the live
        // show, so a later show swap needs no re-wiring.
        if (_wave2Wired) return;
        // Only the grid wiring is guarded; the card and its own handlers are created on every
        // call.
        _wave2Wired = true;
        _grid.Wave2BlockEditRequested += OpenWave2CardForBlock;
        _grid.Wave2BlockChangeRequested += HandleWave2BlockGridEdit;
        // Delete returns a bool, so it is wrapped into an edit result; the card closes only if the
        // edit commits and the card was editing that same id.
        _grid.Wave2BlockDeleteRequested += id =>
        {
            if (ApplyWave2Edit("Delete wave effect", () =>
                    global::ZALNOLIN.Core.Wave2.Wave2Editing.Delete(_show!, id)
                        ? new global::ZALNOLIN.Core.Wave2.Wave2EditResult(true, null, null)
                        : global::ZALNOLIN.Core.Wave2.Wave2EditResult.Refused("That effect no longer exists.")))
                CloseWave2CardIfEditing(id);
        };
    }

    /// <summary>Re-publishes the Wave2 layers to the grid after any edit to
    /// the show (including undo/redo) and rebuilds the native static
    /// buffer.</summary>
    private void RefreshWave2Grid()
    {
        var enabled = Wave2Enabled;
        // Layers are rebuilt from the live show on every call, so undo and redo show up here
        // without any extra bookkeeping.
        var view = enabled ? Wave2View.Build(_show!) : Wave2View.Empty;
        _grid.SetWave2(enabled, view);
        // The explicit height includes the Wave2 rows, so refresh it with the layers.
        _grid.Height = _grid.MaxRowCount * _viewport.RowHeight;
        _nativePlaybackGrid.Wave2Layers = _grid.Wave2Layers;
        _nativePlaybackGrid.InvalidateStaticBuffer();
        // Drops _wave2Timeline, which was composed from the blocks as they were before this edit.
        _wave2Timeline = null;
    }

    /// <summary>True when an edit may be recorded in the Wave2 layer right now:
    /// a show and its history loaded, Wave2 enabled and the show editable.</summary>
    private bool IsWave2Applicable =>
        _show is not null && _history is not null
        && Wave2Enabled
        && !_currentShowIsReadOnly;

    /// <summary>
    /// Applies one Wave2 layer edit through the shared undo chain: snapshot
    /// the blocks, run the edit (it mutates the show), record, refresh. A
    /// refused edit shows its reason on the card and records nothing.
    /// Returns true when the edit was committed.
    /// </summary>
    private bool ApplyWave2Edit(string description, Func<global::ZALNOLIN.Core.Wave2.Wave2EditResult> edit)
    {
        if (!IsWave2Applicable) return false;
        // The edit mutates the show in place, so the before snapshot must be taken first; history
        // receives both states.
        var before = global::ZALNOLIN.Core.Wave2.Wave2Editing.Snapshot(_show!);
        var result = edit();
        if (!result.Ok)
        {
            var reason = result.Reason;
            // A refusal leaves the show and history untouched; only the card message and a grid
            // repaint change.
            _wave2Card?.SetMessage(reason);
            _grid.InvalidateVisual();
            return false;
        }
        var after = global::ZALNOLIN.Core.Wave2.Wave2Editing.Snapshot(_show!);
        _history!.RecordWave2("wave2", description, before, after);
        // Delete results carry no block, so after a delete the grid selection clears to null.
        _grid.SelectedWave2BlockId = result.Block?.Id;
        RefreshWave2Grid();
        return true;
    }

    private void AfterUndoRedoForWave2()
    {
        if (!Wave2Enabled) return;
        RefreshWave2Grid();
        // The null-conditional chain yields null when the show, its Wave2 layer or its block list
        // is missing, and "is not false" treats that like a vanished block. For example, undoing
        // the add of the block being edited leaves no matching id, so the card closes; otherwise
        // it is only re-evaluated.
        if (_wave2Editing is { } editing && _show?.Wave2?.Blocks.All(b => b.Id != editing.Id) is not false)
            CloseWave2Card();
        else EvaluateWave2Card();
    }

    private void CloseWave2CardIfEditing(Guid id)
    {
        // When another block, or none, is being edited, only the grid's block highlight is
        // cleared.
        if (_wave2Editing?.Id == id) CloseWave2Card();
        else _grid.SelectedWave2BlockId = null;
    }

    /// <summary>
    /// A Wave2 block grid edit (move, move to another layer, resize). A
    /// refused edit is retried on a copy; a refusal there opens the card with
    /// its reason.
    /// </summary>
    private void HandleWave2BlockGridEdit(global::ZALNOLIN.Core.Wave2.Wave2Block candidate, string description)
    {
        // The candidate already carries the moved or resized position from the grid; Upsert
        // decides whether that position is allowed.
        if (_show is null || !IsWave2Applicable) return;
        if (!ApplyWave2Edit(description, () => global::ZALNOLIN.Core.Wave2.Wave2Editing.Upsert(_show, candidate)))
        {
            // This second Upsert runs directly rather than through ApplyWave2Edit, so a success
            // here is not recorded in the undo history and no grid refresh happens in this method.
            var restore = global::ZALNOLIN.Core.Wave2.Wave2Editing.Upsert(_show!, candidate.Clone());
            if (restore is not null && !restore.Ok) OpenWave2CardWithMessage(candidate.Id, restore.Reason);
        }
    }

    /// <summary>Opens the card with a block, then surfaces the refusal text.</summary>
    private void OpenWave2CardWithMessage(Guid id, string reason)
    {
        // If the block is gone, nothing opens and the refusal text is dropped.
        var block = _show?.Wave2?.Blocks.FirstOrDefault(b => b.Id == id);
        if (block is null) return;
        OpenWave2CardForBlock(block);
        _wave2Card?.SetMessage(reason);
    }

    /// <summary>
    /// Re-evaluates the card against the current grid selection and keeps it
    /// aimed at that selection. Returns false (card hidden, nothing pending)
    /// when the card does not apply: not allowed, Wave2 off, a read-only show,
    /// a Wave card being edited, or no fitting selection.
    /// </summary>
    private bool RefreshWave2Card(bool allowed)
    {
        if (_wave2Card is null) return false;
        var cardOpen = _wave2Card.Visibility == Visibility.Visible;
        // The selection is a (layer, startCol, endCol) tuple; layer 0 means the selection is on no
        // particular Wave2 layer.
        var selection = Wave2Enabled ? _grid.GetWave2SelectionRange() : null;

        // A selection on a layer the card does not target commits the pending block first.
        if (cardOpen && selection is { } scoped && scoped.layer > 0)
        {
            // Pending work is committed only when the card is open, the new selection is on a real
            // layer other than the current target and the range itself changed; if the block does
            // not fit, AutoApplyWave2Pending commits nothing.
            if (scoped.layer != Wave2TargetLayer() && scoped != _wave2CardRange) AutoApplyWave2Pending();
        }
        var waveCardEditing = _waveCardEditingConfig is not null;
        // A one-cell selection (startCol equal to endCol, e.g. 5..5) counts as empty, so on its
        // own it does not open the card.
        var nonEmpty = selection is { } w && w.endCol > w.startCol;
        // spanMoved is true when the selection exactly matches the span forced by
        // OpenWave2CardForBlock, which lets a one-cell block still open for editing.
        var spanMoved = selection is { } span && _wave2Forced is { } forced && forced == (span.startCol, span.endCol);
        // A selection on another layer ends the edit of the loaded block.
        if (_wave2Editing is { } ret && selection is { } sel && sel.layer != 0 && sel.layer != ret.Layer)
            _wave2Editing = null;
        var subjectChanged = _wave2Editing is not null && selection is not null;
        if (!(allowed && Wave2Enabled && !_currentShowIsReadOnly && !waveCardEditing && selection is not null
              && (nonEmpty || spanMoved || subjectChanged)))
        {
            // No applicable selection: the card closes without applying.
            if (cardOpen)
            {
                _wave2Card.Visibility = Visibility.Collapsed;
                StopWave2Preview();
            }
            _wave2Editing = null;
            // The forced span survives while any selection exists and is cleared only once the
            // selection is gone.
            if (selection is null) _wave2Forced = null;
            _grid.SetWave2Pending(null);
            return false;
        }

        var target = selection!.Value;
        _grid.ExpandWave2Group();
        // The card reloads or changes layer only when it was closed or the range moved; an
        // unchanged range just re-evaluates.
        var rangeChanged = !cardOpen || target != _wave2CardRange;
        _wave2CardRange = target;
        if (rangeChanged)
        {
            // The edited block's layer, else the selection's layer, else the
            // first layer with room for the span plus ten cells.
            var layer = _wave2Editing?.Layer
                ?? (target.layer > 0 ? target.layer : global::System.Math.Max(1,
                    global::ZALNOLIN.Core.Wave2.Wave2Editing.FirstFreeLayer(_show!, target.startCol,
                        target.endCol + 10)));
            // A full Load happens when the card was closed, when it switches between editing and
            // adding, or when a fresh block was requested after an auto-apply. Otherwise only the
            // layer changes, keeping the user's settings.
            if (!cardOpen || (_wave2Editing is not null) != (_wave2Card.EditingId is not null)
                || (_wave2StartFresh && _wave2Editing is null))
                _wave2Card.Load(_wave2Editing, layer);
            else _wave2Card.SetLayer(layer);
            _wave2StartFresh = false;
            _wave2Card.Visibility = Visibility.Visible;
        }
        EvaluateWave2Card();
        return true;
    }

    /// <summary>The layer an Apply would write to right now: an edited
    /// block's layer, the selection's own layer, else the first layer the
    /// span fits (0 when none does).</summary>
    private int Wave2TargetLayer()
    {
        if (_wave2Editing is { } b) return b.Layer;
        if (_wave2CardRange.layer > 0) return _wave2CardRange.layer;
        if (_show is null) return 0;
        // The search covers the block's OccupiedEndCol, which includes a Wave's tail cells, so a
        // layer free only for the bare selection is not chosen; with no card, the selection end is
        // used.
        var span = _wave2Card?.BuildBlock(_wave2CardRange.startCol, _wave2CardRange.endCol).OccupiedEndCol
                   ?? _wave2CardRange.endCol;
        return global::ZALNOLIN.Core.Wave2.Wave2Editing.FirstFreeLayer(_show, _wave2CardRange.startCol, span);
    }

    /// <summary>Recomputes the card's total time, message, Apply state and
    /// the grid's pending marker for the current target.</summary>
    private void EvaluateWave2Card()
    {
        if (_wave2Card is null || _show is null || _wave2Card.Visibility != Visibility.Visible) return;
        var (_, startCol, endCol) = _wave2CardRange;
        // Columns are 0.1 s each and both ends count: cols 20..29 are 10 cells, giving 1.0 s.
        _wave2Card.SetTotalTime((endCol - startCol + 1) * 0.1);

        var layer = Wave2TargetLayer();
        // With no layer free, Apply is disabled and the pending marker removed before any block is
        // built.
        if (layer == 0)
        {
            _wave2Card.SetMessage("All three layers are busy in those cells. Select other cells, or remove an effect.");
            _wave2Card.SetApplyEnabled(false);
            _grid.SetWave2Pending(null);
            return;
        }
        _wave2Card.SetLayer(layer);

        var candidate = _wave2Card.BuildBlock(startCol, endCol);
        string? message = null;
        // Checks run in order (block validation, song end, layer occupancy), and only the first
        // failure is shown.
        var issues = candidate.Validate();
        if (issues.Count > 0) message = issues[0];
        else if (candidate.ReleaseCol > _show.TotalCols)
            message = candidate.TailCells > 0
                ? "A Wave needs a second after the selection, and that runs past the end of the song."
                : "That runs past the end of the song.";
        else if (!global::ZALNOLIN.Core.Wave2.Wave2Editing.IsFree(_show, layer, candidate.StartCol,
            candidate.OccupiedEndCol, _wave2Editing?.Id))
            message = $"Layer {layer} already has an effect in those cells{(candidate.TailCells > 0 ? " (a Wave needs the second after the selection too)" : "")}.";

        _wave2Card.SetMessage(message);
        _wave2Card.SetApplyEnabled(message is null);
        // The pending marker covers the selection plus the Wave's tail cells.
        _grid.SetWave2Pending(message is null
            ? new TimelineGridControl.Wave2PendingBlock(candidate.Layer, startCol, endCol,
                candidate.Protection == global::ZALNOLIN.Core.Wave2.Wave2Protection.Retain, candidate.TailCells)
            : null);
    }

    /// <summary>Applies the card's block (add, or edit of the loaded block)
    /// through the shared undo chain and clears the selection.</summary>
    private void ApplyWave2Card()
    {
        // Apply recomputes the target layer at click time rather than trusting the last
        // evaluation, and does nothing when no layer is free.
        if (_wave2Card is null || _show is null || BlockIfReadOnly()) return;
        var (_, startCol, endCol) = _wave2CardRange;
        var layer = Wave2TargetLayer();
        if (layer == 0) return;
        _wave2Card.SetLayer(layer);
        var block = _wave2Card.BuildBlock(startCol, endCol);
        var editing = _wave2Editing is not null;
        // The preview stops before the edit, so its audio position is restored before the show
        // changes.
        StopWave2Preview();
        if (!ApplyWave2Edit(editing ? "Edit wave effect" : "Add wave effect",
                () => global::ZALNOLIN.Core.Wave2.Wave2Editing.Upsert(_show, block)))
            return;
        // Edit state is cleared only after a committed edit; a refusal keeps the card as it was,
        // with the reason shown.
        _wave2Editing = null;
        _wave2Forced = null;
        _grid.ClearSelection();
    }

    /// <summary>
    /// Applies the card's pending block when it fits right now. Returns false
    /// when the pending block does not fit or the edit was refused.
    /// </summary>
    private bool AutoApplyWave2Pending()
    {
        if (_wave2Card is null || _show is null || !IsWave2Applicable) return false;
        var (_, startCol, endCol) = _wave2CardRange;
        var layer = Wave2TargetLayer();
        if (layer == 0) return false;
        _wave2Card.SetLayer(layer);
        var block = _wave2Card.BuildBlock(startCol, endCol);
        // These are the same three checks as in EvaluateWave2Card, applied silently; a failure
        // leaves the pending block and the history untouched.
        if (block.Validate().Count > 0 || block.ReleaseCol > _show.TotalCols
            || !global::ZALNOLIN.Core.Wave2.Wave2Editing.IsFree(_show, layer, block.StartCol,
                block.OccupiedEndCol, _wave2Editing?.Id))
        {
            return false;
        }
        StopWave2Preview();
        var editing = _wave2Editing is not null;
        if (!ApplyWave2Edit(editing ? "Edit wave effect" : "Add wave effect",
                () => global::ZALNOLIN.Core.Wave2.Wave2Editing.Upsert(_show, block)))
            return false;
        _wave2Editing = null;
        _wave2Forced = null;
        // The next load starts a fresh block rather than re-editing the one just applied.
        _wave2StartFresh = true;
        return true;
    }

    private void DeleteWave2CardBlock()
    {
        // Delete acts only while an existing block is loaded; an unsaved new block has nothing to
        // delete.
        if (_wave2Editing is not { } block || BlockIfReadOnly()) return;
        if (ApplyWave2Edit("Delete wave effect",
                () => global::ZALNOLIN.Core.Wave2.Wave2Editing.Delete(_show!, block.Id)
                    ? new global::ZALNOLIN.Core.Wave2.Wave2EditResult(true, null, null)
                    : global::ZALNOLIN.Core.Wave2.Wave2EditResult.Refused("That effect no longer exists.")))
            CloseWave2Card();
    }

    /// <summary>
    /// This clears edit state, the block highlight and the selection, but does not collapse the
    /// card itself here.
    /// </summary>
    private void CloseWave2Card()
    {
        _wave2Editing = null;
        _wave2Forced = null;
        StopWave2Preview();
        _grid.SelectedWave2BlockId = null;
        _grid.ClearSelection();
    }

    /// <summary>Opens the card editing an existing block: its span becomes
    /// the selection and the grid selects the block.</summary>
    private void OpenWave2CardForBlock(global::ZALNOLIN.Core.Wave2.Wave2Block block)
    {
        if (BlockIfReadOnly() || !Wave2Enabled) return;
        StopWave2Preview();
        // The card works on a clone, so the show's block stays unchanged until an edit is applied.
        _wave2Editing = block.Clone();
        // Forcing the block's exact span keeps the recomputation from
        // clearing the edit state.
        _wave2Forced = (block.StartCol, block.EndCol);
        _grid.SelectedWave2BlockId = block.Id;
        _grid.SelectWave2Range(block.Layer, block.StartCol, block.EndCol);
    }

    // ---- Wave2 block preview --------------------------------------------

    /// <summary>The moment the preview clock is at (null when no preview is
    /// running).</summary>
    private double? Wave2PreviewSeconds => _wave2PreviewTimeline is not null
        ? _wave2PreviewStartSeconds + _wave2PreviewElapsed : null;

    /// <summary>Content signature of a block set and the reset columns.</summary>
    private static int Wave2Signature(IReadOnlyList<global::ZALNOLIN.Core.Wave2.Wave2Block> blocks,
        IReadOnlyList<int> resets)
    {
        // HashCode is seeded randomly per process, so signatures compare only within one run and
        // are never stable across runs. Blocks feed in field by field and in list order, so
        // reordering blocks changes the result.
        var hash = new HashCode();
        foreach (var b in blocks)
        {
            hash.Add(b.Id); hash.Add(b.Layer); hash.Add(b.StartCol); hash.Add(b.EndCol);
            hash.Add(b.Effect); hash.Add(b.ModuleMask); hash.Add(b.Build); hash.Add(b.RangeStart);
            hash.Add(b.RangeWidth); hash.Add(b.Style); hash.Add(b.Size); hash.Add(b.SpeedTenths);
            hash.Add(b.Protection); hash.Add(b.PopTenths); hash.Add(b.Direction); hash.Add(b.Repeat);
        }
        foreach (var reset in resets) hash.Add(reset);
        return hash.ToHashCode();
    }

    private void StartWave2CardPreview()
    {
        if (_wave2Card is null || _show is null) return;
        var (_, startCol, endCol) = _wave2CardRange;
        var layer = Wave2TargetLayer();
        if (layer == 0) return;
        _wave2Card.SetLayer(layer);
        var candidate = _wave2Card.BuildBlock(startCol, endCol);
        // An invalid candidate also stops any preview already running, so a preview never keeps
        // playing an outdated effect.
        if (candidate.Validate().Count > 0) { StopWave2Preview(); return; }

        // Stopping first restores the song position and clears the saved one; the ??= below then
        // re-captures that restored position. For example, with the song at 30 s, a restart stops
        // at the old preview point, jumps back to 30 s and saves 30 s again.
        StopWave2Preview();
        // Every other block of the show stays in place; the candidate
        // replaces the block it edits.
        var blocks = (_show.Wave2?.Blocks ?? new List<global::ZALNOLIN.Core.Wave2.Wave2Block>())
            .Where(b => b.Id != candidate.Id)
            .Select(b => b.Clone())
            .Append(candidate)
            .ToList();
        _wave2PreviewTimeline = global::ZALNOLIN.Core.Wave2.Wave2Compositor.Compose(blocks, null,
            global::ZALNOLIN.Core.Wave2.Wave2Editing.ResetCols(_show));

        // The start: just before the effect, floored at song start; the stop
        // runs past the release of the effect and of every block it overlaps.
        var candidateStart = candidate.StartCol * 0.1;
        // For example, StartCol 3 starts at 0.3 - 0.2 = 0.1 s, and StartCol 1 would give -0.1,
        // which is floored to 0.
        _wave2PreviewStartSeconds = global::System.Math.Max(0.0, candidateStart - 0.2);
        var candidateRelease = candidate.ReleaseCol * 0.1;
        // This overlap test keeps every block whose cells touch the candidate's occupied span, the
        // candidate included.
        var collisionEnd = blocks.Where(b => b.StartCol <= candidate.OccupiedEndCol
                                             && !(b.OccupiedEndCol < candidate.StartCol))
            .Aggregate(candidateRelease, (m, b) => global::System.Math.Max(m, b.ReleaseCol * 0.1));
        // For example, a candidate releasing at col 50 (5.0 s) that overlaps a block releasing at
        // col 62 (6.2 s) gives an end of 7.2 s.
        _wave2PreviewEndSeconds = collisionEnd + 1.0; // 1 s after the tail
        _wave2PreviewElapsed = 0;
        // The preview button stays disabled while this preview runs; StopWave2Preview re-enables
        // it.
        _wave2Card.SetPreviewEnabled(false);
        // FdRelayPreviewStart receives the composed block list and the start second.
        FdRelayPreviewStart(blocks, _wave2PreviewStartSeconds);
        // With a song loaded, play it from the preview's start.
        if (_audioPlayer is not null)
        {
            _wave2PreviewOriginalPosition ??= _audioPlayer.Position;
            _audioPlayer.Position = System.TimeSpan.FromSeconds(_wave2PreviewStartSeconds);
            _audioPlayer.Play();
        }
    }

    /// <summary>Advances the block preview one render tick (dt seconds) and
    /// stops it at its end.</summary>
    private void TickWave2Preview(float dt)
    {
        if (_wave2PreviewTimeline is null) return;
        // Elapsed time builds from per-tick dt values; with start 0.1 s and end 7.2 s, the preview
        // stops once elapsed reaches 7.1 s.
        _wave2PreviewElapsed += dt;
        FdRelayPreviewTick(_wave2PreviewStartSeconds + _wave2PreviewElapsed);
        if (_wave2PreviewStartSeconds + _wave2PreviewElapsed >= _wave2PreviewEndSeconds) StopWave2Preview();
    }

    private void StopWave2Preview()
    {
        // The button is re-enabled even when no preview is running, which covers the
        // invalid-candidate path.
        _wave2Card?.SetPreviewEnabled(true);
        if (_wave2PreviewTimeline is null) return;
        FdRelayPreviewStop();
        _wave2PreviewTimeline = null;
        if (_audioPlayer is not null)
        {
            _audioPlayer.Pause();
            // The song pauses and returns to where it was before the first preview, then the saved
            // position is forgotten.
            if (_wave2PreviewOriginalPosition is { } origin) _audioPlayer.Position = origin;
        }
        _wave2PreviewOriginalPosition = null;
        _wave2Timeline = null;
    }
}
