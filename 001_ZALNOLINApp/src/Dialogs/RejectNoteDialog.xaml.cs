/*
 * Asks for an optional note before a song is rejected. Reject sets DialogResult to true, while
 * Cancel or Esc (through IsCancel) sets it to false, so callers read Note only after ShowDialog()
 * returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNOLIN.App.Dialogs;

/// <summary>
/// Small dialog shown when the person rejects a newly-added song. Collects an optional
/// free-text note (e.g. "audio quality is poor", "sounds like a different song entirely").
/// </summary>
public partial class RejectNoteDialog : Window
{
    /// <summary>The note the person typed, or null if it was left blank. Only meaningful after ShowDialog() returns true.</summary>
    public string? Note =>
        string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();

    public RejectNoteDialog(string songName)
    {
        InitializeComponent();
        HeadingText.Text = $"Reject \"{songName}\"?";
        // Puts the cursor in the note box once the window is shown, so typing can start at once.
        Loaded += (_, _) => NoteBox.Focus();
    }

    private void RejectButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
