/*
 * The settings panel the main window shows inside SettingsHost. It is seeded with a snapshot of
 * the current values, lets them be edited, and reports through Closed(saved): true from Save,
 * false from Cancel or Esc. The main window then reads the properties and does the saving, key
 * confirmation and Understudy work itself. The Field Data relay row shows only when the relay is
 * available to the user, and the PLC simulator row only when its gate allows it; a row that is
 * hidden hands back the value it was given.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.App.Rendering;

namespace ZALNOLIN.App.Dialogs;

public partial class SettingsPanel : UserControl
{
    private readonly string _markerColorHex;

    /// <summary>Raised once, with true for Save and false for Cancel.</summary>
    public event Action<bool>? Closed;

    public SettingsPanel(bool rightClickDeleteEnabled, bool doveSpazMode, bool trackTimeEnabled,
        string songLibraryApiKey, string songLibraryApiKey2, bool gridScrollHoverButtonsEnabled,
        bool lightingDotsEnabled, bool fdRelayAvailable, bool fdRelayEnabled,
        bool fdPlcSimulatorAvailable, bool fdPlcSimulatorEnabled, string markerColorHex,
        bool understudyEnabled, bool understudySyncEnabled)
    {
        InitializeComponent();
        _markerColorHex = markerColorHex;
        RightClickDeleteCheck.IsChecked = rightClickDeleteEnabled;
        DoveSpazCheck.IsChecked = doveSpazMode;
        TrackTimeCheck.IsChecked = trackTimeEnabled;
        ApiKeyBox.Text = songLibraryApiKey;
        ApiKey2Box.Text = songLibraryApiKey2;
        GridScrollHoverButtonsCheck.IsChecked = gridScrollHoverButtonsEnabled;
        LightingDotsCheck.IsChecked = lightingDotsEnabled;
        FdRelayCheck.IsChecked = fdRelayEnabled;
        FdPlcSimulatorCheck.IsChecked = fdPlcSimulatorEnabled;
        MarkerColorBox.Text = markerColorHex;
        UnderstudyCheck.IsChecked = understudyEnabled;
        UnderstudySyncCheck.IsChecked = understudySyncEnabled;

        FieldDataSection.Visibility = fdRelayAvailable ? Visibility.Visible : Visibility.Collapsed;
        FdPlcSimulatorCheck.Visibility = fdRelayAvailable && fdPlcSimulatorAvailable ? Visibility.Visible : Visibility.Collapsed;
        UpdateEnabledRows();
    }

    public bool RightClickDeleteEnabled => RightClickDeleteCheck.IsChecked == true;
    public bool DoveSpazMode => DoveSpazCheck.IsChecked == true;
    public bool TrackTimeEnabled => TrackTimeCheck.IsChecked == true;
    public string SongLibraryApiKey => ApiKeyBox.Text;
    public string SongLibraryApiKey2 => ApiKey2Box.Text;
    public bool GridScrollHoverButtonsEnabled => GridScrollHoverButtonsCheck.IsChecked == true;
    public bool LightingDotsEnabled => LightingDotsCheck.IsChecked == true;
    public bool FdRelayEnabled => FdRelayCheck.IsChecked == true;
    public bool FdPlcSimulatorEnabled => FdPlcSimulatorCheck.IsChecked == true;
    public bool UnderstudyEnabled => UnderstudyCheck.IsChecked == true;
    public bool UnderstudySyncEnabled => UnderstudySyncCheck.IsChecked == true;

    /// <summary>The typed colour as #RRGGBB, or the colour the panel was given when the text does not parse.</summary>
    public string MarkerColorHex =>
        MarkerColor.TryParse(MarkerColorBox.Text, out byte r, out byte g, out byte b) ? $"#{r:X2}{g:X2}{b:X2}" : _markerColorHex;

    private void MarkerColorBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        MarkerColor.TryParse(MarkerColorHex, out byte r, out byte g, out byte b);
        MarkerSwatch.Background = new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    // Sync only means something while Understudy is allowed; the PLC simulator runs on the relay.
    private void UpdateEnabledRows()
    {
        UnderstudySyncCheck.IsEnabled = UnderstudyCheck.IsChecked == true;
        FdPlcSimulatorCheck.IsEnabled = FdRelayCheck.IsChecked == true;
    }

    private void UnderstudyCheck_Click(object sender, RoutedEventArgs e) => UpdateEnabledRows();

    private void FdRelayCheck_Click(object sender, RoutedEventArgs e) => UpdateEnabledRows();

    private void Panel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Closed?.Invoke(false);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e) => Closed?.Invoke(true);

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Closed?.Invoke(false);
}
