/*
 * Drives live previews of the sparkle and bounce lighting effects on the picker toggle buttons,
 * and places sparkle steps into the show grid. Every input handler writes its setting into a
 * window field and then calls UpdateSparklePreviewAnimation or UpdateBouncePreviewAnimation. Those
 * methods check whether the preview can run, ask _grid for a pattern, cycle or fade map, and start
 * a DispatcherTimer. Each timer tick repaints button backgrounds from that state. Because
 * AddSparkleButton_Click reuses _sparklePattern, the preview state must be rebuilt after every
 * settings change, or the wrong steps get placed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    // Multi-module sparkle preview: fills the checked modules of one
    // picker row with a repeating pattern of sparkle steps built for the
    // selected columns. A step with one pick is the old single-button
    // preview.
    private void UpdateSparklePreviewAnimation()
    {
        // Ids come in SparkleModules order and include only the checked buttons.
        var picked = SparkleModules.Where(m => m.Button.IsChecked == true)
            .Select(m => m.Id).ToList();
        var glintHexes = SparkleGlintHexesForMode;
        (int FirstColumn, int LastColumn)? selection = _grid.GetLightingEffectsSelectionRange();
        // The preview runs only when all of these hold: panel visible, positive speed, a
        // background (hex or gradient), at least one glint color, at least one picked module and a
        // grid selection. If any is missing, everything is torn down.
        var active = SparkleOptionsPanel.Visibility == Visibility.Visible
            && _sparkleSpeedSeconds > 0
            && (_sparkleBackgroundHex != null || _sparkleBackgroundGradient != null)
            && glintHexes.Count > 0
            && picked.Count > 0 && selection.HasValue;
        if (!active)
        {
            // _sparklePattern is nulled here, so a later add builds a fresh pattern for the
            // current selection instead of placing a stale one. Clearing Background lets each
            // button fall back to its style value.
            _sparklePreviewTimer?.Stop();
            _sparklePattern = null;
            _sparkleFadeColorMap = null;
            foreach (var module in SparkleModuleButtons)
                module.ClearValue(Control.BackgroundProperty);
            return;
        }

        // The active check above guarantees that selection has a value at this point.
        _sparklePattern = _grid.BuildSparklePattern(
            picked, glintHexes, _sparkleSpeedSeconds,
            selection!.Value.FirstColumn, selection.Value.LastColumn, _sparkleMode);
        // Resets the step index so a rebuilt pattern always starts at its first step.
        _sparklePatternStepIndex = 0;
        // A null or empty pattern stops the animation like the inactive case. An empty list stays
        // in _sparklePattern.
        if (_sparklePattern is not { Count: > 0 })
        {
            _sparklePreviewTimer?.Stop();
            _sparkleFadeColorMap = null;
            foreach (var module in SparkleModuleButtons)
                module.ClearValue(Control.BackgroundProperty);
            return;
        }

        // These bounds drive the fade walk in TickSparklePreview, which starts at the first
        // selected column.
        _sparklePreviewFirstCol = selection.Value.FirstColumn;
        _sparklePreviewLastCol = selection.Value.LastColumn;
        _sparklePreviewCol = _sparklePreviewFirstCol;
        // The map is keyed by module id, then by column, and gives the hex to show there.
        // FadeUpDown is passed as a flag; any other fading mode passes false.
        _sparkleFadeColorMap = SparkleModeFades
            ? _grid.BuildSparkleGlintFadeColorMap(
                _sparkleBackgroundHex, _sparkleBackgroundGradient, picked, _sparklePattern,
                _sparkleFadeSeconds, _sparkleMode == "FadeUpDown",
                _sparklePreviewFirstCol, _sparklePreviewLastCol)
            : null;

        // The timer is created once and reused. The Tick handler is attached only at creation, so
        // repeated updates never stack handlers.
        if (_sparklePreviewTimer is null)
        {
            _sparklePreviewTimer = new DispatcherTimer(DispatcherPriority.Render);
            _sparklePreviewTimer.Tick += (_, _) => TickSparklePreview();
        }
        // Fade mode steps through the glint color map one column per fast
        // tick; the non-fade preview ticks once per sparkle step.
        _sparklePreviewTimer.Interval = _sparkleFadeColorMap != null
            ? TimeSpan.FromSeconds(0.1)
            : TimeSpan.FromSeconds(_sparkleSpeedSeconds);
        // The immediate tick paints the first frame without waiting one interval. For example, a
        // speed of 0.5 shows step 0 now and step 1 after 0.5 s.
        _sparklePreviewTimer.Start();
        TickSparklePreview();
    }

    private void TickSparklePreview()
    {
        // A gradient background is previewed as its start color only, because the buttons get
        // solid brushes.
        var background = _sparkleBackgroundHex ?? _sparkleBackgroundGradient?.StartColor;
        if (background is null)
            return;
        // Fade mode: follow the glint color map column by column; modules
        // without a value in the current column show the background.
        if (_sparkleFadeColorMap is { } fade)
        {
            // Only checked modules are painted. The map may hold colors for others, but they are
            // skipped.
            foreach (var module in SparkleModules)
            {
                if (module.Button.IsChecked != true)
                    continue;
                module.Button.Background = fade.TryGetValue(module.Id, out var byColumn)
                    && byColumn.TryGetValue(_sparklePreviewCol, out var hex)
                        ? ToBrush(hex) : ToBrush(background);
            }
            // The column wraps within the selection. With first column 3 and last column 5, ticks
            // show 3, 4, 5, 3, … at 0.1 s each.
            _sparklePreviewCol++;
            if (_sparklePreviewCol > _sparklePreviewLastCol)
                _sparklePreviewCol = _sparklePreviewFirstCol;
            return;
        }
        if (_sparklePattern is not { Count: > 0 })
            return;
        // Modules absent from a step take the background; present ones get
        // their glint color (the last wins if a module takes two).
        var enabledModulesById = SparkleModules.ToDictionary(m => m.Id, m => m.Button);
        // Resetting checked buttons to the background first darkens the modules lit by the
        // previous step.
        foreach (var module in SparkleModules)
        {
            if (module.Button.IsChecked == true)
                module.Button.Background = ToBrush(background);
        }
        // The modulo repeats the pattern. With 4 steps, index 6 shows step 2.
        var step = _sparklePattern[_sparklePatternStepIndex % _sparklePattern.Count];
        foreach (var (module, hex) in step.Lit)
        {
            if (enabledModulesById.TryGetValue(module, out var button))
                button.Background = ToBrush(hex);
        }
        _sparklePatternStepIndex++;
    }

    /// <summary>
    /// With no show open, the click only opens the show dialog and places nothing.
    /// </summary>
    private void AddSparkleButton_Click(object sender, RoutedEventArgs e)
    {
        if (_show is null)
        {
            OpenShowDialog();
            return;
        }

        // A true return from BlockIfReadOnly stops the add before any effect is built.
        if (BlockIfReadOnly())
            return;

        var picked = SparkleModules.Where(m => m.Button.IsChecked == true)
            .Select(m => m.Id).ToList();
        // The effect records every current sparkle setting. SparkleModules is a per-slot checked
        // flag in SparkleModules order, not the id list.
        var effect = new LightingEffectsConfig
        {
            Description = "Sparkle",
            FxRow = _activeFxRowLabel,
            SparkleModules = [.. SparkleModules.Select(m => m.Button.IsChecked == true)],
            SparkleBackground = _sparkleBackgroundHex,
            SparkleBackgroundGradient = _sparkleBackgroundGradient,
            SparkleGlint1 = _sparkleGlint1Hex,
            SparkleGlint2 = _sparkleGlint2Hex,
            SparkleGlint3 = _sparkleGlint3Hex,
            SparkleGlint4 = _sparkleGlint4Hex,
            SparkleGlint5 = _sparkleGlint5Hex,
            SparkleGlint6 = _sparkleGlint6Hex,
            SparkleGlint7 = _sparkleGlint7Hex,
            SparkleSpeedSeconds = _sparkleSpeedSeconds,
            SparkleMode = _sparkleMode,
            SparkleFadeSeconds = _sparkleFadeSeconds,
        };
        // Place exactly the pattern the preview animates, or build one for
        // the current selection when no preview is running.
        var pattern = _sparklePattern
            ?? (_grid.GetLightingEffectsSelectionRange() is var range && range.HasValue
                ? _grid.BuildSparklePattern(picked, SparkleGlintHexesForMode, _sparkleSpeedSeconds,
                    range.Value.FirstCol, range.Value.LastCol, _sparkleMode)
                : null);
        // When no preview pattern exists and there is no selection, the pattern is null. The
        // effect is then dropped silently.
        if (pattern != null)
            _grid.ApplySparklePattern(effect, picked, pattern);
    }

    /// <summary>
    /// Always holds all seven buttons, whatever the active row allows. It is used for clearing
    /// backgrounds and for "All".
    /// </summary>
    private ToggleButton[] BounceModuleButtons =>
    [
        BounceModule1Button, BounceModule2Button, BounceModule3Button, BounceModule4Button,
        BounceModule5Button, BounceModule6Button, BounceModule7Button,
    ];

    // Slot-ordered (toggle, exact picker module id) pairs: the id is the
    // active FxRow's letter plus the slot number, and the row's digit caps
    // how many slots are offered.
    private (ToggleButton Button, string Id)[] BounceModulePickers
    {
        get
        {
            // Take(digit) limits the slots. If the letter is B and the digit is 3, the ids are B1,
            // B2 and B3. A digit of 7 or more keeps all seven; 0 or less keeps none.
            var (letter, digit) = LightingEffectsEditing.GetTargetRowInfo(_activeFxRowLabel);
            return new (ToggleButton Button, string Id)[]
            {
                (BounceModule1Button, letter + "1"),
                (BounceModule2Button, letter + "2"),
                (BounceModule3Button, letter + "3"),
                (BounceModule4Button, letter + "4"),
                (BounceModule5Button, letter + "5"),
                (BounceModule6Button, letter + "6"),
                (BounceModule7Button, letter + "7"),
            }.Take(digit).ToArray();
        }
    }

    private bool BounceDirectionIsSet => _bounceDirection is not null;

    /// <summary>
    /// Blend with OffEnd cannot ping-pong. PingPong is disabled, and an active PingPong choice
    /// falls back to the last Left/Right pick, with the toggles checked to match. This does not
    /// refresh the preview itself; callers do that.
    /// </summary>
    private void UpdateBounceDirectionAvailability()
    {
        bool offOnly = _bounceFillType == "Blend" && _bounceBlendMode == "OffEnd";
        BounceDirectionPingPongButton.IsEnabled = !offOnly;
        if (offOnly && _bounceDirection == "PingPong")
        {
            _bounceDirection = _bounceLastLeftRightIsLeft ? "Left" : "Right";
            BounceDirectionLeftButton.IsChecked = _bounceDirection == "Left";
            BounceDirectionRightButton.IsChecked = _bounceDirection == "Right";
            BounceDirectionPingPongButton.IsChecked = false;
        }
    }

    private void BounceModuleButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateBouncePreviewAnimation();
    }

    private void BounceModuleAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Only visible buttons get checked, so hidden slots keep their current state.
        foreach (var module in BounceModuleButtons)
        {
            if (module.Visibility == Visibility.Visible)
                module.IsChecked = true;
        }
        UpdateBouncePreviewAnimation();
    }

    /// <summary>
    /// Single and Blend allow up to 4 colors. Every other fill type, including Flow, allows 5.
    /// </summary>
    private int BounceColorCap => _bounceFillType switch
    {
        "Single" => 4,
        "Blend" => 4,
        _ => 5,
    };

    private bool CanAddMoreBounceColors => _bounceColors.Count < BounceColorCap;

    private void AddBounceColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAddMoreBounceColors)
            return;
        // Only toggles the armed state, shown as a yellow border. No color is added here.
        _armedBounceNewColor = !_armedBounceNewColor;
        RefreshBounceColorChips();
    }

    private void AddBounceColorButton_Drop(object sender, DragEventArgs e)
    {
        if (!CanAddMoreBounceColors)
            return;
        // Any string payload is accepted as a hex color; nothing checks its format here.
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex)
            return;
        _bounceColors.Add(hex);
        // A successful drop also disarms the button.
        _armedBounceNewColor = false;
        RefreshBounceColorChips();
        UpdateBouncePreviewAnimation();
    }

    private void RefreshBounceColorChips()
    {
        // Chips are rebuilt from scratch, so each Tag always equals the chip's current list index.
        // The remove handler relies on that.
        BounceColorChipsPanel.Children.Clear();
        for (int index = 0; index < _bounceColors.Count; index++)
        {
            var chip = new Button
            {
                Style = (Style)FindResource("RemovableColorChipStyle"),
                Background = ToBrush(_bounceColors[index]),
                Margin = new Thickness(0, 0, 4, 0),
                Tag = index,
                ToolTip = "Click to remove",
            };
            chip.Click += BounceColorChip_Click;
            BounceColorChipsPanel.Children.Add(chip);
        }
        // The add button is disabled once the cap is reached.
        AddBounceColorButton.IsEnabled = CanAddMoreBounceColors;
        AddBounceColorButton.BorderBrush = _armedBounceNewColor
            ? Brushes.Yellow
            : new SolidColorBrush(Color.FromRgb(85, 85, 85));
    }

    private void BounceColorChip_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks from anything but an index-tagged chip, and indexes no longer in the
        // list.
        if (sender is not Button { Tag: int index })
            return;
        if (index < 0 || index >= _bounceColors.Count)
            return;
        _bounceColors.RemoveAt(index);
        RefreshBounceColorChips();
        UpdateBouncePreviewAnimation();
    }

    private void BounceDirectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton clicked)
            return;
        // Any button other than Left or Right is treated as PingPong.
        _bounceDirection = clicked == BounceDirectionLeftButton
            ? "Left"
            : clicked == BounceDirectionRightButton ? "Right" : "PingPong";
        // Mutual exclusion; clicking the active one keeps it checked.
        BounceDirectionLeftButton.IsChecked = clicked == BounceDirectionLeftButton;
        BounceDirectionRightButton.IsChecked = clicked == BounceDirectionRightButton;
        BounceDirectionPingPongButton.IsChecked = clicked == BounceDirectionPingPongButton;
        // Remembers the last explicit side. PingPong starts from it, and the OffEnd fallback
        // restores it.
        if (_bounceDirection is "Left" or "Right")
            _bounceLastLeftRightIsLeft = _bounceDirection == "Left";
        UpdateBouncePreviewAnimation();
    }

    private void BounceFillTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes raised before the window has loaded are ignored.
        if (!IsLoaded)
            return;
        if (BounceFillTypeCombo.SelectedItem is not ComboBoxItem item
            || item.Content is not string content)
            return;
        // "Solid" maps to the Flow fill type; the blend entries also set
        // the blend mode.
        var (fillType, blendMode) = content switch
        {
            "Blend Loop" => ("Blend", "Loop"),
            "Blend Once" => ("Blend", "OffEnd"),
            "Solid" => ("Flow", _bounceBlendMode),
            _ => (content, _bounceBlendMode),
        };
        // For example, "Blend Once" gives Blend with OffEnd. Labels not listed pass through as the
        // fill type, and the blend mode is kept.
        _bounceFillType = fillType;
        _bounceBlendMode = blendMode;
        BounceBackgroundLabel.Visibility = _bounceFillType == "Single"
            ? Visibility.Visible : Visibility.Collapsed;
        BounceBackgroundChip.Visibility = _bounceFillType == "Single"
            ? Visibility.Visible : Visibility.Collapsed;
        // Runs after the fill type is stored, because it reads _bounceFillType and
        // _bounceBlendMode.
        UpdateBounceDirectionAvailability();
        // Trims the colors to the new cap. Switching from 5 colors under Flow to Single (cap 4)
        // drops the last color.
        if (_bounceColors.Count > BounceColorCap)
            _bounceColors.RemoveRange(BounceColorCap, _bounceColors.Count - BounceColorCap);
        RefreshBounceColorChips();
        // Blend has a one-second speed floor.
        if (_bounceFillType == "Blend")
        {
            // The slider floor and the stored speed are both raised, so the preview never runs a
            // blend below one second.
            BounceSpeedSlider.Minimum = 1;
            if (_bounceSpeedSeconds < 1)
            {
                _bounceSpeedSeconds = 1;
                BounceSpeedSlider.Value = 1;
                BounceSpeedText.Text = "1s";
            }
        }
        else
        {
            BounceSpeedSlider.Minimum = 0;
        }
        UpdateBouncePreviewAnimation();
    }

    private void BounceBackgroundChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking a set chip clears both the hex and the gradient and refreshes the preview.
        // Clicking an empty chip toggles the armed state.
        if (_bounceBackgroundHex is not null || _bounceBackgroundGradient is not null)
        {
            _bounceBackgroundHex = null;
            _bounceBackgroundGradient = null;
            _armedBounceBackground = false;
            RefreshBounceBackgroundChip();
            UpdateBouncePreviewAnimation();
            return;
        }
        _armedBounceBackground = !_armedBounceBackground;
        RefreshBounceBackgroundChip();
    }

    private void BounceBackgroundChip_Drop(object sender, DragEventArgs e)
    {
        // A gradient payload takes precedence over plain text. Setting one kind of background
        // always clears the other.
        if (e.Data.GetData("AC4Gradient") is string gradientPayload
            && CurrentColorPanel.TryParseGradientDragPayload(gradientPayload,
                out var gradientStart, out var gradientEnd))
        {
            _bounceBackgroundGradient = new GradientData
            {
                StartColor = gradientStart,
                EndColor = gradientEnd,
            };
            _bounceBackgroundHex = null;
            _armedBounceBackground = false;
            RefreshBounceBackgroundChip();
            UpdateBouncePreviewAnimation();
            return;
        }
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex)
            return;
        _bounceBackgroundHex = hex;
        _bounceBackgroundGradient = null;
        _armedBounceBackground = false;
        RefreshBounceBackgroundChip();
        UpdateBouncePreviewAnimation();
    }

    private void RefreshBounceBackgroundChip()
    {
        // The gradient wins over the hex. The chip is transparent when neither is set.
        BounceBackgroundChip.Background = _bounceBackgroundGradient is { } bounceBackgroundGradient
            ? ToGradientBrush(bounceBackgroundGradient)
            : _bounceBackgroundHex is { } bounceBackgroundHex
                ? ToBrush(bounceBackgroundHex) : Brushes.Transparent;
        BounceBackgroundChip.BorderBrush = _armedBounceBackground ? Brushes.Yellow : Brushes.White;
    }

    private void BounceSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _bounceSpeedSeconds = e.NewValue;
        // The text block may not be assigned yet when the slider raises this event early.
        if (BounceSpeedText is not null)
            BounceSpeedText.Text = $"{e.NewValue:0.#}s";
        // The speed is stored at once, but the preview rebuild goes through the helper. The
        // returned timer is kept and passed back on the next change.
        _bouncePreviewDebounceTimer = DebounceEffectPreviewUpdate(
            _bouncePreviewDebounceTimer, UpdateBouncePreviewAnimation);
    }

    // Multi-module Bounce preview: the checked modules of the picker row
    // are animated on their buttons. Blend runs on its own elapsed clock;
    // the other fill types step through the bounce cycle once per speed
    // interval.
    private void UpdateBouncePreviewAnimation()
    {
        // Ids come from BounceModulePickers, so a checked button beyond the row's slot count is
        // ignored.
        var picked = BounceModulePickers.Where(m => m.Button.IsChecked == true)
            .Select(m => m.Id).ToList();
        (int FirstColumn, int LastColumn)? selection = _grid.GetLightingEffectsSelectionRange();
        bool singleFill = _bounceFillType == "Single";
        // Single also needs a background. AddBounceButton is enabled exactly when the preview can
        // run.
        bool active = BounceOptionsPanel.Visibility == Visibility.Visible
            && _bounceSpeedSeconds > 0 && _bounceColors.Count > 0
            && BounceDirectionIsSet
            && picked.Count > 0 && selection.HasValue
            && (!singleFill || _bounceBackgroundHex is not null || _bounceBackgroundGradient is not null);
        AddBounceButton.IsEnabled = active;
        if (!active)
        {
            _bouncePreviewTimer?.Stop();
            _bouncePattern = null;
            _bouncePreviewCycle = null;
            foreach (var module in BounceModuleButtons)
                module.ClearValue(Control.BackgroundProperty);
            return;
        }

        // All seven buttons are cleared first, so modules left out of the new setup lose old
        // colors.
        foreach (var module in BounceModuleButtons)
            module.ClearValue(Control.BackgroundProperty);
        _bouncePattern = _grid.BuildBouncePattern(
            picked, _bounceColors, _bounceDirection, _bounceLastLeftRightIsLeft,
            _bounceSpeedSeconds, selection!.Value.FirstColumn, selection.Value.LastColumn);
        if (_bouncePreviewTimer is null)
        {
            _bouncePreviewTimer = new DispatcherTimer(DispatcherPriority.Render);
            _bouncePreviewTimer.Tick += (_, _) => TickBouncePreview();
        }
        // Stopped here so that each branch below restarts it with its own interval.
        _bouncePreviewTimer.Stop();

        // Blend restarts its clock from zero at 0.1 s ticks and does not use a cycle.
        if (_bounceFillType == "Blend")
        {
            _bouncePreviewCycle = null;
            // Blend advances on its own elapsed clock in fast ticks.
            _bounceBlendElapsedSeconds = 0;
            _bouncePreviewTimer.Interval = TimeSpan.FromSeconds(0.1);
            _bouncePreviewTimer.Start();
            TickBouncePreview();
            return;
        }

        _bouncePreviewCycle = _grid.BuildBounceCycle(
            picked, _bounceColors, _bounceDirection, _bounceLastLeftRightIsLeft);
        _bouncePatternStepIndex = 0;
        // An empty cycle leaves the timer stopped and the buttons cleared.
        if (_bouncePreviewCycle is not { Count: > 0 })
            return;
        // One cycle step is shown per speed interval.
        _bouncePreviewTimer.Interval = TimeSpan.FromSeconds(_bounceSpeedSeconds);
        _bouncePreviewTimer.Start();
        TickBouncePreview();
    }

    private void TickBouncePreview()
    {
        if (_bounceFillType == "Blend")
        {
            TickBounceBlendPreview();
            return;
        }
        if (_bouncePreviewCycle is not { Count: > 0 })
            return;
        // Single: the checked modules take the background first.
        if (_bounceFillType == "Single")
        {
            // Single resets the checked modules to the background each tick, so one lit module
            // moves across it. Other fill types do not reset, so earlier steps keep their colors.
            var primary = _bounceBackgroundHex ?? _bounceBackgroundGradient?.StartColor;
            if (primary is not null)
            {
                foreach (var module in BounceModulePickers)
                {
                    if (module.Button.IsChecked == true)
                        module.Button.Background = ToBrush(primary);
                }
            }
        }
        // A step whose module is not in the active row's picker slots is skipped.
        var enabledModulesById = BounceModulePickers.ToDictionary(m => m.Id, m => m.Button);
        var step = _bouncePreviewCycle[_bouncePatternStepIndex % _bouncePreviewCycle.Count];
        if (enabledModulesById.TryGetValue(step.Module, out var button))
            button.Background = ToBrush(step.Hex);
        _bouncePatternStepIndex++;
    }

    // Blend preview: every checked module walks through the configured
    // colors, blending from each into the next, starting half a step after
    // its neighbor in the direction of travel. After its wave a module
    // holds the first color (loop) or the last (off-end) until the cycle,
    // which ends with a two-second rest, starts over.
    private void TickBounceBlendPreview()
    {
        // Uses buttons, not ids, and keeps slot order so neighbors are adjacent.
        var picked = BounceModulePickers.Where(m => m.Button.IsChecked == true).ToList();
        if (picked.Count == 0 || _bounceColors.Count == 0)
            return;
        // The clock counts ticks at 0.1 s each rather than reading real time.
        _bounceBlendElapsedSeconds += 0.1;
        var off = _bounceBlendMode == "OffEnd";
        // Each module starts half a step after the previous one.
        var halfSpeedSeconds = _bounceSpeedSeconds / 2;
        // Left or no direction runs in slot order, and Right runs reversed. PingPong starts from
        // the last Left/Right side.
        var forward = _bounceDirection switch
        {
            "Right" => false,
            "PingPong" => _bounceLastLeftRightIsLeft,
            _ => true,
        };
        var moduleSeq = forward ? picked : picked.AsEnumerable().Reverse().ToList();
        var colorCount = _bounceColors.Count;
        // Off-end blends between colors and stops on the last, so it needs one step fewer. Three
        // colors at speed 2 give a wave of 4 s; Loop blends back to the first, giving 6 s.
        var waveSeconds = (off ? Math.Max(1, colorCount - 1) : colorCount) * _bounceSpeedSeconds;
        // For example, 3 modules, speed 2, 3 colors, Loop: 2×1 + 6 + 2 = a cycle of 10 s.
        var waveCycleSeconds = (moduleSeq.Count - 1) * halfSpeedSeconds + waveSeconds + 2;
        var elapsed = _bounceBlendElapsedSeconds % waveCycleSeconds;
        for (int q = 0; q < moduleSeq.Count; q++)
        {
            // Each module lags the one before by half a step. At elapsed 4.5 in the example above,
            // the ages are 4.5, 3.5 and 2.5.
            double age = elapsed - q * halfSpeedSeconds;
            string hex;
            if (colorCount == 1)
                hex = _bounceColors[0];
            else if (age < 0)
                hex = _bounceColors[0];
            else if (age >= waveSeconds)
                hex = off ? _bounceColors[colorCount - 1] : _bounceColors[0];
            else
            {
                // The age selects the current color and the fraction into the step. Age 4.5 at
                // speed 2 gives index 2 and t 0.25, blending from color 2 toward color 0 in Loop.
                // In off-end the index stays at most colorCount − 2.
                int index = (int)(age / _bounceSpeedSeconds);
                var t = age % _bounceSpeedSeconds / _bounceSpeedSeconds;
                hex = ColorMath.Lerp(_bounceColors[index % colorCount], _bounceColors[(index + 1) % colorCount], t);
            }
            moduleSeq[q].Button.Background = ToBrush(hex);
        }
    }
}
