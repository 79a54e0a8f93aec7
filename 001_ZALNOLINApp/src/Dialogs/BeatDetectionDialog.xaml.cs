/*
 * Runs BeatDetector on the show's audio file off the UI thread. On success, it replaces every
 * "orange" marker in the show with the detected beat times; Clear removes them. Either action
 * raises MarkersChanged when markers change. Controls are disabled while detection runs. The
 * window position is saved under the "BeatDetection" key.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Dialogs;

/// <summary>
/// Beat detection. It places orange marker ticks on song beats.
/// The detection itself is <c>BeatDetector</c>'s; this dialog is just the picker + applying its result.
/// </summary>
public partial class BeatDetectionDialog : Window
{
    private readonly Show _show;
    private readonly string _audioFilePath;

    /// <summary>Raised after the dialog changes the beat markers, so the editor can redraw its ticks.</summary>
    public event Action? MarkersChanged;

    public BeatDetectionDialog(Show show, string audioFilePath)
    {
        InitializeComponent();
        _show = show;
        _audioFilePath = audioFilePath;

        // Restores the saved position when the window loads and saves it each time the window
        // loses focus.
        Loaded += (_, _) => WindowPositionSettings.Load().ApplyTo(this, "BeatDetection");
        Deactivated += (_, _) => WindowPositionSettings.Load().Remember(this, "BeatDetection");
    }

    private void MethodCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (FrequencyBandPanel is null || SensitivityPanel is null) return; // can fire during InitializeComponent
        bool energy = MethodCombo.SelectedIndex == 0; // Energy-Based; Vocal-Changes ignores both
        FrequencyBandPanel.Visibility = energy ? Visibility.Visible : Visibility.Collapsed;
        SensitivityPanel.Visibility = energy ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void DetectButton_Click(object sender, RoutedEventArgs e)
    {
        string? path = _audioFilePath;
        // File.Exists also catches a file that was moved or deleted after the dialog opened.
        if (path is null || !File.Exists(path))
        {
            ShowStatus("No audio loaded — beat detection needs the show's audio file.");
            return;
        }

        // Control values are read here on the UI thread, because the worker lambda must not touch
        // WPF controls.
        string method = MethodCombo.SelectedIndex == 0 ? "energy" : "vocal";
        // Index 0 and any unexpected index both map to "overall".
        string freqBand = FrequencyBandCombo.SelectedIndex switch { 1 => "bass", 2 => "mid", 3 => "treble", _ => "overall" };
        // The slider snaps to whole steps from 1 to 10, so the cast loses nothing.
        int sensitivity = (int)SensitivitySlider.Value;

        SetBusy(true);
        ShowStatus("Detecting beats…");
        try
        {
            // Off the UI thread — keeps the dialog repainting while the audio loads and decodes.
            bool allowUnencryptedBypass = AudioLoadPolicy.IsUnencryptedBypassHeld();
            var (beats, bpm) = await Task.Run(() =>
            {
                // Only the first channel and its sample rate go to the detector.
                var (y, sr) = AudioSampleReader.ReadChannel0(path, allowUnencryptedBypass);
                var detected = method == "energy"
                    ? BeatDetector.DetectEnergyBands(y, sr, freqBand, sensitivity)
                    : BeatDetector.DetectVocalChanges(y, sr);
                return (detected, BeatDetector.CalculateBpm(detected));
            });

            // With no beats found, the existing markers are left untouched.
            if (beats.Count == 0)
            {
                ShowStatus("Could not detect any beats in the song.");
                MessageBox.Show(this, "Could not detect any beats in the song. Try a lower sensitivity or a different detection method.", "Beat Detection", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Old beats are removed only after detection succeeds, and marker types other than
            // orange are kept.
            _show.Markers.RemoveAll(m => m.Type == "orange");
            foreach (double beat in beats)
                _show.Markers.Add(new Marker { Time = beat, Type = "orange" });

            // After the await, execution is back on the UI thread, so handlers can redraw
            // directly.
            MarkersChanged?.Invoke();
            string summary = $"Placed {beats.Count} beat markers (estimated {bpm} BPM).";
            ShowStatus(summary);
            MessageBox.Show(this, summary, "Beat Detection", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            ShowStatus("Error detecting beats: " + ex.Message);
            // The status line shows only the message, while the box shows the full exception.
            MessageBox.Show(this, $"Error detecting beats:\n\n{ex}", "Beat Detection", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on the early return for zero beats too, so controls are always re-enabled.
            SetBusy(false);
        }
    }

    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        // RemoveAll returns the count, so MarkersChanged fires only when something was actually
        // removed.
        int removed = _show.Markers.RemoveAll(m => m.Type == "orange");
        if (removed > 0) MarkersChanged?.Invoke();

        string summary = removed > 0 ? $"Cleared {removed} beat markers." : "No beat markers to clear.";
        ShowStatus(summary);
        MessageBox.Show(this, summary, "Beat Detection", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Close stays enabled while busy.
    /// </summary>
    private void SetBusy(bool busy)
    {
        DetectButton.IsEnabled = !busy;
        ClearButton.IsEnabled = !busy;
        MethodCombo.IsEnabled = !busy;
        FrequencyBandCombo.IsEnabled = !busy;
        SensitivitySlider.IsEnabled = !busy;
    }
}
