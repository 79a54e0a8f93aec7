/*
 * Backs the Advanced Sweeps card, sweep copy and paste, AI choreography, chorus cutoffs and the
 * Coach review for the main window. Card availability runs one EffectBuilderModel over the chosen
 * columns and reports, per group or fan style, either null (free) or a reason it is blocked. Copy
 * fills either the section clipboard or the single-block clipboard and clears the other, so paste
 * always uses the most recent copy. AI choreography and Coach do their heavy work in Task.Run,
 * then check that the same show is still open before changing it. Coach notes, ordered by Col,
 * drive the note window, and _coachSelfEdit separates Adjust's own edits from the user's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    /// <summary>
    /// Which card groups can run on the selected columns: null when the group
    /// is free, otherwise the reason it is blocked. While an oscillating
    /// effect runs on the same columns, every group is blocked with its name.
    /// </summary>
    private Dictionary<SweepCardGroup, string?> AvailableSweepGroups(int startCol, int endCol,
        AdvancedSweepBlock? editing)
    {
        var result = new Dictionary<SweepCardGroup, string?>();
        // With no show, the dictionary comes back empty, with no entries at all rather than
        // entries holding null.
        if (_show is null) return result;
        var eval = new EffectBuilderModel(_show, SweepCalibration.Assumed, startCol, endCol, editing);
        // A single blocker check covers all three groups, so when something oscillating is
        // running, every group gets the same message whatever its valves.
        var blocker = eval.OscillatingBlocker(SweepEffect.Legacy);
        foreach (var group in new[] { SweepCardGroup.A, SweepCardGroup.B, SweepCardGroup.Both })
        {
            // The overlap between the group's valves and the busy valves decides the result. If it
            // is empty the group is free; otherwise the reason comes from the first busy valve
            // only, with a general message when that valve has none.
            var needed = SweepCardGroupValves(group).Intersect(eval.Busy);
            result[group] = blocker != null
                ? $"{SweepNames.Name(blocker)} is running here: an Oscillating effect only runs with other Oscillating effects."
                : needed.IsEmpty
                    ? null
                    : eval.UnavailableReason(needed.Valves.First()) ?? "In use by another effect.";
        }
        return result;
    }

    /// <summary>
    /// The valves a card group would need: the group's valves (all of them
    /// for Both), limited to the valves of the water slot.
    /// </summary>
    private static ValveSet SweepCardGroupValves(SweepCardGroup group)
    {
        // For Both the filter is every valve, so the result is simply all of the water slot's
        // valves.
        var water = SweepLayout.SlotValves(SweepSlot.All);
        var filter = group switch
        {
            SweepCardGroup.A => SweepLayout.GroupValves(SweepGroup.GroupA),
            SweepCardGroup.B => SweepLayout.GroupValves(SweepGroup.GroupB),
            _ => ValveSet.All,
        };
        return filter.Intersect(water);
    }

    /// <summary>
    /// Uses the same scheme as AvailableSweepGroups, but for fan styles, with the blocker checked
    /// against Solid and each style's valves taken from SweepFan.ValvesOf.
    /// </summary>
    private Dictionary<FanStyle, string?> AvailableFanStyles(int startCol, int endCol,
        AdvancedSweepBlock? editing)
    {
        var result = new Dictionary<FanStyle, string?>();
        if (_show is null) return result;
        var eval = new EffectBuilderModel(_show, SweepCalibration.Assumed, startCol, endCol, editing);
        var blocker = eval.OscillatingBlocker(SweepEffect.Fan);
        foreach (var style in new[] { FanStyle.Full, FanStyle.TwoToSix, FanStyle.ThreeToFive, FanStyle.SidesToCenter, FanStyle.CenterToSides })
        {
            var needed = SweepFan.ValvesOf(style).Intersect(eval.Busy);
            result[style] = blocker != null
                ? $"{SweepNames.Name(blocker)} is running here: an Oscillating effect only runs with other Oscillating effects."
                : needed.IsEmpty
                    ? null
                    : eval.UnavailableReason(needed.Valves.First()) ?? "In use by another effect.";
        }
        return result;
    }

    /// <summary>
    /// Apply the card's effect: a new block, or a replacement for the block
    /// being edited. The card closes once the edit went through.
    /// </summary>
    private void ApplySweepsCard()
    {
        if (_show is null) return;
        var eval = EvaluateSweepsCard();
        // The pattern rejects both a null evaluation and one that cannot apply, and leaves the
        // card open in either case.
        if (eval is not { CanApply: true }) return;
        var block = eval.Block;
        var name = SweepNames.Name(block);
        // A card with no block being edited adds a new block; otherwise the evaluated block goes
        // through Replace.
        var applied = _sweepCardEditing is null
            ? ApplySweepEdit("Add " + name, () =>
                AdvancedSweepsEditing.Add(_show, block, SweepCalibration.Assumed))
            : ApplySweepEdit("Edit " + name, () =>
                AdvancedSweepsEditing.Replace(_show, block, SweepCalibration.Assumed));
        // A failed edit keeps the card open with its settings so the user can change them.
        if (applied) CloseSweepsCard();
    }

    /// <summary>
    /// Close the card: drop the pending evaluation, stop the preview and
    /// clear the grid's sweep selection.
    /// </summary>
    private void CloseSweepsCard()
    {
        _sweepPendingEval = null;
        // Before the editing block is cleared.
        StopSweepPreview();
        _sweepFromGridEdit = false;
        _sweepCardEditing = null;
        // Clears the pending outline and the sweep selection from the grid so nothing from the
        // closed card stays drawn.
        _grid.SetSweepPending(null);
        _grid.SelectedSweepBlockId = null;
        _grid.ClearSelection();
        RefreshChaseCardVisibility();
    }

    /// <summary>
    /// Copy the sweep blocks within the selected columns - Ctrl+C while the
    /// Sweeps header row has a selection. Blocks straddling the selection
    /// edges are trimmed to it, and the notice says how many were. Returns
    /// false (the caller copies grid cells instead) when not on the Sweeps
    /// header or when nothing was copied.
    /// </summary>
    private bool TryCopySweepSection()
    {
        if (!AdvancedSweepsEnabled || _show is null || !_grid.SelectionOnSweepsHeader) return false;
        // A null range or one where end <= start is rejected; for example, start 8 and end 8
        // copies nothing and the caller copies cells.
        if (_grid.GetSweepSelectionRange() is not (var start, var end) || end <= start) return false;
        // CopySection returns the copied blocks together with a count of how many were cut at the
        // selection edges.
        var (copy, trimmed) = AdvancedSweepsEditing.CopySection(_show, start, end, SweepCalibration.Assumed);
        if (copy.Count == 0) return false;
        // The copy is just the selected block: not copied as a section.
        if (copy.Count == 1 && copy[0].Id == _grid.SelectedSweepBlockId) return false;
        _sweepSectionClipboard = copy;
        // The selection's start column is stored and later handed to PasteSection together with
        // the paste column.
        _sweepSectionAnchor = start;
        _sweepClipboard = null;   // one clipboard at a time - the last copy is what pastes
        // For example, 3 blocks with 2 trimmed give the notice "Copied 3 effects (2 trimmed to the
        // selection)".
        var note = trimmed > 0 ? $" ({trimmed} trimmed to the selection)" : "";
        SetSaveNotice(
            $"Copied {copy.Count} effect{(copy.Count == 1 ? "" : "s")}{note}");
        return true;
    }

    /// <summary>
    /// Copy the selected sweep block - Ctrl+C when the selection is on the
    /// Sweeps row. Returns false when no block is selected (the caller then
    /// copies grid cells).
    /// </summary>
    private bool TryCopySweepBlock()
    {
        // Needs the Sweeps row itself, not the header row that TryCopySweepSection checks, and a
        // selected block id.
        if (!AdvancedSweepsEnabled || !_grid.SelectionOnSweepsRow
            || _grid.SelectedSweepBlockId is not { } id) return false;
        // A stale id, or a show without sweeps, returns false so the caller copies cells instead.
        if (_show?.AdvancedSweeps?.Blocks.FirstOrDefault(b => b.Id == id) is not { } block) return false;
        _sweepClipboard = block.Clone();
        _sweepSectionClipboard = null;   // one clipboard at a time - the last copy is what pastes
        return true;
    }

    /// <summary>
    /// Paste the copied section, or else the copied block, at the first
    /// selected column of the Sweeps row (never before column 1). A section
    /// paste that doesn't fit is refused and the notice gives the reason.
    /// Returns false when there's nothing to paste there.
    /// </summary>
    private bool TryPasteSweepBlock()
    {
        // The section clipboard is tried first; because each copy clears the other clipboard,
        // normally only one of them is set.
        if (AdvancedSweepsEnabled && _sweepSectionClipboard is { Count: > 0 } section
            && _show is not null && _grid.SelectionOnSweepsRow
            && _grid.SelectionFirstCol is { } at)
        {
            var target = at;
            string? refusal = null;
            // refusal is set inside the edit callback whenever PasteSection says no, and is read
            // afterwards to build the notice.
            var applied = ApplySweepEdit(
                $"Paste {section.Count} effect{(section.Count == 1 ? "" : "s")}",
                () =>
                {
                    var r = AdvancedSweepsEditing.PasteSection(_show, section, _sweepSectionAnchor,
                        System.Math.Max(1, target), SweepCalibration.Assumed);
                    if (!r.Ok) refusal = r.Reason;
                    return r;
                });
            SetSaveNotice(applied
                ? $"Pasted {section.Count} effect{(section.Count == 1 ? "" : "s")}"
                : "Couldn't paste: " + (refusal ?? "it doesn't fit there.").Replace('\n', ' '));
            // Returns true even when the paste was refused, so the caller does not paste grid
            // cells instead.
            return true;
        }
        if (!AdvancedSweepsEnabled || _sweepClipboard is null
            || !_grid.SelectionOnSweepsRow
            || _grid.SelectionFirstCol is not { } col || _show is null) return false;
        var copy = _sweepClipboard.Clone();
        // The length is read before the columns change. For example, 4 cells pasted at column 10
        // span 10 to 13; pasted at column 0 they span 1 to 4.
        var cells = copy.Cells;
        // A fresh id keeps the pasted block separate from the copied one and from earlier pastes.
        copy.Id = System.Guid.NewGuid();
        copy.StartCol = System.Math.Max(1, col);
        copy.EndCol = copy.StartCol + cells - 1;
        ApplySweepEdit("Paste " + SweepNames.Name(copy), () =>
            AdvancedSweepsEditing.Add(_show, copy, SweepCalibration.Assumed));
        // Returns true whether or not ApplySweepEdit accepted the block.
        return true;
    }

    /// <summary>
    /// The toolbar's AI button: asks for the choreography options, plans the
    /// song from its audio and applies the plan as one undoable step.
    /// </summary>
    private async void AiDockButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Guards against a second run starting while one is in progress.
        if (_aiChoreographyRunning || !AiFeaturesAllowed) return;
        if (_show is null || _history is null || CurrentAudioPath is not { } audioPath)
        {
            _ = System.Windows.MessageBox.Show(this, "Open a song first, then click AI.", "AI Choreography",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return;
        }
        if (BlockIfReadOnly()) return;
        // Playback is stopped before the analysis starts.
        if (_audioPlayer is { IsPlaying: true }) TogglePlayback(false);
        if (!File.Exists(audioPath))
        {
            _ = System.Windows.MessageBox.Show(this,
                "AI Choreography needs the song's audio, which wasn't found.", "AI Choreography",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // The show is captured so that, after the await, a different open show can be detected.
        var show = _show;
        var hasExisting = ExistingChoreography.Capture(show).HasAny;
        // The low 16 bits of the tick count give the dialog a value from 0 to 65535. The callback
        // lets the dialog ask whether the chosen options would replace existing choreography.
        var dialog = new AiChoreographyDialog(Environment.TickCount & 0xFFFF,
            o => ChoreographyApplier.WouldReplaceExisting(show, o), hasExisting) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is not { } options) return;
        _aiChoreographyRunning = true;
        AiDockButton.IsEnabled = false;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // Everything the background task needs is read here, on the UI thread, so the task
            // never touches the show.
            options.Personal = GetPersonalStyle();
            var bypass = AudioLoadPolicy.IsUnencryptedBypassHeld();
            var cols = show.TotalCols;
            var cyclone = show.UsesCyclone;
            // Existing choreography is captured only in KeepExisting mode; otherwise the planner
            // gets null.
            var existing = options.Mode == ChoreographyMode.Enhance
                ? ExistingChoreography.Capture(show)
                : null;
            var plan = await Task.Run(() =>
            {
                // Reading and decoding the audio and planning all happen in the background task.
                var (samples, sampleRate) = AudioSampleReader.ReadChannel0(audioPath, bypass);
                return ChoreographyPlanner.Plan(MusicAnalyzer.Analyze(samples, sampleRate, cols),
                    options, cyclone, existing);
            });
            // If another show was opened or the history is gone, the plan is dropped without a
            // message.
            if (_show != show || _history is null) return;
            var applied = ChoreographyApplier.ApplyAll(show, plan, options);
            IdeaAssistTracker.RecordAi(show, applied.Changes, applied.AddedWave2, applied.AddedSweeps);
            // The whole plan is recorded as one history entry, which is why the message can say
            // that a single Ctrl+Z undoes it.
            applied.RecordTo(_history, "AI Choreography • " + ChoreographyStyles.Get(options.Style).Name, "ai");
            RefreshAdvancedSweepsGrid();
            OnEditActivity();
            _grid.InvalidateVisual();
            _nativePlaybackGrid.InvalidateStaticBuffer();
            _ = System.Windows.MessageBox.Show(this,
                string.Join(Environment.NewLine, plan.Summary) + Environment.NewLine + Environment.NewLine +
                "Press Play to see it. Ctrl+Z undoes all of it in one step; open AI again and choose \"Surprise me\" for a different take.",
                "AI Choreography", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            _ = System.Windows.MessageBox.Show(this, "AI Choreography failed: " + ex.Message,
                "AI Choreography", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            // Runs on success, failure and the early return alike, so the cursor and the button
            // always come back.
            System.Windows.Input.Mouse.OverrideCursor = null;
            _aiChoreographyRunning = false;
            AiDockButton.IsEnabled = true;
        }
    }

    /// <summary>The chorus cutoffs saved on disk, or none when there are none or they can't be read.</summary>
    private static ChorusCutoffs LoadChorusCutoffsFromDisk()
    {
        try
        {
            // A missing file gives None, and so does an IOException while reading.
            return File.Exists(ChorusCutoffsPath)
                ? ChorusCutoffs.Parse(File.ReadAllText(ChorusCutoffsPath))
                : ChorusCutoffs.None;
        }
        catch (IOException)
        {
            return ChorusCutoffs.None;
        }
    }

    /// <summary>
    /// Fetch the chorus cutoffs from the song library (when a key is set) and
    /// save them to disk for the next start.
    /// </summary>
    private async Task RefreshChorusCutoffsAsync()
    {
        try
        {
            var apiKey = _appSettings.SongLibraryApiKey;
            // With no key set, nothing is fetched and the cutoffs already in memory stay as they
            // are.
            if (string.IsNullOrWhiteSpace(apiKey)) return;
            using var client = new SongLibraryClient(apiKey);
            var cutoffs = await client.GetChorusCutoffsAsync();
            // The in-memory cutoffs are replaced before the disk write, so a failed write still
            // leaves the new ones in use for this session.
            _chorusCutoffs = cutoffs;
            // Creates the settings folder on first save so the write has a place to go.
            Directory.CreateDirectory(Path.GetDirectoryName(ChorusCutoffsPath)!);
            File.WriteAllText(ChorusCutoffsPath, cutoffs.ToJson());
        }
        catch (Exception)
        {
            // Offline or refused: the cutoffs already loaded stay in use.
        }
    }

    // -- Coach (an optional review after AI choreography) ------------------

    /// <summary>
    /// The toolbar's Coach button: opens its menu, with Clear enabled only
    /// when there are notes to clear.
    /// </summary>
    private void CoachDockButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Does nothing until a show with audio is open.
        if (_show is null || CurrentAudioPath is null) return;
        CoachClearMenuItem.IsEnabled = _show.Coach?.Notes is { Count: > 0 };
        CoachPopup.IsOpen = true;
    }

    // Single place both lanes get repainted after the coach notes change. The
    // native playback lane only repaints when its static buffer is invalidated
    // explicitly.
    private void RefreshCoachDisplay()
    {
        _grid.RefreshCoach();
        // Copies the visible rows to the playback lane so both lanes show or hide the coach row
        // together.
        _nativePlaybackGrid.VisibleRows = _grid.VisibleRows;
        _nativePlaybackGrid.InvalidateStaticBuffer();
        OnEditActivity();
    }

    private async void CoachReview_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The popup closes first, even when one of the checks below then returns.
        CoachPopup.IsOpen = false;
        if (_coachRunning || _show is null || _history is null || CurrentAudioPath is not { } audioPath) return;
        if (_audioPlayer is { IsPlaying: true }) TogglePlayback(togglePause: false);
        if (!File.Exists(audioPath))
        {
            _ = System.Windows.MessageBox.Show(this,
                "Coach needs the song's audio, which wasn't found.", "Coach",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }
        // Nothing runs unless the intro dialog is confirmed.
        if (new CoachIntroDialog { Owner = this }.ShowDialog() != true) return;
        var show = _show;
        _coachRunning = true;
        System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            var analysis = await GetIdeaAnalysisAsync(show, audioPath);
            var existing = ExistingChoreography.Capture(show);
            // The review runs in the background on the analysis and a snapshot of the current
            // choreography.
            var review = await Task.Run(() => CoachEngine.Review(analysis, existing));
            if (_show != show || _history is null) return;
            // A fresh review closes the card of the previous one first.
            _coachWindow?.Close();
            // Zero notes clear Coach entirely rather than leaving an empty list, so the Clear menu
            // item stays disabled.
            if (review.Notes.Count == 0)
            {
                show.Coach = null;
            }
            else
            {
                show.Coach = new CoachData();
                show.Coach.Notes.AddRange(review.Notes);
            }
            // The cursor is reset before the praise dialog so it does not show as busy over that
            // dialog.
            System.Windows.Input.Mouse.OverrideCursor = null;
            RefreshCoachDisplay();
            // Once the praise dialog is confirmed, the card opens on the first note.
            var praiseOk = new CoachPraiseDialog(review.Praise, review.Notes.Count)
                { Owner = this }.ShowDialog() == true;
            if (praiseOk && show.Coach?.Notes is { Count: > 0 } notes)
            {
                // The first note by anchor column is opened, and playback seeks to the start of
                // its stretch.
                var first = notes.OrderBy(n => n.Col).First();
                ShowCoachNote(first);
                SeekToColumn(first.First);
            }
        }
        catch (Exception ex)
        {
            _ = System.Windows.MessageBox.Show(this, "Coach couldn't review the song: " + ex.Message,
                "Coach", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
        finally
        {
            System.Windows.Input.Mouse.OverrideCursor = null;
            _coachRunning = false;
        }
    }

    /// <summary>A click on the coach row at a column: open the note whose
    /// stretch covers it, or the one anchored there.</summary>
    private void OnCoachRowClicked(int col)
    {
        // For example, with notes spanning 10 to 20 and 12 to 14, a click at column 13 opens the
        // second one, whose span of 2 is narrower than 10. Ties go to the note anchored nearest
        // the click.
        var note = _show?.Coach?.Notes
            .Where(n => (col >= n.First && col <= n.Last) || n.Col == col)
            .OrderBy(n => n.Last - n.First)       // several can cover one column: open the snuggest
            .ThenBy(n => System.Math.Abs(n.Col - col))
            .FirstOrDefault();
        if (note is not null) ShowCoachNote(note);
    }

    /// <summary>Show a note on the Coach card - its own floating window,
    /// created on first use - and scroll the note's stretch into view.</summary>
    private void ShowCoachNote(CoachNote note)
    {
        if (_show?.Coach is not { } coach) return;
        // Notes are ordered by anchor column both for the "n of m" counter and for Next.
        var ordered = coach.Notes.OrderBy(n => n.Col).ToList();
        int index = ordered.IndexOf(note);
        // The window is built once and its handlers attached once. Closing it resets the fields,
        // so the next note builds a new window.
        if (_coachWindow is null)
        {
            _coachWindow = new CoachNoteWindow { Owner = this };
            _coachWindow.AdjustClicked += CoachAdjust;
            _coachWindow.LeaveClicked += CoachLeaveIt;
            _coachWindow.NextClicked += CoachNext;
            _coachWindow.Closed += delegate
            {
                _coachWindow = null;
                _coachCurrent = null;
                ClearCoachFocus();
            };
        }
        _coachCurrent = note;
        _coachWindow.Display(note.Text,
            adjustable: note.DarkColors || note.ShortWater || note.StopMotion,
            position: $"{index + 1} of {ordered.Count}",
            hasNext: index + 1 < ordered.Count);
        if (!_coachWindow.IsVisible) _coachWindow.Show();
        // Bring the stretch into the canvas if it isn't already showing.
        var vp = _grid.Viewport;
        // cellW is the number of columns that fit in view, at least 10. For example, a 1000 px
        // grid with a 200 px header at 20 px per column gives 40. A note starting before the
        // scroll column or more than 35 columns past it is brought into view, scrolling to 10
        // columns before its start (never below 0).
        double cellW = System.Math.Max(10d, (_grid.ActualWidth - vp.HeaderWidth) / vp.PixelsPerColumn);
        if (note.First < vp.ScrollColumn || note.First > vp.ScrollColumn + cellW - 5)
            vp.ScrollColumn = System.Math.Max(0, note.First - 10);
        // Mark the stretch while the card shows it.
        _grid.CoachFocus = note;
        _grid.InvalidateVisual();
    }

    private void CoachNext()
    {
        if (_show?.Coach is not { } coach || _coachCurrent is null) return;
        var ordered = coach.Notes.OrderBy(n => n.Col).ToList();
        var index = ordered.IndexOf(_coachCurrent);
        // Stops at the last note; a current note no longer in the list does nothing.
        if (index < 0 || index + 1 >= ordered.Count) return;
        var next = ordered[index + 1];
        ShowCoachNote(next);
        SeekToColumn(next.First);
    }

    private void CoachAdjust()
    {
        if (_show is null || _history is null || _coachCurrent is not { } note) return;
        // While the flag is set, CoachNoticeEdit keeps the focus in place during Adjust's own
        // edits; the focus is cleared explicitly once they are done.
        _coachSelfEdit = true;
        // The default outcome is the one used by the dark-colors branch, which has no result to
        // report.
        var outcome = "Done. The colors in this stretch were brought up (Ctrl+Z undoes it).";
        try
        {
            // ShortWater wins over StopMotion, and any other note is treated as dark colors. For
            // example, 3 changed and 2 unreachable gives "Done for 3. 2 more are too close…".
            if (note.ShortWater)
            {
                var (changed, unreachable) = CoachEngine.LengthenShortWater(_show, _history,
                    note.First, note.Last);
                outcome = unreachable == 0
                    ? "Done. The water now holds for a full second (Ctrl+Z undoes it)."
                    : changed == 0
                        ? $"{unreachable} of these changes are too close to the next one to give more time; move them yourself."
                        : $"Done for {changed}. {unreachable} more are too close to the next change to give more time (Ctrl+Z undoes it).";
            }
            else if (note.StopMotion)
            {
                // Speed 0 on the sweep lanes of the stretch.
                outcome = CoachEngine.StopSweepMotion(_show, _history,
                    note.First, note.Last) > 0
                    ? "Done. The sweep motion is turned off here (its Speed is 0). Ctrl+Z undoes it."
                    : "The motion was already off here.";
            }
            else
            {
                CoachEngine.BrightenDarkColors(_show, _history, note.First, note.Last);
            }
            // The handled note loses its highlight, and both lanes repaint.
            note.Highlighted = false;
            _grid.InvalidateVisual();
            _nativePlaybackGrid.InvalidateStaticBuffer();
            RefreshIdeaAssistIndicator();
            RefreshCoachDisplay();
        }
        finally
        {
            // Adjust's own edits are over; later edits are the user's.
            _coachSelfEdit = false;
        }
        ClearCoachFocus();
        _coachWindow?.ShowOutcome(outcome);
    }

    private void CoachLeaveIt()
    {
        if (_coachCurrent is not { } note) return;
        // Leaving a note clears its highlight just as Adjust does, but makes no edit.
        note.Highlighted = false;
        RefreshCoachDisplay();
        ClearCoachFocus();
        _coachWindow?.ShowOutcome("Left as it is.");
    }

    private void ClearCoachFocus()
    {
        // Returns early when nothing is focused, which saves a repaint.
        if (_grid.CoachFocus is null) return;
        _grid.CoachFocus = null;
        _grid.InvalidateVisual();
    }

    /// <summary>
    /// The show was edited: drop the note's focus, unless the edit is the
    /// Coach's own Adjust.
    /// </summary>
    private void CoachNoticeEdit()
    {
        if (!_coachSelfEdit) ClearCoachFocus();
    }

    private void CoachClear_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        CoachPopup.IsOpen = false;
        // Does nothing when there are no notes, matching the disabled Clear menu item.
        if (_show?.Coach is not { Notes: { Count: > 0 } }) return;
        _coachWindow?.Close();
        ClearCoachFocus();
        // The note window is closed before the notes are removed, and the grid is then repainted
        // without them.
        _show.Coach = null;
        RefreshCoachDisplay();
    }
}
