/*
 * Builds the card's whole WPF layout in code and keeps one working block, `_block`, that every
 * option button edits in place before calling Pushed. Pushed runs RefreshStates, which clamps or
 * clears the block's fields to fit the chosen effect, shows or hides sections, and resyncs every
 * toggle's checked and enabled state. It then raises SettingsChanged. Load starts a new block or
 * takes one for editing, and BuildBlock returns a corrected copy stamped with an Id, layer and
 * column span. The host reacts to the Preview, Apply, Delete and Cancel events and calls back
 * through SetTotalTime, SetMessage and the enable setters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Controls;

/// <summary>
/// Wave Builder. It builds one block of a Layer on the timeline.
/// </summary>
public sealed class Wave2Card : Border
{
    /// <summary>
    /// Looks up a named WPF style from the host. A null result leaves a button with its default
    /// look.
    /// </summary>
    private readonly Func<string, Style?> _style;
    private readonly ToggleButton _all;
    private readonly ToggleButton _range;
    private readonly StackPanel _rangeSection;
    private readonly Slider _widthSlider;
    private readonly Slider _positionSlider;
    private readonly TextBlock _widthText;
    private readonly TextBlock _positionText;
    private readonly StackPanel _styleSection;
    private readonly StackPanel _sizeSection;
    private readonly StackPanel _speedSection;
    private readonly StackPanel _buildSection;
    private readonly StackPanel _popSection;
    private readonly StackPanel _protectionSection;
    private readonly StackPanel _skipSection;
    private readonly ToggleButton _fillTime;
    private readonly ToggleButton _once;
    private readonly ToggleButton _loop;
    private readonly TextBlock _sizeTitle;
    private readonly TextBlock _title;
    private readonly TextBlock _timeText;
    private readonly TextBlock _message;
    private readonly Button _preview;
    private readonly Button _apply;
    private readonly Button _delete;
    private readonly Button _cancel;
    private readonly TextBlock _applyText;
    /// <summary>
    /// True while RefreshStates writes slider values, so the slider ValueChanged handlers ignore
    /// those writes instead of re-entering Pushed.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Id of the block being edited, or null when the card is adding a new block. BuildBlock reuses
    /// it so edits replace the same block.
    /// </summary>
    private Guid? _editingId;

    /// <summary>
    /// Each of these events fires straight from its button's Click. SettingsChanged fires after
    /// every option change, once RefreshStates has corrected the block.
    /// </summary>
    public event Action? PreviewClicked;
    public event Action? ApplyClicked;
    public event Action? DeleteClicked;
    public event Action? CancelClicked;
    public event Action? SettingsChanged;

    /// <summary>
    /// Indexed by module number 1 to 7. The constructor fills only those indices, so slot 0 stays
    /// null.
    /// </summary>
    private readonly ToggleButton[] _modules = new ToggleButton[8];
    /// <summary>
    /// One cell per valve, 0-based. RefreshStates paints the cells inside the range green and the
    /// rest white.
    /// </summary>
    private readonly Border[] _valveCells = new Border[50];
    /// <summary>
    /// Twice the range centre, kept as an integer: 2 * start + width - 1. The default start 23 and
    /// width 3 give 48, which is centre index 24 (valve 25). Width changes resize around this
    /// centre.
    /// </summary>
    private int _rangeCentre2 = 2 * 23 + 3 - 1;
    private readonly Dictionary<Wave2Effect, ToggleButton> _effects = new();
    private readonly Dictionary<Wave2Style, ToggleButton> _styles = new();
    private readonly Dictionary<Wave2Build, ToggleButton> _builds = new();
    private readonly Dictionary<Wave2Protection, ToggleButton> _protections = new();
    private readonly Dictionary<Wave2Direction, ToggleButton> _directions = new();
    private readonly Dictionary<int, ToggleButton> _spacings = new();
    private readonly Dictionary<int, ToggleButton> _sizes = new();
    private readonly Dictionary<int, ToggleButton> _speeds = new();
    private readonly Dictionary<int, ToggleButton> _pops = new();
    /// <summary>
    /// Placeholder until the Load call at the end of the constructor replaces it.
    /// </summary>
    private Wave2Block _block = Wave2Block.Default(Wave2Effect.LeftToRight, 1, 0, 0);
    /// <summary>
    /// Always kept in 1 to 3 by Load and SetLayer.
    /// </summary>
    private int _layer = 1;

    /// <summary>
    /// The card starts collapsed, so the host has to make it visible.
    /// </summary>
    public Wave2Card(Func<string, Style?> styleLookup)
    {
        _style = styleLookup;
        Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x27));
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x32, 0x44));
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(8);
        Margin = new Thickness(8, 8, 8, 15);
        Visibility = Visibility.Collapsed;

        var root = new DockPanel();
        var header = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B)),
            CornerRadius = new CornerRadius(8, 8, 0, 0)
        };
        var headerRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 10, 12, 10) };
        headerRow.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/ZALNOLIN.App;component/Assets/wave.png", UriKind.Absolute)),
            Width = 22,
            Height = 22,
            VerticalAlignment = VerticalAlignment.Center
        });
        _title = new TextBlock
        {
            Text = "Wave Builder - Layer 1",
            Foreground = Brushes.White,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        headerRow.Children.Add(_title);
        header.Child = headerRow;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var body = new StackPanel { Margin = new Thickness(12) };

        _timeText = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 16,
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Brushes.White
        };
        body.Children.Add(_timeText);

        AddTitle(body, "Modules");
        var moduleGrid = new UniformGrid { Columns = 9 };
        // Captures the loop variable in `module`, so each click handler sees its own module
        // number.
        for (var m = 1; m <= 7; m++)
        {
            var module = m;
            var button = MakeOption(m.ToString(), new Thickness(0, 0, 4, 4));
            button.Click += (_, _) =>
            {
                // Leaving range mode resets to all modules first, so the toggle below starts from
                // "all".
                if (_block.IsRange)
                {
                    _block.RangeWidth = 0;
                    _block.RangeStart = 0;
                    _block.ModuleMask = 127;
                }
                // From "all" (127), a click selects just that module. Otherwise it XOR-toggles the
                // module's mask in or out of the current selection.
                _block.ModuleMask = _block.ModuleMask == 127
                    ? Wave2Geometry.MaskOf(module)
                    : _block.ModuleMask ^ Wave2Geometry.MaskOf(module);
                // Toggling off the last selected module would leave the mask empty, so that module
                // stays selected. For example, with only module 3 selected, clicking 3 keeps mask
                // MaskOf(3).
                if (_block.ModuleMask == 0) _block.ModuleMask = Wave2Geometry.MaskOf(module);
                // A ToggleButton flips its own IsChecked on click. Pushed runs RefreshStates,
                // which sets it back to what the block says.
                Pushed();
            };
            _modules[m] = button;
            moduleGrid.Children.Add(button);
        }
        _all = MakeOption("All", new Thickness(0, 0, 0, 4));
        _all.Click += (_, _) =>
        {
            _block.ModuleMask = 127;
            _block.RangeWidth = 0;
            _block.RangeStart = 0;
            Pushed();
        };
        moduleGrid.Children.Add(_all);
        _range = MakeOption("", new Thickness(0, 0, 4, 4));
        _range.Content = new Image
        {
            Source = new BitmapImage(new Uri("pack://application:,,,/ZALNOLIN.App;component/Assets/range.png", UriKind.Absolute)),
            Width = 28, Height = 18, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center
        };
        _range.ToolTip = "Range: a run of consecutive valves";
        _range.Click += (_, _) =>
        {
            // Clicking Range while already in range mode changes nothing. Pushed is still called
            // so RefreshStates undoes the button's own unchecking.
            if (_block.IsRange) { Pushed(); return; }
            // Range mode disables Firework, so a firework block switches to the Right effect on
            // entry.
            if (Wave2EffectTraits.IsFirework(_block.Effect)) _block.Effect = Wave2Effect.LeftToRight;
            _block.ModuleMask = 127;
            // Entry defaults: width 3 at start 23, which is valves 24 to 26, with the centre
            // recorded to match.
            _block.RangeWidth = 3;
            _block.RangeStart = 23;
            _rangeCentre2 = 2 * _block.RangeStart + _block.RangeWidth - 1;
            // Module build is not offered in range mode, so it falls back to Group.
            if (_block.Build == Wave2Build.Module) _block.Build = Wave2Build.Group;
            Pushed();
        };
        // Range goes first in the grid, so the nine columns read Range, 1 to 7, All in one row.
        moduleGrid.Children.Insert(0, _range);
        // Removes minimum width and side padding so all nine buttons fit one row, whatever the
        // looked-up style sets.
        foreach (var child in moduleGrid.Children.OfType<ToggleButton>())
        {
            child.MinWidth = 0;
            child.Padding = new Thickness(0, child.Padding.Top, 0, child.Padding.Bottom);
            child.Margin = new Thickness(0, 0, 5, 4);
        }
        body.Children.Add(moduleGrid);

        _rangeSection = new StackPanel { Visibility = Visibility.Collapsed };

        var cells = new UniformGrid { Rows = 1, Columns = 50, Height = 22, Margin = new Thickness(0, 8, 0, 0) };
        for (var i = 0; i < 50; i++)
        {
            var cell = new Border
            {
                Background = Brushes.White,
                Margin = new Thickness(0.5, 0, 0.5, 0),
                CornerRadius = new CornerRadius(1),
                ToolTip = $"Valve {i + 1}"
            };
            _valveCells[i] = cell;
            cells.Children.Add(cell);
        }
        _rangeSection.Children.Add(cells);

        var ends = new DockPanel { Margin = new Thickness(0, 2, 0, 0) };
        ends.Children.Add(new TextBlock { Text = "1", Foreground = Brushes.Gray, FontSize = 10 });
        var last = new TextBlock { Text = "50", Foreground = Brushes.Gray, FontSize = 10, HorizontalAlignment = HorizontalAlignment.Right };
        DockPanel.SetDock(last, Dock.Right);
        // "50" is docked right and inserted first, so "1", the last child, fills the remaining
        // space on the left.
        ends.Children.Insert(0, last);
        _rangeSection.Children.Add(ends);

        var sliders = new UniformGrid { Columns = 2 };
        var widthPanel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var positionPanel = new StackPanel { Margin = new Thickness(8, 0, 0, 0) };
        sliders.Children.Add(widthPanel);
        sliders.Children.Add(positionPanel);
        _rangeSection.Children.Add(sliders);

        AddTitle(widthPanel, "Width");
        _widthText = new TextBlock { Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
        widthPanel.Children.Add(_widthText);
        // Width limits match the 3 to 25 clamp in RefreshStates.
        _widthSlider = new Slider { Minimum = 3, Maximum = 25, SmallChange = 1, LargeChange = 2, TickFrequency = 1, IsSnapToTickEnabled = true, Value = 3 };
        _widthSlider.ValueChanged += (_, _) =>
        {
            // Skips programmatic updates and any change while not in range mode.
            if (_refreshing || !_block.IsRange) return;
            var width = (int)Math.Round(_widthSlider.Value);
            if (width == _block.RangeWidth) return;
            // Keeps the centre where it is. With centre2 48, width 5 gives (48 - 4) / 2 = 22, so
            // valves 23 to 27. Width 4 gives 45 / 2 = 22 by integer division, so an even width
            // sits half a valve to the left of centre.
            var start = (_rangeCentre2 - (width - 1)) / 2;
            _block.RangeWidth = width;
            // The clamp keeps the range on the 50 valves. At centre2 96 (start 47, width 3), width
            // 5 computes 46, which is clamped to 45 (valves 46 to 50).
            _block.RangeStart = Math.Clamp(start, 0, 50 - width);
            Pushed();
        };
        widthPanel.Children.Add(_widthSlider);

        AddTitle(positionPanel, "Position");
        _positionText = new TextBlock { Foreground = Brushes.White, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right };
        positionPanel.Children.Add(_positionText);
        // The maximum of 47 suits width 3. RefreshStates resets it to 50 - width on each refresh.
        _positionSlider = new Slider { Minimum = 0, Maximum = 47, SmallChange = 1, LargeChange = 5, TickFrequency = 1, IsSnapToTickEnabled = true };
        _positionSlider.ValueChanged += (_, _) =>
        {
            if (_refreshing || !_block.IsRange) return;
            // Clamped again in case the maximum has not caught up with a new width.
            var start = Math.Clamp((int)Math.Round(_positionSlider.Value), 0, 50 - _block.RangeWidth);
            if (start == _block.RangeStart) return;
            _block.RangeStart = start;
            // Stores the new centre so the next width change grows around the moved range.
            _rangeCentre2 = 2 * start + _block.RangeWidth - 1;
            Pushed();
        };
        positionPanel.Children.Add(_positionSlider);
        body.Children.Add(_rangeSection);

        AddTitle(body, "Effect");
        var effectGrid = new WrapPanel();
        foreach (var (effect, label) in EffectOptions)
        {
            var value = effect;
            var button = MakeOption(label, new Thickness(0, 0, 6, 6));
            // Firework and Skip get bitmap icons. Effects with an EffectIcons entry get a vector
            // path. On and Off have neither and keep their text label.
            if (effect == Wave2Effect.Firework || effect == Wave2Effect.Skip)
            {
                button.Content = new Image
                {
                    Source = new BitmapImage(new Uri($"pack://application:,,,/ZALNOLIN.App;component/Assets/{(effect == Wave2Effect.Skip ? "skip" : "firework")}.png", UriKind.Absolute)),
                    Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Center
                };
                button.ToolTip = label;
                button.MinWidth = 44;
            }
            else if (EffectIcons.TryGetValue(effect, out var icon))
            {
                // Stretch.Fill scales the path data into the 26 by 13 box regardless of the
                // coordinates in the string.
                var path = new Path
                {
                    Data = Geometry.Parse(icon),
                    Stretch = Stretch.Fill,
                    Width = 26,
                    Height = 13,
                    StrokeThickness = 1.8,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The stroke is bound to the button's Foreground, so the icon takes on whatever
                // colour the style gives each state.
                path.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground") { Source = button });
                button.Content = path;
                button.ToolTip = label;
                button.MinWidth = 44;
            }
            // Every effect button ends at the same fixed 50 by 34 size, whichever branch ran
            // above.
            button.MinWidth = 0;
            button.Width = 50;
            button.Height = 34;
            button.Click += (_, _) => ChooseEffect(value);
            _effects[effect] = button;
            effectGrid.Children.Add(button);
        }
        body.Children.Add(effectGrid);

        _styleSection = new StackPanel();
        AddTitle(_styleSection, "Style");
        var styleGrid = new WrapPanel();
        foreach (var (style, label) in new (Wave2Style, string)[]
                 { (Wave2Style.Wave, "Wave"), (Wave2Style.WaveOn, "Wave On"),
                     (Wave2Style.WaveOff, "Wave Off"), (Wave2Style.Singular, "Singular") })
        {
            var value = style;
            var button = MakeOption(label, new Thickness(0, 0, 6, 6));
            button.Click += (_, _) => { _block.Style = value; Pushed(); };
            _styles[style] = button;
            styleGrid.Children.Add(button);
        }
        _styleSection.Children.Add(styleGrid);
        body.Children.Add(_styleSection);

        _sizeSection = new StackPanel();
        // The title is kept so RefreshStates can rename it "Explosions" for Firework.
        _sizeTitle = AddTitle(_sizeSection, "Valves");
        var sizeGrid = new WrapPanel();
        for (var s = 1; s <= 5; s++)
        {
            var size = s;
            var button = MakeOption(size.ToString(), new Thickness(0, 0, 6, 6));
            button.MinWidth = 36;
            // Size and Skip Spacing both write `_block.Size`, and RefreshStates decides which
            // section shows.
            button.Click += (_, _) => { _block.Size = size; Pushed(); };
            _sizes[size] = button;
            sizeGrid.Children.Add(button);
        }
        _sizeSection.Children.Add(sizeGrid);
        body.Children.Add(_sizeSection);

        _speedSection = new StackPanel();
        AddTitle(_speedSection, "Speed (seconds)");
        var speedGrid = new WrapPanel();
        foreach (var tenths in SpeedChoices)
        {
            var value = tenths;
            // SpeedChoices are tenths of a second. 10 shows as "1.0" and 5 as ".5". The
            // ".{tenths}" form only reads right for single-digit values.
            var button = MakeOption(tenths % 10 == 0 ? $"{tenths / 10}.0" : $".{tenths}", new Thickness(0, 0, 6, 6));
            button.MinWidth = 44;
            button.Click += (_, _) => { _block.SpeedTenths = value; Pushed(); };
            _speeds[tenths] = button;
            speedGrid.Children.Add(button);
        }
        _speedSection.Children.Add(speedGrid);
        body.Children.Add(_speedSection);

        _skipSection = new StackPanel();
        AddTitle(_skipSection, "Direction");
        var directionGrid = new WrapPanel();
        foreach (var (direction, label) in new (Wave2Direction, string)[]
                 { (Wave2Direction.Left, "Left"), (Wave2Direction.Right, "Right"), (Wave2Direction.Both, "Both") })
        {
            var value = direction;
            var button = MakeOption(label, new Thickness(0, 0, 6, 6));
            button.MinWidth = 56;
            button.ToolTip = direction switch
            {
                Wave2Direction.Left => "Valve 1 to 50.",
                Wave2Direction.Right => "Valve 50 to 1.",
                _ => "1 to 50 and 50 to 1 at once, crossing in the middle."
            };
            button.Click += (_, _) => { _block.Direction = value; Pushed(); };
            _directions[direction] = button;
            directionGrid.Children.Add(button);
        }
        _skipSection.Children.Add(directionGrid);

        AddTitle(_skipSection, "Skip Spacing");
        var spacingGrid = new WrapPanel();
        for (var spacing = 2; spacing <= 5; spacing++)
        {
            var value = spacing;
            var button = MakeOption(spacing.ToString(), new Thickness(0, 0, 6, 6));
            button.MinWidth = 44;
            button.ToolTip = $"The front moves {spacing} valves at a time.";
            // Skip spacing is stored in Size and clamped to 2 to 5 in RefreshStates.
            button.Click += (_, _) => { _block.Size = value; Pushed(); };
            _spacings[spacing] = button;
            spacingGrid.Children.Add(button);
        }
        _skipSection.Children.Add(spacingGrid);

        AddTitle(_skipSection, "Repeat");
        var repeatGrid = new WrapPanel();
        _fillTime = MakeOption("Fill Time", new Thickness(0, 0, 6, 6));
        _fillTime.ToolTip = "One pass, spread over the selected time.";
        // Fill Time spreads one pass over the time span, so Pop It is cleared.
        _fillTime.Click += (_, _) => { _block.Repeat = Wave2Repeat.FillTime; _block.PopTenths = 0; Pushed(); };
        _once = MakeOption("Once", new Thickness(0, 0, 6, 6));
        _once.ToolTip = "Plays the pattern once; Pop It is the time between steps.";
        // Once and Loop need a step time, so an Off Pop It becomes 5 tenths (0.5 s).
        _once.Click += (_, _) => { _block.Repeat = Wave2Repeat.Once; if (_block.PopTenths == 0) _block.PopTenths = 5; Pushed(); };
        _loop = MakeOption("Loop", new Thickness(0, 0, 6, 6));
        _loop.ToolTip = "Keeps repeating the pattern; Pop It is the time between steps.";
        _loop.Click += (_, _) => { _block.Repeat = Wave2Repeat.Loop; if (_block.PopTenths == 0) _block.PopTenths = 5; Pushed(); };
        repeatGrid.Children.Add(_fillTime);
        repeatGrid.Children.Add(_once);
        repeatGrid.Children.Add(_loop);
        _skipSection.Children.Add(repeatGrid);
        body.Children.Add(_skipSection);

        _buildSection = new StackPanel();
        AddTitle(_buildSection, "Build Type");
        var buildGrid = new WrapPanel();
        foreach (var (build, label) in new (Wave2Build, string)[]
                 { (Wave2Build.Group, "Group"), (Wave2Build.Module, "Module"),
                     (Wave2Build.Odd, "Odd"), (Wave2Build.Even, "Even") })
        {
            var value = build;
            var button = MakeOption(label, new Thickness(0, 0, 6, 6));
            button.Click += (_, _) =>
            {
                // In range mode only Odd and Even are visible. Clicking the selected one again
                // turns it off and returns to Group.
                _block.Build = _block.IsRange && _block.Build == value ? Wave2Build.Group : value;
                Pushed();
            };
            _builds[build] = button;
            buildGrid.Children.Add(button);
        }
        _buildSection.Children.Add(buildGrid);
        body.Children.Add(_buildSection);

        _popSection = new StackPanel();
        AddTitle(_popSection, "Pop It");
        var popGrid = new WrapPanel();
        // Off (0) comes first, followed by the limits' choices.
        foreach (var tenths in new[] { 0 }.Concat(Wave2Limits.PopChoices))
        {
            var value = tenths;
            // Zero reads "Off", whole seconds read like "1.0s", and other values read like "0.5"
            // with no unit.
            var button = MakeOption(tenths == 0 ? "Off" : tenths % 10 == 0 ? $"{tenths / 10}.0s" : $"{tenths / 10.0:0.0}", new Thickness(0, 0, 6, 6));
            button.MinWidth = 44;
            button.ToolTip = tenths == 0 ? "Off: the valves stay on." : $"On for {tenths / 10.0:0.0} s, off for {tenths / 10.0:0.0} s, in a loop.";
            button.Click += (_, _) => { _block.PopTenths = value; Pushed(); };
            _pops[tenths] = button;
            popGrid.Children.Add(button);
        }
        _popSection.Children.Add(popGrid);
        body.Children.Add(_popSection);

        _protectionSection = new StackPanel();
        AddTitle(_protectionSection, "Layer Protection");
        var protectGrid = new WrapPanel();
        foreach (var (protection, label) in new (Wave2Protection, string)[]
                 { (Wave2Protection.Overwrite, "Overwrite"), (Wave2Protection.Retain, "Retain") })
        {
            var value = protection;
            var button = MakeOption(label, new Thickness(0, 0, 6, 6));
            button.ToolTip = protection == Wave2Protection.Overwrite
                ? "Whatever state a valve last received holds."
                : "The valve goes back to what it was before the effect touched it.";
            button.Click += (_, _) => { _block.Protection = value; Pushed(); };
            _protections[protection] = button;
            protectGrid.Children.Add(button);
        }
        _protectionSection.Children.Add(protectGrid);
        body.Children.Add(_protectionSection);

        _message = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x8A, 0x80)),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed
        };
        body.Children.Add(_message);

        _preview = MakeButton("Preview", "M7,4 L20,12 L7,20 Z", filled: true,
            (_, _) => PreviewClicked?.Invoke(), out _);
        _apply = MakeButton("Add Wave", "M4,13 L9.5,18.5 L20,6", filled: false,
            (_, _) => ApplyClicked?.Invoke(), out _applyText);
        _delete = MakeButton("Delete", "M5,7 L19,7 M9,7 L9,4 L15,4 L15,7 M7,7 L8,20 L16,20 L17,7",
            filled: false, (_, _) => DeleteClicked?.Invoke(), out _);
        _cancel = MakeButton("Cancel", "M5,5 L19,19 M19,5 L5,19", filled: false,
            (_, _) => CancelClicked?.Invoke(), out _);

        _preview.Margin = new Thickness(0, 24, 0, 8);
        body.Children.Add(_preview);

        var actions = new UniformGrid { Columns = 2 };
        _apply.Margin = new Thickness(0, 0, 4, 0);
        _cancel.Margin = new Thickness(4, 0, 0, 0);
        actions.Children.Add(_apply);
        actions.Children.Add(_cancel);
        body.Children.Add(actions);
        _delete.Margin = new Thickness(0, 8, 0, 0);
        body.Children.Add(_delete);

        root.Children.Add(body);
        Child = root;

        // Sets the default block and runs the first RefreshStates, so buttons show a selection
        // before the host calls Load.
        Load(null, 1);
    }

    /// <summary>
    /// What to build the block out of. Null starts a new block; an existing one comes back
    /// for editing.
    /// </summary>
    public void Load(Wave2Block? existing, int layer)
    {
        // Layers outside 1 to 3 are clamped, so 0 becomes 1 and 5 becomes 3.
        _layer = Math.Clamp(layer, 1, 3);
        _editingId = existing?.Id;
        // Edits go to what Clone returns, and the Id is kept apart in `_editingId`. A null block
        // starts from the Right effect's defaults.
        _block = existing?.Clone() ?? Wave2Block.Default(Wave2Effect.LeftToRight, _layer, 0, 0);
        // Forces the block onto the clamped layer, even if the passed block named another.
        _block.Layer = _layer;
        _rangeCentre2 = 2 * _block.RangeStart + _block.RangeWidth - 1;
        _applyText.Text = existing == null ? "Add Wave" : "Apply Changes";
        // Delete only makes sense for an existing block, so it is hidden when adding.
        _delete.Visibility = existing == null ? Visibility.Collapsed : Visibility.Visible;
        _title.Text = $"Wave Builder - Layer {_layer}";
        // Clears any message left from the previous block before the refresh.
        SetMessage(null);
        RefreshStates();
    }

    /// <summary>
    /// Moves the current block to another layer without reloading or refreshing. The editing Id and
    /// settings stay as they are.
    /// </summary>
    public void SetLayer(int layer)
    {
        _layer = Math.Clamp(layer, 1, 3);
        _block.Layer = _layer;
        _title.Text = $"Wave Builder - Layer {_layer}";
    }

    public Guid? EditingId => _editingId;

    /// <summary>The finished block, with corrections any card shows when it is built.</summary>
    public Wave2Block BuildBlock(int startCol, int endCol)
    {
        // Works on a clone, so the corrections below never change `_block` and the card's current
        // selections stay as they are.
        var block = _block.Clone();
        // An edited block keeps its Id. A new block gets a fresh Guid on each call, so calling
        // twice while adding gives two different Ids.
        block.Id = _editingId ?? Guid.NewGuid();
        block.Layer = _layer;
        block.StartCol = startCol;
        block.EndCol = endCol;
        // Range blocks always cover all modules, use Overwrite and never use Module build. The
        // start is clamped so start + width stays within 50.
        if (block.IsRange)
        {
            block.ModuleMask = 127;
            if (block.Build == Wave2Build.Module) block.Build = Wave2Build.Group;
            block.Protection = Wave2Protection.Overwrite;
            block.RangeStart = Math.Clamp(block.RangeStart, 0, 50 - block.RangeWidth);
        }
        else
        {
            // Clears leftover range fields so a non-range block carries no range.
            block.RangeStart = 0;
            block.RangeWidth = 0;
        }
        // Module build needs at least two modules, so it becomes Group otherwise. This matches the
        // Group check RefreshStates shows.
        if (Wave2Geometry.Modules(block.ModuleMask).Count <= 1 && block.Build == Wave2Build.Module)
            block.Build = Wave2Build.Group;
        // Only traveling effects keep a Style. Others always use Wave.
        if (!Wave2EffectTraits.IsTraveling(block.Effect)) block.Style = Wave2Style.Wave;
        // Pop It is dropped when the effect cannot carry it, or when a traveling effect uses a
        // Style other than Wave. This matches the section's visibility in RefreshStates.
        if (!Wave2EffectTraits.CarriesPopIt(block.Effect)
            || (Wave2EffectTraits.IsTraveling(block.Effect) && block.Style != Wave2Style.Wave))
            block.PopTenths = 0;
        // Firework runs after the Pop It rule and resets every option it doesn't use, keeping only
        // Size.
        if (Wave2EffectTraits.IsFirework(block.Effect))
        {
            block.Style = Wave2Style.Wave;
            block.Build = Wave2Build.Group;
            block.PopTenths = 0;
            block.Protection = Wave2Protection.Overwrite;
            block.SpeedTenths = 0;
        }

        // The skip branch runs last for these fields, so it overrides any range values set above.
        // Non-skip effects get Direction Left and Repeat FillTime, so leftover skip choices never
        // ride along.
        if (Wave2EffectTraits.IsSkip(block.Effect))
        {
            block.ModuleMask = 127;
            block.RangeStart = 0;
            block.RangeWidth = 0;
            block.Build = Wave2Build.Group;
            block.SpeedTenths = 0;
        } else {
            block.Direction = Wave2Direction.Left;
            block.Repeat = Wave2Repeat.FillTime;
        }
        // Static effects keep no protection or build choice.
        if (Wave2EffectTraits.IsStatic(block.Effect))
        {
            block.Protection = Wave2Protection.Overwrite;
            block.Build = Wave2Build.Group;
        }
        return block;
    }

    public void SetPreviewEnabled(bool enabled) => _preview.IsEnabled = enabled;

    public void SetTotalTime(double seconds)
    {
        // Times below 0.1 s show as 0.1.
        seconds = Math.Max(0.1, seconds);
        var minutes = (int)(seconds / 60);
        var hashed = Wave2EffectTraits.IsTraveling(_block.Effect) && _block.Style == Wave2Style.Wave;
        // The time shows as minutes and zero-padded seconds: 75.5 gives "1:15.5" and 5 gives
        // "0:05.0". A Wave-style traveling effect adds "+ 1.0 s".
        _timeText.Text = $"Total Time: {minutes}:{seconds - minutes * 60:00.0}" + (hashed ? "  + 1.0 s" : "");
        _timeText.ToolTip = hashed ? $"A Wave needs an extra second after the selection (shown hashed on the layer)." : null;
    }

    /// <summary>
    /// Null or empty text hides the message line. Any other text shows it.
    /// </summary>
    public void SetMessage(string? text)
    {
        _message.Text = text ?? "";
        _message.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetApplyEnabled(bool enabled)
    {
        _apply.IsEnabled = enabled;
        // Dims the disabled button to half opacity alongside disabling it.
        _apply.Opacity = enabled ? 1 : 0.5;
    }

    private void ChooseEffect(Wave2Effect effect)
    {
        // Reselecting the current effect does nothing, so it keeps its tuned size and speed.
        if (_block.Effect == effect) return;
        // Used only for its Size and SpeedTenths. The other fields carry over from the current
        // block.
        var defaults = Wave2Block.Default(effect, _layer, 0, 0);
        _block.Effect = effect;
        // Firework cannot use modules or a range, so the selection resets to all modules.
        if (effect == Wave2Effect.Firework)
        {
            _block.ModuleMask = 127;
            _block.RangeWidth = 0;
            _block.RangeStart = 0;
        }

        // Skip also clears Pop It and resets to Fill Time. Its direction stays as it was.
        if (Wave2EffectTraits.IsSkip(effect))
        {
            _block.ModuleMask = 127;
            _block.RangeWidth = 0;
            _block.RangeStart = 0;

            _block.Build = Wave2Build.Group;
            _block.PopTenths = 0;
            _block.Repeat = Wave2Repeat.FillTime;
        }
        // Skip keeps the size field for its spacing, so its own defaults come through.
        _block.Size = defaults.Size;
        _block.SpeedTenths = defaults.SpeedTenths;
        // Other fields are left as they are here. RefreshStates in Pushed clamps or zeroes the
        // ones the new effect doesn't use.
        if (!Wave2EffectTraits.IsTraveling(effect)) _block.Style = Wave2Style.Wave;
        Pushed();
    }

    /// <summary>
    /// Refreshes before raising the event, so a listener calling BuildBlock reads values
    /// RefreshStates has already corrected.
    /// </summary>
    private void Pushed()
    {
        RefreshStates();
        SettingsChanged?.Invoke();
    }

    /// <summary>
    /// Enforces the card's rules on `_block` itself as well as on the controls, so it both changes
    /// data and repaints. The sections run in order because later sections read the corrected mode,
    /// for example range being forced off for skip.
    /// </summary>
    private void RefreshStates()
    {
        // Returns without work if the option buttons are not built yet.
        if (_speeds.Count == 0 || _buildSection == null) return;
        _refreshing = true;
        var skip = Wave2EffectTraits.IsSkip(_block.Effect);
        var range = _block.IsRange;
        // Skip always covers all modules with no range, so range is treated as off for the rest of
        // this refresh.
        if (skip) 
        {
            _block.ModuleMask = 127;
            _block.RangeWidth = 0;
            _block.RangeStart = 0;
            range = false;
        }
        // A module shows checked only outside range mode, when its bit is set and the mask is not
        // "all". With all modules selected, only All is checked.
        for (var m = 1; m <= 7; m++)
            Set(_modules[m], enabled: !skip, isChecked: !range && (_block.ModuleMask & Wave2Geometry.MaskOf(m)) != 0 && _block.ModuleMask != 127);
        Set(_all, enabled: true, isChecked: !range && _block.ModuleMask == 127);
        // Range is unavailable for Firework and Skip, matching the resets those effects apply.
        Set(_range, enabled: !Wave2EffectTraits.IsFirework(_block.Effect) && !skip, isChecked: range);
        _rangeSection.Visibility = range ? Visibility.Visible : Visibility.Collapsed;
        if (range)
        {
            // Keeps the range valid before painting. For example, width 5 at start 45 paints cells
            // 45 to 49 and shows "Valves 46-50".
            _block.RangeWidth = Math.Clamp(_block.RangeWidth, 3, 25);
            _block.RangeStart = Math.Clamp(_block.RangeStart, 0, 50 - _block.RangeWidth);
            for (var i = 0; i < 50; i++)
                _valveCells[i].Background = i >= _block.RangeStart && i < _block.RangeStart + _block.RangeWidth
                    ? new SolidColorBrush(Color.FromRgb(0x2E, 0xCC, 0x71))
                    : Brushes.White;
            // These writes raise ValueChanged, and the `_refreshing` flag makes the handlers
            // ignore them.
            _widthSlider.Value = _block.RangeWidth;
            // The position maximum follows the width, so the slider cannot push the range past
            // valve 50.
            _positionSlider.Maximum = 50 - _block.RangeWidth;
            _positionSlider.Value = _block.RangeStart;
            _widthText.Text = $"{_block.RangeWidth}";
            _positionText.Text = $"Valves {_block.RangeStart + 1}-{_block.RangeStart + _block.RangeWidth}";
        }
        foreach (var (effect, button) in _effects)
            Set(button, enabled: !range || effect != Wave2Effect.Firework, isChecked: _block.Effect == effect);

        // Traveling effects show Style. Continuous effects show Size and Speed.
        var effectHasCycles = Wave2EffectTraits.IsTraveling(_block.Effect);
        var hasDirection = Wave2EffectTraits.IsContinuous(_block.Effect);
        _styleSection.Visibility = effectHasCycles ? Visibility.Visible : Visibility.Collapsed;
        foreach (var (style, button) in _styles)
            Set(button, enabled: true, isChecked: _block.Style == style);
        var firework = Wave2EffectTraits.IsFirework(_block.Effect);
        _sizeSection.Visibility = hasDirection || firework ? Visibility.Visible : Visibility.Collapsed;
        _speedSection.Visibility = hasDirection ? Visibility.Visible : Visibility.Collapsed;
        _sizeTitle.Text = firework ? "Explosions" : "Valves";
        if (firework)
        {
            // Firework uses Size as an explosion count of 1 or 2, so 0 becomes 1 and 4 becomes 2.
            // Firework has no speed.
            _block.Size = Math.Clamp(_block.Size == 0 ? 1 : _block.Size, 1, 2);
            foreach (var (size, button) in _sizes)
            {
                button.Visibility = size <= 2 ? Visibility.Visible : Visibility.Collapsed;
                Set(button, enabled: true, isChecked: _block.Size == size);
            }
            _block.SpeedTenths = 0;
        }
        else if (hasDirection)
        {
            // Buttons hidden by the Firework branch are shown again, since all sizes 1 to 5 apply
            // here.
            var maxSize = 5;
            foreach (var (size, button) in _sizes)
                button.Visibility = size <= maxSize ? Visibility.Visible : Visibility.Collapsed;
            foreach (var (_, button) in _speeds)
                button.Visibility = Visibility.Visible;
            _block.Size = Math.Clamp(_block.Size == 0 ? 1 : _block.Size, 1, maxSize);
            foreach (var (size, button) in _sizes)
                Set(button, enabled: size <= maxSize, isChecked: _block.Size == size);
            // Snaps the speed to the nearest choice, with 0 read as 5. A wanted 7 sits 2 from 5
            // and 3 from 10, so it becomes 5. On a tie, OrderBy keeps the earlier, smaller choice.
            var wanted = _block.SpeedTenths == 0 ? 5 : _block.SpeedTenths;
            _block.SpeedTenths = SpeedChoices.OrderBy(t => Math.Abs(t - wanted)).First();
            foreach (var (tenths, button) in _speeds)
                Set(button, enabled: true, isChecked: _block.SpeedTenths == tenths);
        }

        else if (skip)
        {
            // The skip step is the only number a skip has.
            _block.Size = Math.Clamp(_block.Size == 0 ? 2 : _block.Size, 2, 5);
            _block.SpeedTenths = 0;
            _block.Build = Wave2Build.Group;
            _skipSection.Visibility = Visibility.Visible;
            foreach (var (direction, button) in _directions)
                Set(button, enabled: true, isChecked: _block.Direction == direction);
            foreach (var (size, button) in _spacings)
                Set(button, enabled: true, isChecked: _block.Size == size);
            // Matches the Repeat buttons: Fill Time clears Pop It, while Once and Loop need at
            // least 5 tenths.
            if (_block.Repeat == Wave2Repeat.FillTime) _block.PopTenths = 0;
            else if (_block.PopTenths == 0) _block.PopTenths = 5;
            
            Set(_fillTime, enabled: true, isChecked: _block.Repeat == Wave2Repeat.FillTime);
            Set(_once, enabled: true, isChecked: _block.Repeat == Wave2Repeat.Once);
            Set(_loop, enabled: true, isChecked: _block.Repeat == Wave2Repeat.Loop);
        } else {
            // Effects with no size or speed section store zeros for both.
            _block.Size = 0;
            _block.SpeedTenths = 0;
        }
        if (!skip) _skipSection.Visibility = Visibility.Collapsed;
        _buildSection.Visibility = Wave2EffectTraits.IsStatic(_block.Effect) || firework || skip
            ? Visibility.Collapsed : Visibility.Visible;
        // Module build is only enabled with more than one module selected.
        var multi = Wave2Geometry.Modules(_block.ModuleMask).Count > 1;
        foreach (var (build, button) in _builds)
        {
            var visible = !range || build is Wave2Build.Odd or Wave2Build.Even;
            button.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            var enabled = build != Wave2Build.Module || multi;
            // With one module and a stored Module build, Group shows checked, matching the Group
            // that BuildBlock will substitute.
            var isChecked = _block.Build == build
                || (!multi && build == Wave2Build.Group && _block.Build == Wave2Build.Module);

            // In range mode only an exact match checks, so a Group build leaves both visible Odd
            // and Even unchecked.
            if (range) isChecked = _block.Build == build;
            Set(button, enabled, isChecked);
        }
        // Pop It rests on Traveling with an effect that can rest, so the section comes
        // and goes with the Style and the effect underneath it.
        var popShown = Wave2EffectTraits.CarriesPopIt(_block.Effect)
            && (!effectHasCycles || _block.Style == Wave2Style.Wave)
            && (!skip || _block.Repeat != Wave2Repeat.FillTime);
        _popSection.Visibility = popShown ? Visibility.Visible : Visibility.Collapsed;
        // A hidden section always means no Pop It, so no stale value stays behind.
        if (!popShown) _block.PopTenths = 0;
        foreach (var (tenths, button) in _pops)
        {
            // Skip hides the Off choice, because a visible Pop It section in skip mode always
            // needs a step time.
            button.Visibility = skip && tenths == 0 ? Visibility.Collapsed : Visibility.Visible;
            Set(button, enabled: true, isChecked: _block.PopTenths == tenths);
        }
        _protectionSection.Visibility = Wave2EffectTraits.IsStatic(_block.Effect) || firework || range
            ? Visibility.Collapsed : Visibility.Visible;
        // Static, Firework and range blocks always use Overwrite.
        if (Wave2EffectTraits.IsStatic(_block.Effect) || firework || range) _block.Protection = Wave2Protection.Overwrite;
        foreach (var (protection, button) in _protections)
            Set(button, enabled: true, isChecked: _block.Protection == protection);
        _refreshing = false;

        // Setting IsChecked here also undoes the flip a ToggleButton applies to itself on click.
        // Disabled buttons drop to 0.35 opacity.
        static void Set(ToggleButton button, bool enabled, bool isChecked)
        {
            button.IsEnabled = enabled;
            button.Opacity = enabled ? 1 : 0.35;
            button.IsChecked = isChecked;
        }
    }

    /// <summary>
    /// Returns the title so a caller can rename it later, as the size section does.
    /// </summary>
    private TextBlock AddTitle(StackPanel panel, string text)
    {
        var title = new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 10, 0, 6)
        };
        panel.Children.Add(title);
        return title;
    }

    private ToggleButton MakeOption(string label, Thickness margin)
    {
        var option = new ToggleButton
        {
            Content = label,
            Margin = margin
        };
        // Uses the host's option style only when the lookup returns one.
        if (_style("SweepOptionButtonStyle") is { } style) option.Style = style;
        return option;
    }

    /// <summary>
    /// The label comes back through `out` so the caller can change the button's text later.
    /// </summary>
    private Button MakeButton(string text, string iconData, bool filled,
        RoutedEventHandler click, out TextBlock label)
    {
        // Filled icons such as the Preview triangle get a white fill and a thinner stroke. Other
        // icons are drawn as lines only.
        var icon = new Path
        {
            Data = Geometry.Parse(iconData),
            Stretch = Stretch.Uniform,
            Width = 16,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Stroke = Brushes.White,
            StrokeThickness = filled ? 1 : 2.2,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = filled ? Brushes.White : null
        };
        label = new TextBlock
        {
            Text = text,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        row.Children.Add(icon);
        row.Children.Add(label);
        var button = new Button
        {
            Content = row,
            Padding = new Thickness(8, 7, 8, 7),
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        if (_style("SweepCloseButtonStyle") is { } style) button.Style = style;
        button.Click += click;
        return button;
    }

    /// <summary>
    /// This order is the order of the effect buttons in their wrap panel.
    /// </summary>
    private static readonly (Wave2Effect e, string s)[] EffectOptions =
    {
        (Wave2Effect.On, "On"), (Wave2Effect.Off, "Off"),
        (Wave2Effect.LeftToRight, "Left → Right"), (Wave2Effect.RightToLeft, "Right → Left"),
        (Wave2Effect.BothDirections, "Both Directions"), (Wave2Effect.CenterOut, "Center Out"), (Wave2Effect.SidesIn, "Sides In"),
        (Wave2Effect.Random, "Shuffle"), (Wave2Effect.Firework, "Firework"), (Wave2Effect.Skip, "Skip")
    };

    /// <summary>
    /// Paths drawn into a 26 by 13 box.
    /// </summary>
    private static readonly Dictionary<Wave2Effect, string> EffectIcons = new()
    {
        [Wave2Effect.LeftToRight] = "M2,6 L22,6 M16,1 L22,6 L16,11",
        [Wave2Effect.RightToLeft] = "M22,6 L2,6 M8,1 L2,6 L8,11",
        [Wave2Effect.BothDirections] = "M2,6 L22,6 M7,1 L2,6 L7,11 M17,1 L22,6 L17,11",
        [Wave2Effect.CenterOut] = "M12,0 L12,12 M10,6 L2,6 M6,2 L2,6 L6,10 M14,6 L22,6 M18,2 L22,6 L18,10",
        [Wave2Effect.SidesIn] = "M12,0 L12,12 M2,6 L9,6 M5,2 L9,6 L5,10 M22,6 L15,6 M19,2 L15,6 L19,10",
        [Wave2Effect.Firework] = "M12,6 L22,6 M12,6 L2,6 M12,6 L12,0.5 M12,6 L12,11.5 M12,6 L19,1.5 M12,6 L5,1.5 M12,6 L19,10.5 M12,6 L5,10.5",
        [Wave2Effect.Random] = "M1,3 L6,3 C11,3 13,9 18,9 L21,9 M18,6.5 L21,9 L18,11.5 M1,9 L6,9 C11,9 13,3 18,3 L21,3 M18,0.5 L21,3 L18,5.5"
    };

    /// <summary>
    /// Tenths of a second, from 0.2 s to 1.0 s. RefreshStates snaps any stored speed to one of
    /// these for continuous effects.
    /// </summary>
    private static readonly int[] SpeedChoices = { 2, 3, 4, 5, 10 };
}
