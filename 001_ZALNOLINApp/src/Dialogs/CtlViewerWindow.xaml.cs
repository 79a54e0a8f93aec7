/*
 * Shows a sequence's text read-only, filters it to the lines containing a search string, and
 * copies or saves it. The constructor keeps both the full text and a line array;
 * SearchBox_TextChanged swaps the displayed text between them and UpdateSummary reports the
 * counts. Copy and save always use the full text, never the filtered view.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace ZALNOLIN.App.Dialogs;

public partial class CtlViewerWindow : Window
{
    private readonly string _suggestedFileName;
    private readonly string _fullCtlText;
    private readonly string[] _lines;

    public CtlViewerWindow(string ctlText, string suggestedFileName = "sequence.ctl")
    {
        InitializeComponent();
        _fullCtlText = ctlText;
        // Empty entries are removed, so blank lines are neither counted nor searched: "a\n\nb"
        // gives 2 lines.
        _lines = ctlText.Split('\n', System.StringSplitOptions.RemoveEmptyEntries);
        _suggestedFileName = suggestedFileName;
        CtlText.Text = ctlText;
        UpdateSummary();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        var query = SearchBox.Text;
        // A blank or whitespace-only query restores the full text, including the blank lines that
        // the filtered view omits.
        if (string.IsNullOrWhiteSpace(query))
        {
            CtlText.Text = _fullCtlText;
            UpdateSummary();
            return;
        }

        var matching = _lines.Where(l => l.Contains(query, System.StringComparison.OrdinalIgnoreCase)).ToArray();
        CtlText.Text = string.Join('\n', matching);
        UpdateSummary(matchedLines: matching.Length, query: query);
    }

    private void UpdateSummary(int? matchedLines = null, string? query = null)
    {
        // N0 adds group separators, so 12345 characters shows as 12,345 in an en-US culture.
        SummaryText.Text = matchedLines is null
            ? $"{_lines.Length} lines, {_fullCtlText.Length:N0} characters"
            : $"{matchedLines} of {_lines.Length} lines matching \"{query}\"";
    }

    private void CopyButton_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(_fullCtlText);

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CTL files (*.ctl)|*.ctl|All files (*.*)|*.*",
            FileName = _suggestedFileName,
            Title = "Export CTL"
        };

        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            File.WriteAllText(dialog.FileName, _fullCtlText);
        }
        catch (System.Exception ex)
        {
            // Write failures are shown in a warning box instead of propagating out of the click
            // handler.
            MessageBox.Show(this, "Could not save CTL file: " + ex.Message, "ZALNOLIN", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
