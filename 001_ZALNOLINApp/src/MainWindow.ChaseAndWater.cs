/*
 * Drives the chase builder, the water-level popup, the sweep option cards and the re-editing of
 * lighting-effect ranges on the timeline grid. Chase steps live in _chaseSteps. Their rows are
 * rebuilt from that list, and the list is cloned into a ChaseConfig when it is applied to the
 * selected grid range, previewed against the audio or saved as a named preset. Water and sweep
 * clicks store the clicked cell in fields, and the popup or card handlers later read those fields
 * to write back through _grid. Editing a lighting range reads the config stored at the range's
 * start cell and hands it to the first effect panel that matches it, or else to a generic builder
 * dialog.
 */
using System.ComponentModel;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using Velopack;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Rendering;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Throws away all rows and rebuilds them from _chaseSteps, so a change of action redraws every
    /// row and re-attaches every handler. It ends by updating the add-sequence button, the preview
    /// button state and the preview levels.
    /// </summary>
    private void RefreshChaseStepRows()
    {
        ChaseStepsPanel.Children.Clear();
        for (int i = 0; i < _chaseSteps.Count; i++)
        {
            // A per-iteration copy is needed because the for-loop variable i is shared by all
            // iterations, so the lambdas would all see its final value, which equals Count and is
            // out of range.
            int idx = i;
            var step = _chaseSteps[i];

            // Rows for steps with WithPrevious set get a 16-pixel left indent. The two star
            // columns split the free width evenly between action and target, and the auto columns
            // hold the level combo and the optional add button.
            var row = new Grid { Margin = new Thickness(step.WithPrevious ? 16 : 0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var actionCombo = new ComboBox { Style = (Style)FindResource("DarkComboBoxStyle"), Margin = new Thickness(0, 0, 6, 0) };
            actionCombo.Items.Add(new ComboBoxItem { Content = "Add" });
            actionCombo.Items.Add(new ComboBoxItem { Content = "Remove" });
            // Any Action other than "Remove" shows as "Add" at index 0.
            actionCombo.SelectedIndex = step.Action == "Remove" ? 1 : 0;
            actionCombo.SelectionChanged += (_, _) =>
            {
                _chaseSteps[idx].Action = actionCombo.SelectedIndex == 1 ? "Remove" : "Add";
                // Switching to Remove forces Level to 0. A full rebuild follows, not just a
                // preview refresh, because the level combo's enabled state and selection depend on
                // the action.
                if (_chaseSteps[idx].Action == "Remove") _chaseSteps[idx].Level = 0;
                RefreshChaseStepRows();
            };
            Grid.SetColumn(actionCombo, 0);
            row.Children.Add(actionCombo);

            var targetCombo = new ComboBox { Style = (Style)FindResource("DarkComboBoxStyle"), Margin = new Thickness(0, 0, 6, 0) };
            foreach (var (label, _) in ChaseTargets) targetCombo.Items.Add(new ComboBoxItem { Content = label });
            // FindIndex gives -1 for a target not in ChaseTargets. Math.Max shows the first target
            // in that case, but the step's stored Target only changes when the user picks one.
            targetCombo.SelectedIndex = Math.Max(0, Array.FindIndex(ChaseTargets, t => t.Id == step.Target));
            targetCombo.SelectionChanged += (_, _) =>
            {
                // The index maps back by position, which works because the items were added in
                // ChaseTargets order.
                _chaseSteps[idx].Target = ChaseTargets[targetCombo.SelectedIndex].Id;
                RefreshChasePreview();
            };
            Grid.SetColumn(targetCombo, 1);
            row.Children.Add(targetCombo);

            var levelCombo = new ComboBox { Style = (Style)FindResource("DarkComboBoxStyle"), Width = 55, Margin = new Thickness(0, 0, 6, 0) };
            levelCombo.IsEnabled = step.Action != "Remove";
            // Levels 0 to 5 are added in order, so SelectedIndex equals the level value both when
            // it is read and when it is written.
            for (int l = 0; l <= 5; l++)
                levelCombo.Items.Add(new ComboBoxItem { Content = l.ToString() });
            levelCombo.SelectedIndex = step.Action == "Remove" ? 0 : step.Level;
            levelCombo.SelectionChanged += (_, _) =>
            {
                _chaseSteps[idx].Level = levelCombo.SelectedIndex;
                RefreshChasePreview();
            };
            Grid.SetColumn(levelCombo, 2);
            row.Children.Add(levelCombo);

            // Only the last row gets the add-step button, in the fourth column.
            if (i == _chaseSteps.Count - 1)
            {
                var addStepBtn = new Button
                {
                    Style = (Style)FindResource("BorderedIconButtonStyle"),
                    Padding = new Thickness(6),
                    ToolTip = "Add Step",
                    Content = new Image
                    {
                        Source = new BitmapImage(new Uri("/Assets/addStep.png", UriKind.Relative)),
                        Width = 16,
                        Height = 16
                    }
                };
                addStepBtn.Click += (_, _) => AddChaseStep();
                Grid.SetColumn(addStepBtn, 3);
                row.Children.Add(addStepBtn);
            }

            ChaseStepsPanel.Children.Add(row);
        }

        // Applying a sequence is offered only at three or more steps; with two steps the button
        // stays collapsed.
        AddChaseSequenceButton.Visibility = _chaseSteps.Count >= 3 ? Visibility.Visible : Visibility.Collapsed;
        RefreshChasePreviewButtonEnabled();
        RefreshChasePreview();
    }

    private void AddChaseStep()
    {
        // New steps start as Add on the first target at level 0. The rebuild moves the add button
        // onto this new last row.
        _chaseSteps.Add(new ChaseStep { Action = "Add", Target = ChaseTargets[0].Id, Level = 0 });
        RefreshChaseStepRows();
    }

    /// <summary>
    /// Computes the preview level of each chase target from the committed _chaseSteps.
    /// </summary>
    private void RefreshChasePreview()
    {
        // No steps, or preview switched off, leaves no preview levels at all (null) rather than an
        // all-zero map.
        if (_chaseSteps.Count == 0 || !_chasePreviewActive)
        {
            _chasePreviewLevels = null;
            return;
        }
        // Every target starts at 0 and the steps are replayed in order, so a later step for the
        // same target wins. For example, Add A 3, Add B 2, Remove A gives A=0, B=2. Steps whose
        // target is not in ChaseTargets are skipped.
        var levels = ChaseTargets.ToDictionary(t => t.Id, _ => 0);
        foreach (var step in _chaseSteps)
        {
            if (!levels.ContainsKey(step.Target)) continue;
            levels[step.Target] = step.Action == "Remove" ? 0 : step.Level;
        }
        _chasePreviewLevels = levels;
    }

    private void AddChaseSequenceButton_Click(object sender, RoutedEventArgs e)
    {
        // With no show loaded, the click opens the show dialog instead of applying anything.
        if (_show == null)
        {
            OpenShowDialog();
            return;
        }
        if (BlockIfReadOnly()) return;

        // Nothing happens without a chase selection on the grid.
        (int first, int last)? range = _grid.GetChaseSelectionRange();
        if (range == null) return;

        var config = new ChaseConfig
        {
            Steps = _chaseSteps.Select(s => s.Clone()).ToList(),
            StepSeconds = _chaseStepSeconds,
        };
        _grid.ApplyChaseConfig(config, range.Value.first, range.Value.last);
    }

    /// <summary>
    /// Builds a timeline for the selected columns and stores it with its bounds and an elapsed time
    /// of zero. The button is disabled while the preview is active.
    /// </summary>
    private void ChasePreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (_chaseSteps.Count == 0) return;

        (int first, int last)? range = _grid.GetChaseSelectionRange();
        if (range == null) return;

        var config = new ChaseConfig
        {
            Steps = _chaseSteps.Select(s => s.Clone()).ToList(),
            StepSeconds = _chaseStepSeconds,
        };

        _chaseTimelinePreviewTimeline = ChaseEditing.BuildTimeline(config, range.Value.first, range.Value.last);
        _chaseTimelinePreviewFirstCol = range.Value.first;
        _chaseTimelinePreviewLastCol = range.Value.last;
        _chaseTimelinePreviewElapsed = 0f;
        // The ??= keeps a position saved by an earlier preview that was never stopped, so stopping
        // returns to the spot before the first preview.
        _chaseTimelinePreviewOriginalAudioPosition ??= _audioPlayer?.Position;
        ChasePreviewButton.IsEnabled = false;
        if (_audioPlayer != null)
        {
            // Columns become seconds at ten per second; column 25 starts audio at 2.5 s.
            _audioPlayer.Position = TimeSpan.FromSeconds(range.Value.first / 10.0);
            _audioPlayer.Play();
        }
    }

    private void StopChaseTimelinePreview()
    {
        // Does nothing when no preview is active.
        if (_chaseTimelinePreviewTimeline == null) return;
        _chaseTimelinePreviewTimeline = null;

        if (_audioPlayer != null)
        {
            _audioPlayer.Pause();
            if (_chaseTimelinePreviewOriginalAudioPosition != null)
                _audioPlayer.Position = _chaseTimelinePreviewOriginalAudioPosition.Value;
        }
        // Cleared so the next preview saves a fresh audio position.
        _chaseTimelinePreviewOriginalAudioPosition = null;
        RefreshChasePreviewButtonEnabled();
    }

    private void RefreshChaseSelectCombo()
    {
        // The handler is detached during the rebuild so that clearing the list and selecting the
        // placeholder don't trigger a preset load.
        ChaseSelectCombo.SelectionChanged -= ChaseSelectCombo_SelectionChanged;
        ChaseSelectCombo.Items.Clear();
        // The disabled placeholder has no Tag, which the selection handler uses to tell it apart
        // from presets.
        ChaseSelectCombo.Items.Add(new ComboBoxItem { Content = "Select Chase...", IsEnabled = false });
        foreach (var preset in _chasePresets.Items)
        {
            ChaseSelectCombo.Items.Add(new ComboBoxItem { Content = preset.Name, Tag = preset });
        }
        ChaseSelectCombo.SelectedIndex = 0;
        ChaseSelectCombo.SelectionChanged += ChaseSelectCombo_SelectionChanged;
    }

    private void ChaseSelectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only items tagged with a ChasePreset load; the placeholder returns here.
        if (ChaseSelectCombo.SelectedItem is not ComboBoxItem item || item.Tag is not ChasePreset preset) return;

        _chaseSteps.Clear();
        _chaseSteps.AddRange(preset.Config.Steps.Select(s => s.Clone()));
        _chaseStepSeconds = preset.Config.StepSeconds;
        ChaseSpeedSlider.Value = _chaseStepSeconds;
        // The speed shows one decimal place; 0.5 becomes "0.5s".
        ChaseSpeedText.Text = $"{_chaseStepSeconds:0.0}s";
        RefreshChaseStepRows();

        // Resets to the placeholder without re-entering this handler, so the combo works as a
        // one-shot loader and the same preset can be picked again.
        ChaseSelectCombo.SelectionChanged -= ChaseSelectCombo_SelectionChanged;
        ChaseSelectCombo.SelectedIndex = 0;
        ChaseSelectCombo.SelectionChanged += ChaseSelectCombo_SelectionChanged;
    }

    private void SaveChaseButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty sequence is not saved.
        if (_chaseSteps.Count == 0) return;
        var config = new ChaseConfig
        {
            Steps = _chaseSteps.Select(s => s.Clone()).ToList(),
            StepSeconds = _chaseStepSeconds,
        };
        // The name comes from NextName with the step count. The sequence number is advanced only
        // after that, and the presets are then saved and the combo rebuilt to list the new entry.
        _chasePresets.Items.Add(new ChasePreset { Name = _chasePresets.NextName(_chaseSteps.Count), Config = config });
        _chasePresets.NextSequenceNumber++;
        _chasePresets.Save();
        RefreshChaseSelectCombo();
    }

    // ---- Water card ----

    private void Grid_WaterCellClicked(string rowLabel, int col, Point position)
    {
        // The clicked row and column are kept so the popup's button handlers know which cell to
        // change.
        _pendingWaterRowLabel = rowLabel;
        _pendingWaterCol = col;
        WaterLevelButtonsPanel.Children.Clear();
        var style = (Style)FindResource("SmallHorizontalPopupButtonStyle");
        foreach (int level in WaterPopupLevels)
        {
            // Each level button carries its level as a boxed int in Tag; WaterLevelButton_Click
            // unboxes it.
            var button = new Button { Content = level.ToString(), Style = style, Tag = level };
            button.Click += WaterLevelButton_Click;
            WaterLevelButtonsPanel.Children.Add(button);
        }
        var deleteBtn = new Button
        {
            Style = style,
            ToolTip = "Delete",
            Content = new Image
            {
                Source = new BitmapImage(new Uri("/Assets/Clear.png", UriKind.Relative)),
                Width = 14,
                Height = 14
            }
        };
        deleteBtn.Click += WaterDeleteButton_Click;
        WaterLevelButtonsPanel.Children.Add(deleteBtn);
        // The popup opens at the click position passed in by the grid.
        WaterLevelPopup.HorizontalOffset = position.X;
        WaterLevelPopup.VerticalOffset = position.Y;
        WaterLevelPopup.IsOpen = true;
    }

    private void WaterLevelButton_Click(object sender, RoutedEventArgs e)
    {
        // The cell is changed only if a cell was recorded; the popup closes either way.
        if (_pendingWaterRowLabel != null)
            _grid.SetWaterLevel(_pendingWaterRowLabel, _pendingWaterCol, (int)((Button)sender).Tag);
        WaterLevelPopup.IsOpen = false;
    }

    private void WaterDeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (_pendingWaterRowLabel != null)
            _grid.DeleteWaterCell(_pendingWaterRowLabel, _pendingWaterCol);
        WaterLevelPopup.IsOpen = false;
    }

    // ---- Sweep card ----

    private void Grid_SweepCellClicked(string rowLabel, int col, Point position)
    {
        // Only records the column. RefreshSweepCards reads it, and clearing it to null makes that
        // method return early.
        _sweepCardsCol = col;
        RefreshChaseCardVisibility();
    }

    private void RefreshSweepCards()
    {
        if (_sweepCardsCol is not { } col || _show == null) return;
        // The cards show the last speed, direction and distance set at or before the column, or 0,
        // "T" and "L" when none is set.
        int counter = _show.LastSweepSpeedAtOrBefore(col) ?? 0;
        string direction = _show.LastSweepDirectionAtOrBefore(col) ?? "T";
        string distance = _show.LastSweepDistanceAtOrBefore(col) ?? "L";
        var style = (Style)FindResource("SweepOptionButtonStyle");

        SpeedButtonsPanel.Children.Clear();
        // Speed keys are strings, so they are sorted by their parsed value, which puts "10" after
        // "2". The parsed int is also the Tag sent to SetSweepSpeed.
        foreach (var kv in CtlTables.SpeedNames.OrderBy(kv => int.Parse(kv.Key)))
        {
            int value = int.Parse(kv.Key);
            var btn = new ToggleButton { Content = kv.Key + " - " + kv.Value, Style = style, Tag = value, IsChecked = value == counter, Margin = new Thickness(0, 0, 10, 10) };
            btn.Click += SweepSpeedButton_Click;
            SpeedButtonsPanel.Children.Add(btn);
        }

        DirectionButtonsPanel.Children.Clear();
        // Direction and distance buttons keep the dictionary's order and use its string keys as
        // Tags.
        foreach (var kv in CtlTables.DirectionNames)
        {
            var btn = new ToggleButton { Content = kv.Value, Style = style, Tag = kv.Key, IsChecked = kv.Key == direction, Margin = new Thickness(0, 0, 10, 10) };
            btn.Click += SweepDirectionButton_Click;
            DirectionButtonsPanel.Children.Add(btn);
        }

        DistanceButtonsPanel.Children.Clear();
        foreach (var kv in CtlTables.DistanceNames)
        {
            var btn = new ToggleButton { Content = kv.Value, Style = style, Tag = kv.Key, IsChecked = kv.Key == distance, Margin = new Thickness(0, 0, 10, 10) };
            btn.Click += SweepDistanceButton_Click;
            DistanceButtonsPanel.Children.Add(btn);
        }
    }

    private void SweepSpeedButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sweepCardsCol is { } col)
            _grid.SetSweepSpeed(col, (int)((ToggleButton)sender).Tag);
        // The cards are rebuilt after each change so checked states follow the show's values
        // rather than the toggle's own click state.
        RefreshSweepCards();
    }

    private void SweepDirectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sweepCardsCol is { } col)
            _grid.SetSweepDirection(col, (string)((ToggleButton)sender).Tag);
        RefreshSweepCards();
    }

    private void SweepDistanceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_sweepCardsCol is { } col)
            _grid.SetSweepDistance(col, (string)((ToggleButton)sender).Tag);
        RefreshSweepCards();
    }

    private void SweepCloseButton_Click(object sender, RoutedEventArgs e)
    {
        _sweepCardsCol = null;
        RefreshChaseCardVisibility();
    }

    // ---- Lighting Effects ----

    private void OpenLightingEffectsBuilderForEdit(string rowLabel, int col)
    {
        // col may be any cell in the range; the range bounds are stored on the cell and the config
        // is read from the start cell.
        var cell = _show?.GetCell(rowLabel, col);
        if (cell?.LightingEffectsStart is not { } start || cell.LightingEffectsEnd is not { } end) return;
        var existing = _show.GetCell(rowLabel, start)?.LightingEffectsConfig;
        if (existing == null) return;

        // The checks run in a fixed order and the first match wins; a config with both Sparkle and
        // Bounce modules opens the sparkle panel.
        if (existing.SparkleModules != null)
        {
            OpenSparklePanelForEdit(start, end, existing);
            return;
        }
        if (existing.BounceModules != null)
        {
            OpenBouncePanelForEdit(start, end, existing);
            return;
        }
        if (existing.ScrollModules != null)
        {
            OpenScrollPanelForEdit(start, end, existing);
            return;
        }
        if (existing.FlashEffect != null)
        {
            OpenFlashPanelForEdit(start, end, existing);
            return;
        }
        // "Conductor" and "SplashPad" descriptions open the groups panel even when
        // IsGroupsConfigured is false.
        if (TimelineGridControl.IsGroupsConfigured(existing) || existing.Description is "Conductor" or "SplashPad")
        {
            OpenGroupsPanelForEdit(start, end, existing);
            return;
        }
        if (TimelineGridControl.IsGradientConfigured(existing))
        {
            OpenModulesGradientForEdit(start, end, existing);
            return;
        }

        // Any other configured effect goes through the generic builder dialog for editing.
        var dialog = new LightingEffectsBuilderDialog(end - start + 1, existing) { Owner = this };
        if (dialog.ShowDialog() == true && dialog.Result is { } config)
        {
            // The clicked row label is stored as FxRow before the config is applied; the grid is
            // then redrawn.
            config.FxRow = rowLabel;
            _grid.ApplyLightingEffectsConfig(config, start, end);
            _grid.InvalidateVisual();
        }
    }

    private void OpenSparklePanelForEdit(int start, int end, LightingEffectsConfig existing)
    {
        // A config without FxRow goes to the "Lighting Effects" row.
        _activeFxRowLabel = existing.FxRow ?? "Lighting Effects";
        UpdateModuleButtonVisibilityForActiveFxRow();
        _grid.SelectLightingEffectsRange(_activeFxRowLabel, start, end);
        // A missing module array counts as seven unchecked modules, and buttons past the array's
        // length are unchecked.
        var modules = existing.SparkleModules ?? new bool[7];
        for (int i = 0; i < SparkleModules.Length; i++)
            SparkleModules[i].Button.IsChecked = i < modules.Length && modules[i];
        _sparkleMode = existing.SparkleMode ?? "Random";
        // An unknown mode selects the first entry, but _sparkleMode keeps the stored string.
        SparkleModeCombo.SelectedIndex = Math.Max(0, Array.IndexOf(SparkleModeKeys, _sparkleMode));
        _sparkleBackgroundHex = existing.SparkleBackground;
        _sparkleBackgroundGradient = existing.SparkleBackgroundGradient;
        _sparkleGlint1Hex = existing.SparkleGlint1;
        _sparkleGlint2Hex = existing.SparkleGlint2;
        _sparkleGlint3Hex = existing.SparkleGlint3;
        _sparkleGlint4Hex = existing.SparkleGlint4;
        _sparkleGlint5Hex = existing.SparkleGlint5;
        _sparkleGlint6Hex = existing.SparkleGlint6;
        _sparkleGlint7Hex = existing.SparkleGlint7;
        // Speed defaults to 0 and fade to 0.5. The "0.#" format drops a trailing zero, so 2 shows
        // as "2s" and 0.5 as "0.5s".
        _sparkleSpeedSeconds = existing.SparkleSpeedSeconds ?? 0;
        SparkleSpeedSlider.Value = _sparkleSpeedSeconds;
        SparkleSpeedText.Text = $"{_sparkleSpeedSeconds:0.#}s";
        _sparkleFadeSeconds = existing.SparkleFadeSeconds ?? 0.5;
        SparkleFadeSlider.Value = _sparkleFadeSeconds;
        SparkleFadeText.Text = $"{_sparkleFadeSeconds:0.#}s";
        UpdateSparkleModeVisibility();
        RefreshSparkleVisuals();
        // The effect button is checked before ActivateEffectPanel is called with it.
        SparkleEffectButton.IsChecked = true;
        ActivateEffectPanel(SparkleEffectButton);
    }
}
