/*
 * The preview pane of the idea view: the fountain simulator drawn on a surface, driven by a built
 * preview show and the song's clip, with a status line over it. It plays, pauses and loops the
 * clip the way the Idea Assist preview window does, and reports each change of play state.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Vortice.Wpf;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using Path = System.IO.Path;

namespace ZALNOLIN.App.Dialogs;

public sealed class StagePreviewPane : UserControl
{
    private readonly GpuParticleRenderer _sim = new();
    private readonly Stopwatch _clock = new();
    private readonly TextBlock _status = new()
    {
        Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
    private ShowSimulatorDriver? _driver;
    private AudioPlayer? _player;
    private ChorusCutoffs? _cutoffs;
    private SimulatorCalibrationSettings? _calibration;
    private string? _audioPath;
    private DateTime _lastFrame = DateTime.UtcNow;
    private double _startSeconds, _endSeconds, _baseSeconds;

    /// <summary>Raised when playback starts, pauses or stops.</summary>
    public event Action? PlayingChanged;

    public StagePreviewPane()
    {
        var surface = new DrawingSurface();
        surface.LoadContent += (_, e) =>
        {
            _calibration?.ApplyTo(_sim);
            _sim.LoadContent(e.Device, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Simulator", "Shaders"));
            _lastFrame = DateTime.UtcNow;
        };
        surface.Draw += Surface_Draw;
        surface.UnloadContent += (_, _) => _sim.UnloadContent();
        var grid = new Grid { Background = Brushes.Black };
        grid.Children.Add(surface);
        grid.Children.Add(_status);
        Content = grid;
    }

    public bool HasShow => _driver != null;

    public bool IsPlaying => _player?.IsPlaying == true;

    public double PositionSeconds => IsPlaying ? _baseSeconds + _clock.Elapsed.TotalSeconds : _baseSeconds;

    /// <summary>The clip runs from two seconds before the first column to one second past the last.</summary>
    public void Configure(string? audioPath, int firstCol, int lastCol, ChorusCutoffs cutoffs,
        SimulatorCalibrationSettings calibration)
    {
        Stop();
        _player?.Dispose();
        _player = null;
        _audioPath = audioPath;
        _cutoffs = cutoffs;
        _calibration = calibration;
        _startSeconds = _baseSeconds = Math.Max(0, firstCol - 20) / 10.0;
        _endSeconds = (lastCol + 1) / 10.0 + 1.0;
    }

    /// <summary>Shows <paramref name="text"/> over the stage; null hides it.</summary>
    public void SetStatus(string? text)
    {
        _status.Text = text ?? "";
        _status.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Drives the stage from <paramref name="previewShow"/> and plays the clip from its start.</summary>
    public void ShowBuild(Show previewShow)
    {
        _driver = new ShowSimulatorDriver(previewShow, _sim, _cutoffs!);
        SetStatus(null);
        _baseSeconds = _startSeconds;
        if (_audioPath == null) return;
        try
        {
            _player ??= new AudioPlayer(_audioPath);
            _player.Position = TimeSpan.FromSeconds(_startSeconds);
            _clock.Restart();
            _player.Play();
        }
        catch (Exception ex)
        {
            SetStatus("The music couldn't be played: " + ex.Message);
        }
        PlayingChanged?.Invoke();
    }

    /// <summary>Stops, forgets the built show and shows <paramref name="message"/>.</summary>
    public void Clear(string message)
    {
        Stop();
        _driver = null;
        SetStatus(message);
    }

    public void TogglePlay()
    {
        if (_player == null) return;
        if (IsPlaying)
        {
            _baseSeconds = PositionSeconds;
            _clock.Reset();
            _player.Pause();
        }
        else
        {
            _player.Position = TimeSpan.FromSeconds(_baseSeconds);
            _clock.Restart();
            _player.Play();
        }
        PlayingChanged?.Invoke();
    }

    /// <summary>Pauses and goes back to the clip's start.</summary>
    public void Stop()
    {
        var wasPlaying = IsPlaying;
        _player?.Pause();
        _clock.Reset();
        _baseSeconds = _startSeconds;
        if (wasPlaying) PlayingChanged?.Invoke();
    }

    private void Surface_Draw(object? sender, DrawEventArgs e)
    {
        var now = DateTime.UtcNow;
        var delta = (now - _lastFrame).TotalSeconds;
        _lastFrame = now;
        if (delta <= 0 || delta > 0.1) delta = 0;
        var position = PositionSeconds;
        if (IsPlaying && position >= _endSeconds)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _player!.Position = TimeSpan.FromSeconds(_startSeconds);
                _baseSeconds = _startSeconds;
                _clock.Restart();
            }));
            position = _startSeconds;
        }
        _driver?.Apply(position);
        _sim.Update(e.Context, e.Surface.ColorTextureView, e.Surface.TextureWidth, e.Surface.TextureHeight, delta);
    }
}
