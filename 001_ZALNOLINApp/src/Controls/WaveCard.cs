/*
 * Builds, entirely in code, a card that edits two paired wave actions, one per tab, and shows the
 * total wave time. Each tab's toggles and fireworks slider write straight into that tab's
 * WaveAction in _actions and then call RefreshStates, which redraws every toggle from both models,
 * applies the cross-action enable rules and updates the time. Load resets the actions from a
 * config or from defaults, and BuildConfig hands back clones, so the host and the card never share
 * action objects. Preview, apply and cancel clicks are only raised as events for the host to
 * handle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Controls;

public sealed class WaveCard : Border
{
    /// <summary>
    /// Resolves a named style; a null result leaves the control with its default look.
    /// </summary>
    private readonly Func<string, System.Windows.Style?> _style;
    /// <summary>
    /// The two edited actions, indexed 0 and 1 like every per-action array below; Load replaces
    /// both entries.
    /// </summary>
    private readonly WaveAction[] _actions = [new(), new()];
    private readonly StackPanel[] _panels = new StackPanel[2];
    /// <summary>
    /// Toggle lookups per action, keyed by module number or option value, so RefreshStates can set
    /// each button from the model.
    /// </summary>
    private readonly Dictionary<int, ToggleButton>[] _individual =
        [new(), new()];
    private readonly Dictionary<string, ToggleButton>[] _groups = [new(), new()];
    private readonly Dictionary<string, ToggleButton>[] _directions =
        [new(), new()];
    private readonly Dictionary<string, ToggleButton>[] _waveActions =
        [new(), new()];
    /// <summary>
    /// Both sliders always carry the same value, because OnFireworksChanged and Load copy it to
    /// both.
    /// </summary>
    private readonly Slider[] _fireworksSliders = new Slider[2];
    private readonly TextBlock[] _fireworksLabels = new TextBlock[2];
    private readonly ToggleButton[] _tabs = new ToggleButton[2];
    private readonly Button _preview;
    private readonly Button _apply;
    private readonly Button _cancel;
    private readonly TextBlock _applyText;

    private Run _timeValue = new();
    /// <summary>
    /// Set while code moves the sliders, so OnFireworksChanged ignores the ValueChanged events this
    /// causes.
    /// </summary>
    private bool _refreshing;
    private int _tab;
    /// <summary>
    /// Span in seconds from SetTotalTime, clamped to at least 0.1; the displayed total adds wave
    /// time on top of it.
    /// </summary>
    private double _baseSeconds = 0.1;
    /// <summary>
    /// When set and a wave is still chosen, ExtraSecondAlreadyInSpan takes one second off both the
    /// timer and the shown total.
    /// </summary>
    private bool _editingHadWave;

    /// <summary>
    /// Path data parsed by Geometry.Parse in MakeButton: a filled triangle and two stroked line
    /// icons.
    /// </summary>
    private const string PlayIcon = "M7,4 L20,12 L7,20 Z";
    private const string CheckIcon = "M4,13 L9.5,18.5 L20,6";
    private const string CrossIcon = "M5,5 L19,19 M19,5 L5,19";

    /// <summary>
    /// Raised with no arguments; the card does nothing else on these clicks.
    /// </summary>
    public event Action? PreviewClicked;
    public event Action? ApplyClicked;
    public event Action? CancelClicked;

    public WaveCard(Func<string, System.Windows.Style?> styleLookup)
    {
        _style = styleLookup;
        Background = new SolidColorBrush(Color.FromRgb(22, 27, 39));
        BorderBrush = new SolidColorBrush(Color.FromRgb(42, 50, 68));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Margin = new Thickness(8, 8, 8, 15);
        // Starts collapsed; the card never changes its own visibility.
        Visibility = Visibility.Collapsed;

        var root = new DockPanel();
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(43, 43, 43)),
            CornerRadius = new CornerRadius(8, 8, 0, 0),
        };
        var headerBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 10, 12, 10),
        };
        headerBar.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/ZALNOLIN.App;component/Assets/wave.png")),
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center,
        });
        headerBar.Children.Add(new TextBlock
        {
            Text = "Wave Builder",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Child = headerBar;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var body = new StackPanel { Margin = new Thickness(12) };
        _timeValue = new Run("0:00.0") { FontWeight = FontWeights.Bold, Foreground = Brushes.White };
        var time = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 16,
            Margin = new Thickness(0, 4, 0, 0),
        };
        time.Inlines.Add(new Run("Total Wave Time: ")
        {
            Foreground = new SolidColorBrush(Color.FromRgb(221, 226, 234)),
        });
        time.Inlines.Add(_timeValue);
        body.Children.Add(time);

        var actionBar = new UniformGrid
        {
            Columns = 2,
            Margin = new Thickness(0, 12, 0, 0),
        };
        for (var index = 0; index < 2; index++)
        {
            var tab = new ToggleButton
            {
                Content = $"Action {index + 1}",
                Margin = new Thickness(index == 0 ? 0 : 4, 0, index == 0 ? 4 : 0, 0),
                Padding = new Thickness(8),
                FontWeight = FontWeights.Bold,
            };
            // Copy of the loop variable, because a for-loop variable is shared by every iteration
            // and the lambda would otherwise see 2.
            var chosenIndex = index;
            if (styleLookup("SweepOptionButtonStyle") is { } optionStyle)
                tab.Style = optionStyle;
            // ChooseTab resets IsChecked on both tabs, so clicking the already checked tab leaves
            // it checked instead of unchecking it.
            tab.Click += (_, _) => ChooseTab(chosenIndex);
            _tabs[index] = tab;
            actionBar.Children.Add(tab);
        }
        body.Children.Add(actionBar);

        var contentHost = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
        for (var index = 0; index < 2; index++)
        {
            // Building the panels also fills the sliders, labels and toggle dictionaries that Load
            // and RefreshStates use.
            _panels[index] = BuildActionPanel(index);
            contentHost.Children.Add(_panels[index]);
        }
        body.Children.Add(contentHost);

        _preview = MakeButton("Preview", PlayIcon, true,
            (_, _) => PreviewClicked?.Invoke(), out _);
        _apply = MakeButton("Add Wave", CheckIcon, false,
            (_, _) => ApplyClicked?.Invoke(), out _applyText);
        _cancel = MakeButton("Cancel", CrossIcon, false,
            (_, _) => CancelClicked?.Invoke(), out _);

        _preview.Margin = new Thickness(0, 30, 0, 8);
        body.Children.Add(_preview);

        var footer = new UniformGrid { Columns = 2 };
        _apply.Margin = new Thickness(0, 0, 4, 0);
        _cancel.Margin = new Thickness(4, 0, 0, 0);
        footer.Children.Add(_apply);
        footer.Children.Add(_cancel);
        body.Children.Add(footer);

        root.Children.Add(body);
        Child = root;
        // Runs last because it needs the sliders and panels built above; it starts with two blank
        // actions.
        Load(null, false);
    }

    public void Load(WaveConfig? existing, bool editing)
    {
        // Clones, so edits in the card do not change the passed config; BuildConfig returns new
        // copies.
        _actions[0] = existing?.Action1.Clone() ?? new WaveAction();
        _actions[1] = existing?.Action2.Clone() ?? new WaveAction();
        _applyText.Text = editing ? "Apply Changes" : "Add Wave";
        // Decided once, from the loaded actions, and not updated as the user edits.
        _editingHadWave = editing && (_actions[0].Action == "wave" || _actions[1].Action == "wave");
        // Sliders count tenths of a second, and both take the larger pulse: 0.3 and 0.5 give 5.
        var units = Math.Round(Math.Max(_actions[0].Pulsate, _actions[1].Pulsate) * 10);
        // Guarded so moving the sliders does not run OnFireworksChanged, which would overwrite
        // both Pulsate values and turn all-off into wave.
        _refreshing = true;
        _fireworksSliders[0].Value = units;
        _fireworksSliders[1].Value = units;
        _refreshing = false;
        // Shows the first action and refreshes every toggle from the loaded models.
        ChooseTab(0);
    }

    /// <summary>
    /// A tenth of a second per column, at least one column, less the extra second when it applies,
    /// never below 0.1: 12 columns give 1.2, or 0.2 with the extra second; 5 columns with it give
    /// -0.5, raised to 0.1.
    /// </summary>
    public WaveConfig BuildConfig(int columns) => new()
    {
        Action1 = _actions[0].Clone(),
        Action2 = _actions[1].Clone(),
        Timer = Math.Max(0.1, Math.Max(1, columns) * 0.1 - ExtraSecondAlreadyInSpan),
    };

    /// <summary>
    /// One only when the loaded config had a wave and either action is still a wave.
    /// </summary>
    private double ExtraSecondAlreadyInSpan =>
        _editingHadWave && _actions.Any(x => x.Action == "wave") ? 1 : 0;

    public void SetPreviewEnabled(bool enabled) => _preview.IsEnabled = enabled;

    public void SetTotalTime(double seconds)
    {
        // Zero, negative or tiny spans show as 0.1.
        _baseSeconds = Math.Max(0.1, seconds);
        ShowTotalTime();
    }

    private void ShowTotalTime()
    {
        // Base 2.5 with a newly chosen wave gives 3.5, shown as 0:03.5; when editing a config that
        // had a wave, the added and the subtracted second cancel and 2.5 shows.
        var triggers = _actions.Any(x => x.Action == "wave");
        var total = _baseSeconds + (triggers ? 1 : 0) - ExtraSecondAlreadyInSpan;
        var minutes = (int)(total / 60);
        // Whole minutes, then the remaining seconds padded to two digits and one decimal: 75.3
        // shows as 1:15.3.
        _timeValue.Text = $"{minutes}:{total - minutes * 60:00.0}";
    }

    private Button MakeButton(string text, string iconData, bool filled,
        RoutedEventHandler click, out TextBlock label)
    {
        // Filled icons get a thin outline and white fill, open ones a thicker stroke with rounded
        // caps and joins.
        var icon = new Path
        {
            Data = Geometry.Parse(iconData),
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            Stroke = Brushes.White,
            StrokeThickness = filled ? 1 : 2.2,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = filled ? Brushes.White : null,
        };
        label = new TextBlock
        {
            Text = text,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        content.Children.Add(icon);
        content.Children.Add(label);

        var button = new Button
        {
            Content = content,
            Padding = new Thickness(8, 7, 8, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Keeps the default button look when the style is not found.
        if (_style("SweepCloseButtonStyle") is { } style)
            button.Style = style;
        button.Click += click;
        return button;
    }

    private void AddTitle(StackPanel panel, string text)
    {
        panel.Children.Add(new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 6),
        });
    }

    private ToggleButton MakeOption(string label, double minWidth, Thickness margin)
    {
        var button = new ToggleButton
        {
            Content = label,
            Margin = margin,
            MinWidth = minWidth,
        };
        if (_style("SweepOptionButtonStyle") is { } style)
            button.Style = style;
        return button;
    }

    /// <summary>
    /// a is captured by every handler in the panel, so each panel edits only _actions[a], while
    /// RefreshStates redraws both panels.
    /// </summary>
    private StackPanel BuildActionPanel(int a)
    {
        var panel = new StackPanel();

        AddTitle(panel, "Individual Module");
        var individual = new UniformGrid { Columns = 7 };
        for (var module = 1; module <= 7; module++)
        {
            // Copied for the same reason as the tab index: the for-loop variable is shared by all
            // handlers.
            var moduleNumber = module;
            var button = MakeOption(module.ToString(), 0, new Thickness(0, 0, 4, 4));
            button.Click += (_, _) =>
            {
                // Remove fails only when the module is absent, so this one step toggles
                // membership.
                if (!_actions[a].Individual.Remove(moduleNumber))
                    _actions[a].Individual.Add(moduleNumber);
                RefreshStates();
            };
            _individual[a][module] = button;
            individual.Children.Add(button);
        }
        panel.Children.Add(individual);

        AddTitle(panel, "Group");
        var groups = new WrapPanel();
        foreach (var (value, label) in GroupOptions)
        {
            var groupValue = value;
            var button = MakeOption(label, 0, new Thickness(0, 0, 6, 6));
            button.Click += (_, _) =>
            {
                // Clicking the chosen group clears it; any other replaces it, since an action
                // holds one group.
                _actions[a].Group = _actions[a].Group == groupValue ? null : groupValue;
                RefreshStates();
            };
            _groups[a][value] = button;
            groups.Children.Add(button);
        }
        panel.Children.Add(groups);

        AddTitle(panel, "Direction");
        var directions = new WrapPanel();
        foreach (var (value, label) in DirectionOptions)
        {
            var directionValue = value;
            var button = MakeOption(label, 0, new Thickness(0, 0, 6, 6));
            button.Click += (_, _) =>
            {
                // Clicking the chosen direction falls back to none, and choosing none directly
                // gives the same result.
                _actions[a].Direction = _actions[a].Direction == directionValue
                    ? "none"
                    : directionValue;
                // With no direction the action is forced to all-on, replacing any chosen effect.
                if (_actions[a].Direction == "none")
                    _actions[a].Action = "all-on";
                RefreshStates();
            };
            _directions[a][value] = button;
            directions.Children.Add(button);
        }
        panel.Children.Add(directions);

        AddTitle(panel, "Wave Action");
        var waveActions = new WrapPanel();
        foreach (var (value, label) in ActionOptions)
        {
            var actionValue = value;
            var button = MakeOption(label, 0, new Thickness(0, 0, 6, 6));
            button.Click += (_, _) =>
            {
                // Toggles like the group: clicking the current effect clears it to null.
                _actions[a].Action = _actions[a].Action == actionValue ? null : actionValue;
                RefreshStates();
            };
            _waveActions[a][value] = button;
            waveActions.Children.Add(button);
        }
        panel.Children.Add(waveActions);

        AddTitle(panel, "Fireworks");
        // The negative top margin lifts the value label onto the Fireworks title row,
        // right-aligned.
        var fireworksLabel = new TextBlock
        {
            Text = "0.0 s",
            Foreground = Brushes.White,
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, -22, 0, 0),
        };
        _fireworksLabels[a] = fireworksLabel;
        // Each tick is a tenth of a second, so the range is 0 to 1.0 s.
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 10,
            TickFrequency = 1,
            IsSnapToTickEnabled = true,
            TickPlacement = TickPlacement.BottomRight,
            Margin = new Thickness(0, 4, 0, 4),
        };
        slider.ValueChanged += (_, _) => OnFireworksChanged(a);
        _fireworksSliders[a] = slider;
        panel.Children.Add(fireworksLabel);
        panel.Children.Add(slider);

        return panel;
    }

    private void ChooseTab(int index)
    {
        _tab = index;
        for (var item = 0; item < 2; item++)
        {
            _tabs[item].IsChecked = item == index;
            _panels[item].Visibility = item == index
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        RefreshStates();
    }

    private void OnFireworksChanged(int a)
    {
        // Skips events raised by its own or Load's slider updates, which would otherwise bounce
        // between the two sliders.
        if (_refreshing)
            return;
        var value = _fireworksSliders[a].Value;
        // A one-tenth pulse is not allowed; landing on tick 1 jumps to 2, so the pulse is 0 or 0.2
        // to 1.0 s.
        if (value == 1) value = 2;
        _refreshing = true;
        _fireworksSliders[0].Value = value;
        _fireworksSliders[1].Value = value;
        _refreshing = false;

        var seconds = value * 0.1;
        // The pulse is shared: both actions get the same seconds whichever slider moved.
        foreach (var actions in _actions)
        {
            actions.Pulsate = seconds;
            // All-off is not kept with a pulse and becomes wave; RefreshStates then disables the
            // Off button.
            if (seconds > 0 && actions.Action == "all-off")
                actions.Action = "wave";
        }
        RefreshStates();
    }

    private void RefreshStates()
    {
        // Does nothing until both panels exist.
        if (_fireworksSliders[1] is null)
            return;

        // Individual modules and groups exclude each other across both actions: any module on
        // either action disables every group button, and any group disables every module button.
        var anyIndividual = _actions.Any(x => x.Individual.Count > 0);
        var anyGroup = _actions.Any(x => x.Group is not null);
        for (var a = 0; a < 2; a++)
        {
            var actions = _actions[a];
            foreach (var (module, button) in _individual[a])
                Set(button, !anyGroup, actions.Individual.Contains(module));

            // This action's group disables the related groups listed in GroupFamilyDisables; a
            // group absent from the table disables none.
            var disabled = actions.Group is not null &&
                GroupFamilyDisables.TryGetValue(actions.Group, out var values)
                ? values
                : Array.Empty<string>();
            foreach (var (value, button) in _groups[a])
                Set(button, !anyIndividual && !disabled.Contains(value), actions.Group == value);
            // Direction buttons are always enabled.
            foreach (var (value, button) in _directions[a])
                Set(button, true, actions.Direction == value);

            // Off is disabled on both panels while a pulse is set.
            var anyPulsate = _fireworksSliders[0].Value > 0;
            foreach (var (value, button) in _waveActions[a])
                Set(button, value != "all-off" || !anyPulsate, actions.Action == value);

            // Shows this action's Pulsate in seconds with one decimal.
            _fireworksLabels[a].Text = $"{actions.Pulsate:F1} s";
        }
        ShowTotalTime();
    }

    /// <summary>
    /// Forcing IsChecked from the model undoes the toggle a ToggleButton makes on its own click, so
    /// a button is checked only when the model holds its value.
    /// </summary>
    private static void Set(ToggleButton button, bool enabled, bool isChecked)
    {
        button.IsEnabled = enabled;
        button.Opacity = enabled ? 1 : 0.35;
        button.IsChecked = isChecked;
    }

    /// <summary>
    /// For each selected group, the groups that become unavailable on the same action: odd blocks
    /// all, all-a, all-b, left and right but leaves even, which a click then puts in its place.
    /// </summary>
    private static readonly Dictionary<string, string[]> GroupFamilyDisables = new()
    {
        ["all"] = ["all-a", "all-b", "odd", "even", "left", "right"],
        ["all-a"] = ["odd", "even", "left", "right"],
        ["all-b"] = ["odd", "even", "left", "right"],
        ["odd"] = ["all", "all-a", "all-b", "left", "right"],
        ["even"] = ["all", "all-a", "all-b", "left", "right"],
        ["left"] = ["all", "all-a", "all-b", "odd", "even"],
        ["right"] = ["all", "all-a", "all-b", "odd", "even"],
    };
    /// <summary>
    /// Value is what WaveAction stores and the dictionary key; Label is the button text.
    /// </summary>
    private static readonly (string Value, string Label)[] GroupOptions =
    [
        ("all", "All"), ("all-a", "All (A)"), ("all-b", "All (B)"), ("odd", "Odd"),
        ("even", "Even"), ("left", "Left"), ("right", "Right"),
    ];
    private static readonly (string Value, string Label)[] DirectionOptions =
    [
        ("none", "None"), ("ltr", "Left to Right"), ("rtl", "Right to Left"),
        ("both", "Both Directions"),
    ];
    private static readonly (string Value, string Label)[] ActionOptions =
    [
        ("all-on", "On"), ("all-off", "Off"), ("wave", "Wave"),
        ("wave-hold", "Wave On"), ("wave-remove", "Wave Off"), ("singular", "Singular"),
    ];
}
