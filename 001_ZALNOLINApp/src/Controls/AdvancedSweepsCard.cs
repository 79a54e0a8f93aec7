/*
 * Builds, entirely in code, a card that edits one SweepCardSettings object. The card has a row of
 * effect toggles with a time-fit dialog laid over it, a result line, a settings panel that is
 * rebuilt for each effect and sub-mode, and Preview, Apply and Cancel buttons. Clicking an effect
 * or an option writes straight into Settings and raises SettingsChanged. The host listens to that
 * event and the button events, and sends results back through ShowResult, ShowTimeDialog and the
 * Set…Availability methods. The _loading flag mutes SettingsChanged while Load or SelectEffect
 * rebuilds the controls from code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZALNOLIN.Core.AdvancedSweeps;
using Primitives = System.Windows.Controls.Primitives;

namespace ZALNOLIN.App.Controls;

/// <summary>
/// A Border subclass, so the whole card is one element the host can place. It starts Collapsed, so
/// the host must set Visibility to show it.
/// </summary>
public sealed class AdvancedSweepsCard : Border
{
    /// <summary>
    /// Drives the effect row: one toggle per entry, in this order, and the grid gets one column per
    /// entry. An Icon starting with "asset:" names a PNG in the app's Assets folder; any other Icon
    /// is parsed as path geometry. Name is also the default tooltip and the name used in the note
    /// for an effect without controls.
    /// </summary>
    public static readonly (SweepEffect Effect, string Name, string Icon)[] Effects =
    {
        (SweepEffect.Legacy, "Oscillating", "asset:Oscillating.png"),
        (SweepEffect.Custom, "Module", "M5,21 V11 M12,21 V3 M19,21 V14"),
        (SweepEffect.Fan, "Fan", "asset:Fan.png"),
        (SweepEffect.Cascade, "Domino", "M3,21 L3,6 M8,21 L9,6 M13,21 L15,7 M18,21 L22,10"),
        (SweepEffect.Formation, "Formation", "asset:Formation.png"),
    };

    /// <summary>
    /// Path geometry for the three action buttons, passed to MakeButton.
    /// </summary>
    private const string PlayIcon = "M7,4 L20,12 L7,20 Z";
    private const string CheckIcon = "M4,13 L9.5,18.5 L20,6";
    private const string CrossIcon = "M5,5 L19,19 M19,5 L5,19";

    /// <summary>
    /// Resolves named styles from the host. A null result leaves the default WPF look, so every
    /// lookup site checks before assigning.
    /// </summary>
    private readonly Func<string, Style?> _style;
    /// <summary>
    /// Holds the per-effect controls. BuildSettings empties it and each Build… method appends rows
    /// in display order, which Capture and PutLastTwoOptionGroupsOnOneLine rely on.
    /// </summary>
    private readonly StackPanel _settingsPanel = new();
    /// <summary>
    /// Result line under the effect row. ShowResult fills it, colours it by message kind and
    /// collapses it when the text is empty.
    /// </summary>
    private readonly TextBlock _message = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 14, 0, 0),
        FontSize = 15,
        TextAlignment = TextAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };
    private readonly TextBlock _spanText = new()
    {
        Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)),
        FontSize = 12,
        Margin = new Thickness(0, 0, 0, 10),
    };
    /// <summary>
    /// Filled once by the constructor and never rebuilt, so the effect toggles keep their identity
    /// across BuildSettings calls.
    /// </summary>
    private readonly Dictionary<SweepEffect, Primitives.ToggleButton> _effectButtons = new();
    /// <summary>
    /// Assigned in the constructor and in BuildTimeDialog. ShowTimeDialog and HideTimeDialog switch
    /// visibility between the effect grid and the dialog.
    /// </summary>
    private Primitives.UniformGrid _effectsGrid;
    private Border _timeDialog;
    private TextBlock _timeDialogTitle, _timeDialogText;
    private Button _timeExpand, _timeAdjust, _timeCancel;
    private StackPanel _timeDialogButtons;
    /// <summary>
    /// Each (button, value) list maps a toggle to the int it writes into Settings. The Build…
    /// methods replace these lists, so the Apply… rule methods work on the rows of the latest
    /// build.
    /// </summary>
    private List<(Primitives.ToggleButton Button, int Value)> _groupButtons = new();
    private readonly Button _preview, _apply, _cancel;
    private readonly TextBlock _applyText;
    /// <summary>
    /// Availability callbacks return null when a choice is allowed, and otherwise the reason to
    /// show as the disabled button's tooltip. They are stored so each rebuild can apply them again.
    /// </summary>
    private Func<SweepCardGroup, string> _groupReason = _ => null;
    /// <summary>
    /// True while code, not the user, is setting controls. Handlers check it before raising
    /// SettingsChanged.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Leg speed slider, which moves in half-second steps, and its left-hand minimum label.
    /// ApplySpeedRange updates both when the minimum changes.
    /// </summary>
    private Slider _speedSlider;
    private TextBlock _speedMinLabel;
    private List<(Primitives.ToggleButton Button, int Value)> _styleButtons = new();
    private List<(Primitives.ToggleButton Button, int Value)> _moduleButtons = new();
    private List<(Primitives.ToggleButton Button, int Value)> _slotButtons = new();
    private Func<int, string> _moduleReason = _ => null;
    private List<(Primitives.ToggleButton Button, int Value)> _directionButtons = new();
    private List<(Primitives.ToggleButton Button, int Value)> _armsButtons = new();
    private List<(Primitives.ToggleButton Button, int Value)> _cutoffButtons = new();
    private Func<FanStyle, string> _styleReason = _ => null;
    /// <summary>
    /// The one settings instance that every control edits. Load copies into it rather than
    /// replacing it, so the host can keep the reference.
    /// </summary>
    public SweepCardSettings Settings { get; } = new();

    public AdvancedSweepsCard(Func<string, Style?> styleLookup)
    {
        _style = styleLookup;
        Background = new SolidColorBrush(Color.FromRgb(22, 27, 39));
        BorderBrush = new SolidColorBrush(Color.FromRgb(42, 50, 68));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Margin = new Thickness(8, 8, 8, 15);
        // Hidden until the host decides to show the card.
        Visibility = Visibility.Collapsed;

        // The title bar docks to the top and the inner content fills the space below it.
        var stack = new DockPanel();
        var title = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(43, 43, 43)),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
        };
        DockPanel.SetDock(title, Dock.Top);
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 10) };
        titleLine.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/ZALNOLIN.App;component/Assets/AdvancedSweeps.png", UriKind.Absolute)),
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
        });
        titleLine.Children.Add(new TextBlock
        {
            Text = "Chorus Line",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        title.Child = titleLine;
        stack.Children.Add(title);
        var inner = new StackPanel { Margin = new Thickness(12, 12, 12, 12) };
        // One column per effect keeps all choices on a single row.
        _effectsGrid = new Primitives.UniformGrid { Columns = Effects.Length, Margin = new Thickness(0, 12, 0, 0) };
        foreach (var (effect, name, icon) in Effects)
        {
            var item = new Primitives.ToggleButton
            {
                Tag = effect,
                Margin = new Thickness(0, 0, 4, 0),
                Padding = new Thickness(2, 8, 2, 6),
                ToolTip = name,
            };
            if (_style("SweepOptionButtonStyle") is { } style) { item.Style = style; }
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // Ordinal check on the "asset:" prefix. icon[6..] then drops those six characters, so
            // "asset:Fan.png" loads Assets/Fan.png.
            if (icon.StartsWith("asset:", StringComparison.Ordinal))
            {
                content.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri("pack://application:,,,/ZALNOLIN.App;component/Assets/" + icon[6..], UriKind.Absolute)),
                    Width = 26, Height = 26,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
            else
            {
                // Icons that are not assets are stroked geometry, scaled uniformly into a 26×24
                // box.
                content.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(icon),
                    Stroke = Brushes.White, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Width = 26, Height = 24, Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
            }
            content.Children.Add(new TextBlock
            {
                Text = name,
                Foreground = Brushes.White,
                FontSize = 10.5,
                Margin = new Thickness(0, 4, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            item.Content = content;
            // The lambda captures this iteration's effect, so each toggle reports its own value.
            item.Click += (_, _) => ChooseEffect(effect);
            _effectButtons[effect] = item;
            _effectsGrid.Children.Add(item);
        }
        // A Grid with both children in the same cell, so the time dialog overlays the effect row
        // instead of pushing the content down.
        var effectsHost = new Grid();
        effectsHost.Children.Add(_effectsGrid);
        effectsHost.Children.Add(BuildTimeDialog());
        inner.Children.Add(effectsHost);
        inner.Children.Add(_message);
        _settingsPanel.Margin = new Thickness(0, 16, 0, 0);
        inner.Children.Add(_settingsPanel);
        // Only Apply's label is kept, because SetEditing and Load switch its text between Apply
        // Effect and Apply Changes.
        _preview = MakeButton("Preview", PlayIcon, true, (_, _) => PreviewClicked?.Invoke(), out _);
        _apply = MakeButton("Apply Effect", CheckIcon, false, (_, _) => ApplyClicked?.Invoke(), out _applyText);
        _cancel = MakeButton("Cancel", CrossIcon, false, (_, _) => CancelClicked?.Invoke(), out _);
        _preview.Margin = new Thickness(0, 16, 0, 8);
        inner.Children.Add(_preview);
        // Apply and Cancel share a two-column row, and their inner margins split the gap between
        // them.
        var buttons = new Primitives.UniformGrid { Columns = 2 };
        _apply.Margin = new Thickness(0, 0, 4, 0);
        _cancel.Margin = new Thickness(4, 0, 0, 0);
        buttons.Children.Add(_apply);
        buttons.Children.Add(_cancel);
        inner.Children.Add(buttons);
        stack.Children.Add(inner);
        Child = stack;
        // Passing Settings itself skips the copy in Load. The call only builds the initial
        // controls from the default values, with SettingsChanged muted.
        Load(Settings, null, false);
    }

    /// <summary>
    /// Raised after a control writes a user change into Settings. Load and SelectEffect do not
    /// raise it.
    /// </summary>
    public event Action? SettingsChanged;
    /// <summary>
    /// Forwarded from the action buttons with no arguments; the host reads Settings itself.
    /// </summary>
    public event Action? PreviewClicked;
    public event Action? ApplyClicked;
    public event Action? CancelClicked;
    /// <summary>
    /// Raised by the three buttons inside the time dialog.
    /// </summary>
    public event Action? ExpandClicked;
    public event Action? AdjustClicked;
    public event Action? TimeDialogCancelClicked;

    /// <summary>
    /// Creates the dialog hidden and keeps references to its title, text and buttons, so
    /// ShowTimeDialog can refill them and show or hide them.
    /// </summary>
    private Border BuildTimeDialog()
    {
        // Local factory, so the three dialog buttons share one look and each forwards its click to
        // one event.
        Button MakeDialogButton(string text, Action raise)
        {
            var b = new Button
            {
                Content = text,
                Padding = new Thickness(10, 7, 10, 7),
                Margin = new Thickness(0, 0, 6, 0),
                MinWidth = 78,
            };
            if (_style("SweepCloseButtonStyle") is { } style) { b.Style = style; }
            b.Click += (_, _) => raise();
            return b;
        }
        _timeDialogTitle = new TextBlock { Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap };
        _timeDialogText = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(230, 232, 238)), FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) };
        _timeExpand = MakeDialogButton("Expand", () => ExpandClicked?.Invoke());
        _timeAdjust = MakeDialogButton("Change Settings", () => AdjustClicked?.Invoke());
        _timeCancel = MakeDialogButton("Cancel", () => TimeDialogCancelClicked?.Invoke());
        _timeDialogButtons = new StackPanel { Orientation = Orientation.Horizontal };
        _timeDialogButtons.Children.Add(_timeExpand);
        _timeDialogButtons.Children.Add(_timeAdjust);
        _timeDialogButtons.Children.Add(_timeCancel);
        var stack = new StackPanel();
        stack.Children.Add(_timeDialogTitle);
        stack.Children.Add(_timeDialogText);
        stack.Children.Add(_timeDialogButtons);
        _timeDialog = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(31, 38, 56)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 194, 122)),
            BorderThickness = new Thickness(1.5),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 12, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed,
            Child = stack,
        };
        // Z-index above the effect grid, which shares the dialog's Grid cell.
        Panel.SetZIndex(_timeDialog, 10);
        return _timeDialog;
    }

    /// <summary>
    /// canExpand and canAdjust decide whether Expand and Change Settings appear; Cancel is always
    /// shown.
    /// </summary>
    public void ShowTimeDialog(string title, string message, bool canExpand, bool canAdjust)
    {
        _timeDialogTitle.Text = title;
        _timeDialogText.Text = message;
        _timeExpand.Visibility = canExpand ? Visibility.Visible : Visibility.Collapsed;
        _timeAdjust.Visibility = canAdjust ? Visibility.Visible : Visibility.Collapsed;
        _timeDialog.Visibility = Visibility.Visible;
        // Hidden, unlike Collapsed, keeps the grid's space reserved, so the dialog has room and
        // the content below does not shift.
        _effectsGrid.Visibility = Visibility.Hidden;     // hide the effect icons while the dialog is up
    }

    /// <summary>
    /// Restores the state from before ShowTimeDialog. The dialog's texts stay set until the next
    /// show.
    /// </summary>
    /// <summary>Whether the time dialog is up and offers Expand.</summary>
    public bool TimeDialogHasExpand =>
        _timeDialog.Visibility == Visibility.Visible && _timeExpand.Visibility == Visibility.Visible;

    public void HideTimeDialog()
    {
        _timeDialog.Visibility = Visibility.Collapsed;
        _effectsGrid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Builds an icon-plus-label action button. With filled true the icon is filled and its stroke
    /// thinned to 1; otherwise it is outline only with stroke 2.2. The label is returned so the
    /// caller can change the text later.
    /// </summary>
    private Button MakeButton(string text, string iconData, bool filled, RoutedEventHandler click, out TextBlock label)
    {
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(iconData), Width = 16, Height = 16, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
            Stroke = Brushes.White, StrokeThickness = filled ? 1 : 2.2,
            StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Fill = filled ? Brushes.White : null,
        };
        label = new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var content = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        content.Children.Add(path);
        content.Children.Add(label);
        var button = new Button
        {
            Content = content,
            Padding = new Thickness(8, 7, 8, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        if (_style("SweepCloseButtonStyle") is { } style) { button.Style = style; }
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Switches the Apply label only; it does not touch Settings or rebuild anything.
    /// </summary>
    public void SetEditing(bool editing)
    {
        _applyText.Text = editing ? "Apply Changes" : "Apply Effect";
    }

    /// <summary>
    /// Copies settings field by field into Settings, sets the span and Apply texts, re-checks the
    /// effect toggles and rebuilds the panel. All of this runs with _loading set, so no control
    /// raises SettingsChanged.
    /// </summary>
    public void Load(SweepCardSettings settings, string? spanText, bool editing)
    {
        _loading = true;
        // Skipping the copy for the same instance is required: Modules.Clear() would otherwise
        // empty the very collection the loop then reads, and the modules would be lost.
        if (!ReferenceEquals(settings, Settings))
        {
            Settings.Effect = settings.Effect;
            Settings.EffectChosen = settings.EffectChosen;
            Settings.Group = settings.Group;
            Settings.Variant = settings.Variant;
            Settings.StartRight = settings.StartRight;
            Settings.Width = settings.Width;
            Settings.LegTenths = settings.LegTenths;
            Settings.Style = settings.Style;
            Settings.Arms = settings.Arms;
            Settings.Cutoff = settings.Cutoff;
            Settings.FanSine = settings.FanSine; Settings.SineSpacing = settings.SineSpacing;
            Settings.SinePulse = settings.SinePulse; Settings.FanPinwheel = settings.FanPinwheel;
            Settings.Slots = settings.Slots;
            Settings.PauseTenths = settings.PauseTenths;
            Settings.DominoFallTenths = settings.DominoFallTenths;
            Settings.FormationRipple = settings.FormationRipple;
            Settings.FormationBloom = settings.FormationBloom; Settings.FormationSingle = settings.FormationSingle;
            Settings.FormationPop = settings.FormationPop; Settings.PopPattern = settings.PopPattern;
            Settings.PopWidth = settings.PopWidth; Settings.PopLength = settings.PopLength;
            Settings.PopTenths = settings.PopTenths; Settings.BloomMovement = settings.BloomMovement;
            Settings.BloomHold = settings.BloomHold; Settings.TiltGroup = settings.TiltGroup;
            Settings.Tilt = settings.Tilt; Settings.Pulsate = settings.Pulsate;
            Settings.RippleDirection = settings.RippleDirection;
            Settings.Spacing = settings.Spacing; Settings.FormationSpeedTenths = settings.FormationSpeedTenths;
            Settings.WigglePop = settings.WigglePop; Settings.SwoopMovement = settings.SwoopMovement;
            // Modules is refilled in place rather than reassigned, so Settings keeps the same
            // collection object.
            Settings.Modules.Clear();
            foreach (int module in settings.Modules) { Settings.Modules.Add(module); }
        }
        _spanText.Text = spanText ?? "";
        _applyText.Text = editing ? "Apply Changes" : "Apply Effect";
        // A toggle is checked only when an effect has been chosen and it matches. With
        // EffectChosen false, every toggle stays unchecked.
        foreach (var (effect, button) in _effectButtons) { button.IsChecked = Settings.EffectChosen && effect == Settings.Effect; }
        BuildSettings();
        // Cleared after the build. Unlike SelectEffect, Load does not restore an earlier value.
        _loading = false;
    }

    public void SetSpan(string text) => _spanText.Text = text;

    /// <summary>
    /// Stores the rule and applies it to the current Group buttons. BuildSettings applies it again
    /// each time it rebuilds the Group row.
    /// </summary>
    public void SetGroupAvailability(Func<SweepCardGroup, string> reason)
    {
        _groupReason = reason;
        ApplyGroupAvailability();
    }

    /// <summary>
    /// Stored for reuse: BuildFanSettings and BuildSineSettings apply it again to their new Style
    /// rows.
    /// </summary>
    public void SetStyleAvailability(Func<FanStyle, string> reason)
    {
        _styleReason = reason;
        ApplyStyleAvailability();
    }

    /// <summary>
    /// Sets the fan style from code, re-checks the style toggles and re-runs the fan locks. It does
    /// not raise SettingsChanged.
    /// </summary>
    public void SetStyle(FanStyle style)
    {
        Settings.Style = style;
        foreach (var (button, value) in _styleButtons) { button.IsChecked = value == (int)style; }
        ApplyFanRules();
    }

    /// <summary>
    /// A null reason enables the button at full opacity with no tooltip. Any text disables it, dims
    /// it to 0.35 and shows the text as its tooltip. ShowOnDisabled is set because WPF does not
    /// show tooltips on disabled controls by default.
    /// </summary>
    private void ApplyStyleAvailability()
    {
        foreach (var (button, value) in _styleButtons)
        {
            var reason = _styleReason((FanStyle)value);
            button.IsEnabled = reason is null;
            button.Opacity = reason is null ? 1 : 0.35;
            button.ToolTip = reason;
            ToolTipService.SetShowOnDisabled(button, true);
        }
    }

    /// <summary>
    /// Enforces fan dependencies in order. The SplitOut and SplitIn styles lock the direction and
    /// any arm count above 3, then the final arm count decides whether cutoff is allowed. Example:
    /// SplitIn with Arms 5 gives Arms 3 with the 3 toggle checked; if SweepFan.AllowsCutoff(3) is
    /// false, Cutoff becomes 2 and every cutoff toggle is disabled and unchecked.
    /// </summary>
    private void ApplyFanRules()
    {
        bool directionLocked = Settings.Style == FanStyle.CenterToSides || Settings.Style == FanStyle.SidesToCenter;
        foreach (var (button, _) in _directionButtons) { button.IsEnabled = !directionLocked; button.Opacity = directionLocked ? 0.35 : 1; }
        foreach (var (button, value) in _armsButtons)
        {
            bool locked = directionLocked && value > 3;
            button.IsEnabled = !locked; button.Opacity = locked ? 0.35 : 1;
        }
        // Clamping has to happen before the cutoff check below, which reads the final arm count.
        if (directionLocked && Settings.Arms > 3)
        {
            Settings.Arms = 3;
            foreach (var (button, value) in _armsButtons) { button.IsChecked = value == Settings.Arms; }
        }
        bool twoArms = SweepFan.AllowsCutoff(Settings.Arms);
        // Cutoff falls back to 2 whenever it is not allowed, so the stored value stays within the
        // offered 1–3 range while no toggle shows it.
        if (!twoArms) { Settings.Cutoff = 2; }
        foreach (var (button, value) in _cutoffButtons)
        {
            button.IsEnabled = twoArms; button.Opacity = twoArms ? 1 : 0.35;
            button.IsChecked = twoArms ? value == Settings.Cutoff : false;
        }
    }

    /// <summary>
    /// Sets the group from code and updates the toggles without raising SettingsChanged.
    /// </summary>
    public void SetGroup(SweepCardGroup group)
    {
        Settings.Group = group;
        foreach (var (button, value) in _groupButtons) { button.IsChecked = value == (int)group; }
    }

    private void ApplyGroupAvailability()
    {
        foreach (var (button, value) in _groupButtons)
        {
            var reason = _groupReason((SweepCardGroup)value);
            button.IsEnabled = reason is null;
            button.Opacity = reason is null ? 1 : 0.35;
            button.ToolTip = reason;
            ToolTipService.SetShowOnDisabled(button, true);
        }
    }

    /// <summary>
    /// canApply enables or disables Preview and Apply together; Cancel is not affected. A null or
    /// empty message collapses the line so it takes no space. Warning and Error get their own
    /// colours, and any other kind uses the default colour.
    /// </summary>
    public void ShowResult(string message, BuilderMessageKind kind, bool canApply)
    {
        _message.Text = message ?? "";
        _message.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        _message.Foreground = new SolidColorBrush(kind switch
        {
            BuilderMessageKind.Notice => Color.FromRgb(224, 194, 122),
            BuilderMessageKind.Error => Color.FromRgb(240, 160, 160),
            _ => Color.FromRgb(168, 196, 232),
        });
        _apply.IsEnabled = canApply;
        _preview.IsEnabled = canApply;
    }

    /// <summary>
    /// Matches exactly the five Effects entries. BuildSettings uses it to choose between real
    /// controls and a placeholder note.
    /// </summary>
    public static bool IsDefined(SweepEffect effect) => effect is SweepEffect.Legacy or SweepEffect.Fan or SweepEffect.Custom or SweepEffect.Cascade or SweepEffect.Formation;

    /// <summary>
    /// The rule is not stored, because the effect toggles are built only once; call this again when
    /// the rule changes. An enabled toggle gets its effect name back as tooltip, which restores it
    /// after a reason clears.
    /// </summary>
    public void SetEffectAvailability(Func<SweepEffect, string?> reason)
    {
        foreach (var (effect, button) in _effectButtons)
        {
            string? message = reason(effect);
            button.IsEnabled = message is null;
            button.Opacity = message is null ? 1 : 0.35;
            button.ToolTip = message ?? Effects.First(item => item.Effect == effect).Name;
            ToolTipService.SetShowOnDisabled(button, true);
        }
    }

    /// <summary>
    /// Selection from code: checks the toggle, marks an effect as chosen, and rebuilds only if the
    /// effect or the chosen flag changed. It never raises SettingsChanged.
    /// </summary>
    public void SelectEffect(SweepEffect effect)
    {
        foreach (var (candidate, button) in _effectButtons) { button.IsChecked = candidate == effect; }
        // Only rebuild for real changes.
        bool chosenChanged = !Settings.EffectChosen;
        // chosenChanged has to be read before this assignment. Otherwise the first selection of
        // the stored effect would look unchanged and skip the build.
        Settings.EffectChosen = true;
        if (Settings.Effect == effect && !chosenChanged) { return; }
        Settings.Effect = effect;
        // Saves and restores _loading, so a call made during Load keeps the flag set, while a
        // standalone call still mutes SettingsChanged from controls touched by the build.
        bool wasLoading = _loading; _loading = true; BuildSettings(); _loading = wasLoading;
    }

    /// <summary>
    /// Click handler for the effect toggles. Clicking a ToggleButton that is already checked
    /// unchecks it, so the loop re-checks the clicked one to keep exactly one selected. The panel
    /// is rebuilt and SettingsChanged is raised even when the same effect is clicked again.
    /// </summary>
    private void ChooseEffect(SweepEffect effect)
    {
        foreach (var (candidate, button) in _effectButtons) { button.IsChecked = candidate == effect; }
        bool chosenChanged = !Settings.EffectChosen;
        Settings.EffectChosen = true;
        if (Settings.Effect == effect && !chosenChanged && !_loading)
        {
            BuildSettings();
            SettingsChanged?.Invoke();
            return;
        }
        Settings.Effect = effect;
        BuildSettings();
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Dispatches to the builder for the current effect, and every path starts from an empty panel.
    /// Oscillating has no builder of its own and uses the steps after the dispatch: Group, Motion,
    /// Start At, Distance and Speed.
    /// </summary>
    private void BuildSettings()
    {
        _settingsPanel.Children.Clear();
        // Before any effect is chosen, the panel stays empty.
        if (!Settings.EffectChosen) { return; }
        if (!IsDefined(Settings.Effect))
        {
            _settingsPanel.Children.Add(new TextBlock
            {
                Text = $"The settings for {Effects.First(effect => effect.Effect == Settings.Effect).Name} have not been defined yet.",
                Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            });
            return;
        }
        if (Settings.Effect == SweepEffect.Fan) { BuildFanSettings(); return; }
        if (Settings.Effect == SweepEffect.Custom) { BuildModuleSettings(); return; }
        if (Settings.Effect == SweepEffect.Cascade) { BuildDominoSettings(); return; }
        if (Settings.Effect == SweepEffect.Formation) { BuildFormationSettings(); return; }
        _groupButtons = AddOptions("Group",
            new[] { ("A", 0), ("B", 1), ("Both", 2) },
            () => (int)Settings.Group, value => Settings.Group = (SweepCardGroup)value);
        // Must run after the Group row exists, because it works on the new _groupButtons list.
        ApplyGroupAvailability();
        AddOptions("Motion", new[] { ("Together", 0), ("Opposed", 1) }, () => Settings.Variant, value => Settings.Variant = value);
        AddOptions("Start At", new[] { ("Left Side", 0), ("Right Side", 1) }, () => Settings.StartRight ? 1 : 0, value => Settings.StartRight = value == 1);
        // Distance changes the speed minimum through SpeedMinTenths, so the slider range is
        // refreshed at once.
        AddOptions("Distance", new[] { ("Very Short", 1), ("Short", 2), ("Medium", 3), ("Long", 4), ("Wide", 5) }, () => (int)Settings.Width, value => { Settings.Width = (SweepWidth)value; ApplySpeedRange(); });
        AddSpeed();
    }

    /// <summary>
    /// Stored so the Pop It, Domino, Module and Pinwheel builds can apply it again to their new
    /// Modules rows.
    /// </summary>
    public void SetModuleAvailability(Func<int, string?> reason)
    {
        _moduleReason = reason;
        ApplyModuleAvailability();
    }

    private void ApplyModuleAvailability()
    {
        foreach (var (button, value) in _moduleButtons)
        {
            string? message = _moduleReason(value);
            button.IsEnabled = message is null;
            button.Opacity = message is null ? 1 : 0.35;
            button.ToolTip = message;
            ToolTipService.SetShowOnDisabled(button, true);
        }
    }

    /// <summary>
    /// When Motion is Opposed (Variant 1), the Center valve is removed from Slots and its toggle is
    /// disabled. All valve toggles are then re-synced from Slots. Example: Left|Center|Right
    /// becomes Left|Right, with Center greyed out.
    /// </summary>
    private void ApplyModuleRules()
    {
        bool row = Settings.Variant == 1;
        if (row) { Settings.Slots &= ~SweepSlot.Center; }
        foreach (var (button, value) in _slotButtons)
        {
            bool blocked = row && value == (int)SweepSlot.Center;
            button.IsEnabled = !blocked; button.Opacity = button.IsEnabled ? 1 : 0.35;
            button.IsChecked = Settings.Slots.HasFlag((SweepSlot)value);
        }
    }

    /// <summary>
    /// Builds a row of independent on/off toggles. With columns &gt; 0 it uses a fixed UniformGrid
    /// with tighter margins and no minimum width; otherwise it uses a WrapPanel. Each click runs
    /// toggle and then reads isOn back, so the button shows the model's state rather than WPF's own
    /// toggle.
    /// </summary>
    private List<(Primitives.ToggleButton Button, int Value)> AddMultiOptions(
        string title, (string Label, int Value)[] options, Func<int, bool> isOn, Action<int> toggle, int columns = 0)
    {
        AddTitle(title);
        Panel panel;
        if (columns > 0) { panel = new Primitives.UniformGrid { Columns = columns, Margin = new Thickness(0, 0, 0, 8) }; }
        else { panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) }; }
        var buttons = new List<(Primitives.ToggleButton Button, int Value)>();
        foreach (var (label, value) in options)
        {
            var button = new Primitives.ToggleButton
            {
                Content = label,
                Margin = new Thickness(0, 0, columns > 0 ? 4 : 8, columns > 0 ? 4 : 8),
                MinWidth = columns > 0 ? 0 : 52,
                IsChecked = isOn(value),
            };
            if (_style("SweepOptionButtonStyle") is { } style) { button.Style = style; }
            button.Click += (_, _) =>
            {
                toggle(value);
                button.IsChecked = isOn(value);
                if (!_loading) { SettingsChanged?.Invoke(); }
            };
            buttons.Add((button, value));
            panel.Children.Add(button);
        }
        // The returned list lets callers apply availability and rule checks to these buttons
        // later.
        _settingsPanel.Children.Add(panel);
        return buttons;
    }

    /// <summary>
    /// The Formation choice maps onto four flags, with priority Single, Pop It, Bloom, Ripple; none
    /// set means Tilt. Picking a choice sets only that flag (none for Tilt) and rebuilds, because
    /// each mode shows different rows. Example: with both Bloom and Pop true, Pop It is shown.
    /// </summary>
    private void BuildFormationSettings()
    {
        AddOptions("Formation", [
            ("Tilt", 0), ("Ripple", 1), ("Bloom", 2), ("Pop It", 3), ("Single", 4),
        ], () => Settings.FormationSingle ? 4 : Settings.FormationPop ? 3 : Settings.FormationBloom ? 2 : Settings.FormationRipple ? 1 : 0,
           value => { Settings.FormationRipple = value == 1; Settings.FormationBloom = value == 2; Settings.FormationPop = value == 3; Settings.FormationSingle = value == 4; BuildSettings(); });
        // Single has no further settings.
        if (Settings.FormationSingle) { return; }
        if (Settings.FormationPop) { BuildPopItSettings(); return; }
        if (Settings.FormationBloom)
        {
            AddOptions("Movement", [("On", 0), ("Right", 1), ("Left", 2), ("From Center", 3), ("Ping Pong", 4), ("Anthesis", 5)],
                () => Settings.BloomMovement, value =>
                {
                    // Moving to Anthesis from another movement turns Hold on; re-selecting
                    // Anthesis keeps the user's Build choice.
                    if (value == (int)BloomMovement.Anthesis && Settings.BloomMovement != (int)BloomMovement.Anthesis) { Settings.BloomHold = true; }
                    Settings.BloomMovement = value; ApplyFormationSpeedEnabled();
                });
            // Kept in a field so ApplyBloomBuildRules can enable, disable and check these two
            // toggles.
            _bloomBuildButtons = AddOptions("Build", [("Hold", 1), ("Loop", 0)], () => Settings.BloomHold ? 1 : 0, value => Settings.BloomHold = value == 1);
            AddFormationSpeed("Speed", ripple: true);
            // Sets the initial enabled state of Build and Speed for the loaded movement.
            ApplyFormationSpeedEnabled();
        }
        else if (Settings.FormationRipple)
        {
            AddOptions("Direction", [("Left", 0), ("Right", 1), ("Center In", 2), ("Center Out", 3), ("Both Ways", 4), ("Ping Pong", 5)],
                () => (int)Settings.RippleDirection, value => Settings.RippleDirection = (RippleDirection)value);
            AddOptions("Spacing", [("All", 0), ("Even", 1), ("Odd", 2)],
                () => (int)Settings.Spacing, value => Settings.Spacing = (RippleSpacing)value);
            AddFormationSpeed("Speed", ripple: true);
        }
        else
        {
            // Tilt mode: group, tilt amount, pulsate, and a speed slider that
            // ApplyFormationSpeedEnabled greys out when Pulsate is None.
            AddOptions("Group", [("A", 0), ("B", 1), ("Even", 2), ("Odd", 3)],
                () => (int)Settings.TiltGroup, value => Settings.TiltGroup = (TiltGroup)value);
            AddTiltSlider();
            AddOptions("Pulsate", [("In", (int)TiltPulsate.In), ("Out", (int)TiltPulsate.Out), ("None", 0)],
                () => (int)Settings.Pulsate, value => { Settings.Pulsate = (TiltPulsate)value; ApplyFormationSpeedEnabled(); });
            AddFormationSpeed("Pulsate Speed", ripple: false);
            ApplyFormationSpeedEnabled();
        }
    }

    /// <summary>
    /// Integer tilt slider from -4 to 4 in whole steps. The readout text comes from
    /// SweepFormation.TiltText.
    /// </summary>
    private void AddTiltSlider()
    {
        AddTitle("Tilt");
        // The -22 top margin lifts the right-aligned readout onto the title line added just above
        // it. Every slider readout in this class uses the same trick.
        var readout = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        void Refresh() => readout.Text = SweepFormation.TiltText(Settings.Tilt);
        var slider = new Slider
        {
            Minimum = -4, Maximum = 4, TickFrequency = 1, IsSnapToTickEnabled = true,
            TickPlacement = Primitives.TickPlacement.BottomRight, Value = Settings.Tilt,
            Margin = new Thickness(0, 4, 0, 4),
        };
        // The handler is attached only after the initial Value is set, so building the slider
        // neither writes back nor raises SettingsChanged.
        Refresh();
        slider.ValueChanged += (_, e) =>
        {
            Settings.Tilt = (int)Math.Round(e.NewValue);
            Refresh();
            if (!_loading) { SettingsChanged?.Invoke(); }
        };
        _settingsPanel.Children.Add(readout);
        _settingsPanel.Children.Add(slider);
        var dock = new DockPanel();
        var inLabel = new TextBlock { Text = "In", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 };
        DockPanel.SetDock(inLabel, Dock.Right);
        dock.Children.Add(inLabel);
        dock.Children.Add(new TextBlock { Text = "Out", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 });
        _settingsPanel.Children.Add(dock);
    }

    /// <summary>
    /// Speed in tenths of a second, from 2 to 20 (0.2–2.0 s). The stored value is rounded, clamped
    /// and written back first, so Settings matches the slider: 25 becomes 20 and 0 becomes 2. The
    /// slider and readout are kept in fields for ApplyFormationSpeedEnabled.
    /// </summary>
    private void AddFormationSpeed(string title, bool ripple)
    {
        AddTitle(title);
        var readout = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        _formationSpeedLabel = readout;
        // With unit 1, the divisions and multiplications below leave values unchanged, so one
        // slider step is one tenth of a second.
        int unit = 1, min = 2;
        int snapped = Math.Clamp((int)Math.Round((double)Settings.FormationSpeedTenths / unit) * unit, min, 20);
        void Refresh() => readout.Text = $"{Settings.FormationSpeedTenths / 10.0:0.0} s";
        var slider = new Slider
        {
            Minimum = min / unit, Maximum = 20 / unit, TickFrequency = 1, IsSnapToTickEnabled = true,
            TickPlacement = Primitives.TickPlacement.BottomRight, Value = snapped / unit,
            Margin = new Thickness(0, 4, 0, 4),
        };
        Settings.FormationSpeedTenths = snapped;
        Refresh();
        _formationSpeedSlider = slider;
        slider.ValueChanged += (_, e) =>
        {
            Settings.FormationSpeedTenths = (int)Math.Round(e.NewValue) * unit;
            Refresh();
            if (!_loading) { SettingsChanged?.Invoke(); }
        };
        _settingsPanel.Children.Add(readout);
        _settingsPanel.Children.Add(slider);
        var dock = new DockPanel();
        var fastLabel = new TextBlock { Text = "2.0 s", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 };
        DockPanel.SetDock(fastLabel, Dock.Right);
        dock.Children.Add(fastLabel);
        dock.Children.Add(new TextBlock { Text = $"{min / 10.0:0.0} s", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 });
        _settingsPanel.Children.Add(dock);
    }

    /// <summary>
    /// Pop It rows: module toggles, pattern and length, then either Width or a Pop percentage
    /// slider depending on SweepFormation.PopLoops for the pattern, and finally the formation speed
    /// slider.
    /// </summary>
    private void BuildPopItSettings()
    {
        // A click adds the module if it is absent and removes it if present, using Remove's false
        // result to tell the cases apart.
        _moduleButtons = AddMultiOptions("Modules", Enumerable.Range(1, 7).Select(m => (m.ToString(), m)).ToArray(),
            m => Settings.Modules.Contains(m), m => { if (!Settings.Modules.Remove(m)) { Settings.Modules.Add(m); } }, columns: 7);
        // Pattern rebuilds the panel because it decides whether Width or Pop is shown.
        AddOptions("Pattern", [("Alternate", 0), ("Random", 1), ("Center Out", 2), ("Sides In", 3)],
            () => Settings.PopPattern, value => { Settings.PopPattern = value; BuildSettings(); });
        AddOptions("Length", [("1", 1), ("2", 2), ("3", 3), ("4", 4), ("5", 5)],
            () => Settings.PopLength, value => Settings.PopLength = value);
        if (!SweepFormation.PopLoops(Settings.PopPattern))
        {
            AddOptions("Width", [("1", 1), ("2", 2), ("3", 3), ("4", 4), ("5", 5)],
                () => Settings.PopWidth, value => Settings.PopWidth = value);
        }
        else
        {
            AddTitle("Pop");
            var readout = new TextBlock
            {
                Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, -22, 0, 0),
            };
            // PopTenths from 1 to 10 is shown as a percentage; for example, 3 shows "30 %".
            void Refresh() => readout.Text = $"{Settings.PopTenths * 10} %";
            var slider = new Slider
            {
                Minimum = 1, Maximum = 10, TickFrequency = 1, IsSnapToTickEnabled = true,
                TickPlacement = Primitives.TickPlacement.BottomRight, Value = Settings.PopTenths,
                Margin = new Thickness(0, 4, 0, 4),
            };
            Refresh();
            slider.ValueChanged += (_, e) =>
            {
                Settings.PopTenths = (int)Math.Round(e.NewValue);
                Refresh();
                if (!_loading) { SettingsChanged?.Invoke(); }
            };
            _settingsPanel.Children.Add(readout);
            _settingsPanel.Children.Add(slider);
            var dock = new DockPanel();
            var over = new TextBlock { Text = "100 %", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 };
            DockPanel.SetDock(over, Dock.Right);
            dock.Children.Add(over);
            dock.Children.Add(new TextBlock { Text = "10 %", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 });
            _settingsPanel.Children.Add(dock);
        }
        AddFormationSpeed("Speed", ripple: true);
        // Module availability runs last, on the Modules toggles created at the start of this
        // build.
        ApplyModuleAvailability();
    }

    /// <summary>
    /// Static movement disables and unchecks both Build toggles; Ping Pong allows only Loop. In
    /// both cases Hold is turned off, so the stored flag matches what can be selected.
    /// </summary>
    private void ApplyBloomBuildRules()
    {
        bool movementOn = Settings.BloomMovement != (int)BloomMovement.Static;
        bool canHold = movementOn && Settings.BloomMovement != (int)BloomMovement.PingPong;
        if (!canHold) { Settings.BloomHold = false; }
        foreach (var (button, value) in _bloomBuildButtons)
        {
            // Hold (1) needs canHold; Loop (0) needs any movement at all.
            bool enabled = value == 1 ? canHold : movementOn;
            button.IsEnabled = enabled; button.Opacity = enabled ? 1 : 0.35;
            button.IsChecked = movementOn && value == (Settings.BloomHold ? 1 : 0);
        }
    }

    /// <summary>
    /// Applies Bloom's Build rules first, then enables or greys the formation speed slider and its
    /// readout. Bloom decides by BloomMovement, and the other modes decide by Pulsate. The null
    /// check covers calls made before any formation speed slider exists.
    /// </summary>
    private void ApplyFormationSpeedEnabled()
    {
        if (Settings.FormationBloom) { ApplyBloomBuildRules(); }
        if (_formationSpeedSlider is null) { return; }
        // Speed only matters when there is movement or pulsing.
        bool active = Settings.FormationBloom ? Settings.BloomMovement != (int)BloomMovement.Static : Settings.Pulsate != TiltPulsate.None;
        _formationSpeedSlider.IsEnabled = active;
        _formationSpeedSlider.Opacity = active ? 1 : 0.35;
        if (_formationSpeedLabel is not null) { _formationSpeedLabel.Opacity = active ? 1 : 0.35; }
    }
    /// <summary>
    /// Filled by the Bloom build and read by ApplyBloomBuildRules.
    /// </summary>
    private List<(Primitives.ToggleButton Button, int Value)> _bloomBuildButtons = new();

    /// <summary>
    /// The split directions (values 2 and 3) need at least two modules. With fewer, Variant falls
    /// back to 0 (Left → Right) and those toggles are disabled. Example: modules {4} with Split In
    /// gives Variant 0 with Left → Right checked.
    /// </summary>
    private void ApplyDominoRules()
    {
        bool multiModule = Settings.Modules.Count >= 2;
        if (!multiModule && Settings.Variant >= 2) { Settings.Variant = 0; }
        foreach (var (button, value) in _dominoDirectionButtons)
        {
            bool needsGroups = value >= 2;
            button.IsEnabled = !needsGroups || multiModule;
            button.Opacity = button.IsEnabled ? 1 : 0.35;
            button.IsChecked = Settings.Variant == value;
        }
    }

    private List<(Primitives.ToggleButton Button, int Value)> _dominoDirectionButtons = new();

    /// <summary>
    /// Domino rows: modules, direction, pause before fall and fall speed. Module clicks re-run
    /// ApplyDominoRules because the module count controls the split directions.
    /// </summary>
    private void BuildDominoSettings()
    {
        _moduleButtons = AddMultiOptions("Modules", Enumerable.Range(1, 7).Select(m => (m.ToString(), m)).ToArray(),
            m => Settings.Modules.Contains(m), m => { if (!Settings.Modules.Remove(m)) { Settings.Modules.Add(m); } ApplyDominoRules(); }, columns: 7);
        _dominoDirectionButtons = AddOptions("Direction", [
            ("Left → Right", 0), ("Right → Left", 1), ("Split Out", 2), ("Split In", 3),
        ], () => Settings.Variant, value => { Settings.Variant = value; ApplyDominoRules(); });
        AddTitle("Pause Before Fall");
        var readout = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        // The pause is stored directly in tenths, so slider positions 0–20 mean 0.0–2.0 s in 0.1 s
        // steps.
        void RefreshPause() => readout.Text = $"{Settings.PauseTenths / 10.0:0.0} s";
        var slider = new Slider
        {
            Minimum = 0, Maximum = 20, TickFrequency = 1, IsSnapToTickEnabled = true,
            TickPlacement = Primitives.TickPlacement.BottomRight, Value = Settings.PauseTenths,
            Margin = new Thickness(0, 4, 0, 4),
        };
        RefreshPause();
        slider.ValueChanged += (_, e) =>
        {
            Settings.PauseTenths = (int)Math.Round(e.NewValue);
            RefreshPause();
            if (!_loading) { SettingsChanged?.Invoke(); }
        };
        _settingsPanel.Children.Add(readout);
        _settingsPanel.Children.Add(slider);
        AddTitle("Speed");
        var speedReadout = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        void RefreshDominoSpeed() => speedReadout.Text = $"{Settings.DominoFallTenths / 10.0:0.0} s";
        // An invalid fall time is reset to 10 tenths (1.0 s) before the slider reads it.
        if (!SweepDomino.IsValidFall(Settings.DominoFallTenths)) { Settings.DominoFallTenths = 10; }
        // Slider steps are half seconds: position = tenths ÷ 5 (integer division), so 10 gives 2,
        // and moving to 7 stores 35 (3.5 s). The range 1–10 covers 0.5–5.0 s.
        var dominoSpeedSlider = new Slider
        {
            Minimum = 1, Maximum = 10, TickFrequency = 1, IsSnapToTickEnabled = true,
            TickPlacement = Primitives.TickPlacement.BottomRight, Value = Settings.DominoFallTenths / 5,
            Margin = new Thickness(0, 4, 0, 4),
        };
        RefreshDominoSpeed();
        dominoSpeedSlider.ValueChanged += (_, e) =>
        {
            Settings.DominoFallTenths = (int)Math.Round(e.NewValue) * 5;
            RefreshDominoSpeed();
            if (!_loading) { SettingsChanged?.Invoke(); }
        };
        _settingsPanel.Children.Add(speedReadout);
        _settingsPanel.Children.Add(dominoSpeedSlider);
        var dock = new DockPanel();
        var slow = new TextBlock { Text = $"{5.0:0.0} s", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 };
        DockPanel.SetDock(slow, Dock.Right);
        dock.Children.Add(slow);
        dock.Children.Add(new TextBlock { Text = $"{0.5:0.0} s", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 });
        _settingsPanel.Children.Add(dock);
        // Rules run after all rows exist, because ApplyDominoRules needs the
        // _dominoDirectionButtons from this build.
        ApplyModuleAvailability();
        ApplyDominoRules();
    }

    /// <summary>
    /// Module effect: modules and Motion, then three row groups captured so ApplyModuleMotion can
    /// show Pop It only for Wiggle, Movement only for Swoop, and Valves with Distance only for
    /// Together and Opposed. Speed is outside the groups and stays visible.
    /// </summary>
    private void BuildModuleSettings()
    {
        _moduleButtons = AddMultiOptions("Modules", Enumerable.Range(1, 7).Select(m => (m.ToString(), m)).ToArray(),
            m => Settings.Modules.Contains(m), m => { if (!Settings.Modules.Remove(m)) { Settings.Modules.Add(m); } }, columns: 7);
        AddOptions("Motion", [("Together", 0), ("Opposed", 1), ("Wiggle", 2), ("Swoop", 3)],
            () => Settings.Variant, value => { Settings.Variant = value; ApplyModuleMotion(); });
        _wiggleRows = Capture(() => AddOptions("Pop It", [("None", 0), ("Left", 1), ("Right", 2), ("Center Out", 3), ("Sides In", 4), ("Random", 5), ("Ping Pong", 6)], () => Settings.WigglePop, value => Settings.WigglePop = value));
        _swoopRows = Capture(() => AddOptions("Movement", [("Inward", SweepSwoop.Inward), ("Outward", SweepSwoop.Outward)], () => Settings.SwoopMovement, value => Settings.SwoopMovement = value));
        _sweepOnlyRows = Capture(() =>
        {
            // A valve click flips one flag in Slots with XOR. ApplyModuleRules clears Center again
            // whenever Motion is Opposed.
            _slotButtons = AddMultiOptions("Valves", [("Left", (int)SweepSlot.Left), ("Center", (int)SweepSlot.Center), ("Right", (int)SweepSlot.Right)],
                s => Settings.Slots.HasFlag((SweepSlot)s), s => Settings.Slots ^= (SweepSlot)s);
            AddOptions("Distance", new[] { ("Very Short", 1), ("Short", 2), ("Medium", 3), ("Long", 4), ("Wide", 5) }, () => (int)Settings.Width, value => { Settings.Width = (SweepWidth)value; ApplySpeedRange(); });
        });
        AddSpeed();
        ApplyModuleAvailability();
        // Sets the initial row visibility, speed range and valve rules for the loaded Variant.
        ApplyModuleMotion();
    }

    private List<UIElement> _wiggleRows = new(), _swoopRows = new(), _sweepOnlyRows = new();
    private Slider _formationSpeedSlider;
    private TextBlock _formationSpeedLabel;

    /// <summary>
    /// Runs build and returns the children it appended to the settings panel, found from the child
    /// count taken before the call.
    /// </summary>
    private List<UIElement> Capture(Action build)
    {
        int start = _settingsPanel.Children.Count;
        build();
        return _settingsPanel.Children.Cast<UIElement>().Skip(start).ToList();
    }

    /// <summary>
    /// Variant 2 is Wiggle and 3 is Swoop. The speed range is refreshed because SpeedMinTenths
    /// drops to 5 tenths for these two, and the valve rules are applied again for Opposed.
    /// </summary>
    private void ApplyModuleMotion()
    {
        bool wiggle = Settings.Variant == 2;
        bool swoop = Settings.Variant == 3;
        foreach (var row in _sweepOnlyRows) { row.Visibility = wiggle || swoop ? Visibility.Collapsed : Visibility.Visible; }
        foreach (var row in _wiggleRows) { row.Visibility = wiggle ? Visibility.Visible : Visibility.Collapsed; }
        foreach (var row in _swoopRows) { row.Visibility = swoop ? Visibility.Visible : Visibility.Collapsed; }
        ApplySpeedRange();
        ApplyModuleRules();
    }

    /// <summary>
    /// Fan, Sine Wave and Pinwheel share the Fan effect and are told apart by two flags; switching
    /// between them rebuilds. Sine Wave and Pinwheel offer no split styles, so a SplitOut or
    /// SplitIn style is reset to Full when moving to them.
    /// </summary>
    private void BuildFanSettings()
    {
        AddOptions("Fan", new[] { ("Fan", 0), ("Sine Wave", 1), ("Pinwheel", 2) },
            () => Settings.FanSine ? 1 : Settings.FanPinwheel ? 2 : 0,
            value => { Settings.FanSine = value == 1; Settings.FanPinwheel = value == 2; if ((Settings.FanSine || Settings.FanPinwheel) && (Settings.Style == FanStyle.CenterToSides || Settings.Style == FanStyle.SidesToCenter)) { Settings.Style = FanStyle.Full; } BuildSettings(); });
        if (Settings.FanSine) { BuildSineSettings(); return; }
        if (Settings.FanPinwheel) { BuildPinwheelSettings(); return; }
        // Direction is stored as Variant, with Left = 1 and Right = 0.
        _directionButtons = AddOptions("Direction", new[] { ("Left", 1), ("Right", 0) }, () => Settings.Variant, value => Settings.Variant = value);
        // secondRowFrom: 3 splits the five style toggles into rows of three and two.
        _styleButtons = AddOptions("Style", new[] { ("Full", 0), ("Modules 2-6", 1), ("Modules 3-5", 2), ("Sides → Center", 3), ("Center → Sides", 4) }, () => (int)Settings.Style, value =>
        {
            Settings.Style = (FanStyle)value;
            ApplyFanRules();
        }, secondRowFrom: 3);   // three above, two below
        _armsButtons = AddOptions("Arms", new[] { ("1", 1), ("2", 2), ("3", 3), ("4", 4), ("5", 5) }, () => Settings.Arms, value =>
        {
            Settings.Arms = value;
            ApplyFanRules();
        });
        _cutoffButtons = AddOptions("Cutoff", new[] { ("Fast", 1), ("Medium", 2), ("Slow", 3) }, () => Settings.Cutoff, value => Settings.Cutoff = value);
        // Availability first, then the locks, so ApplyFanRules works on the Direction, Arms and
        // Cutoff lists from this build.
        ApplyStyleAvailability();
        ApplyFanRules();
    }

    /// <summary>
    /// The Arms and Cutoff lists are emptied so that ApplyFanRules, which SetStyle can call, finds
    /// no leftover buttons from a plain Fan build.
    /// </summary>
    private void BuildSineSettings()
    {
        _armsButtons = new();
        _cutoffButtons = new();
        _directionButtons = AddOptions("Direction", new[] { ("Left", 1), ("Right", 0) }, () => Settings.Variant, v => Settings.Variant = v);
        AddOptions("Water", new[] { ("On", 0), ("Pulse", 1) }, () => Settings.SinePulse ? 1 : 0, value => Settings.SinePulse = value == 1);
        // Must come directly after the Direction and Water rows, because it moves the last four
        // panel children.
        PutLastTwoOptionGroupsOnOneLine();
        _styleButtons = AddOptions("Style", new[] { ("Full", 0), ("Modules 2-6", 1), ("Modules 3-5", 2) }, () => (int)Settings.Style, value => Settings.Style = (FanStyle)value);
        AddOptions("Distance", new[] { ("Very Short", 1), ("Short", 2), ("Medium", 3), ("Long", 4), ("Wide", 5) }, () => (int)Settings.Width, value => { Settings.Width = (SweepWidth)value; ApplySpeedRange(); });
        AddSpeed();
        // Spacing is added after Speed, so it appears below it.
        AddSpacingSlider(() => Settings.SineSpacing, value => Settings.SineSpacing = value);
        ApplyStyleAvailability();
    }

    /// <summary>
    /// Pinwheel shows no style, arms or cutoff rows, so those lists are emptied. Its speed minimum
    /// is 10 tenths (see SpeedMinTenths), which puts the slider's lower end at 2.
    /// </summary>
    private void BuildPinwheelSettings()
    {
        _armsButtons = new();
        _cutoffButtons = new();
        _styleButtons = new();
        _moduleButtons = AddMultiOptions("Modules", Enumerable.Range(1, 7).Select(m => (m.ToString(), m)).ToArray(),
            m => Settings.Modules.Contains(m), m => { if (!Settings.Modules.Remove(m)) { Settings.Modules.Add(m); } }, columns: 7);
        _directionButtons = AddOptions("Direction", new[] { ("Spin Right", 0), ("Spin Left", 1), ("Ping Pong", 2) }, () => Settings.Variant, v => Settings.Variant = v);
        AddSpeed();
        ApplyModuleAvailability();
    }

    /// <summary>
    /// Depends on each earlier AddOptions call without secondRowFrom adding exactly one title and
    /// one panel. The last two pairs become the left and right columns of one Grid, with a 28-pixel
    /// column between them. With fewer than four children, nothing changes.
    /// </summary>
    private void PutLastTwoOptionGroupsOnOneLine()
    {
        var children = _settingsPanel.Children;
        if (children.Count < 4) { return; }
        var last = Enumerable.Range(children.Count - 4, 4).Select(i => children[i]).ToList();
        // The elements are removed before being added to the new StackPanels, because a WPF
        // element can have only one parent panel.
        children.RemoveRange(children.Count - 4, 4);
        var line = new Grid();
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var left = new StackPanel();
        left.Children.Add(last[0]);
        left.Children.Add(last[1]);
        var right = new StackPanel();
        right.Children.Add(last[2]);
        right.Children.Add(last[3]);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);
        line.Children.Add(left);
        line.Children.Add(right);
        children.Add(line);
    }

    /// <summary>
    /// Spacing slider from 1 to 8 through caller-supplied get and set. The value is clamped into
    /// range and written back before the slider reads it. The readout shows SweepSine.ValvesPerWave
    /// for the current value, with at most one decimal.
    /// </summary>
    private void AddSpacingSlider(Func<int> get, Action<int> set)
    {
        AddTitle("Spacing");
        var readout = new TextBlock
        {
            Foreground = Brushes.White, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        void RefreshSpacing() => readout.Text = $"{SweepSine.ValvesPerWave(get()):0.#} valves per wave";
        set(Math.Clamp(get(), 1, 8));
        var slider = new Slider { Minimum = 1, Maximum = 8, TickFrequency = 1, IsSnapToTickEnabled = true, TickPlacement = Primitives.TickPlacement.BottomRight, Value = get(), Margin = new Thickness(0, 4, 0, 4) };
        RefreshSpacing();
        _sineSpacingSlider = slider;
        slider.ValueChanged += (_, e) => { set((int)Math.Round(e.NewValue)); RefreshSpacing(); if (!_loading) SettingsChanged?.Invoke(); };
        _settingsPanel.Children.Add(readout);
        _settingsPanel.Children.Add(slider);
        var dock = new DockPanel();
        var far = new TextBlock { Text = "Tight", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 };
        DockPanel.SetDock(far, Dock.Right);
        dock.Children.Add(far);
        dock.Children.Add(new TextBlock { Text = "Long", Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)), FontSize = 11 });
        dock.Margin = new Thickness(0, 0, 0, 8);
        _settingsPanel.Children.Add(dock);
    }
    private Slider _sineSpacingSlider;

    /// <summary>The speed slider's lowest value in tenths of a second: one second for the Pinwheel,
    /// half a second for Wiggle and Swoop, otherwise the minimum for the chosen distance.</summary>
    private int SpeedMinTenths()
    {
        if (Settings.Effect == SweepEffect.Fan && Settings.FanPinwheel)
        {
            return 10;
        }
        if (Settings.Effect == SweepEffect.Custom && Settings.Variant >= 2) { return 5; }
        return SweepLeg.MinTenthsFor(Settings.Width);
    }

    private void AddTitle(string text)
    {
        _settingsPanel.Children.Add(new TextBlock { Text = text, Foreground = Brushes.White, FontSize = 13, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 6) });
    }

    /// <summary>
    /// Builds a titled single-choice row. Each click writes the value through set and then checks
    /// only the clicked toggle, since WPF's own toggling would uncheck a re-clicked one. The
    /// closure sees the full buttons list because clicks happen after the loop fills it.
    /// secondRowFrom starts a new WrapPanel at that option index, with all rows held in one
    /// StackPanel.
    /// </summary>
    private List<(Primitives.ToggleButton Button, int Value)> AddOptions(string title, (string Label, int Value)[] options, Func<int> get, Action<int> set, int secondRowFrom = -1)
    {
        AddTitle(title);
        var panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
        var host = new StackPanel();
        var buttons = new List<(Primitives.ToggleButton Button, int Value)>();
        int index = 0;
        foreach (var (label, value) in options)
        {
            // index++ compares before incrementing, so secondRowFrom 3 puts options 0–2 in the
            // first row and the rest in the second.
            if (index++ == secondRowFrom)
            {
                host.Children.Add(panel);
                panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            }
            var button = new Primitives.ToggleButton
            {
                Content = label,
                Margin = new Thickness(0, 0, 8, 8),
                MinWidth = 52,
                IsChecked = get() == value,
            };
            if (_style("SweepOptionButtonStyle") is { } style) { button.Style = style; }
            button.Click += (_, _) =>
            {
                set(value);
                foreach (var candidate in buttons) { candidate.Button.IsChecked = candidate.Value == value; }
                if (!_loading) { SettingsChanged?.Invoke(); }
            };
            buttons.Add((button, value));
            panel.Children.Add(button);
        }
        if (secondRowFrom >= 0)
        {
            host.Children.Add(panel);
            _settingsPanel.Children.Add(host);
        }
        else
        {
            _settingsPanel.Children.Add(panel);
        }
        return buttons;
    }

    /// <summary>
    /// Applies the current minimum to the speed slider and its label, and raises LegTenths to the
    /// minimum when it is lower. Example: a minimum of 10 gives slider minimum 2 and label "1.0 s",
    /// and LegTenths 5 becomes 10.
    /// </summary>
    private void ApplySpeedRange()
    {
        if (_speedSlider is null) { return; }
        int min = SpeedMinTenths();
        // Raising Minimum makes WPF coerce a lower Value upward, which can fire the slider's
        // ValueChanged handler and store position × 5 in LegTenths.
        _speedSlider.Minimum = min / 5;
        if (_speedMinLabel is not null) { _speedMinLabel.Text = $"{min / 10.0:0.0} s"; }
        if (Settings.LegTenths < min)
        {
            Settings.LegTenths = min;
            _speedSlider.Value = min / 5.0;
        }
    }

    /// <summary>
    /// Leg speed slider in half-second steps, up to position 10 (5.0 s). LegTenths is raised to the
    /// minimum before the handler is attached, so the build neither writes back nor raises
    /// SettingsChanged. After that, each step stores position × 5.
    /// </summary>
    private void AddSpeed()
    {
        AddTitle("Speed");
        var readout = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        void Refresh() => readout.Text = $"{Settings.LegTenths / 10.0:0.0} s";
        var slider = new Slider
        {
            Minimum = SpeedMinTenths() / 5, Maximum = 10,
            TickFrequency = 1, IsSnapToTickEnabled = true,
            TickPlacement = Primitives.TickPlacement.BottomRight,
            Value = Settings.LegTenths / 5.0,
            Margin = new Thickness(0, 4, 0, 4),
        };
        // Example: LegTenths 3 with a minimum of 5 becomes 5, and the slider sits at 1.0.
        Settings.LegTenths = Math.Max(Settings.LegTenths, SpeedMinTenths());
        slider.Value = Settings.LegTenths / 5.0;
        Refresh();
        _speedSlider = slider;
        slider.ValueChanged += (_, e) =>
        {
            Settings.LegTenths = (int)Math.Round(e.NewValue) * 5;
            Refresh();
            if (!_loading) { SettingsChanged?.Invoke(); }
        };
        _settingsPanel.Children.Add(readout);
        _settingsPanel.Children.Add(slider);
        var labels = new DockPanel();
        labels.Children.Add(new TextBlock
        {
            Text = "5.0 s",
            Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)),
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Right,
        });
        _speedMinLabel = new TextBlock
        {
            Text = $"{SpeedMinTenths() / 10.0:0.0} s",
            Foreground = new SolidColorBrush(Color.FromRgb(154, 164, 184)),
            FontSize = 11,
        };
        // The minimum label is inserted at index 0 so it sits on the left. The maximum label, now
        // at index 1, is docked right.
        labels.Children.Insert(0, _speedMinLabel);
        DockPanel.SetDock(labels.Children[1], Dock.Right);
        _settingsPanel.Children.Add(labels);
    }
}
