/*
 * The SplashPad stage, shown over the editor for one stretch of the song: the stretch's waveform,
 * a cast of water fixtures to choreograph it with, a creativity setting and a preview of the
 * fountain. New Variation raises VariationRequested with the stretch as one StageRunner segment at
 * a fresh seed, so the main window can plan and build it (and show the result through
 * ShowPreviewStatus / ShowPreviewBuild); Apply raises ApplyRequested with the segment last asked
 * for; Close raises CloseRequested. Open starts the view over for a stretch, ConfigurePreview hands
 * the preview pane the clip, and StopAudio stops the preview.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Dialogs;

public partial class StageView : UserControl
{
    private readonly Random _seeds = new();
    private readonly List<(WaterCastMember Member, CheckBox Box)> _castBoxes = new();
    private WaterCast _cast = new();
    private int _first;
    private int _last;
    private IdeaAssistReport? _current;
    /// <summary>The segments of the last variation asked for; Apply hands these on.</summary>
    private IReadOnlyList<StageRunner.StageSegment>? _variation;

    public event Action<IReadOnlyList<StageRunner.StageSegment>>? VariationRequested;
    public event Action<IReadOnlyList<StageRunner.StageSegment>>? ApplyRequested;
    public event Action? CloseRequested;

    public StageView()
    {
        InitializeComponent();
        foreach (WaterCastMember member in Enum.GetValues<WaterCastMember>())
        {
            var box = new CheckBox { Content = member.ToString(), Foreground = Foreground, Margin = new Thickness(0, 0, 12, 4) };
            var m = member;
            box.Click += (_, _) => CastBox_Click(m, box);
            CastPanel.Children.Add(box);
            _castBoxes.Add((member, box));
        }
        PreviewPane.PlayingChanged += () => PlayButton.IsEnabled = PreviewPane.HasShow;
    }

    /// <summary>Starts the view over for the stretch from <paramref name="startSeconds"/> to
    /// <paramref name="endSeconds"/> (columns are tenths, the end one past the last column).</summary>
    public void Open(bool hadChoreography, WaveformPeaks peaks, string audioPath, double startSeconds,
        double endSeconds, IdeaAssistReport current)
    {
        StopAudio();
        _first = (int)Math.Round(startSeconds * 10);
        _last = (int)Math.Round(endSeconds * 10) - 1;
        _current = current;
        _variation = null;
        _cast = new WaterCast();
        foreach (var (_, box) in _castBoxes) box.IsChecked = false;
        HeadingText.Text = $"SplashPad • {Clock(startSeconds)} to {Clock(endSeconds)}";
        NoteText.Text = hadChoreography
            ? "This stretch already has choreography. SplashPad builds around what is there."
            : "This stretch is empty. Pick the water to use, then ask for a variation.";
        Wave.SetSelection(peaks, startSeconds, endSeconds);
        PreviewPane.Clear("Pick the water, then click New Variation.");
        ShowOwnership(null);
        RefreshButtons();
    }

    /// <summary>Hands the preview pane the clip and what it needs to build the preview.</summary>
    public void ConfigurePreview(string audioPath, int firstCol, int lastCol, ChorusCutoffs cutoffs,
        SimulatorCalibrationSettings calibration) =>
        PreviewPane.Configure(audioPath, firstCol, lastCol, cutoffs, calibration);

    /// <summary>Shows a status over the preview (e.g. while a variation is being built); null hides it.</summary>
    public void ShowPreviewStatus(string? text) => PreviewPane.SetStatus(text);

    /// <summary>Plays a built variation and shows what it would do to the user's ownership.</summary>
    public void ShowPreviewBuild(Show previewShow, IdeaAssistReport after)
    {
        PreviewPane.ShowBuild(previewShow);
        ShowOwnership(after);
        ApplyButton.IsEnabled = _variation != null && !after.OverLimit;
    }

    public void StopAudio() => PreviewPane.Stop();

    private void CastBox_Click(WaterCastMember member, CheckBox box)
    {
        if (box.IsChecked == true)
        {
            if (!_cast.TryAdd(member, out var reason))
            {
                box.IsChecked = false;
                MessageBox.Show(Window.GetWindow(this)!, reason, "SplashPad", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        else
        {
            _cast.Remove(member);
        }
        RefreshButtons();
    }

    private void RefreshButtons()
    {
        VariationButton.IsEnabled = !_cast.IsEmpty;
        ApplyButton.IsEnabled = false;
    }

    private void ShowOwnership(IdeaAssistReport? after)
    {
        if (_current == null)
        {
            OwnershipText.Text = "";
            return;
        }
        OwnershipText.Text = after == null
            ? $"Ownership: you have {100 - (int)Math.Round(_current.Fill * 100)}% left."
            : after.OverLimit
                ? "This variation would put the song over the ownership limit, so it can't be applied."
                : $"Ownership: you have {100 - (int)Math.Round(_current.Fill * 100)}% left now, and this would leave {100 - (int)Math.Round(after.Fill * 100)}%.";
    }

    private void VariationButton_Click(object sender, RoutedEventArgs e)
    {
        // Each variation gets its own copy of the cast, so later ticks don't change one already asked for.
        var cast = new WaterCast();
        foreach (var member in _cast.Members) cast.TryAdd(member, out _);
        _variation = new[] { new StageRunner.StageSegment(cast, _seeds.Next(1, int.MaxValue), CreativitySlider.Value, _first, _last) };
        ApplyButton.IsEnabled = false;
        PreviewPane.Clear("Thinking up a variation...");
        VariationRequested?.Invoke(_variation);
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        if (_variation != null) ApplyRequested?.Invoke(_variation);
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e) => PreviewPane.TogglePlay();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private static string Clock(double seconds) => TimeSpan.FromSeconds(seconds).ToString(@"m\:ss\.f");
}
