/*
 * Runs ScatteredSongScanner on a worker thread when the window loads and passes each match back to
 * the UI thread, where AddRow builds a row for it and records it in _pending. MoveOne moves a
 * single match with MoveIntoLibrary, and Move all calls it for each row still pending. Rows leave
 * _pending only after a successful move, which also raises SongMoved. Closing the window cancels
 * the token the scan runs under.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ZALNOLIN.Core;

namespace ZALNOLIN.App.Dialogs;

/// <summary>
/// Scans the music library for songs stranded in the wrong folder, shows each
/// match for the person to confirm, and — when they click Move — puts it back into the
/// library (see <see cref="ScatteredSongScanner"/>).
/// </summary>
public partial class ScatteredSongsDialog : Window
{
    /// <summary>
    /// Cancelled by Window_Closing and given to both the scanner and Task.Run, so a scan that is
    /// still running is told to stop when the window goes away.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Rows whose move has not yet succeeded; failed rows stay here, so Move all tries them again.
    /// </summary>
    private readonly List<PendingRow> _pending = new();
    private readonly string _musicLibraryRoot;

    /// <summary>Fires whenever a song is successfully moved.</summary>
    public event Action? SongMoved;

    /// <summary>A result row still awaiting a possible move — its button and status line stay live after the scan finishes.</summary>
    private sealed record PendingRow(ScatteredSongMatch Match, TextBlock Status, Button MoveButton);

    public ScatteredSongsDialog(string musicLibraryRoot)
    {
        InitializeComponent();
        _musicLibraryRoot = musicLibraryRoot;
        Loaded += ScatteredSongsDialog_Loaded;
    }

    /// <summary>
    /// This is async void because it is an event handler; the scan runs off the UI thread, and
    /// every control update goes back through Dispatcher.Invoke.
    /// </summary>
    private async void ScatteredSongsDialog_Loaded(object sender, RoutedEventArgs e)
    {
        // Only incremented inside Dispatcher.Invoke on the UI thread; the progress callback reads
        // it to stop showing folder names once a match exists.
        int found = 0;
        DateTime lastProgressUpdate = DateTime.MinValue;
        try
        {
            await Task.Run(() =>
            {
                var scanner = ScatteredSongScanner.Scan(_musicLibraryRoot, _cts.Token, dir =>
                {
                    // Only shown before the first match arrives — after that the status line switches to
                    // "Found N songs so far…" so a long scan visibly finds things as it goes. Throttled
                    // (<= ~7 updates/sec) too, because this is called once per folder deep in the tree and
                    // would otherwise flood the Dispatcher with redundant progress messages.
                    if (found > 0) return;
                    var now = DateTime.UtcNow;
                    // Allows at most one update per 150 ms. A callback 100 ms after the last shown
                    // one is dropped, and one at 160 ms is shown; MinValue lets the first call
                    // through.
                    if ((now - lastProgressUpdate).TotalMilliseconds < 150) return;
                    lastProgressUpdate = now;
                    Dispatcher.Invoke(() => StatusText.Text = $"Scanning… {dir}");
                });

                foreach (var match in scanner)
                {
                    var captured = match;
                    Dispatcher.Invoke(() =>
                    {
                        found++;
                        AddRow(captured);
                        // With found = 1 this reads "Found 1 song so far… still scanning."; from 2
                        // upward it says "songs".
                        StatusText.Text = $"Found {found} song{(found == 1 ? "" : "s")} so far… still scanning.";
                        MoveAllButton.IsEnabled = true;
                    });
                }
            }, _cts.Token);
        }
        catch (OperationCanceledException) { return; } // window closed mid-scan — nothing to report

        // Reached only when the scan was not cancelled; replaces the "so far" text with the final
        // count.
        StatusText.Text = found == 0
            ? "No scattered songs found — your hard drive is clean."
            : $"Found {found} song{(found == 1 ? "" : "s")}.";
    }

    /// <summary>
    /// Builds a row with the song name, its folder, a collapsed status line and a Move button, then
    /// registers it in _pending for the button's click handler.
    /// </summary>
    private void AddRow(ScatteredSongMatch match)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x1B, 0x27)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x2A, 0x32, 0x44)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(10, 8, 10, 8)
        };

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel();
        text.Children.Add(new TextBlock
        {
            Text = Path.GetFileNameWithoutExtension(match.Mp3Path),
            FontSize = 13, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        text.Children.Add(new TextBlock
        {
            Text = Path.GetDirectoryName(match.Mp3Path),
            FontSize = 11, Foreground = Brushes.Gray,
            TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0)
        });
        var status = new TextBlock { FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 2, 0, 0), Visibility = Visibility.Collapsed };
        text.Children.Add(status);
        Grid.SetColumn(text, 0);
        grid.Children.Add(text);

        var moveBtn = new Button { Content = "Move", Padding = new Thickness(14, 4, 14, 4), VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(moveBtn, 1);
        grid.Children.Add(moveBtn);

        border.Child = grid;
        ResultsPanel.Children.Add(border);

        var entry = new PendingRow(match, status, moveBtn);
        _pending.Add(entry);
        moveBtn.Click += (_, _) => MoveOne(entry);
    }

    private void MoveOne(PendingRow entry)
    {
        // Stays disabled after a success, so a row that has been moved cannot be moved again; it
        // is re-enabled below only on failure.
        entry.MoveButton.IsEnabled = false;
        var result = ScatteredSongScanner.MoveIntoLibrary(entry.Match, _musicLibraryRoot);
        entry.Status.Text = result.Message;
        entry.Status.Foreground = result.Success
            ? new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50))
            : Brushes.OrangeRed;
        entry.Status.Visibility = Visibility.Visible;
        if (result.Success)
        {
            entry.MoveButton.Content = "Moved";
            // Removing the row keeps Move all from trying it again; when the last row goes, Move
            // all is disabled.
            _pending.Remove(entry);
            if (_pending.Count == 0) MoveAllButton.IsEnabled = false;
            SongMoved?.Invoke();
        }
        else
        {
            // Keep "Move" available so the person can retry.
            entry.MoveButton.IsEnabled = true;
        }
    }

    private void MoveAllButton_Click(object sender, RoutedEventArgs e)
    {
        // ToList takes a copy because MoveOne removes successful rows from _pending, and changing
        // a List during its own foreach would throw.
        foreach (var entry in _pending.ToList()) MoveOne(entry);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Signals the scan to stop; if that surfaces as OperationCanceledException, the Loaded handler
    /// returns without updating the status.
    /// </summary>
    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) => _cts.Cancel();
}
