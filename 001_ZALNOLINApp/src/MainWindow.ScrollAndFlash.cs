/*
 * Turns the bounce, scroll and flash panel controls into timeline effects and live previews. The
 * Add handlers copy the checked module toggles, colour lists and direction, speed and fill fields
 * into a LightingEffectsConfig. They pass it, with the checked module labels, to the grid's Apply
 * methods. Scroll control changes go through UpdateScrollDirectionAvailability and
 * UpdateScrollPreviewAnimation, which enable or disable the Add button and restart one shared
 * DispatcherTimer whose ticks paint the module buttons. The module picker arrays are rebuilt on
 * every read from the active FX row, so labels and button counts follow whichever row is active.
 */
using System;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Shared;
using Microsoft.Win32;
using Velopack;
using Velopack.Sources;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    // --- Bounce ---

    private void AddBounceButton_Click(object sender, RoutedEventArgs e)
    {
        // With no show open, the click opens the show dialog and returns, so no effect is added on
        // this click whatever the dialog does.
        if (_show == null)
        {
            OpenShowDialog();
            return;
        }

        if (BlockIfReadOnly()) return;

        // Item1 is the picker's toggle and Item2 its label; only checked pickers contribute
        // labels, in picker order.
        var selectedModules = BounceModulePickers.Where(m => m.Item1.IsChecked == true).Select(m => m.Item2).ToList();
        // The config keeps a full mask with one bool per picker, checked or not, beside a copied
        // colour list. Background and gradient are stored only for "Single" fill and blend mode
        // only for "Blend"; every other fill type leaves them null.
        var config = new LightingEffectsConfig
        {
            Description = "Bounce",
            FxRow = _activeFxRowLabel,
            BounceModules = BounceModulePickers.Select(m => m.Item1.IsChecked == true).ToArray(),
            BounceColors = _bounceColors.ToList(),
            BounceDirection = _bounceDirection,
            BouncePingPongStartLeft = _bounceLastLeftRightIsLeft,
            BounceSpeedSeconds = _bounceSpeedSeconds,
            BounceFillType = _bounceFillType,
            BounceBackground = _bounceFillType == "Single" ? _bounceBackgroundHex : null,
            BounceBackgroundGradient = _bounceFillType == "Single" ? _bounceBackgroundGradient : null,
            BounceBlendMode = _bounceFillType == "Blend" ? _bounceBlendMode : null,
        };
        // A prebuilt _bouncePattern wins; otherwise one is built from the grid's selection range,
        // with direction defaulting to "Left" when none is chosen. With neither a pattern nor a
        // selection, the next line returns without applying anything.
        var pattern = _bouncePattern
                      ?? (_grid.GetLightingEffectsSelectionRange() is { } sel
                          ? _grid.BuildBouncePattern(selectedModules, _bounceColors, _bounceDirection ?? "Left",
                              _bounceLastLeftRightIsLeft, _bounceSpeedSeconds, sel.Item1, sel.Item2)
                          : null);
        if (pattern is null) return;
        _grid.ApplyBouncePattern(config, selectedModules, pattern, _bounceSpeedSeconds);
    }

    // --- Scroll ---
    private ToggleButton[] ScrollModuleButtons => [ScrollModule1Button, ScrollModule2Button, ScrollModule3Button, ScrollModule4Button, ScrollModule5Button, ScrollModule6Button, ScrollModule7Button];
    /// <summary>
    /// The row info gives a label prefix and module count, and Take(count) trims the seven buttons
    /// to that count, so a count of 5 yields prefix+"1" to prefix+"5" and leaves buttons 6 and 7
    /// out.
    /// </summary>
    private (ToggleButton Button, string Label)[] ScrollModulePickers
    {
        get
        {
            var (prefix, count) = LightingEffectsEditing.GetTargetRowInfo(_activeFxRowLabel);
            return new (ToggleButton Button, string Label)[]
            {
                (ScrollModule1Button, prefix + "1"), (ScrollModule2Button, prefix + "2"),
                (ScrollModule3Button, prefix + "3"), (ScrollModule4Button, prefix + "4"),
                (ScrollModule5Button, prefix + "5"), (ScrollModule6Button, prefix + "6"),
                (ScrollModule7Button, prefix + "7"),
            }.Take(count).ToArray();
        }
    }

    /// <summary>
    /// CenterIn and CenterOut are enabled only when every picker in the current row is checked; an
    /// empty picker array also counts as all checked. When not all are checked and a centre
    /// direction was active, the direction falls back to "Left" and all four toggles are resynced
    /// to match.
    /// </summary>
    private void UpdateScrollDirectionAvailability()
    {
        var allSelected = ScrollModulePickers.All(m => m.Button.IsChecked == true);
        ScrollDirectionCenterInButton.IsEnabled = allSelected;
        ScrollDirectionCenterOutButton.IsEnabled = allSelected;
        if (allSelected || _scrollDirection is not ("CenterIn" or "CenterOut")) return;
        _scrollDirection = "Left";
        ScrollDirectionLeftButton.IsChecked = true;
        ScrollDirectionRightButton.IsChecked = false;
        ScrollDirectionCenterInButton.IsChecked = false;
        ScrollDirectionCenterOutButton.IsChecked = false;
    }

    private void ScrollModuleButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateScrollDirectionAvailability();
        UpdateScrollPreviewAnimation();
    }

    /// <summary>
    /// Only visible buttons are checked; hidden ones keep their state, since ScrollModuleButtons
    /// always holds all seven.
    /// </summary>
    private void ScrollModuleAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var button in ScrollModuleButtons)
        {
            if (button.Visibility == Visibility.Visible) button.IsChecked = true;
        }
        UpdateScrollDirectionAvailability();
        UpdateScrollPreviewAnimation();
    }

    /// <summary>
    /// Caps the scroll colour list at five entries; both the add button and drop handler check it.
    /// </summary>
    private bool CanAddMoreScrollColors => _scrollColors.Count < 5;

    private void AddScrollColorButton_Click(object sender, RoutedEventArgs e)
    {
        if (!CanAddMoreScrollColors) return;
        // A click only toggles the armed flag that drives the yellow border; colours are actually
        // added by dropping onto the button.
        _armedScrollNewColor = !_armedScrollNewColor;
        RefreshScrollColorChips();
    }

    private void AddScrollColorButton_Drop(object sender, DragEventArgs e)
    {
        if (!CanAddMoreScrollColors) return;
        // The dropped string payload is appended as the colour's hex value, and dropping disarms
        // the button.
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        _scrollColors.Add(hex);
        _armedScrollNewColor = false;
        RefreshScrollColorChips();
        UpdateScrollPreviewAnimation();
    }

    /// <summary>
    /// Rebuilds every chip from scratch so each chip's Tag stays equal to its colour's current
    /// index after removals.
    /// </summary>
    private void RefreshScrollColorChips()
    {
        ScrollColorChipsPanel.Children.Clear();
        for (var i = 0; i < _scrollColors.Count; i++)
        {
            var chip = new Button
            {
                Style = (Style)FindResource("RemovableColorChipStyle"),
                Background = ToBrush(_scrollColors[i]),
                Margin = new Thickness(0, 0, 4, 0),
                Tag = i,
                ToolTip = "Click to remove",
            };
            chip.Click += ScrollColorChip_Click;
            ScrollColorChipsPanel.Children.Add(chip);
        }
        AddScrollColorButton.IsEnabled = CanAddMoreScrollColors;
        // Yellow border marks the armed state; otherwise a fixed grey.
        AddScrollColorButton.BorderBrush = _armedScrollNewColor ? Brushes.Yellow : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
    }

    private void ScrollColorChip_Click(object? sender, RoutedEventArgs e)
    {
        // Ignores a chip whose Tag is not an index still inside the colour list.
        if (sender is not Button { Tag: int index } || index < 0 || index >= _scrollColors.Count) return;
        _scrollColors.RemoveAt(index);
        RefreshScrollColorChips();
        UpdateScrollPreviewAnimation();
    }

    private void ScrollDirectionButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton button) return;
        // Any toggle that is not Left, Right or CenterIn maps to "CenterOut".
        _scrollDirection = button == ScrollDirectionLeftButton ? "Left" :
            button == ScrollDirectionRightButton ? "Right" :
            button == ScrollDirectionCenterInButton ? "CenterIn" : "CenterOut";
        ScrollDirectionLeftButton.IsChecked = button == ScrollDirectionLeftButton;
        ScrollDirectionRightButton.IsChecked = button == ScrollDirectionRightButton;
        ScrollDirectionCenterInButton.IsChecked = button == ScrollDirectionCenterInButton;
        ScrollDirectionCenterOutButton.IsChecked = button == ScrollDirectionCenterOutButton;
        UpdateScrollPreviewAnimation();
    }

    private void ScrollFillTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised before the window has loaded.
        if (!IsLoaded) return;
        if (ScrollFillTypeCombo.SelectedItem is not ComboBoxItem { Content: string option }) return;
        // Combo text splits into fill type and cycle mode; any text not listed, including "Solid
        // Loop", maps to Solid and Loop.
        var (fillType, cycleMode) = option switch
        {
            "Solid Once" => ("Solid", "Once"),
            "Blend Loop" => ("Blend", "Loop"),
            "Blend Once" => ("Blend", "Once"),
            _ => ("Solid", "Loop"),
        };
        _scrollFillType = fillType;
        _scrollCycleMode = cycleMode;
        // Keeps at most the first five colours, matching the add limit.
        if (_scrollColors.Count > 5) _scrollColors.RemoveRange(5, _scrollColors.Count - 5);
        RefreshScrollColorChips();
        UpdateScrollPreviewAnimation();
    }

    private void ScrollSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _scrollSpeedSeconds = e.NewValue;
        // The null check covers slider events raised before the text element exists; "0.#" shows 2
        // as "2s" and 0.5 as "0.5s".
        if (ScrollSpeedText != null) ScrollSpeedText.Text = $"{e.NewValue:0.#}s";
        // The returned timer is stored and handed back on the next change, so rapid slider moves
        // share one pending preview update.
        _scrollPreviewDebounceTimer = DebounceEffectPreviewUpdate(_scrollPreviewDebounceTimer, UpdateScrollPreviewAnimation);
    }

    private void ScrollWidthSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Width is truncated to a whole number of steps per colour chunk.
        _scrollWidth = (int)e.NewValue;
        if (ScrollWidthText != null) ScrollWidthText.Text = _scrollWidth.ToString();
        if (!IsLoaded) return;
        _scrollPreviewDebounceTimer = DebounceEffectPreviewUpdate(_scrollPreviewDebounceTimer, UpdateScrollPreviewAnimation);
    }

    private void UpdateScrollPreviewAnimation()
    {
        var selectedModules = ScrollModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.Label).ToList();
        var selection = _grid.GetLightingEffectsSelectionRange();
        // The Add button is enabled only when the options panel is visible, speed is positive, at
        // least one colour, a direction and a module are chosen, and the grid has a selection.
        // Otherwise the preview stops and the button highlights are cleared.
        var canApply = ScrollOptionsPanel.Visibility == Visibility.Visible &&
                       _scrollSpeedSeconds > 0 && _scrollColors.Count > 0 && _scrollDirection != null &&
                       selectedModules.Count > 0 && selection != null;
        AddScrollButton.IsEnabled = canApply;
        if (!canApply)
        {
            _scrollPreviewTimer?.Stop();
            foreach (var button in ScrollModuleButtons) button.ClearValue(BackgroundProperty);
            return;
        }
        foreach (var button in ScrollModuleButtons) button.ClearValue(BackgroundProperty);
        // The timer and its single Tick handler are created once, so repeated calls reuse it
        // instead of stacking handlers.
        if (_scrollPreviewTimer is null)
        {
            _scrollPreviewTimer = new DispatcherTimer(DispatcherPriority.Render);
            _scrollPreviewTimer.Tick += (_, _) => TickScrollPreview();
        }
        // Stopped before retiming: Blend ticks every 0.1 s from zero elapsed time, Solid ticks
        // once per speed interval from step zero. The direct TickScrollPreview call paints the
        // first frame without waiting one interval.
        _scrollPreviewTimer.Stop();
        if (_scrollFillType == "Blend")
        {
            _scrollBlendElapsedSeconds = 0.0;
            _scrollPreviewTimer.Interval = TimeSpan.FromSeconds(0.1);
            _scrollPreviewTimer.Start();
            TickScrollPreview();
            return;
        }
        _scrollPatternStepIndex = 0;
        _scrollPreviewTimer.Interval = TimeSpan.FromSeconds(_scrollSpeedSeconds);
        _scrollPreviewTimer.Start();
        TickScrollPreview();
    }

    /// <summary>
    /// Solid preview: at step s, group g shows chunk (s - g) / width of the colour list, and groups
    /// not yet reached are cleared. With width 2, colours [A, B] and step 5, group 0 gets chunk 2,
    /// which is A in Loop (2 % 2 = 0) and B in Once (min(2, 1) = 1).
    /// </summary>
    private void TickScrollPreview()
    {
        if (_scrollFillType == "Blend")
        {
            TickScrollBlendPreview();
            return;
        }
        var selectedModules = ScrollModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.Label).ToList();
        if (selectedModules.Count == 0 || _scrollColors.Count == 0 || _scrollDirection is null) return;
        // Groups are lists of labels ordered by scroll direction; each later group starts one step
        // behind the one before it.
        var groups = _grid.BuildScrollGroups(selectedModules, _scrollDirection);
        // Maps labels back to buttons; a group label not among the current pickers is skipped.
        var manualModulesByLabel = ScrollModulePickers.ToDictionary(m => m.Label, m => m.Button);
        var loop = _scrollCycleMode == "Loop";
        var width = _scrollWidth;
        var colorCount = _scrollColors.Count;
        var stepIndex = _scrollPatternStepIndex;
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var localIndex = stepIndex - groupIndex;
            string? colorHex = null;
            if (localIndex >= 0)
            {
                var chunkIndex = localIndex / width;
                colorHex = loop ? _scrollColors[chunkIndex % colorCount] : _scrollColors[Math.Min(chunkIndex, colorCount - 1)];
            }
            foreach (var label in groups[groupIndex])
            {
                if (!manualModulesByLabel.TryGetValue(label, out var moduleButton)) continue;
                if (colorHex is null) moduleButton.ClearValue(BackgroundProperty);
                else moduleButton.Background = ToBrush(colorHex);
            }
        }
        // The step only grows here and is reset only when the preview animation restarts.
        _scrollPatternStepIndex++;
    }

    /// <summary>
    /// Blend preview: each colour holds for width × speed seconds and fades linearly into the next,
    /// with each group starting speed seconds after the previous one.
    /// </summary>
    private void TickScrollBlendPreview()
    {
        var selectedModules = ScrollModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.Label).ToList();
        if (selectedModules.Count == 0 || _scrollColors.Count == 0 || _scrollDirection is null) return;
        var groups = _grid.BuildScrollGroups(selectedModules, _scrollDirection);
        var manualModulesByLabel = ScrollModulePickers.ToDictionary(m => m.Label, m => m.Button);
        // The 0.1 s step matches the Blend timer interval set when the preview starts.
        _scrollBlendElapsedSeconds += 0.1;
        var once = _scrollCycleMode == "Once";
        var speed = _scrollSpeedSeconds;
        var hold = _scrollWidth * _scrollSpeedSeconds;
        var colorCount = _scrollColors.Count;
        // Once fades through colourCount - 1 transitions (at least one hold); Loop spans a full
        // cycle back to the first colour.
        var blendTime = (once ? Math.Max(1, colorCount - 1) : colorCount) * hold;
        // Period of a Once run: the last group's start offset plus its fade time plus a 2 s pause.
        // With 3 groups, speed 0.5, width 2 and 3 colours, hold is 1.0, blendTime 2.0 and the
        // period 5.0.
        var delayPerGroup = (groups.Count - 1) * speed + blendTime + 2.0;
        // Once repeats by wrapping elapsed time at that period; Loop lets it grow and wraps colour
        // indices instead.
        var effectiveElapsed = once ? _scrollBlendElapsedSeconds % delayPerGroup : _scrollBlendElapsedSeconds;
        for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
        {
            var groupElapsed = effectiveElapsed - groupIndex * speed;
            string colorHex;
            // A single colour is shown solid, and groups that have not started show the first
            // colour.
            if (colorCount == 1)
            {
                colorHex = _scrollColors[0];
            }
            else if (groupElapsed < 0)
            {
                colorHex = _scrollColors[0];
            }
            else if (once && groupElapsed >= blendTime)
            {
                colorHex = _scrollColors[colorCount - 1];
            }
            else
            {
                // Continuing the example at elapsed 1.6, group 1 has 1.1 s elapsed, giving index 1
                // and fraction 0.1, so it shows colour 1 blended 10% toward colour 2.
                var currentIndex = (int)(groupElapsed / hold);
                var fraction = (groupElapsed % hold) / hold;
                colorHex = ColorMath.Lerp(
                    _scrollColors[currentIndex % colorCount],
                    _scrollColors[(currentIndex + 1) % colorCount],
                    fraction);
            }
            foreach (var label in groups[groupIndex])
            {
                if (!manualModulesByLabel.TryGetValue(label, out var moduleButton)) continue;
                moduleButton.Background = ToBrush(colorHex);
            }
        }
    }

    /// <summary>
    /// Same show and read-only checks as bounce. The config and checked labels go straight to the
    /// grid, with no prebuilt pattern.
    /// </summary>
    private void AddScrollButton_Click(object sender, RoutedEventArgs e)
    {
        if (_show == null)
        {
            OpenShowDialog();
            return;
        }

        if (BlockIfReadOnly()) return;

        var selectedModules = ScrollModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.Label).ToList();
        var config = new LightingEffectsConfig
        {
            Description = "Scroll",
            FxRow = _activeFxRowLabel,
            ScrollModules = ScrollModulePickers.Select(m => m.Button.IsChecked == true).ToArray(),
            ScrollColors = _scrollColors.ToList(),
            ScrollDirection = _scrollDirection,
            ScrollSpeedSeconds = _scrollSpeedSeconds,
            ScrollWidth = _scrollWidth,
            ScrollFillType = _scrollFillType,
            ScrollCycleMode = _scrollCycleMode,
        };
        _grid.ApplyScrollPattern(config, selectedModules, _scrollSpeedSeconds);
    }

    // --- Flash ---

    private string? CurrentAudioPath => _currentShowPath is { } p ? Path.ChangeExtension(p, ".mp3") : null;
    /// <summary>
    /// All seven flash buttons, whether or not the active row uses them.
    /// </summary>
    private ToggleButton[] FlashModuleButtons => [FlashModule1Button, FlashModule2Button, FlashModule3Button, FlashModule4Button, FlashModule5Button, FlashModule6Button, FlashModule7Button];
    /// <summary>
    /// Built like ScrollModulePickers: labels follow the active row's prefix and the array is
    /// trimmed to its module count.
    /// </summary>
    private (ToggleButton Button, string ModuleId)[] FlashModulePickers
    {
        get
        {
            var (prefix, count) = LightingEffectsEditing.GetTargetRowInfo(_activeFxRowLabel);
            return new (ToggleButton Button, string Label)[]
            {
                (FlashModule1Button, prefix + "1"), (FlashModule2Button, prefix + "2"),
                (FlashModule3Button, prefix + "3"), (FlashModule4Button, prefix + "4"),
                (FlashModule5Button, prefix + "5"), (FlashModule6Button, prefix + "6"),
                (FlashModule7Button, prefix + "7"),
            }.Take(count).ToArray();
        }
    }

    private void FlashModuleButton_Click(object sender, RoutedEventArgs e) => UpdateFlashPreviewAnimation();

    /// <summary>
    /// Only visible buttons are checked; hidden ones keep their state.
    /// </summary>
    private void FlashModuleAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var button in FlashModuleButtons)
        {
            if (button.Visibility == Visibility.Visible) button.IsChecked = true;
        }
        UpdateFlashPreviewAnimation();
    }

    private void FlashEffectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        if (FlashEffectCombo.SelectedItem is not ComboBoxItem { Content: string option }) return;
        // Both VU meter entries use the "EQ" effect with a fixed direction. Other effects keep the
        // current flash direction, and any unlisted text maps to "Strobe".
        var (effect, direction) = option switch
        {
            "Quick Ramp" => ("QuickRamp", _flashDirection),
            "Sound Strobe" => ("SoundStrobe", _flashDirection),
            "Pulsate" => ("Pulsate", _flashDirection),
            "VU Meter Left" => ("EQ", "Left"),
            "VU Meter Right" => ("EQ", "Right"),
            "Fire" => ("Fire", _flashDirection),
            _ => ("Strobe", _flashDirection),
        };
        _flashEffect = effect;
        _flashDirection = direction;
        // After the effect changes, sub-controls are shown for it, any running audio preview is
        // stopped and the module preview restarts.
        UpdateFlashSubControlVisibility();
        StopFlashAudioPreview();
        UpdateFlashPreviewAnimation();
    }

    private void UpdateFlashSpeedSliderRangeForMode()
    {
        // Speed slider range per effect; effects not listed use 0 to 1.
        var (min, max) = _flashEffect switch
        {
            "QuickRamp" => (0.1, 2.0),
            "Pulsate" => (0.2, 2.0),
            "Fire" => (0.05, 0.5),
            _ => (0.0, 1.0),
        };
        FlashSpeedSlider.Minimum = min;
        FlashSpeedSlider.Maximum = max;
        // Pulls the current value into the new range, so 1.5 becomes 0.5 on switching to Fire.
        FlashSpeedSlider.Value = Math.Clamp(FlashSpeedSlider.Value, min, max);
    }
}
