/*
 * Reports the result of converting a legacy .ctl control file: a summary line, the items the user
 * should review and a tally of routine conversions and drops. The user can fix flagged items in
 * CtlIssueEditorDialog. The fixed text is then converted again, and the dialog refills itself, as
 * many times as needed. The caller reads Result after Accept, and it always holds the latest
 * conversion.
 */
namespace ZALNOLIN.App.Dialogs;

using System.Linq;
using System.Windows;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Legacy;

public partial class CtlImportReportDialog : Window
{
    private sealed record ReviewRow(string Time, string Message);
    private sealed record TallyRow(string Count, string Label);

    /// <summary>
    /// This holds the current .ctl text, which each round of editing replaces so the next edit
    /// starts from the fixed version.
    /// </summary>
    private string _ctlFileName;
    private string _ctlText;

    public CtlImportResult Result { get; private set; }

    public CtlImportReportDialog(CtlImportResult result, string ctlFileName, string ctlText)
    {
        InitializeComponent();
        _ctlFileName = ctlFileName;
        _ctlText = ctlText;
        Result = result;
        Populate(result);
    }

    /// <summary>
    /// Populate is called from the constructor and again after each reconversion. It rebuilds every
    /// section from the given result and replaces Result.
    /// </summary>
    private void Populate(CtlImportResult result)
    {
        Result = result;
        SummaryText.Text =
            $"Converted \"{_ctlFileName}\" — {result.ReviewItems.Count} item(s) need your review, " +
            $"{result.Tally.Values.Sum()} systematic conversion(s)/drop(s) logged below. " +
            "Accept to load the converted show, or Cancel to start with a blank show instead.";

        // Fixing an item means editing the .ctl itself and reconverting - see
        // CtlIssueEditorDialog. Only offer it when there actually is something to fix.
        EditCtlButton.Visibility = result.ReviewItems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (result.ReviewItems.Count == 0)
        {
            ReviewSection.Visibility = Visibility.Collapsed;
        }
        else
        {
            ReviewSection.Visibility = Visibility.Visible;
            // Review items are listed in timeline order, with each column converted to a time
            // label.
            ReviewList.ItemsSource = result.ReviewItems
                .OrderBy(r => r.Column)
                .Select(r => new ReviewRow(Timing.ColumnToTime(r.Column), r.Message))
                .ToList();
        }

        // The largest counts come first. Example: a tally of {A: 3, B: 5} shows "5× B" and then
        // "3× A". An empty tally shows a single explanatory row instead.
        TallyList.ItemsSource = result.Tally.Count == 0
            ? new[] { new TallyRow("", "Nothing to report — every command converted cleanly.") }
            : result.Tally
                .OrderByDescending(t => t.Value)
                .Select(t => new TallyRow($"{t.Value}× ", t.Key))
                .ToList();
    }

    private void EditCtlButton_Click(object sender, RoutedEventArgs e)
    {
        var editor = new CtlIssueEditorDialog(_ctlText, Result.ReviewItems) { Owner = this };
        // The dialog changes nothing if the editor is cancelled or returns no updated text.
        if (editor.ShowDialog() != true || editor.UpdatedCtlText is not { } updated) return;

        _ctlText = updated;
        Populate(CtlImporter.Import(_ctlText));
    }

    /// <summary>
    /// Accept keeps Result for the caller to load. Cancel returns false, and the summary text tells
    /// the user a blank show starts instead.
    /// </summary>
    private void AcceptButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
