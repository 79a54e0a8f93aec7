/*
 * Handles the editor's effect controls: gradient colour slots, fade-up and fade-down brightness,
 * the sparkle background and glint slots, and which animated effect panel is open. Colours are
 * kept as hex strings in window fields. Chip clicks arm a slot or clear it, while drops and
 * assignments fill it. After each change a Refresh method repaints the chips, and the sparkle
 * refresh also restarts the sparkle preview. Apply methods pass the stored colours to _grid,
 * either as a gradient over the grid selection or, on the "Lighting Effects" row, as a module
 * gradient over a chosen range. Hex strings that don't parse are painted gray rather than
 * rejected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Item2 of GetTargetRowInfo is the row's module count, the same value SparkleModules uses in
    /// Take. A count of 6 hides every module-7 control across the four animated effects and the
    /// groups preview. Hidden buttons are also unchecked so a module the row lacks can't stay
    /// selected. When module 7 is shown again, its check state is left as it was.
    /// </summary>
    private void UpdateModuleButtonVisibilityForActiveFxRow()
    {
        bool hideModule7 = LightingEffectsEditing.GetTargetRowInfo(_activeFxRowLabel).Item2 == 6;
        var visibility = hideModule7 ? Visibility.Collapsed : Visibility.Visible;
        SparkleModule7Button.Visibility = visibility;
        BounceModule7Button.Visibility = visibility;
        ScrollModule7Button.Visibility = visibility;
        FlashModule7Button.Visibility = visibility;
        GroupsPreviewModule7.Visibility = visibility;
        if (!hideModule7) return;

        SparkleModule7Button.IsChecked = false;
        BounceModule7Button.IsChecked = false;
        ScrollModule7Button.IsChecked = false;
        FlashModule7Button.IsChecked = false;
    }

    /// <summary>
    /// True while any of the four animated effect toggles is checked. The gradient controls play no
    /// part in it. It drives SuppressHoverTracking on the grid.
    /// </summary>
    private bool AnimatedEffectPanelOpen =>
        SparkleEffectButton.IsChecked == true
        || BounceEffectButton.IsChecked == true
        || ScrollEffectButton.IsChecked == true
        || FlashEffectButton.IsChecked == true;

    /// <summary>
    /// Called after a toggle has already flipped. An unchecked toggle collapses only its own panel
    /// and leaves the other toggles alone. A checked toggle becomes exclusive: every other toggle
    /// is unchecked and only its panel is shown.
    /// </summary>
    private void ActivateEffectPanel(ToggleButton button)
    {
        if (button.IsChecked != true)
        {
            foreach (var (toggle, panel) in EffectPanels)
            {
                if (ReferenceEquals(toggle, button))
                    panel.Visibility = Visibility.Collapsed;
            }
            // Recomputed after the toggles change, so the grid's hover suppression matches the new
            // state and not the old one.
            _grid.SuppressHoverTracking = AnimatedEffectPanelOpen;
            // All four previews are refreshed, not only the closed one, so each can react to the
            // new set of checked toggles.
            UpdateSparklePreviewAnimation();
            UpdateBouncePreviewAnimation();
            UpdateScrollPreviewAnimation();
            UpdateFlashPreviewAnimation();
            RefreshGroupsVisuals();
            return;
        }

        foreach (var (toggle, panel) in EffectPanels)
        {
            bool isActive = ReferenceEquals(toggle, button);
            toggle.IsChecked = isActive;
            panel.Visibility = isActive ? Visibility.Visible : Visibility.Collapsed;
        }
        _grid.SuppressHoverTracking = AnimatedEffectPanelOpen;

        // Opening a panel takes on the row of the current grid selection as the active effects
        // row. A null label keeps the previous row and its module-7 visibility.
        var rowLabel = _grid.GetLightingEffectsSelectionRowLabel();
        if (rowLabel != null)
        {
            _activeFxRowLabel = rowLabel;
            UpdateModuleButtonVisibilityForActiveFxRow();
        }
        UpdateSparklePreviewAnimation();
        UpdateBouncePreviewAnimation();
        UpdateScrollPreviewAnimation();
        UpdateFlashPreviewAnimation();
        RefreshGroupsVisuals();
    }

    private void AddGradientEffectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_show is null)
        {
            OpenShowDialog();
            return;
        }
        ApplyEffectGradient();
    }

    /// <summary>
    /// The "Lighting Effects" row gets a module gradient built from a list of two or three colours.
    /// Any other selection gets a per-cell gradient.
    /// </summary>
    private void ApplyEffectGradient()
    {
        if (_grid.GetLightingEffectsSelectionRowLabel() == "Lighting Effects")
        {
            var colors = new List<string> { _effectGradientStartHex };
            if (_effectGradientCenterHex is { } centerHex)
                colors.Add(centerHex);
            colors.Add(_effectGradientEndHex);

            // The checked range button picks the range string. If none of the first four is
            // checked, the range falls through to "1-7", so GradientModules17Button's own state is
            // never read here.
            string range = GradientModules13Button.IsChecked == true ? "1-3"
                : GradientModules35Button.IsChecked == true ? "3-5"
                : GradientModules57Button.IsChecked == true ? "5-7"
                : GradientModulesSplitButton.IsChecked == true ? "split"
                : "1-7";
            _grid.ApplyModulesGradient(colors, range);
            return;
        }

        // A set centre colour switches to the three-colour grid call. A null centre means a plain
        // start-to-end gradient.
        if (_effectGradientCenterHex is { } center)
        {
            _grid.ApplyThreeColorGradientToSelection(_effectGradientStartHex, center, _effectGradientEndHex);
            return;
        }
        _grid.ApplyGradientToSelection(_effectGradientStartHex, _effectGradientEndHex);
    }

    /// <summary>
    /// Makes the five range buttons behave as one radio group by checking only the sender. Clicking
    /// the button that is already selected leaves it selected, because it is set back to true.
    /// </summary>
    private void GradientModulesButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var button in new[] { GradientModules13Button, GradientModules35Button, GradientModules57Button, GradientModules17Button, GradientModulesSplitButton })
        {
            button.IsChecked = ReferenceEquals(button, sender);
        }
    }

    private void ApplyModulesGradientButton_Click(object sender, RoutedEventArgs e)
    {
        if (_show is null)
        {
            OpenShowDialog();
            return;
        }
        ApplyEffectGradient();
    }

    private void CancelModulesGradientButton_Click(object sender, RoutedEventArgs e)
    {
        _grid.ClearSelection();
    }

    /// <summary>
    /// Only start and end trade places, and any centre colour stays in the middle. The tuple swap
    /// needs no temporary field.
    /// </summary>
    private void SwapGradientEffectButton_Click(object sender, RoutedEventArgs e)
    {
        (_effectGradientStartHex, _effectGradientEndHex) = (_effectGradientEndHex, _effectGradientStartHex);
        RefreshEffectGradientVisuals();
    }

    /// <summary>
    /// The centre may be null, which saves a two-colour gradient. Nothing happens when no colour
    /// panel exists.
    /// </summary>
    private void AddGradientToPaletteButton_Click(object sender, RoutedEventArgs e)
    {
        _colorPanel?.SaveGradientToNextEmptySlot(_effectGradientStartHex, _effectGradientEndHex, _effectGradientCenterHex);
    }

    private void EffectGradientStartChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmGradientSlot("start");
    }

    private void EffectGradientEndChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmGradientSlot("end");
    }

    /// <summary>
    /// Clicking the centre chip while it holds a colour removes it, turning the gradient back into
    /// two colours, and cancels whichever slot was armed. An empty centre chip is armed like the
    /// other two chips.
    /// </summary>
    private void EffectGradientCenterChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_effectGradientCenterHex != null)
        {
            _effectGradientCenterHex = null;
            _armedGradientSlot = null;
            RefreshEffectGradientVisuals();
            return;
        }
        ArmGradientSlot("center");
    }

    /// <summary>
    /// Clicking the armed slot again disarms it, and clicking a different slot moves the arm to
    /// that slot. The armed slot gets a yellow border on refresh.
    /// </summary>
    private void ArmGradientSlot(string slot)
    {
        _armedGradientSlot = _armedGradientSlot == slot ? null : slot;
        RefreshEffectGradientVisuals();
    }

    /// <summary>
    /// Stores the colour in the named slot and always disarms afterwards. An unknown slot name
    /// stores nothing but still disarms and repaints.
    /// </summary>
    private void AssignGradientSlot(string slot, string hex)
    {
        switch (slot)
        {
            case "start":
                _effectGradientStartHex = hex;
                break;
            case "center":
                _effectGradientCenterHex = hex;
                break;
            case "end":
                _effectGradientEndHex = hex;
                break;
        }
        _armedGradientSlot = null;
        RefreshEffectGradientVisuals();
    }

    /// <summary>
    /// Any string from the drag data is accepted without a hex check, and a bad value shows as
    /// gray. Unlike AssignGradientSlot, a drop leaves _armedGradientSlot as it is.
    /// </summary>
    private void EffectGradientStartChip_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        _effectGradientStartHex = hex;
        RefreshEffectGradientVisuals();
    }

    private void EffectGradientCenterChip_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        _effectGradientCenterHex = hex;
        RefreshEffectGradientVisuals();
    }

    private void EffectGradientEndChip_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        _effectGradientEndHex = hex;
        RefreshEffectGradientVisuals();
    }

    private void RefreshEffectGradientVisuals()
    {
        EffectGradientStartChip.Background = ToBrush(_effectGradientStartHex);
        EffectGradientStartChip.BorderBrush = _armedGradientSlot == "start" ? Brushes.Yellow : Brushes.White;
        EffectGradientEndChip.Background = ToBrush(_effectGradientEndHex);
        EffectGradientEndChip.BorderBrush = _armedGradientSlot == "end" ? Brushes.Yellow : Brushes.White;
        // A transparent centre chip shows that the gradient has no centre colour.
        EffectGradientCenterChip.Background = _effectGradientCenterHex is { } centerHex ? ToBrush(centerHex) : Brushes.Transparent;
        EffectGradientCenterChip.BorderBrush = _armedGradientSlot == "center" ? Brushes.Yellow : Brushes.White;

        // Stops sit at 0, 0.5 and 1 with a centre colour, or at 0 and 1 without one. The points
        // (0,0) to (1,0) are relative to the bar, which makes the gradient run left to right.
        var stops = new GradientStopCollection();
        if (_effectGradientCenterHex is { } center)
        {
            stops.Add(new GradientStop(ToColor(_effectGradientStartHex), 0d));
            stops.Add(new GradientStop(ToColor(center), 0.5));
            stops.Add(new GradientStop(ToColor(_effectGradientEndHex), 1d));
        }
        else
        {
            stops.Add(new GradientStop(ToColor(_effectGradientStartHex), 0d));
            stops.Add(new GradientStop(ToColor(_effectGradientEndHex), 1d));
        }
        EffectGradientPreviewBar.Background = new LinearGradientBrush(stops, new Point(0d, 0d), new Point(1d, 0d));
    }

    /// <summary>
    /// Falls back to gray for an unparseable string, so a bad hex paints a visible gray chip and
    /// never throws from TryToColor's format check.
    /// </summary>
    private static Brush ToBrush(string hex)
    {
        if (!TryToColor(hex, out var color))
            return Brushes.Gray;
        return new SolidColorBrush(color);
    }

    private static Color ToColor(string hex)
    {
        if (!TryToColor(hex, out var color))
            return Colors.Gray;
        return color;
    }

    /// <summary>
    /// An angle of 0 draws the stored start and end colours left to right, and invalid hex ends
    /// become gray. Only these two colours are read.
    /// </summary>
    private static Brush ToGradientBrush(GradientData gradient)
    {
        return new LinearGradientBrush(ToColor(gradient.StartColor), ToColor(gradient.EndColor), 0d);
    }

    /// <summary>
    /// Gives the simulator preview's colour for a hex string. It fails only where TryToColor fails.
    /// </summary>
    private static bool TryToSimColor(string hex, out Color color)
    {
        if (!TryToColor(hex, out color))
            return false;

        // Near-black renders as the simulator's unlit tint.
        if (color.R < 12 && color.G < 12 && color.B < 12)
        {
            var (r, g, b) = GpuParticleRenderer.UnlitTint;
            // Each UnlitTint component is multiplied by 255 and rounded, so 0.2 gives 51.
            color = Color.FromRgb(
                (byte)Math.Round((double)(r * 255f)),
                (byte)Math.Round((double)(g * 255f)),
                (byte)Math.Round((double)(b * 255f)));
        }
        return true;
    }

    /// <summary>
    /// Strips every leading '#', so "#FF8000" and "FF8000" both give R=255, G=128, B=0. Exactly six
    /// hex digits are needed, so a short form such as "#F80" fails and leaves color as default.
    /// </summary>
    private static bool TryToColor(string hex, out Color color)
    {
        color = default;
        string digits = hex.TrimStart('#');
        if (digits.Length != 6
            || !byte.TryParse(digits.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out byte r)
            || !byte.TryParse(digits.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out byte g)
            || !byte.TryParse(digits.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
        {
            return false;
        }
        color = Color.FromRgb(r, g, b);
        return true;
    }

    private void FadeUpButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyFadeEffect(_fadeUpStartPercent, _fadeUpEndPercent);
    }

    private void FadeDownButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyFadeEffect(_fadeDownStartPercent, _fadeDownEndPercent);
    }

    /// <summary>
    /// Both ends of the fade come from the colour panel's current colour, adjusted to the two
    /// stored percentages. The result is applied as a two-colour gradient to the grid selection.
    /// Without a colour panel nothing is applied.
    /// </summary>
    private void ApplyFadeEffect(double startPercent, double endPercent)
    {
        var panel = _colorPanel;
        if (panel is null) return;

        string startHex = ColorMath.AdjustBrightness(panel.CurrentHex, startPercent);
        string endHex = ColorMath.AdjustBrightness(panel.CurrentHex, endPercent);
        _grid.ApplyGradientToSelection(startHex, endHex);
    }

    private void FadeUpStartBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _fadeUpStartPercent = CommitPercentBox(FadeUpStartBox, _fadeUpStartPercent);
    }

    private void FadeUpEndBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _fadeUpEndPercent = CommitPercentBox(FadeUpEndBox, _fadeUpEndPercent);
    }

    private void FadeDownStartBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _fadeDownStartPercent = CommitPercentBox(FadeDownStartBox, _fadeDownStartPercent);
    }

    private void FadeDownEndBox_LostFocus(object sender, RoutedEventArgs e)
    {
        _fadeDownEndPercent = CommitPercentBox(FadeDownEndBox, _fadeDownEndPercent);
    }

    /// <summary>
    /// Text that doesn't parse keeps the previous value. Parsed values are clamped to 0–100, so
    /// "150" becomes 100. The box is rewritten to one decimal, so 33.333 shows as "33.3", while the
    /// returned and stored value stays 33.333.
    /// </summary>
    private static double CommitPercentBox(TextBox box, double fallback)
    {
        double value = double.TryParse(box.Text, out var parsed) ? Math.Clamp(parsed, 0d, 100d) : fallback;
        box.Text = value.ToString("0.#");
        return value;
    }

    private void SparkleBackgroundChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("background");
    }

    private void SparkleGlint1Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint1");
    }

    private void SparkleGlint2Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint2");
    }

    private void SparkleGlint3Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint3");
    }

    private void SparkleGlint4Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint4");
    }

    private void SparkleGlint5Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint5");
    }

    private void SparkleGlint6Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint6");
    }

    private void SparkleGlint7Chip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        ArmOrClearSparkleSlot("glint7");
    }

    /// <summary>
    /// The background counts as set when it holds either a solid colour or a gradient. Clicking a
    /// set slot clears it, including any background gradient, and disarms. Clicking an empty slot
    /// toggles its arm like ArmGradientSlot.
    /// </summary>
    private void ArmOrClearSparkleSlot(string slot)
    {
        bool hasValue = GetSparkleSlotHex(slot) != null
            || (slot == "background" && _sparkleBackgroundGradient != null);
        if (hasValue)
        {
            SetSparkleSlotHex(slot, null);
            if (slot == "background")
                _sparkleBackgroundGradient = null;
            _armedSparkleSlot = null;
            RefreshSparkleVisuals();
            return;
        }
        _armedSparkleSlot = _armedSparkleSlot == slot ? null : slot;
        RefreshSparkleVisuals();
    }

    /// <summary>
    /// A solid background colour replaces any background gradient. The background holds one or the
    /// other, never both, and RefreshSparkleVisuals paints the gradient first when one is present.
    /// </summary>
    private void AssignSparkleSlot(string slot, string hex)
    {
        SetSparkleSlotHex(slot, hex);
        if (slot == "background")
            _sparkleBackgroundGradient = null;
        _armedSparkleSlot = null;
        RefreshSparkleVisuals();
    }

    /// <summary>
    /// The reverse case: a gradient clears the solid background hex so the two don't both stay set.
    /// </summary>
    private void AssignSparkleBackgroundGradient(string startHex, string endHex)
    {
        _sparkleBackgroundGradient = new GradientData { StartColor = startHex, EndColor = endHex };
        _sparkleBackgroundHex = null;
        _armedSparkleSlot = null;
        RefreshSparkleVisuals();
    }

    private void SparkleBackgroundChip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("background", e);
    }

    private void SparkleGlint1Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint1", e);
    }

    private void SparkleGlint2Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint2", e);
    }

    private void SparkleGlint3Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint3", e);
    }

    private void SparkleGlint4Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint4", e);
    }

    private void SparkleGlint5Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint5", e);
    }

    private void SparkleGlint6Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint6", e);
    }

    private void SparkleGlint7Chip_Drop(object sender, DragEventArgs e)
    {
        DropSparkleSlot("glint7", e);
    }

    /// <summary>
    /// For the background, a drag carrying an "AC4Gradient" payload that parses becomes a gradient.
    /// A missing or unparseable payload falls through to the plain-string path, and glint slots
    /// always take that path.
    /// </summary>
    private void DropSparkleSlot(string slot, DragEventArgs e)
    {
        if (slot == "background"
            && e.Data.GetData("AC4Gradient") is string payload
            && CurrentColorPanel.TryParseGradientDragPayload(payload, out var startHex, out var endHex))
        {
            AssignSparkleBackgroundGradient(startHex, endHex);
            return;
        }

        // Non-string drops are ignored. Unlike the gradient chip drops, a sparkle drop disarms the
        // slot.
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        SetSparkleSlotHex(slot, hex);
        if (slot == "background")
            _sparkleBackgroundGradient = null;
        _armedSparkleSlot = null;
        RefreshSparkleVisuals();
    }

    /// <summary>
    /// An unknown slot name gives null, so ArmOrClearSparkleSlot treats it as empty.
    /// </summary>
    private string? GetSparkleSlotHex(string slot) => slot switch
    {
        "background" => _sparkleBackgroundHex,
        "glint1" => _sparkleGlint1Hex,
        "glint2" => _sparkleGlint2Hex,
        "glint3" => _sparkleGlint3Hex,
        "glint4" => _sparkleGlint4Hex,
        "glint5" => _sparkleGlint5Hex,
        "glint6" => _sparkleGlint6Hex,
        "glint7" => _sparkleGlint7Hex,
        _ => null,
    };

    /// <summary>
    /// An unknown slot name is ignored and changes nothing.
    /// </summary>
    private void SetSparkleSlotHex(string slot, string? hex)
    {
        switch (slot)
        {
            case "background":
                _sparkleBackgroundHex = hex;
                break;
            case "glint1":
                _sparkleGlint1Hex = hex;
                break;
            case "glint2":
                _sparkleGlint2Hex = hex;
                break;
            case "glint3":
                _sparkleGlint3Hex = hex;
                break;
            case "glint4":
                _sparkleGlint4Hex = hex;
                break;
            case "glint5":
                _sparkleGlint5Hex = hex;
                break;
            case "glint6":
                _sparkleGlint6Hex = hex;
                break;
            case "glint7":
                _sparkleGlint7Hex = hex;
                break;
        }
    }

    /// <summary>
    /// The inline and cycle chip rows read the same fields, so whichever panel is visible shows the
    /// current state. The inline row has glints 1–3 and the cycle row has glints 1–7. Every colour
    /// change ends by updating the sparkle preview.
    /// </summary>
    private void RefreshSparkleVisuals()
    {
        void ApplyBackgroundChip(Border chip)
        {
            chip.Background = _sparkleBackgroundGradient is { } gradient
                ? ToGradientBrush(gradient)
                : _sparkleBackgroundHex is { } hex ? ToBrush(hex) : Brushes.Transparent;
            chip.BorderBrush = _armedSparkleSlot == "background" ? Brushes.Yellow : Brushes.White;
        }

        ApplyBackgroundChip(SparkleBackgroundChip);
        ApplyBackgroundChip(SparkleCycleBackgroundChip);
        ApplyGlintChip(SparkleGlint1Chip, _sparkleGlint1Hex, "glint1");
        ApplyGlintChip(SparkleCycleGlint1Chip, _sparkleGlint1Hex, "glint1");
        ApplyGlintChip(SparkleGlint2Chip, _sparkleGlint2Hex, "glint2");
        ApplyGlintChip(SparkleCycleGlint2Chip, _sparkleGlint2Hex, "glint2");
        ApplyGlintChip(SparkleGlint3Chip, _sparkleGlint3Hex, "glint3");
        ApplyGlintChip(SparkleCycleGlint3Chip, _sparkleGlint3Hex, "glint3");
        ApplyGlintChip(SparkleCycleGlint4Chip, _sparkleGlint4Hex, "glint4");
        ApplyGlintChip(SparkleCycleGlint5Chip, _sparkleGlint5Hex, "glint5");
        ApplyGlintChip(SparkleCycleGlint6Chip, _sparkleGlint6Hex, "glint6");
        ApplyGlintChip(SparkleCycleGlint7Chip, _sparkleGlint7Hex, "glint7");
        UpdateSparklePreviewAnimation();
    }

    /// <summary>
    /// Speed is stored straight away, but the preview rebuild is debounced so dragging the slider
    /// doesn't restart the animation on every value. The null check lets this run before
    /// SparkleSpeedText is set.
    /// </summary>
    private void SparkleSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        _sparkleSpeedSeconds = e.NewValue;
        if (SparkleSpeedText != null)
            SparkleSpeedText.Text = $"{e.NewValue:0.#}s";
        _sparklePreviewDebounceTimer = DebounceEffectPreviewUpdate(_sparklePreviewDebounceTimer, UpdateSparklePreviewAnimation);
    }

    /// <summary>
    /// The IsLoaded guard ignores selection events raised while the window loads. Clamping the
    /// index maps -1 (no selection) to the first mode key. The fade modes preview only glint 1 and
    /// hide glints 2 and 3, so those colours are cleared.
    /// </summary>
    private void SparkleModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;

        _sparkleMode = SparkleModeKeys[Math.Clamp(SparkleModeCombo.SelectedIndex, 0, SparkleModeKeys.Length - 1)];
        if (_sparkleMode is "FadeDown" or "FadeUpDown")
        {
            _sparkleGlint2Hex = null;
            _sparkleGlint3Hex = null;
        }
        UpdateSparkleModeVisibility();
        RefreshSparkleVisuals();
    }

    /// <summary>
    /// FadeDown and FadeUpDown show the inline colours without glints 2 and 3, plus the fade panel.
    /// Cycle shows the cycle colours. FadeCycle shows the cycle colours plus the fade panel. Any
    /// other mode shows the inline colours with all three glints and no fade panel.
    /// </summary>
    private void UpdateSparkleModeVisibility()
    {
        bool singleGlint = _sparkleMode is "FadeDown" or "FadeUpDown";
        bool cycle = _sparkleMode is "Cycle" or "FadeCycle";

        SparkleInlineColorsPanel.Visibility = cycle ? Visibility.Collapsed : Visibility.Visible;
        SparkleGlint2Panel.Visibility = singleGlint ? Visibility.Collapsed : Visibility.Visible;
        SparkleGlint3Panel.Visibility = singleGlint ? Visibility.Collapsed : Visibility.Visible;
        SparkleCycleColorsPanel.Visibility = cycle ? Visibility.Visible : Visibility.Collapsed;

        bool showFade = singleGlint || _sparkleMode == "FadeCycle";
        SparkleFadePanel.Visibility = showFade ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Unlike speed, fade changes update the preview at once with no debounce.
    /// </summary>
    private void SparkleFadeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;

        _sparkleFadeSeconds = e.NewValue;
        if (SparkleFadeText != null)
            SparkleFadeText.Text = $"{e.NewValue:0.#}s";
        UpdateSparklePreviewAnimation();
    }

    private void SparkleModuleButton_Click(object sender, RoutedEventArgs e)
    {
        UpdateSparklePreviewAnimation();
    }

    /// <summary>
    /// Only visible buttons are checked, so a hidden module 7 stays unchecked. Buttons already
    /// checked are never unchecked here.
    /// </summary>
    private void SparkleModuleAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var button in SparkleModuleButtons)
        {
            if (button.Visibility == Visibility.Visible)
                button.IsChecked = true;
        }
        UpdateSparklePreviewAnimation();
    }

    /// <summary>
    /// Each call stops the previous timer and starts a new 80 ms one, so the caller must store the
    /// returned timer and pass it back next time. For example, three changes 30 ms apart stop the
    /// first two timers, and update runs once, 80 ms after the last change.
    /// </summary>
    private static DispatcherTimer DebounceEffectPreviewUpdate(DispatcherTimer? existing, Action update)
    {
        existing?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped before the update so it fires once and does not repeat every 80
            // ms.
            timer.Stop();
            update();
        };
        timer.Start();
        return timer;
    }

    /// <summary>
    /// A new array is built on each access, so the current button instances are read every time.
    /// </summary>
    private ToggleButton[] SparkleModuleButtons => new[]
    {
        SparkleModule1Button, SparkleModule2Button, SparkleModule3Button, SparkleModule4Button,
        SparkleModule5Button, SparkleModule6Button, SparkleModule7Button,
    };

    /// <summary>
    /// Pairs each module button with the row label plus its digit and keeps only the first
    /// moduleCount pairs. With a count of 6, the module-7 pair is dropped.
    /// </summary>
    private (ToggleButton Button, string Id)[] SparkleModules
    {
        get
        {
            var (rowLabel, moduleCount) = LightingEffectsEditing.GetTargetRowInfo(_activeFxRowLabel);
            return new (ToggleButton, string)[]
            {
                (SparkleModule1Button, rowLabel + "1"),
                (SparkleModule2Button, rowLabel + "2"),
                (SparkleModule3Button, rowLabel + "3"),
                (SparkleModule4Button, rowLabel + "4"),
                (SparkleModule5Button, rowLabel + "5"),
                (SparkleModule6Button, rowLabel + "6"),
                (SparkleModule7Button, rowLabel + "7"),
            }.Take(moduleCount).ToArray();
        }
    }

    /// <summary>
    /// Glints 1–3 with empty slots removed and order kept: glint 1 and 3 set with 2 empty gives a
    /// two-item list. The list can be empty.
    /// </summary>
    private List<string> SparkleGlintHexes =>
        new[] { _sparkleGlint1Hex, _sparkleGlint2Hex, _sparkleGlint3Hex }
            .Where(g => g != null)
            .Select(g => g!)
            .ToList();

    private List<string> SparkleCycleGlintHexes =>
        new[] { _sparkleGlint1Hex, _sparkleGlint2Hex, _sparkleGlint3Hex, _sparkleGlint4Hex, _sparkleGlint5Hex, _sparkleGlint6Hex, _sparkleGlint7Hex }
            .Where(g => g != null)
            .Select(g => g!)
            .ToList();

    /// <summary>
    /// Fade modes use glint 1 alone, giving a list of zero or one. The cycle modes use all seven
    /// glints. Any other mode, including an unknown one, uses glints 1–3.
    /// </summary>
    private List<string> SparkleGlintHexesForMode => _sparkleMode switch
    {
        "FadeDown" or "FadeUpDown" => new[] { _sparkleGlint1Hex }.Where(g => g != null).Select(g => g!).ToList(),
        "Cycle" or "FadeCycle" => SparkleCycleGlintHexes,
        _ => SparkleGlintHexes,
    };

    /// <summary>
    /// Matches the modes for which UpdateSparkleModeVisibility shows the fade panel.
    /// </summary>
    private bool SparkleModeFades => _sparkleMode is "FadeDown" or "FadeUpDown" or "FadeCycle";
}
