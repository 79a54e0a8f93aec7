/*
 * Collects Idea Assist settings for each segment of a clip, makes variations to preview, rate and
 * link, and plays either the clip's own music or a built preview. Open resets everything for a
 * clip. The chips and sliders edit one SegState at a time: LoadControls copies a segment into the
 * controls, and each edit runs AfterSettingChanged, which calls UpdateDependents, SaveControls,
 * RefreshSegments and RefreshReady in that order. Preview_Click turns the segments into runner
 * choices, makes a variation and raises VariationRequested. The parent answers through
 * ShowPreviewStatus, ShowPreviewBuild or ShowPreviewFailure, and Use raises UseRequested. Starting
 * either the waveform audio or the preview stops the other.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Model;
using Brushes = System.Windows.Media.Brushes;
using CheckBox = System.Windows.Controls.Primitives.ToggleButton;

namespace ZALNOLIN.App.Dialogs;

/// <summary>
/// Idea Assist's settings for a clip: a Lights card and a Water card, settings per segment, and variations to
/// preview, rate, link and use.
///
/// This page is the user's input to Idea Assist. It does not promise to honor every setting or color. It follows
/// them where it can, looks for what works well together, and will sensibly ignore any settings it cannot follow.
/// </summary>
public partial class IdeaView : UserControl
{
    // The selected clip, in show columns: first and last are inclusive.
    private int _first;
    private int _last;
    // Whether the clip is being reworked; handed on to Idea Assist.
    private bool _rework = true;
    // The clip now, before anything is generated.
    private IdeaAssistReport _current = new(0, 0, 1);
    // Idea Assist gives a segment settings of its own.
    // A clip is one segment until the user adds dividers. Columns of _dividers mark where each segment begins.
    private readonly List<int> _dividers = new();
    /// <summary>
    /// Holds one entry per segment, so it has one more entry than _dividers; Open, AddSegment_Click
    /// and RemoveSegment_Click change the two lists together.
    /// </summary>
    private readonly List<SegState> _segs = new() { new SegState() };
    /// <summary>
    /// Indexes _segs and names the segment the cards are showing; SaveControls writes the controls
    /// back into that entry.
    /// </summary>
    private int _selected;
    /// <summary>
    /// Set while LoadControls fills the controls, so the Checked, Unchecked and ValueChanged events
    /// raised by those assignments do not save half-loaded state into the segment.
    /// </summary>
    private bool _loading;
    // Set while the water chips are synced, so their own events do not act again.
    private bool _syncing;
    /// <summary>
    /// Each swatch's Tag holds the upper-cased hex that SegState.Colors stores.
    /// </summary>
    private readonly List<CheckBox> _swatches = new();

    // Variations are kept so that the user can compare them, and more can be played after a variation is used.
    // Up to this many, after that the oldest goes.
    private const int MaxVariations = 20;
    // The ratings and the mark that shows one.
    private const string Green = "#FF34D399";
    private const string Red = "#FFEF4444";
    private const string Yellow = "#FFFBBF24";
    /// <summary>
    /// Oldest first, so index 0 is the one dropped when the list grows past MaxVariations.
    /// </summary>
    private readonly List<IdeaVariation> _variations = new();
    /// <summary>
    /// The variation on the preview, or null before Preview is first clicked; while it is set,
    /// RefreshReady leaves the message under the gauge alone.
    /// </summary>
    private IdeaVariation? _variation;
    /// <summary>
    /// Only counts up until the next clip is opened, so names stay unique even after old variations
    /// are dropped.
    /// </summary>
    private int _variationCount;
    /// <summary>
    /// Moves the waveform playhead while the preview pane plays; it is made once and reused.
    /// </summary>
    private DispatcherTimer? _previewTimer;

    // The clip's own audio, for listening to it.
    private AudioPlayer? _player;
    /// <summary>
    /// Null when the clip has no audio, and then Play does nothing.
    /// </summary>
    private string? _audioPath;
    /// <summary>
    /// _selStart and _selEnd bound the clip in seconds, with _selEnd one column past the last;
    /// _cursor is where the waveform audio starts or resumes.
    /// </summary>
    private double _selStart;
    private double _selEnd;
    private double _cursor;
    /// <summary>
    /// Follows the waveform audio; Tick stops it once the player is no longer playing.
    /// </summary>
    private DispatcherTimer? _timer;

    /// <summary>Try the variation that is showing.</summary>
    public event Action<IdeaVariation>? VariationRequested;
    /// <summary>Use the variation that is showing; the parent builds it and closes this view.</summary>
    public event Action<IdeaVariation>? UseRequested;
    /// <summary>Leave without applying anything.</summary>
    public event Action? CloseRequested;

    public IdeaView()
    {
        InitializeComponent();
        // A seek moves the cursor, a drag moves a divider, a release redraws the segments, and a
        // click on a segment selects it.
        Wave.SeekRequested += Wave_SeekRequested;
        Wave.DividerMoved += Wave_DividerMoved;
        Wave.DividerReleased += () => RefreshSegments();
        Wave.SegmentClicked += index =>
        {
            // A click on the segment already shown is ignored, and an index past the segment list
            // is dropped.
            if (index != _selected && index < _segs.Count) SelectSegment(index);
        };
    }

    // ----- Opening ------

    /// <summary>
    /// Show the view for a clip, starting over with one segment and no variations.
    /// </summary>
    public void Open(int first, int last, bool rework, WaveformPeaks peaks, string? audioPath,
        IReadOnlyList<(string Hex, string Name)> palette, IdeaAssistReport current)
    {
        // Whatever is playing stops before the clip changes.
        StopAudio();
        _first = first;
        _last = last;
        _rework = rework;
        _current = current;
        // With no report for a variation, the gauge shows only the clip's current fill and the
        // usage line is hidden.
        ShowOwnership(null);
        _audioPath = audioPath;
        // Columns are tenths of a second and the end is one column past the last, so first 300 and
        // last 449 give 30.0 to 45.0 seconds.
        _selStart = _cursor = first / 10.0;
        _selEnd = (last + 1) / 10.0;
        Wave.SetSelection(peaks, _selStart, _selEnd);
        // Back to one segment and no dividers.
        _dividers.Clear();
        _segs.Clear();
        _segs.Add(new SegState());
        _selected = 0;
        // Swatches are built before LoadControls, so the new segment's colors, which start empty,
        // are applied to this palette's swatches.
        BuildSwatches(palette);
        // Clearing variations before RefreshReady lets it write its message, which it skips while
        // a variation is shown.
        ClearVariations();
        LoadControls(_segs[0]);
        RefreshSegments();
        RefreshReady();
    }

    /// <summary>
    /// Parses a hex color string into a new brush on each call.
    /// </summary>
    private static SolidColorBrush Brush(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>A show column as minutes and seconds.</summary>
    private static string Clock(int col)
    {
        // Whole seconds, dropping the tenths: column 1234 is 123 s, shown as 2:03.
        int seconds = col / 10;
        return $"{seconds / 60}:{seconds % 60:D2}";
    }

    /// <summary>Build the color checkboxes from the palette's real colors, so Idea Assist only uses colors in it.</summary>
    private void BuildSwatches(IReadOnlyList<(string Hex, string Name)> colors)
    {
        _swatches.Clear();
        ColorSwatches.Children.Clear();
        foreach (var (hex, name) in colors)
        {
            Color rgb;
            // A palette entry that ColorConverter rejects with a FormatException gets no swatch.
            try { rgb = (Color)ColorConverter.ConvertFromString(hex); }
            catch (FormatException) { continue; }
            var swatch = new CheckBox
            {
                Style = (Style)FindResource("SwatchToggle"),
                Background = new SolidColorBrush(rgb),
                ToolTip = string.Equals(name, hex, StringComparison.OrdinalIgnoreCase) ? hex : $"{name} ({hex})",
                Tag = hex.ToUpperInvariant()
            };
            // Clicks go through Setting_Click, so the Complementary chip is enabled or cleared and
            // the segment is saved.
            swatch.Click += (_, _) => Setting_Click(swatch, new RoutedEventArgs());
            _swatches.Add(swatch);
            ColorSwatches.Children.Add(swatch);
        }
        ColorsHint.Text = _swatches.Count == 0
            ? "There are no colors in your palette yet, so Idea Assist chooses the colors."
            : "Pick from your palette. Leave them all off and Idea Assist chooses the colors.";
    }

    // ----- Controls ------

    /// <summary>Whether lights are chosen either standard, module, or both</summary>
    private bool LightsChosen => StandardChip.IsChecked == true || ModuleFxChip.IsChecked == true || BothLightsChip.IsChecked == true;

    /// <summary>At most one of the light choices. The other two turn off when one is chosen.</summary>
    private void LightChip_Click(object sender, RoutedEventArgs e)
    {
        // Each chip ends checked only if it is the one clicked and the click left it checked, so
        // clicking the checked chip again leaves no light choice at all.
        var clicked = (CheckBox)sender;
        foreach (var c in new[] { StandardChip, ModuleFxChip, BothLightsChip })
            c.IsChecked = c == clicked && clicked.IsChecked == true;
        // Choosing standard lights turns advanced lighting on.
        if (clicked == StandardChip && clicked.IsChecked == true) AdvancedLightingChip.IsChecked = true;
        // AfterSettingChanged then enables or hides the advanced lighting and FX controls to
        // match.
        AfterSettingChanged();
    }

    /// <summary>
    /// The simple chips and the swatches end here; the work is all in AfterSettingChanged.
    /// </summary>
    private void Setting_Click(object sender, RoutedEventArgs e) => AfterSettingChanged();

    private void AdvancedMixSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // IsInitialized is false while InitializeComponent applies the XAML Value, so nothing is
        // saved before the rest of the controls exist.
        if (IsInitialized) AfterSettingChanged();
    }

    private void AdvancedSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Same guard as the mix slider, plus a check that the text block has been assigned.
        if (!IsInitialized || AdvancedText == null) return;
        // Shows the slider as a whole percent, so 37.6 reads as 37.
        AdvancedText.Text = $"Advanced lighting: up to {(int)AdvancedSlider.Value}% of the clip";
        AfterSettingChanged();
    }

    /// <summary>The two chorus options stay an either/or, with any chorus the default.</summary>
    private void ChorusOption_Click(object sender, RoutedEventArgs e)
    {
        // Clicking either chip, even the one already on, leaves exactly one of the two checked.
        bool oscillating = sender == ChorusOscChip;
        ChorusOscChip.IsChecked = oscillating;
        ChorusAnyChip.IsChecked = !oscillating;
        AfterSettingChanged();
    }

    // ----- Water ingredients ------
    //
    // Each type can be turned on by itself, and the chosen ones are the only ones that Idea Assist uses. Smart is
    // the other choice and means Idea Assist chooses every type from the song. Turning a type on takes Smart off,
    // choosing Smart takes the types off, and Sweeps and Chorus are alternatives to each other, so turning one on
    // takes the other one off.

    private void Ingredient_Changed(object sender, RoutedEventArgs e)
    {
        // The IsChecked changes below raise Checked and Unchecked again; _syncing stops those
        // nested calls, and _loading stops them during LoadControls.
        if (_loading || _syncing) return;
        _syncing = true;
        try
        {
            // Every water type except Smart.
            var types = new[] {
                RingsChip, HelixChip, DovesChip, PeacockChip, BazookasChip, SweepsChip,
                WaveChip, ChorusChip };
            if (sender == SmartChip)
            {
                // Smart on takes every type off. Smart off says nothing.
                if (SmartChip.IsChecked == true)
                    foreach (var c in types) c.IsChecked = false;
            }
            else if (((CheckBox)sender).IsChecked == true)
            {
                // A type being turned on means the user is choosing types, so Smart goes off.
                SmartChip.IsChecked = false;
                // Sweeps and Chorus are alternatives to one another, so turning one on takes the other off.
                if (sender == SweepsChip) ChorusChip.IsChecked = false;
                if (sender == ChorusChip) SweepsChip.IsChecked = false;
            }
        }
        finally { _syncing = false; }
        // Runs once after the whole change, outside the guarded block, so the nested events do not
        // each save.
        AfterSettingChanged();
    }

    /// <summary>
    /// Smart is returned alone, never combined with types; with nothing checked the result is None,
    /// which IsComplete treats as no water choice.
    /// </summary>
    private WaterIngredients Ingredients()
    {
        if (SmartChip.IsChecked == true) return WaterIngredients.Smart;
        var chosen = WaterIngredients.None;
        if (RingsChip.IsChecked == true)       chosen |= WaterIngredients.Rings;
        if (HelixChip.IsChecked == true)       chosen |= WaterIngredients.Helix;
        if (DovesChip.IsChecked == true)       chosen |= WaterIngredients.Doves;
        if (PeacockChip.IsChecked == true)     chosen |= WaterIngredients.Peacock;
        if (BazookasChip.IsChecked == true)    chosen |= WaterIngredients.Bazookas;
        if (SweepsChip.IsChecked == true)      chosen |= WaterIngredients.Sweeps;
        if (WaveChip.IsChecked == true)        chosen |= WaterIngredients.Wave;
        if (ChorusChip.IsChecked == true)      chosen |= WaterIngredients.ChorusLine;
        return chosen;
    }

    /// <summary>
    /// Sets which controls are enabled and visible from the chips, and clears choices whose section
    /// is hidden, so SaveControls does not store them.
    /// </summary>
    private void UpdateDependents()
    {
        // FX kinds are shown for Module FX or Both.
        FxPanel.Visibility = ModuleFxChip.IsChecked == true || BothLightsChip.IsChecked == true
            ? Visibility.Visible : Visibility.Collapsed;
        // Advanced lighting needs standard lights or Both; it is unchecked here before the panel's
        // visibility is read, so a disabled chip also hides the panel.
        AdvancedLightingChip.IsEnabled = StandardChip.IsChecked == true || BothLightsChip.IsChecked == true;
        if (!AdvancedLightingChip.IsEnabled) AdvancedLightingChip.IsChecked = false;
        AdvancedPanel.Visibility = AdvancedLightingChip.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Complementary needs at least one palette color chosen.
        ComplementaryChip.IsEnabled = _swatches.Any(s => s.IsChecked == true);
        if (!ComplementaryChip.IsEnabled) ComplementaryChip.IsChecked = false;
        // Sweeps and Chorus exclude each other.
        SweepsChip.IsEnabled = !(ChorusChip.IsChecked == true);
        ChorusChip.IsEnabled = !(SweepsChip.IsChecked == true);
        bool hasRings = RingsChip.IsChecked == true;
        // The Pop It option shows for Smart or Wave.
        bool hasPopIt = SmartChip.IsChecked == true || WaveChip.IsChecked == true;
        bool hasChorus = ChorusChip.IsChecked == true;
        RingOptions.Visibility = hasRings ? Visibility.Visible : Visibility.Collapsed;
        PopItPanel.Visibility = hasPopIt ? Visibility.Visible : Visibility.Collapsed;
        ChorusOptions.Visibility = hasChorus ? Visibility.Visible : Visibility.Collapsed;
        // The options block shows when any of its three parts does.
        WaterOptions.Visibility = hasRings || hasPopIt || hasChorus ? Visibility.Visible : Visibility.Collapsed;
        if (!hasRings)
            foreach (var c in new[] { Ring1Chip, Ring3Chip, Ring4Chip, Ring5Chip, CandelabrasChip })
                c.IsChecked = false;
        if (!hasPopIt) AvoidPopItChip.IsChecked = false;
        // Chorus goes back to its default of any chorus.
        if (!hasChorus) { ChorusOscChip.IsChecked = false; ChorusAnyChip.IsChecked = true; }
    }

    private void AfterSettingChanged()
    {
        // During LoadControls, changes are the segment's own values coming in, not edits.
        if (_loading) return;
        // Dependents go first so SaveControls stores the cleared values; the list and the Preview
        // button are then redrawn from the saved state.
        UpdateDependents();
        SaveControls();
        RefreshSegments();
        RefreshReady();
    }

    /// <summary>Restore one segment's choices: it shows, it never borrows another segment's.</summary>
    private void LoadControls(SegState s)
    {
        // The IsChecked and Value assignments below raise Checked, Unchecked and ValueChanged;
        // _loading makes those handlers return at once.
        _loading = true;
        try
        {
            StandardChip.IsChecked = s.Lights == "standard";
            ModuleFxChip.IsChecked = s.Lights == "fx";
            BothLightsChip.IsChecked = s.Lights == "both";
            // A swatch is on when its upper-cased hex is in the segment's set; colors in the set
            // with no swatch are simply not shown.
            foreach (var sw in _swatches) sw.IsChecked = s.Colors.Contains((string)sw.Tag);
            ComplementaryChip.IsChecked = s.Complementary;
            FxGradientChip.IsChecked = s.Fx.HasFlag(LightFxKinds.Gradient);
            FxScrollChip.IsChecked = s.Fx.HasFlag(LightFxKinds.Scroll);
            FxBounceChip.IsChecked = s.Fx.HasFlag(LightFxKinds.Bounce);
            FxSparkleChip.IsChecked = s.Fx.HasFlag(LightFxKinds.Sparkle);
            SmartChip.IsChecked = s.Ing.HasFlag(WaterIngredients.Smart);
            // A Smart segment loads with every type off, as Ingredient_Changed keeps them.
            bool smart = SmartChip.IsChecked == true;
            RingsChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Rings);
            HelixChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Helix);
            DovesChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Doves);
            PeacockChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Peacock);
            BazookasChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Bazookas);
            SweepsChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Sweeps);
            WaveChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.Wave);
            ChorusChip.IsChecked = !smart && s.Ing.HasFlag(WaterIngredients.ChorusLine);
            AvoidPopItChip.IsChecked = s.AvoidPopIt;
            Ring1Chip.IsChecked = s.Rings.HasFlag(RingKinds.Ring1);
            Ring3Chip.IsChecked = s.Rings.HasFlag(RingKinds.Ring3);
            Ring4Chip.IsChecked = s.Rings.HasFlag(RingKinds.Ring4);
            Ring5Chip.IsChecked = s.Rings.HasFlag(RingKinds.Ring5);
            CandelabrasChip.IsChecked = s.Rings.HasFlag(RingKinds.Candelabras);
            ChorusOscChip.IsChecked = s.ChorusOsc;
            ChorusAnyChip.IsChecked = !s.ChorusOsc;
            // UpdateDependents may clear chips whose section is hidden, so the dependent ones are
            // set again after it, only where they are now visible or enabled.
            UpdateDependents();
            AvoidPopItChip.IsChecked = s.AvoidPopIt && PopItPanel.Visibility == Visibility.Visible;
            ComplementaryChip.IsChecked = s.Complementary && ComplementaryChip.IsEnabled;
            // Advanced lighting is loaded only here, after the light chips decide whether it is
            // enabled.
            AdvancedLightingChip.IsChecked = s.Advanced && AdvancedLightingChip.IsEnabled;
            AdvancedSlider.Value = s.AdvancedPercent;
            AdvancedMixSlider.Value = s.AdvancedMix;
            // Recomputed because UpdateDependents set it from the chip's value before this
            // segment's was loaded.
            AdvancedPanel.Visibility = AdvancedLightingChip.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }
        finally { _loading = false; }
    }

    /// <summary>Remember the chosen segment's controls, as Idea Assist takes them when it plays that segment.</summary>
    private void SaveControls()
    {
        // Skips saving when _selected does not point into the list.
        if (_selected < 0 || _selected >= _segs.Count) return;
        var s = _segs[_selected];
        // An empty string means no light choice; the three light chips are exclusive, so at most
        // one matches.
        s.Lights = StandardChip.IsChecked == true ? "standard" : ModuleFxChip.IsChecked == true ? "fx" : BothLightsChip.IsChecked == true ? "both" : "";
        // A new set on each save, so no two segments share one.
        s.Colors = new HashSet<string>(_swatches.Where(x => x.IsChecked == true).Select(x => (string)x.Tag));
        s.Complementary = ComplementaryChip.IsChecked == true;
        var f = LightFxKinds.None;
        if (FxGradientChip.IsChecked == true) f |= LightFxKinds.Gradient;
        if (FxScrollChip.IsChecked == true) f |= LightFxKinds.Scroll;
        if (FxBounceChip.IsChecked == true) f |= LightFxKinds.Bounce;
        if (FxSparkleChip.IsChecked == true) f |= LightFxKinds.Sparkle;
        s.Fx = f;
        s.Ing = Ingredients();
        s.AvoidPopIt = AvoidPopItChip.IsChecked == true;
        var k = RingKinds.None;
        if (Ring1Chip.IsChecked == true) k |= RingKinds.Ring1;
        if (Ring3Chip.IsChecked == true) k |= RingKinds.Ring3;
        if (Ring4Chip.IsChecked == true) k |= RingKinds.Ring4;
        if (Ring5Chip.IsChecked == true) k |= RingKinds.Ring5;
        if (CandelabrasChip.IsChecked == true) k |= RingKinds.Candelabras;
        s.Rings = k;
        s.ChorusOsc = ChorusOscChip.IsChecked == true;
        s.Advanced = AdvancedLightingChip.IsChecked == true;
        // Slider values are truncated to whole percents.
        s.AdvancedPercent = (int)AdvancedSlider.Value;
        s.AdvancedMix = (int)AdvancedMixSlider.Value;
    }

    /// <summary>True once either card has a choice for a segment.</summary>
    private static bool IsComplete(SegState s) => s.Lights != "" || s.Ing != WaterIngredients.None;

    /// <summary>One segment's settings as the runner takes them.</summary>
    private IdeaAssistRunner.Choices ChoicesOf(SegState s)
    {
        // Each option reaches the runner only when its card has a choice: without lights, colors,
        // complementary, FX and advanced lighting are dropped; without water, rings, Pop It and
        // chorus options are dropped.
        bool lights = s.Lights != "";
        bool water = s.Ing != WaterIngredients.None;
        // With no water choice the runner still gets Smart as ingredients, alongside Water false.
        // Complementary also needs at least one color. The percents become fractions, so 25 gives
        // 0.25.
        return new IdeaAssistRunner.Choices
        {
            Water = water,
            Lights = lights,
            LightsStandard = s.Lights is "standard" or "both",
            LightsModuleFx = s.Lights is "fx" or "both",
            Ingredients = water ? s.Ing : WaterIngredients.Smart,
            LightColors = lights ? s.Colors.ToList() : new List<string>(),
            LightComplementary = lights && s.Complementary && s.Colors.Count > 0,
            FxKinds = lights && s.Lights is "fx" or "both" ? s.Fx : LightFxKinds.None,
            AvoidPopIt = water && s.AvoidPopIt,
            AdvancedLighting = s.Advanced && s.Lights is "standard" or "both",
            AdvancedShare = s.AdvancedPercent / 100.0,
            AdvancedMix = s.AdvancedMix / 100.0,
            RingKinds = water ? s.Rings : RingKinds.None,
            ChorusOscillatingOnly = water && s.ChorusOsc,
            Rework = _rework
        };
    }

    /// <summary>
    /// Clip length in columns: 300 to 449 is 150 columns, 15 seconds.
    /// </summary>
    private int ClipCols => _last - _first + 1;

    // ----- Segments ------

    /// <summary>Draw the segment list and the markers on the waveform.</summary>
    private void RefreshSegments()
    {
        // Each returned range is an inclusive column pair, paired with _segs by index below.
        var ranges = IdeaSegments.Ranges(_first, _last, _dividers);
        SegmentList.Children.Clear();
        for (int i = 0; i < ranges.Count; i++)
        {
            // A copy for the click handler, so each button selects its own segment.
            int index = i;
            bool selected = i == _selected;
            var (from, to) = ranges[i];
            var label = new StackPanel();
            label.Children.Add(new TextBlock { Text = $"Segment {i + 1}", FontSize = 14.5, FontWeight = FontWeights.SemiBold });
            // The end is shown one column past the last, so 300 to 449 reads 0:30 to 0:45 (15 s).
            label.Children.Add(new TextBlock
            {
                Text = $"{Clock(from)} to {Clock(to + 1)}  ({(to - from + 1) / 10.0:0.#} s)",
                FontSize = 12, Foreground = Brush("#FF9FB3D9"), Margin = new Thickness(0, 2, 0, 0)
            });
            // With a single segment the warning is left to RefreshReady's message instead.
            if (!IsComplete(_segs[i]) && ranges.Count > 1)
                label.Children.Add(new TextBlock
                {
                    Text = "needs a choice", FontSize = 11.5, Foreground = Brush(Yellow),
                    Margin = new Thickness(0, 2, 0, 0)
                });
            var button = new Button
            {
                Content = label,
                Style = (Style)Resources["ListButton"],
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12, 7, 12, 7),
                Background = selected ? Brush("#FF24345E") : Brushes.Transparent,
                BorderBrush = selected ? Brush("#FF4C8FD6") : Brush("#FF555555"),
                BorderThickness = new Thickness(selected ? 2 : 1)
            };
            // Clicking the segment already shown does nothing.
            button.Click += (_, _) => { if (index != _selected) SelectSegment(index); };
            SegmentList.Children.Add(button);
        }
        bool multiple = ranges.Count > 1;
        string number = $"Settings for Segment {_selected + 1}";
        LightsFor.Text = number;
        WaterFor.Text = number;
        // The line naming the segment only shows when there is more than one segment.
        LightsFor.Visibility = WaterFor.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
        RemoveSegmentButton.Visibility = multiple ? Visibility.Visible : Visibility.Collapsed;
        // 100 columns is 10 seconds; this only picks the hint, while IdeaSegments.CanAdd decides
        // whether the button works.
        bool canDivide = ClipCols >= 100;
        AddSegmentButton.IsEnabled = IdeaSegments.CanAdd(_first, _last, _dividers);
        SegmentsHint.Text = !canDivide
            ? "A clip needs to be at least 10 seconds to be cut into segments."
            : multiple
                ? "Pull a divider on the waveform left or right. Pick a segment to give it settings of its own."
                : "This clip is one segment. Add a segment to give a part of it settings of its own.";
        // Dividers are kept in columns; the waveform takes seconds.
        Wave.SetSegments(_dividers.Select(d => d / 10.0).ToList(), _selected);
    }

    /// <summary>Switch the controls over to another segment, keeping what was already chosen for each.</summary>
    private void SelectSegment(int index)
    {
        // Saves the current segment first, then loads the chosen one's own settings.
        SaveControls();
        _selected = index;
        LoadControls(_segs[index]);
        RefreshSegments();
        RefreshReady();
    }

    private void AddSegment_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens when IdeaSegments.Add gives back no place for a new divider.
        if (IdeaSegments.Add(_first, _last, _dividers) is not (int at, int slot)) return;
        SaveControls();
        _dividers.Insert(slot, at);
        // The divider at slot cuts segment slot in two; the new segment after it starts as a copy
        // of it and becomes the one selected.
        _segs.Insert(slot + 1, _segs[slot].Clone());
        _selected = slot + 1;
        LoadControls(_segs[_selected]);
        RefreshSegments();
        RefreshReady();
    }

    private void RemoveSegment_Click(object sender, RoutedEventArgs e)
    {
        // The last remaining segment cannot be removed.
        if (_segs.Count <= 1) return;
        SaveControls();
        int slot = _selected;
        // Removing the divider before the segment merges its columns into the previous one; the
        // first segment instead loses the divider after it, so the next segment takes over from
        // the clip's start. The removed segment's settings are dropped.
        _dividers.RemoveAt(slot > 0 ? slot - 1 : 0);
        _segs.RemoveAt(slot);
        // Selection moves to the segment that took over the range.
        _selected = slot > 0 ? slot - 1 : 0;
        LoadControls(_segs[_selected]);
        RefreshSegments();
        RefreshReady();
    }

    private void Wave_DividerMoved(int index, double seconds)
    {
        // Ignores a drag reported for a divider index that no longer exists.
        if (index < 0 || index >= _dividers.Count) return;
        // Seconds go back to the nearest column, so 32.46 s is column 325, before
        // IdeaSegments.Clamp limits it.
        _dividers[index] = IdeaSegments.Clamp(_first, _last, _dividers, index, (int)Math.Round(seconds * 10));
        // Only the list and markers are redrawn; no segment settings change.
        RefreshSegments();
    }

    // ----- Preview and compare ------

    /// <summary>Hand the preview pane the clip and what it needs to build the preview.</summary>
    public void ConfigurePreview(string? audioPath, int firstCol, int lastCol, ChorusCutoffs cutoffs,
        SimulatorCalibrationSettings calibration)
    {
        PreviewPane.Configure(audioPath, firstCol, lastCol, cutoffs, calibration);
        // Removing before adding keeps the handler subscribed only once when this is called again.
        PreviewPane.PlayingChanged -= PreviewPane_PlayingChanged;
        PreviewPane.PlayingChanged += PreviewPane_PlayingChanged;
    }

    /// <summary>Turn on the "Preview" button only if each segment has settings</summary>
    private void RefreshReady()
    {
        // One-based numbers of the segments with neither lights nor water.
        var missing = _segs.Select((s, i) => (s, i)).Where(x => !IsComplete(x.s)).Select(x => x.i + 1).ToList();
        PreviewButton.IsEnabled = missing.Count == 0;
        // Once a variation is shown, the message block belongs to the preview.
        if (_variation != null) return;
        // With segments 2 and 3 missing, this reads "Segments 2, 3 still need a choice before you
        // can preview."
        ShowMessage(missing.Count == 0 ? "Click Preview to see and hear this here."
            : _segs.Count == 1 ? "Choose lights, water or both in the cards above, then click Preview."
            : $"{(missing.Count == 1 ? "Segment " + missing[0] : "Segments " + string.Join(", ", missing))} still need{(missing.Count == 1 ? "s" : "")} a choice before you can preview.");
    }

    /// <summary>Show the message in the block under the Ownership gauge, or hide it when there is none.</summary>
    private void ShowMessage(string? text)
    {
        GaugeText.Text = text ?? "";
        GaugeText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Show how much of the user's ownership is left, and what a variation would leave.</summary>
    private void ShowOwnership(IdeaAssistReport? after)
    {
        // The bar is split into what is taken now, what the variation adds and the rest, as star
        // widths: 0.3 now and 0.5 after give 0.3, 0.2 and 0.5.
        double used = _current.Fill;
        double shown = after?.Fill ?? used;
        // If the variation would lower the fill, the lower value shows as used and nothing as
        // added: 0.3 now and 0.2 after give 0.2, 0 and 0.8.
        used = Math.Min(used, shown);
        double added = Math.Max(0, shown - used);
        bool over = (after ?? _current).OverLimit;
        // Only hides the usage line; ShowUsage is what shows it.
        if (after == null) UsageText.Visibility = Visibility.Collapsed;
        UsedCol.Width = new GridLength(used, GridUnitType.Star);
        AddedCol.Width = new GridLength(added, GridUnitType.Star);
        RestCol.Width = new GridLength(Math.Max(0, 1 - used - added), GridUnitType.Star);
        var blocked = Brush("#FFEF4444");
        // Over the limit, both filled parts take the same blocked color.
        UsedFill.Background = over ? blocked : Brush("#FF34D399");
        AddedFill.Background = over ? blocked : Brush("#FFFBBF24");
        // Percent left now and after, rounded: 0.3 now and 0.5 after give 70 and 50.
        int left = (int)Math.Round((1 - _current.Fill) * 100);
        int after_ = (int)Math.Round((1 - shown) * 100);
        // Over the limit, the excess is NonUserShare against 0.4 and at least 1: a share of 0.5
        // gives 0.5 / 0.4 - 1 = 0.25, so 25% over.
        OwnershipGauge.ToolTip = after == null
            ? $"Ownership: you have {left}% left."
            : over
                ? $"Ownership: this would put you {Math.Max(1, (int)Math.Round((after.NonUserShare / 0.4 - 1) * 100))}% over, and a song over the limit can't be submitted or shared."
                : $"Ownership: you have {left}% left now, and this would leave {after_}%.";
    }

    /// <summary>Show the preview's status; the preview can be played only when there is none.</summary>
    public void ShowPreviewStatus(string? text)
    {
        PreviewPane.SetStatus(text);
        // The preview can play only with no status and a built show.
        PreviewPlayButton.IsEnabled = text == null && PreviewPane.HasShow;
    }

    /// <summary>Show the built preview and what it does to the user's ownership.</summary>
    public void ShowPreviewBuild(Show previewShow, IdeaAssistReport after, IReadOnlyList<double> allowance)
    {
        PreviewPane.ShowBuild(previewShow);
        PreviewPlayButton.IsEnabled = true;
        // Use is enabled only while a variation is shown; SelectVariation turns it off until this
        // build arrives.
        UseButton.IsEnabled = _variation != null;
        // The ready message gives way to the usage line.
        ShowMessage(null);
        ShowOwnership(after);
        ShowUsage(after, allowance);
    }

    /// <summary>Say what the variation just shown takes of the user's ownership: the whole clip, and each segment.</summary>
    private void ShowUsage(IdeaAssistReport after, IReadOnlyList<double> allowance)
    {
        // The clip's figure is the sum of the segments' allowances.
        int all = Percent(allowance.Sum());
        // Left is clamped to 0 to 100: a share of 0.3 gives 1 - 0.75, so 25%.
        int left = (int)Math.Round(Math.Clamp(1 - after.NonUserShare / 0.4, 0, 1) * 100);
        // The same form as the gauge tooltip, never below 1.
        int over = Math.Max(1, (int)Math.Round((after.NonUserShare / 0.4 - 1) * 100));
        string text = after.OverLimit
            ? $"This takes {all}% of your Ownership, which puts you {over}% over."
            : $"This takes {all}% of your Ownership, leaving {left}%.";
        // Per-segment figures are added only with more than one segment.
        if (allowance.Count > 1)
            text += "   " + string.Join("   ", allowance.Select((a, i) => $"Segment {i + 1}: {Percent(a)}%"));
        UsageText.Text = text;
        UsageText.Foreground = Brush(after.OverLimit ? "#FFF87171" : "#FFD6E6F8");
        UsageText.Visibility = Visibility.Visible;

        // Any positive fraction shows at least 1%: 0.004 rounds to 0 and is raised to 1, while 0
        // or less shows 0.
        static int Percent(double fraction) => fraction <= 0 ? 0 : Math.Max(1, (int)Math.Round(fraction * 100));
    }

    /// <summary>The show could not be made or met the limit. There is then nothing to use or listen to.</summary>
    public void ShowPreviewFailure(string message)
    {
        PreviewPane.Clear(message);
        PreviewPlayButton.IsEnabled = false;
    }

    private void PreviewPane_PlayingChanged()
    {
        // The glyph switches between two icons with the pane's playing state.
        PreviewPlayGlyph.Text = PreviewPane.IsPlaying ? "\uE769" : "\uE768";
        ShowPreviewPlayhead();
        // When playback stops, the playhead is placed once more and the timer halts.
        if (!PreviewPane.IsPlaying) { _previewTimer?.Stop(); return; }
        // Made on first play, ticking every 30 ms at render priority to move the playhead.
        _previewTimer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Render,
            (_, _) => ShowPreviewPlayhead(), Dispatcher);
        _previewTimer.Start();
    }

    private void ShowPreviewPlayhead()
    {
        // While the waveform audio plays, its own Tick moves the playhead.
        if (_player is { IsPlaying: true }) return;
        double position = PreviewPane.PositionSeconds;
        // A negative position becomes -1, the value StopWaveformAudio also sets; other positions
        // are kept inside the clip.
        Wave.Playhead = position < 0 ? -1 : Math.Clamp(position, _selStart, _selEnd);
    }

    /// <summary>Play or pause the preview, stopping the waveform's own audio first.</summary>
    private void PreviewPlay_Click(object sender, RoutedEventArgs e)
    {
        // The waveform audio stops before the preview is toggled.
        StopWaveformAudio();
        PreviewPane.TogglePlay();
    }

    public void StopAudio()
    {
        // Stops both sources; Open and Preview_Click call it before changing what is shown.
        StopWaveformAudio();
        PreviewPane.Stop();
    }

    private void StopWaveformAudio()
    {
        _timer?.Stop();
        // Errors from pausing are ignored so the player is still disposed.
        try { _player?.Pause(); } catch (Exception) { }
        _player?.Dispose();
        // Cleared so the next Play makes a new player from _audioPath.
        _player = null;
        PlayGlyph.Text = "\uE768";
        Wave.Playhead = -1;
    }

    // ------ Variations ------

    /// <summary>Start over for a new clip: no variations, nothing playing.</summary>
    private void ClearVariations()
    {
        _variations.Clear();
        _variation = null;
        // Numbering starts again at Variation 1 for the new clip.
        _variationCount = 0;
        if (PreviewPane == null) return;                // Not built yet
        PreviewPane.Clear("Click Preview to see this here.");
        PreviewPlayButton.IsEnabled = false;
        UseButton.IsEnabled = false;
        PreviewCaption.Text = "";
        PreviewButton.Content = "Preview";
        RebuildVariationList();
    }

    /// <summary>
    /// Show the variations as list items. Click one's name to see it, mark it liked or disliked,
    /// or link two of them so that the next variation mixes them.
    /// </summary>
    private void RebuildVariationList()
    {
        // Rebuilt from scratch after each change to a rating, a link or the selection.
        VariationsPanel.Children.Clear();
        VariationsHint.Visibility = _variations.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        foreach (var v in _variations)
        {
            // A per-item copy for the handlers below.
            var captured = v;
            // The shown variation is found by reference, as it is one of the objects in this list.
            bool shown = ReferenceEquals(v, _variation);
            // Selects the variation
            var button = new Button { Content = v.Name, Style = (Style)Resources["FormButton"],
                Padding = new Thickness(12, 5, 6, 5), Background = Brushes.Transparent, BorderThickness = new Thickness(0),
                ToolTip = v.Parents is var (pa, pb) ? "A mix of " + pa.Name + " and " + pb.Name + (v.Creativity == 1 ? "" : $" • creativity {v.Creativity:0.0}")
                    : v.Segments.Count > 1 ? $"{v.Segments.Count} segments" + (v.Creativity == 1 ? "" : $", creativity {v.Creativity:0.0}")
                    : v.Creativity == 1 ? null : $"Creativity {v.Creativity:0.0}" };
            // Clicking the name shows the variation and asks the parent to build it.
            button.Click += (_, _) => SelectVariation(captured);

            // Show ratings and link icons to allow users to tell us what they like or dislike, then link variations
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(button);
            // Each icon's tooltip and color follow its state; the icon is passed on so the rating
            // menu can open under it.
            row.Children.Add(VariationIcon("\uE8E1", v.Rating == StageRating.Up
                    ? "You liked the " + AspectText(v.RatedAspect) + ". Click to take it off." : "Like",
                v.Rating == StageRating.Up ? Green : "#FF9FB3D9", t => Rate(captured, StageRating.Up, t)));
            row.Children.Add(VariationIcon("\uE8E0", v.Rating == StageRating.Down
                    ? "You did not like the " + AspectText(v.RatedAspect) + ". Click to take it off." : "Dislike",
                v.Rating == StageRating.Down ? Red : "#FF9FB3D9", t => Rate(captured, StageRating.Down, t)));
            row.Children.Add(VariationIcon("\uE71B", v.Linked ? "Linked: click New Variation to mix it with the other linked look"
                    : "Link two looks, then click New Variation to mix them",
                v.Linked ? Yellow : "#FF9FB3D9", t => Link(captured)));

            // The shown variation gets the highlighted background and border.
            VariationsPanel.Children.Add(new Border { Child = row, CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(0, 0, 4, 0), Background = shown ? Brush("#FF24345E") : Brushes.Transparent,
                BorderBrush = Brush(shown ? "#FF4C8FD6" : "#FF555555"), BorderThickness = new Thickness(1) });
        }
    }

    private static TextBlock VariationIcon(string glyph, string tip, string color, Action<FrameworkElement> click)
    {
        var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 14,
            Foreground = Brush(color), Padding = new Thickness(6), Cursor = Cursors.Hand, ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center };
        // Marking the event handled stops the mouse-up from travelling on to the parent elements.
        icon.MouseLeftButtonUp += (_, e) => { e.Handled = true; click(icon); };
        return icon;
    }

    /// <summary>
    /// Any aspect other than Water or Lights, None included, reads as water and lights.
    /// </summary>
    private static string AspectText(StageAspect a) => a switch
    {
        StageAspect.Water => "water",
        StageAspect.Lights => "lights",
        _ => "water and lights"
    };

    /// <summary>Rate a variation, asking what the rating is about; the same rating again takes it off.</summary>
    private void Rate(IdeaVariation v, StageRating rating, FrameworkElement icon)
    {
        // Clicking the same rating again clears it and its aspect without a menu.
        if (v.Rating == rating) { v.Rating = StageRating.None; v.RatedAspect = StageAspect.None; RebuildVariationList(); return; }
        string word = rating == StageRating.Up ? "like" : "not like";
        var panel = new StackPanel { Margin = new Thickness(4) };
        // Declared before the items so their handlers can close it; it is assigned before the menu
        // opens, so it is set by the time any item is clicked.
        Popup? menu = null;
        // The title is not clickable: it only names the rating.
        void Item(string text, StageAspect? aspect)
        {
            // The title item is dimmed and gets no handlers.
            var item = new TextBlock { Text = text, FontFamily = FontFamily, FontSize = 14, Foreground = Brushes.White,
                Padding = new Thickness(12, 7, 18, 7), Background = Brushes.Transparent, Opacity = aspect is null ? 0.45 : 1 };
            if (aspect is { } a)
            {
                item.Cursor = Cursors.Hand;
                item.MouseEnter += (_, _) => item.Background = Brush("#FF2B3A5E");
                item.MouseLeave += (_, _) => item.Background = Brushes.Transparent;
                item.MouseLeftButtonUp += (_, _) =>
                {
                    // Choosing an aspect closes the menu and only then records the rating; closing
                    // the menu without a choice leaves the rating as it was.
                    menu!.IsOpen = false;
                    v.Rating = rating;
                    v.RatedAspect = a;
                    RebuildVariationList();
                };
            }
            panel.Children.Add(item);
        }
        Item("What did you " + word + "?", null);
        Item("Water", StageAspect.Water);
        Item("Lights", StageAspect.Lights);
        Item("Both", StageAspect.Both);
        // StaysOpen false closes the menu when the user clicks elsewhere.
        menu = new Popup { PlacementTarget = icon, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border { Background = Brush("#FF16213D"), BorderBrush = Brush("#FF3A4A73"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Child = panel } };
        menu.IsOpen = true;
    }

    /// <summary>Link or unlink a variation, for mixing with another linked one. At most two are linked.</summary>
    private void Link(IdeaVariation v)
    {
        if (v.Linked) v.Linked = false;
        else
        {
            // In list order, so linked[0] is the older of the two.
            var linked = _variations.Where(x => x.Linked).ToList();
            if (linked.Count >= 2) linked[0].Linked = false;        // At most two, the oldest of them goes
            v.Linked = true;
        }
        RebuildVariationList();
    }

    /// <summary>The next variation. Seeds the user liked are kept, and seeds the user disliked are not used again.</summary>
    private IdeaVariation NextVariation(List<IdeaAssistRunner.Segment> segments)
    {
        // Mixes are left out, so only plain variations supply seeds.
        var unmixed = _variations.Where(x => x.Parents == null).Reverse().ToList();   // Newest first
        // Seeds of variations whose water was disliked are avoided when a fresh water seed is
        // drawn; lightSeeds does the same for lights.
        var water = unmixed.Where(x => x.Rating == StageRating.Down && x.RatedAspect.HasFlag(StageAspect.Water)).Select(x => x.Seed).ToHashSet();
        var lightSeeds = unmixed.Where(x => x.Rating == StageRating.Down && x.RatedAspect.HasFlag(StageAspect.Lights)).Select(x => x.LightSeed).ToHashSet();
        // The newest variation whose rated water was liked gives its seed again; with none, a
        // fresh seed is drawn. The lights seed is chosen the same way from ratings on lights.
        int seed = unmixed.FirstOrDefault(x => x.Rating == StageRating.Up && x.RatedAspect.HasFlag(StageAspect.Water))?.Seed ?? Fresh(water);
        int lightSeed = unmixed.FirstOrDefault(x => x.Rating == StageRating.Up && x.RatedAspect.HasFlag(StageAspect.Lights))?.LightSeed ?? Fresh(lightSeeds);
        // The same pair must not come back: a combination already used puts the lights seed afresh
        if (_variations.Any(x => x.Parents == null && x.Seed == seed && x.LightSeed == lightSeed))
            lightSeed = Fresh(lightSeeds);
        // The creativity is the slider's value now, and the count numbers the name.
        return new IdeaVariation(segments, seed, CreativitySlider.Value, $"Variation {++_variationCount}") { LightSeed = lightSeed };

        int Fresh(HashSet<int> avoid)
        {
            int fresh;
            // Draws from 1 to 999999 until it finds one not in the avoid set.
            do fresh = Random.Shared.Next(1, 1000000); while (avoid.Contains(fresh));
            return fresh;
        }
    }

    /// <summary>Put a variation on the preview and ask the parent to build it.</summary>
    private void SelectVariation(IdeaVariation v)
    {
        // Switching variations stops the clip's music.
        StopWaveformAudio();
        _variation = v;
        PreviewCaption.Text = v.Name;
        // Unhooked while the slider takes this variation's creativity, so the change does not stop
        // the preview as a user's edit would.
        CreativitySlider.ValueChanged -= CreativitySlider_ValueChanged;
        CreativitySlider.Value = v.Creativity;
        CreativitySlider.ValueChanged += CreativitySlider_ValueChanged;
        // Use stays off until ShowPreviewBuild reports this variation's build.
        UseButton.IsEnabled = false;
        RebuildVariationList();
        VariationRequested?.Invoke(v);
    }

    // ------ Preview ------

    private void Preview_Click(object sender, RoutedEventArgs e)
    {
        // Saves first so the check sees the latest edits.
        SaveControls();
        // With an incomplete segment, only the message is refreshed.
        if (_segs.Any(s => !IsComplete(s))) { RefreshReady(); return; }
        StopAudio();
        // One runner segment per range, each with its own segment's choices.
        var segments = IdeaSegments.Ranges(_first, _last, _dividers)
            .Select((r, i) => new IdeaAssistRunner.Segment(r.Item1, r.Item2, ChoicesOf(_segs[i]))).ToList();
        // Takes the first two linked, in list order.
        var linked = _variations.Where(x => x.Linked).Take(2).ToList();        // At most two
        // Two linked variations make a mix that takes the first one's segments and seed and the
        // mean of their creativities, so 0.6 and 1.4 give 1.0; otherwise the settings now on the
        // cards are used.
        var next = linked.Count == 2
            ? new IdeaVariation(linked[0].Segments, linked[0].Seed, (linked[0].Creativity + linked[1].Creativity) / 2, $"Variation {++_variationCount}") { Parents = (linked[0], linked[1]) }
            : NextVariation(segments);
        // Links are cleared whether or not they made a mix.
        foreach (var v in linked) v.Linked = false;
        _variations.Add(next);
        // Past 20 variations the oldest is dropped.
        if (_variations.Count > MaxVariations) _variations.RemoveAt(0);
        PreviewButton.Content = "New Variation";
        SelectVariation(next);
    }

    private void Use_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing before a variation is shown.
        if (_variation is { } v) UseRequested?.Invoke(v);
    }

    /// <summary>The new creativity applies to the next variation; a playing preview stops.</summary>
    private void CreativitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded) return;            // The first call comes before anything is drawn
        // A playing preview stops, since it was built with the old creativity.
        if (PreviewPane.IsPlaying) PreviewPane.Stop();
    }

    // ----- Listening ------

    private void Play_Click(object sender, RoutedEventArgs e)
    {
        // A second click pauses and keeps the position to resume from.
        if (_player is { IsPlaying: true })
        {
            _cursor = _player.Position.TotalSeconds;
            PausePlayback();
            return;
        }
        if (_audioPath == null) return;
        // The preview pane stops before the clip's music starts.
        PreviewPane.Stop();
        try
        {
            // A paused player is reused, so resuming continues the same file.
            _player ??= new AudioPlayer(_audioPath);
            // From outside the clip or within 50 ms of its end, playback restarts at the clip's
            // start.
            if (_cursor < _selStart || _cursor >= _selEnd - 0.05) _cursor = _selStart;
            _player.Position = TimeSpan.FromSeconds(_cursor);
            _player.Play();
            PlayGlyph.Text = "\uE769";
            // The tick timer is made once and restarted on each play.
            _timer ??= new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Render,
                (_, _) => Tick(), Dispatcher);
            _timer.Start();
        }
        catch (Exception ex) { ShowMessage("The music couldn't be played: " + ex.Message); }
    }

    /// <summary>The cursor is followed until the clip ends, then it stops at the start.</summary>
    private void Tick()
    {
        // The timer stops itself once the player is paused or gone.
        if (_player is not { IsPlaying: true }) { _timer?.Stop(); return; }
        double at = _player.Position.TotalSeconds;
        // At the clip's end the player pauses and the cursor goes back to the start.
        if (at >= _selEnd) { _cursor = _selStart; PausePlayback(); return; }
        Wave.Playhead = at;
    }

    private void PausePlayback()
    {
        _timer?.Stop();
        try { _player?.Pause(); } catch (Exception) { }
        PlayGlyph.Text = "\uE768";
        // The playhead rests on the cursor, where the next Play resumes.
        Wave.Playhead = _cursor;
    }

    /// <summary>Clicking anywhere in the clip's waveform sets the mark, within the clip.</summary>
    private void Wave_SeekRequested(double seconds)
    {
        // Seeks are clamped into the clip, so a click outside it lands on the nearer edge.
        _cursor = Math.Clamp(seconds, _selStart, _selEnd);
        // While playing, the player jumps at once; otherwise the next Play starts here.
        if (_player is { IsPlaying: true }) _player.Position = TimeSpan.FromSeconds(_cursor);
        Wave.Playhead = _cursor;
    }

    /// <summary>Leave this view without applying anything.</summary>
    private void Back_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    /// <summary>One segment's choices.</summary>
    private sealed class SegState
    {
        /// <summary>
        /// Empty, standard, fx or both; IsComplete counts any non-empty value.
        /// </summary>
        public string Lights = "";
        /// <summary>
        /// Upper-cased hex strings taken from the swatch Tags.
        /// </summary>
        public HashSet<string> Colors = new();
        public bool Complementary;
        public LightFxKinds Fx;
        public WaterIngredients Ing;
        public bool AvoidPopIt;
        public RingKinds Rings;
        public bool ChorusOsc;
        public bool Advanced;
        /// <summary>
        /// These defaults match the sliders' XAML values.
        /// </summary>
        public int AdvancedPercent = 25;
        public int AdvancedMix = 50;

        /// <summary>
        /// Copies the color set so the two segments can change their colors on their own; the other
        /// fields are plain values.
        /// </summary>
        public SegState Clone() => new()
        {
            Advanced = Advanced,
            AdvancedPercent = AdvancedPercent,
            AdvancedMix = AdvancedMix,
            Lights = Lights,
            Colors = new HashSet<string>(Colors),
            Complementary = Complementary,
            Fx = Fx,
            Ing = Ing,
            AvoidPopIt = AvoidPopIt,
            Rings = Rings,
            ChorusOsc = ChorusOsc
        };
    }
}
