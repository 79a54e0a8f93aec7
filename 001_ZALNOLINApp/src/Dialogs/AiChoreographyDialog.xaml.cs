/*
 * Gathers AI choreography settings into ChoreographyOptions. Every control event reruns Refresh,
 * which rebuilds the options from the controls, updates the labels and dependent checkboxes, and
 * picks the warning text. The caller's callback decides whether Replace would overwrite anything.
 * Create stores the options in Result and closes with DialogResult true; Cancel closes with false.
 */
using System.Windows;
using System.Windows.Controls;
using ZALNOLIN.Core.AiChoreography;

namespace ZALNOLIN.App.Dialogs;

/// <summary>
/// Opt-in AI choreography: enhance or replace what is there, a choreography style, what to write (water, lights,
/// waves), an intensity and a variation seed.
/// </summary>
public partial class AiChoreographyDialog : Window
{
    /// <summary>
    /// ComboBox items are added in this order, and Current maps SelectedIndex back through this
    /// array, so labels and ids must stay paired.
    /// </summary>
    private static readonly (ChoreographyStyleId Id, string Label)[] StyleList =
    {
        (ChoreographyStyleId.Blend, "Signature Blend  (what all four do)"),
        (ChoreographyStyleId.Brad,      "Alex's style"),
        (ChoreographyStyleId.Don,       "Sam's style"),
        (ChoreographyStyleId.Erin,      "Jordan's style"),
        (ChoreographyStyleId.Ryan,      "Casey's style"),
    };

    private readonly Func<ChoreographyOptions, bool> _wouldReplace;
    private readonly bool _hasExisting;
    private int _seed;
    /// <summary>
    /// Blocks Refresh while InitializeComponent and the style setup raise Checked and
    /// SelectionChanged events; the constructor calls Refresh once itself when setup is done.
    /// </summary>
    private bool _ready;

    public ChoreographyOptions Result { get; private set; }

    public AiChoreographyDialog(int initialSeed, Func<ChoreographyOptions, bool> wouldReplaceExisting, bool hasExisting)
    {
        InitializeComponent();
        _seed = initialSeed;
        _wouldReplace = wouldReplaceExisting;
        _hasExisting = hasExisting;

        // Enhance/Replace only matter when there is already something to enhance; otherwise the mode is always Enhance.
        ModePanel.Visibility = hasExisting ? Visibility.Visible : Visibility.Collapsed;

        foreach (var (_, label) in StyleList)
            StyleBox.Items.Add(label);
        StyleBox.SelectedIndex = 0;
        _ready = true;
        Refresh();
    }

    private ChoreographyOptions Current() => new()
    {
        Mode = _hasExisting && ReplaceRadio.IsChecked == true ? ChoreographyMode.CreateNew : ChoreographyMode.Enhance,
        Style = StyleList[Math.Max(0, StyleBox.SelectedIndex)].Id,
        Water = WaterBox.IsChecked == true,
        Lights = LightsBox.IsChecked == true,
        Waves = WavesBox.IsChecked == true,
        SweepMotion = SweepBox.IsChecked == true,
        ModuleFx = FxBox.IsChecked == true,
        UseWave2AndChorusLine = true,
        Intensity = IntensitySlider.Value,
        Seed = _seed,
    };

    private void Refresh()
    {
        if (!_ready) return;
        var o = Current();
        StyleNote.Text = ChoreographyStyles.Get(o.Style).Tagline;
        // The slider snaps from 0.5 to 2 in 0.1 steps, so the label reads, for example, 1.5x.
        IntensityText.Text = IntensitySlider.Value.ToString("0.0") + "x";
        SeedText.Text = "Variation " + _seed;

        // Sweep makes no sense without elements to sweep, fx without lights.
        SweepBox.IsEnabled = o.Water;
        FxBox.IsEnabled = o.Lights;
        // With water, lights and waves all unchecked, Create stays disabled.
        CreateButton.IsEnabled = o.Water || o.Lights || o.Waves;

        // Short-circuiting calls the caller's callback only when Create is possible and the mode
        // is Replace.
        bool replacing = CreateButton.IsEnabled && o.Mode == ChoreographyMode.CreateNew && _wouldReplace(o);
        bool enhancing = CreateButton.IsEnabled && _hasExisting && o.Mode == ChoreographyMode.Enhance;
        WarnBox.Visibility = replacing || enhancing ? Visibility.Visible : Visibility.Collapsed;
        WarnText.Text = replacing
            ? "This replaces what is already in those rows. One Ctrl+Z puts everything back."
            : "Everything you've already written stays where it is. The AI brightens dark colours, adds cascades, chases, accents and effects where they're missing, and fills thin or dark stretches. One Ctrl+Z puts everything back.";
    }

    private void StyleBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();
    private void Option_Changed(object sender, RoutedEventArgs e) => Refresh();
    private void IntensitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) => Refresh();

    private void ShuffleButton_Click(object sender, RoutedEventArgs e)
    {
        // Gives a seed from 1 to 999999.
        _seed = Random.Shared.Next(1, 1000000);
        Refresh();
    }

    private void CreateButton_Click(object sender, RoutedEventArgs e)
    {
        Result = Current();
        // Setting DialogResult closes the window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
