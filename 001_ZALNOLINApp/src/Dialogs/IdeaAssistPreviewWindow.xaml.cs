/*
 * Plays a generated show over a window of the song so the user can judge it before accepting. On
 * load the window calls the supplied build delegate with the current seed, wraps the returned
 * preview show in a simulator driver, fills the capacity gauge from the build's percent and starts
 * the audio. Each surface frame derives the song position from a stopwatch plus a base offset,
 * loops back when past the end, and hands that position to the driver before stepping the GPU
 * simulator. New Variation and creativity changes rerun the build, and a shared ticket counter
 * lets only the newest build take effect; closing bumps the ticket so any build in flight is
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using Vortice.Wpf;
using WpfMedia = System.Windows.Media;

namespace ZALNOLIN.App.Dialogs
{
    /// <summary>
    /// A proposal variation: its segments, its recipe seed, its creativity, and the user's mark.
    /// </summary>
    public sealed class IdeaVariation
    {
        /// <summary>
        /// LightSeed starts equal to seed, and an object initializer can override it because it is
        /// init-only.
        /// </summary>
        public IdeaVariation(IReadOnlyList<IdeaAssistRunner.Segment> segments, int seed,
            double creativity, string name)
        {
            Segments = segments;
            Seed = seed;
            Creativity = creativity;
            Name = name;
            LightSeed = seed;
        }

        public IReadOnlyList<IdeaAssistRunner.Segment> Segments { get; }
        public int Seed { get; }
        public double Creativity { get; set; }
        public string Name { get; }

        /// <summary>The lighting recipe's seed.</summary>
        public int LightSeed { get; init; }
        public StageRating Rating { get; set; }
        public StageAspect RatedAspect { get; set; }

        public bool Linked { get; set; }

        /// <summary>Set for a variation produced by mixing two favourites: the two parent recipes.</summary>
        public (IdeaVariation A, IdeaVariation B)? Parents { get; init; }

        /// <summary>Each section's recipe, in order: a blend rebuilds each parent's own pieces and splits
        /// the run at the seam; a single variation rebuilds its segments at per-piece seeds.</summary>
        public List<IdeaAssistRunner.MixPiece> Pieces(MusicAnalysis analysis)
        {
            // A blend rebuilds both parents' pieces, recursing if a parent is itself a blend, and
            // passes the span from the first segment's First to the last segment's Last, so
            // Segments needs at least one entry.
            if (Parents is (var a, var b))
                return IdeaAssistRunner.MixPieces(analysis, a.Pieces(analysis), b.Pieces(analysis),
                    Segments[0].First, Segments[^1].Last);
            // Pieces are spaced 977 apart: with Seed 5 and LightSeed 8, piece 0 gets 5/8, piece 1
            // gets 982/985, piece 2 gets 1959/1962.
            return Segments.Select((s, i) => new IdeaAssistRunner.MixPiece(s, Seed + 977 * i, LightSeed + 977 * i)).ToList();
        }
    }

    /// <summary>
    /// Pairs the button the dialog closed with and the seed that was last built.
    /// </summary>
    public sealed record IdeaAssistPreviewOutcome(IdeaAssistPreviewResult Result, int Seed);

    /// <summary>
    /// Plays a generated idea over the song, laid next to what's already there — so before committing
    /// the user hears both the way the AI heard them. "New Variation" rolls another candidate without
    /// closing.
    /// </summary>
    public partial class IdeaAssistPreviewWindow
    {
        private static readonly Brush Used = new SolidColorBrush(WpfMedia.Color.FromRgb(156, 192, 255));
        private static readonly Brush Added = new SolidColorBrush(WpfMedia.Color.FromRgb(75, 123, 201));
        /// <summary>
        /// Replaces the added-fill colour when the total after this idea exceeds the limit.
        /// </summary>
        private static readonly Brush OverAdded = new SolidColorBrush(WpfMedia.Color.FromRgb(224, 138, 30));

        private readonly string _audioPath;
        private readonly int _currentPercent;
        private readonly int _limitPercent;
        private readonly Func<int, Task<IdeaAssistPreviewBuild>> _build;
        private readonly ChorusCutoffs _cutoffs;
        private readonly SimulatorCalibrationSettings _calibration;
        /// <summary>
        /// Owned by the window: the surface's load and unload events create and release its GPU
        /// content.
        /// </summary>
        private readonly GpuParticleRenderer _sim = new();
        /// <summary>
        /// Time since playback last started or resumed; added to _baseSeconds to get the song
        /// position.
        /// </summary>
        private readonly Stopwatch _clock = new();

        /// <summary>
        /// Replaced on each successful build; while null, frames still step the simulator but
        /// nothing drives it.
        /// </summary>
        private ShowSimulatorDriver? _driver;
        private DateTime _lastFrame = DateTime.UtcNow;
        /// <summary>
        /// Seed handed to the next build and reported in Outcome.
        /// </summary>
        private int _seed;
        /// <summary>
        /// Starts equal to the current percent so the gauge shows nothing added before the first
        /// build.
        /// </summary>
        private int _afterPercent;
        private AudioPlayer? _player;
        /// <summary>
        /// Song position where the stopwatch was last restarted, or where playback was paused.
        /// </summary>
        private double _baseSeconds;

        private readonly double _startSeconds;
        private readonly double _endSeconds;

        // One build at a time: a newer build bumps the ticket and the older build is ignored.
        private int _building;
        private bool _closing;

        private readonly Action<double>? _onCreativity;
        private DispatcherTimer? _creativityTimer;

        /// <summary>
        /// Defaults to Cancel with the start seed, so closing by the title bar reports a cancel.
        /// </summary>
        public IdeaAssistPreviewOutcome Outcome { get; private set; }

        public IdeaAssistPreviewWindow(string audioPath, int firstCol, int lastCol,
            int currentPercent, int limitPercent, int startSeed,
            Func<int, Task<IdeaAssistPreviewBuild>> build, ChorusCutoffs cutoffs,
            SimulatorCalibrationSettings calibration,
            bool showGauge = true, string useText = "Use This", string changeText = "Change Setting",
            string cancelText = "Cancel", Action<double>? onCreativity = null)
        {
            InitializeComponent();
            _onCreativity = onCreativity;
            if (onCreativity != null)
                CreativityPanel.Visibility = Visibility.Visible;
            if (!showGauge)
                Gauge.Visibility = Visibility.Collapsed;
            UseButton.Content = useText;
            ChangeButton.Content = changeText;
            CancelButtonControl.Content = cancelText;
            // An empty label hides the change button entirely.
            if (string.IsNullOrEmpty(changeText))
                ChangeButton.Visibility = Visibility.Collapsed;

            _audioPath = audioPath;
            _currentPercent = currentPercent;
            _limitPercent = limitPercent;
            _build = build;
            _cutoffs = cutoffs;
            _calibration = calibration;
            // The code treats a column as a tenth of a second: firstCol 35 starts at 1.5 s, two
            // seconds early, clamped at 0 for firstCol 10; lastCol 99 ends at 11.0 s, one second
            // past the section.
            _startSeconds = Math.Max(0, firstCol - 20) / 10.0;
            _endSeconds = (lastCol + 1) / 10.0 + 1.0;
            _baseSeconds = _startSeconds;
            _seed = startSeed;
            _afterPercent = currentPercent;
            Outcome = new IdeaAssistPreviewOutcome(IdeaAssistPreviewResult.Cancel, startSeed);

            // The space bar means play/pause.
            PreviewKeyDown += (_, e) =>
            {
                // Only once a build has succeeded; the key is marked handled so the focused
                // control does not also act on it.
                if (e.Key == Key.Space && PlayButton.IsEnabled)
                {
                    e.Handled = true;
                    TogglePlay();
                }
            };

            // The gauge is drawn with the current usage before the first build begins.
            Loaded += async (_, __) =>
            {
                UpdateGauge();
                await BuildAsync();
            };
        }

        /// <summary>
        /// The creativity the user picked when the dialog closed.
        /// </summary>
        public double Creativity => CreativitySlider.Value;

        private void CreativitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // IsLoaded skips the change raised while the XAML sets the initial value.
            if (_onCreativity == null || !IsLoaded)
                return;
            // Debounce: every change restarts a 450 ms timer, so the rebuild runs only after the
            // slider rests; removing then adding keeps exactly one Tick handler.
            _creativityTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _creativityTimer.Tick -= CreativityTimer_Tick;
            _creativityTimer.Tick += CreativityTimer_Tick;
            _creativityTimer.Stop();
            _creativityTimer.Start();
        }

        private async void CreativityTimer_Tick(object sender, EventArgs e)
        {
            // Stopping makes each rest fire once; the callback learns the new value before the
            // rebuild uses it.
            _creativityTimer?.Stop();
            if (_closing)
                return;
            _onCreativity?.Invoke(CreativitySlider.Value);
            await BuildAsync();
        }

        private bool IsPlaying => _player?.IsPlaying == true;

        private double Position => IsPlaying ? _baseSeconds + _clock.Elapsed.TotalSeconds : _baseSeconds;

        private async Task BuildAsync()
        {
            // Each call takes a new ticket; if builds 1 and 2 overlap and 1 finishes last, its
            // ticket no longer matches and its result is dropped.
            var ticket = Interlocked.Increment(ref _building);
            StatusText.Text = "Thinking up ideas...";
            StatusText.Visibility = Visibility.Visible;
            // Play, New Variation and Use stay off until this build lands.
            PlayButton.IsEnabled = NewVariationButton.IsEnabled = UseButton.IsEnabled = false;
            try
            {
                StageLog.Write("preview window: building");
                var build = await _build(_seed);
                StageLog.Write("preview window: built");
                // Checked after the await because another build or a close may have happened
                // meanwhile.
                if (ticket != _building || _closing)
                    return;

                _driver = new ShowSimulatorDriver(build.PreviewShow, _sim, _cutoffs);
                _afterPercent = build.AfterPercent;
                ShowGauge();
                StatusText.Visibility = Visibility.Collapsed;
                PlayButton.IsEnabled = NewVariationButton.IsEnabled = UseButton.IsEnabled = true;

                // Let a frame render before playback starts.
                await Dispatcher.Yield(DispatcherPriority.Render);
                // Rechecked because the yield is another await during which a newer build or a
                // close can start.
                if (ticket == _building && !_closing)
                    StartPlayback();
            }
            catch (Exception ex)
            {
                if (_closing)
                    return;
                StageLog.Write("preview build failed: " + ex);
                StatusText.Text = "Couldn't build a preview: " + ex.Message;
                // Only New Variation comes back after a failure, so the user can roll another seed
                // but cannot play or use this one.
                NewVariationButton.IsEnabled = true;
            }
        }

        private void ShowGauge()
        {
            // With current 40, after 55 and limit 60 the text reads 40% used, +15%, = 55% of 60%;
            // a smaller after is shown as +0%.
            var addedPercent = Math.Max(0, _afterPercent - _currentPercent);
            GaugeText.Text = $"{_currentPercent}% used   +{addedPercent}% with this   =   {_afterPercent}% of {_limitPercent}%";
            AddedFill.Background = _afterPercent > _limitPercent ? OverAdded : Added;
            UpdateGauge();
        }

        private void UpdateGauge()
        {
            // A zero limit is treated as 1 to avoid dividing by zero.
            double max = Math.Max(1, _limitPercent);
            var usedFraction = Math.Min(1, _currentPercent / max);
            // For current 40, after 55, limit 60: used 0.667, total 0.917, so added 0.25 and rest
            // 0.083; totals past the limit clamp to 1.
            var totalFraction = Math.Min(1, Math.Max(_afterPercent, _currentPercent) / max);
            UsedCol.Width = new GridLength(usedFraction, GridUnitType.Star);
            AddedCol.Width = new GridLength(Math.Max(0, totalFraction - usedFraction), GridUnitType.Star);
            // Rest keeps a tiny nonzero star so a full bar still has a valid third column.
            RestCol.Width = new GridLength(Math.Max(0.0001, 1 - totalFraction), GridUnitType.Star);
            // Rounded at the right only where the bar ends.
            AddedFill.CornerRadius = totalFraction >= 0.999
                ? new CornerRadius(0, 5, 5, 0)
                : new CornerRadius(0);
        }

        private void StartPlayback()
        {
            try
            {
                // One player is created on first use and reused; every call seeks back to the
                // section start.
                _player ??= new AudioPlayer(_audioPath);
                _player.Position = TimeSpan.FromSeconds(_startSeconds);
                _baseSeconds = _startSeconds;
                _clock.Restart();
                _player.Play();
                PlayGlyph.Text = "\uE769";
            }
            catch (Exception ex)
            {
                // A playback failure is shown, but the buttons enabled by the build stay on.
                StatusText.Text = "The music couldn't be played: " + ex.Message;
                StatusText.Visibility = Visibility.Visible;
            }
        }

        private void PlayButton_Click(object sender, RoutedEventArgs e) => TogglePlay();

        private void TogglePlay()
        {
            if (_player == null)
                return;
            if (IsPlaying)
            {
                // Pausing folds the elapsed time into the base and resets the clock, so resuming
                // seeks to exactly this point.
                _baseSeconds = Position;
                _clock.Reset();
                _player.Pause();
                PlayGlyph.Text = "\uE768";
            }
            else
            {
                _player.Position = TimeSpan.FromSeconds(_baseSeconds);
                _clock.Restart();
                _player.Play();
                PlayGlyph.Text = "\uE769";
            }
        }

        private async void NewVariation_Click(object sender, RoutedEventArgs e)
        {
            // A fresh random seed in 1 to 999999 is built in place of the current one.
            _seed = Random.Shared.Next(1, 1_000_000);
            await BuildAsync();
        }

        private void Finish(IdeaAssistPreviewResult result)
        {
            Outcome = new IdeaAssistPreviewOutcome(result, _seed);
            // Setting DialogResult closes the modal dialog; only Use returns true, so callers tell
            // change from cancel by Outcome.Result.
            DialogResult = result == IdeaAssistPreviewResult.Use;
        }

        private void UseButton_Click(object sender, RoutedEventArgs e) => Finish(IdeaAssistPreviewResult.Use);

        private void ChangeButton_Click(object sender, RoutedEventArgs e) =>
            Finish(IdeaAssistPreviewResult.ChangeSettings);

        private void CancelButton_Click(object sender, RoutedEventArgs e) =>
            Finish(IdeaAssistPreviewResult.Cancel);

        // ---- rendering ----

        private void Surface_LoadContent(object sender, DrawingSurfaceEventArgs e)
        {
            // Calibration is applied before the shaders load from the Simulator\Shaders folder
            // next to the executable.
            _calibration.ApplyTo(_sim);
            _sim.LoadContent(e.Device, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Simulator", "Shaders"));
            _lastFrame = DateTime.UtcNow;
        }

        private void Surface_Draw(object sender, DrawEventArgs e)
        {
            var now = DateTime.UtcNow;
            var delta = (now - _lastFrame).TotalSeconds;
            _lastFrame = now;
            // Steps that are non-positive or longer than 0.1 s count as zero, so a stall does not
            // make the simulation jump.
            if (delta <= 0 || delta > 0.1)
                delta = 0;

            var position = Position;
            // Past the end, the restart is posted to the dispatcher rather than run inside the
            // draw, and this frame already shows the start position.
            if (IsPlaying && position >= _endSeconds)
            {
                Dispatcher.BeginInvoke(new Action(StartPlayback));
                position = _startSeconds;
            }

            _driver?.Apply(position);
            _sim.Update(e.Context, e.Surface.ColorTextureView, e.Surface.TextureWidth, e.Surface.TextureHeight, delta);
        }

        private void Surface_UnloadContent(object sender, DrawingSurfaceEventArgs e) => _sim.UnloadContent();

        private void Window_Closed(object sender, EventArgs e)
        {
            _closing = true;
            // Bumping the ticket makes any build still awaiting its result discard it.
            Interlocked.Increment(ref _building);
            try
            {
                // Pause errors are swallowed so the player is still disposed.
                _player?.Pause();
            }
            catch
            {
            }
            _player?.Dispose();
        }
    }
}
