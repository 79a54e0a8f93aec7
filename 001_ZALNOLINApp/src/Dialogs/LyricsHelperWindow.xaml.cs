/*
 * Lets the user edit a show's lyric text, follow the song with a small player and run speech
 * recognition that replaces the show's notes with the heard words. Every edit is written straight
 * into Show.LyricsText, and a 100 ms timer that runs only while the window is visible polls the
 * host's Playback callbacks to move the waveform, playhead and clock. A recognition run pauses
 * playback and offers the extension download if it is missing. It then transcribes the audio
 * guided by the typed text, title and artist, writes each word into Show.Notes at a
 * tenth-of-a-second column and raises NotesPlaced. While a run is active, _recognitionCancel is
 * set and the same button cancels it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Extensions;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.Lyrics;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Dialogs;

// What the helper needs from the host's player, without borrowing
// the main window's whole view model.
public sealed record LyricsPlayback(
    Func<WaveformPeaks?> Peaks,
    Func<bool> IsPlaying,
    Func<double> PositionSeconds,
    Action TogglePlay,
    Action Pause,
    Action<double> SeekSeconds);

// Helps the user put words on the timeline: type or paste what is
// sung, then let the optional speech-to-text extension listen to the
// song and pin every word onto the notes line.
public partial class LyricsHelperWindow : Window
{
    /// <summary>
    /// Replaced by SetShow; its LyricsText, Notes and ManualNoteColumns are edited in place.
    /// </summary>
    private Show _show;
    /// <summary>
    /// The peaks object last handed to Wave; UpdatePlayer compares by reference, so the waveform is
    /// rebuilt only when the host returns a different object.
    /// </summary>
    private WaveformPeaks? _shownPeaks;
    /// <summary>
    /// Non-null exactly while a recognition run is in progress, serving as the flag for the
    /// button's Start/Stop role and for UpdateForText.
    /// </summary>
    private CancellationTokenSource? _recognitionCancel;

    private static readonly Brush Green = Frozen(new SolidColorBrush(Color.FromRgb(52, 211, 153)));
    private static readonly Brush Red = Frozen(new SolidColorBrush(Color.FromRgb(248, 113, 113)));

    // Audio used for listening.
    public Func<string?>? AudioPathProvider { get; set; }

    // Player commands and position supplied by the host; while null
    // the player row stays hidden.
    public LyricsPlayback? Playback { get; set; }

    // Raised after notes were written into the show, so the main
    // window re-renders its notes line.
    public event Action? NotesPlaced;

    private readonly DispatcherTimer _playerTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(100),
    };

    public LyricsHelperWindow(Show show)
    {
        InitializeComponent();
        _show = show;

        // When the new text differs from the box's content, TextChanged writes it back into the
        // show; the explicit UpdateForText covers the case where nothing changes.
        LyricsTextBox.Text = show.LyricsText ?? "";
        UpdateForText();

        // Per-user data folder for the web runtime.
        AnimationView.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZALNOLIN", "WebView2"),
        };

        // Same dark background as the page so the first paint does
        // not flash white while the page spins up.
        AnimationView.DefaultBackgroundColor = System.Drawing.Color.FromArgb(11, 18, 35);

        Wave.SeekRequested += seconds => Playback?.SeekSeconds(seconds);

        _playerTimer.Tick += (_, _) => UpdatePlayer();
        // An immediate UpdatePlayer on showing avoids waiting one 100 ms tick for the first
        // refresh.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { _playerTimer.Start(); UpdatePlayer(); } else { _playerTimer.Stop(); }
        };
        Loaded += (_, _) => WindowPositionSettings.Load().ApplyTo(this, "LyricsHelper");
        Deactivated += (_, _) => WindowPositionSettings.Load().Remember(this, "LyricsHelper");
    }

    /// <summary>
    /// Clearing _shownPeaks forces a waveform redraw on the next tick unless the new peaks are also
    /// null, and the old result line is hidden because it belonged to the previous show.
    /// </summary>
    public void SetShow(Show show)
    {
        _show = show;
        _shownPeaks = null;
        LyricsTextBox.Text = show.LyricsText ?? "";
        ResultText.Visibility = Visibility.Collapsed;
        UpdateForText();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancelling lets a running recognition end through its OperationCanceledException path.
        _recognitionCancel?.Cancel();
        _playerTimer.Stop();
        AnimationView.Dispose(); // WebView2 (an HwndHost) holds native resources
        base.OnClosed(e);
    }

    private void LyricsTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _show.LyricsText = LyricsTextBox.Text;
        // An earlier result no longer matches edited text, so it is hidden.
        ResultText.Visibility = Visibility.Collapsed;
        UpdateForText();
    }

    /// <summary>
    /// The button stays enabled during a run so Stop remains clickable; with blank text and no run
    /// it is disabled.
    /// </summary>
    private void UpdateForText()
    {
        bool hasText = !string.IsNullOrWhiteSpace(LyricsTextBox.Text);
        EmptyHint.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
        CleanUpHint.Visibility = hasText && _recognitionCancel == null
            ? Visibility.Visible : Visibility.Collapsed;
        GetLyricsButton.IsEnabled = hasText || _recognitionCancel != null;
    }

    private void EmptyHint_MouseDown(object sender, MouseButtonEventArgs e) =>
        LyricsTextBox.Focus();

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Handled is set first so the Hyperlink does no navigation of its own; a failed shell
        // launch is ignored.
        e.Handled = true;
        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // No browser available: the link simply does nothing.
        }
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e) => Playback?.TogglePlay();

    // Shows the player row only while the host supplies playback, and
    // refreshes the waveform only when the song's peaks change.
    private void UpdatePlayer()
    {
        if (Playback is not { } player)
        {
            PlayerRow.Visibility = Visibility.Collapsed;
            return;
        }

        PlayerRow.Visibility = Visibility.Visible;
        WaveformPeaks? peaks = player.Peaks();
        if (!ReferenceEquals(peaks, _shownPeaks))
        {
            _shownPeaks = peaks;
            // The selection spans the whole song, bucket count times seconds per bucket: 3000
            // buckets at 0.05 s give 0 to 150 s.
            Wave.SetSelection(peaks, start: 0,
                end: peaks is null ? 1 : peaks.Max.Length * peaks.SecondsPerBucket);
        }

        double position = player.PositionSeconds();
        Wave.Playhead = position;
        // Read every tick, so the glyph follows playback started or stopped elsewhere.
        PlayGlyph.Text = player.IsPlaying() ? "❚❚" : "▶";
        TimeText.Text = Clock(position) + " / " +
            Clock(peaks is null ? 0 : peaks.Max.Length * peaks.SecondsPerBucket);
    }

    /// <summary>
    /// Truncates to whole seconds and clamps negatives to zero: 125.9 s gives 2:05, and -3 s gives
    /// 0:00.
    /// </summary>
    private static string Clock(double seconds)
    {
        int whole = Math.Max(0, (int)seconds);
        return $"{whole / 60}:{whole % 60:D2}";
    }

    private async void GetLyricsButton_Click(object sender, RoutedEventArgs e)
    {
        // A click during a run only cancels it; the run's own finally block restores the editor.
        if (_recognitionCancel != null)
        {
            _recognitionCancel.Cancel();
            return;
        }

        string? audioPath = AudioPathProvider?.Invoke();
        if (audioPath == null || !File.Exists(audioPath))
        {
            ShowResult("Open a song first, then ZALNOLIN can listen to it.", error: true);
            return;
        }

        Playback?.Pause(); // listening replaces playback
        // Text, title, artist and the IsUnencryptedBypassHeld result are read once, so the whole
        // run uses the values from its start.
        string chosen = LyricsTextBox.Text;
        string title = System.IO.Path.GetFileNameWithoutExtension(audioPath);
        string artist = _show.Artist;
        Show show = _show;
        bool bypass = AudioLoadPolicy.IsUnencryptedBypassHeld();

        using var cancel = new CancellationTokenSource();
        _recognitionCancel = cancel;
        SetWorking(true);
        try
        {
            if (!LyricsExtension.IsInstalled)
            {
                var consent = MessageBox.Show(this,
                    "Listening to the song needs the Lyrics extension pack " +
                    "(about 550 MB).\n\n" +
                    "Shall ZALNOLIN download it now? You only do this once, " +
                    "and you can remove it again in Settings.",
                    "Lyrics extension",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                // Declining returns through finally, which ends the run state and leaves the notes
                // untouched.
                if (consent != MessageBoxResult.Yes)
                    return;

                StatusText.Text = "Downloading the Lyrics extension…";
                // The download reports into the same progress bar and honours the Stop token.
                await LyricsExtension.DownloadAsync(
                    new Progress<double>(p => Progress.Value = p), cancel.Token);
            }

            Progress.Value = 0;
            // The status callback goes through Dispatcher.Invoke so the text is set on the UI
            // thread whichever thread reports it.
            List<LyricNote> sung = await LyricsTranscriber.TranscribeAsync(
                audioPath, bypass, chosen, title, artist,
                new Progress<double>(p => Progress.Value = p),
                status => Dispatcher.Invoke(() =>
                    StatusText.Text = status + " This can take a few minutes."),
                cancel.Token);

            if (sung.Count == 0)
            {
                ShowResult("ZALNOLIN could not hear any words in this song.", error: true);
                return;
            }

            // A successful run replaces every note and clears ManualNoteColumns; an empty result
            // above keeps the old notes.
            show.Notes.Clear();
            show.ManualNoteColumns.Clear();
            // Columns run from 0 to TotalCols - 1; a show with no columns maps every word to 0.
            int lastColumn = Math.Max(0, show.TotalCols - 1);
            foreach (var note in sung)
            {
                // Seconds become tenths: a word at 12.34 s lands in column 123, and anything past
                // the end is clamped to the last column.
                int column = Math.Clamp(
                    (int)Math.Round(note.StartSeconds * 10.0),
                    0, lastColumn);
                show.Notes[column] = show.Notes.TryGetValue(column, out string? existing)
                    ? existing + " " + note.Text
                    : note.Text;
            }

            NotesPlaced?.Invoke();
            ShowResult($"Done: {sung.Count} notes are on the timeline.", error: false);
        }
        catch (OperationCanceledException)
        {
            // Stopped by the user.
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException
            or UnauthorizedAccessException or DllNotFoundException or BadImageFormatException)
        {
            ShowResult("That did not work: " + ex.Message, error: true);
        }
        finally
        {
            // Cleared before SetWorking(false) so UpdateForText sees no run and restores the
            // clean-up hint and button state.
            _recognitionCancel = null;
            SetWorking(false);
        }
    }

    private void SetWorking(bool working)
    {
        EditorPanel.Visibility = working ? Visibility.Collapsed : Visibility.Visible;
        WorkingPanel.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        PlayButton.IsEnabled = !working;
        GetLyricsButton.Content = working ? "Stop" : "Start recognition";
        if (working)
        {
            Progress.Value = 0;
            StatusText.Text = "";
            ResultText.Visibility = Visibility.Collapsed;
            // Not awaited; InitAnimationAsync catches every exception itself.
            _ = ShowAnimationAsync();
        }
        UpdateForText();
    }

    private void ShowResult(string text, bool error)
    {
        ResultText.Text = text;
        ResultText.Foreground = error ? Red : Green;
        ResultText.Visibility = Visibility.Visible;
    }

    private Task? _animationInit;

    /// <summary>
    /// The cached task makes the web view set up at most once per window, however many runs follow.
    /// </summary>
    private Task ShowAnimationAsync() => _animationInit ??= InitAnimationAsync();

    // CoreWebView2 is constructed lazily and only here: a dialog
    // that never reached recognition (or was opened on a machine
    // without the WebView2 runtime) pays nothing and can never be
    // taken down by it.
    private async Task InitAnimationAsync()
    {
        try
        {
            // Creates the runtime on first use; if it is missing this throws, and the catch shows
            // the plain fallback.
            await AnimationView.EnsureCoreWebView2Async();
            var core = AnimationView.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            // Setting the colour scheme can fail on its own, so it is isolated and the animation
            // still loads.
            try { core.Profile.PreferredColorScheme = Microsoft.Web.WebView2.Core.CoreWebView2PreferredColorScheme.Dark; }
            catch (Exception) { /* a normal scrollbar beats failing the animation */ }

            // Dark background behind the illustration, matching its
            // own colour.
            using var stream = Application.GetResourceStream(
                new Uri("pack://application:,,,/ZALNOLIN.App;component/Assets/LyricsTuning.svg"))!.Stream;
            using var reader = new StreamReader(stream);
            string markup = await reader.ReadToEndAsync();
            // The page centres the SVG on #0B1223, the same colour as DefaultBackgroundColor (11,
            // 18, 35), so no seam shows.
            core.NavigateToString(
                "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"color-scheme\" content=\"dark\">" +
                "<style>html,body{margin:0;height:100%;background:#0B1223;display:flex;align-items:center;justify-content:center;overflow:hidden}" +
                "svg{width:min(92vw,520px);height:auto}</style></head><body>" + markup + "</body></html>");
        }
        catch (Exception)
        {
            // Without the web runtime a plain fallback is shown
            // instead, never an error.
            AnimationView.Visibility = Visibility.Collapsed;
            AnimationFallback.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Freezes and returns the same object, letting static brushes be built inline in field
    /// initialisers.
    /// </summary>
    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
