/*
 * Asks for a feedback message on a song someone shared. Send (enabled once something is typed)
 * closes with DialogResult true and Message holds the trimmed text; Cancel or Esc closes with false.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNOLIN.App.Dialogs;

public partial class FeedbackDialog : Window
{
    /// <summary>The message to send. Only meaningful after ShowDialog() returns true.</summary>
    public string Message => MessageTextBox.Text.Trim();

    public FeedbackDialog(string songName)
    {
        InitializeComponent();
        HeadingText.Text = $"Feedback on \"{songName}\"";
        Loaded += (_, _) => MessageTextBox.Focus();
    }

    private void MessageTextBox_TextChanged(object sender, TextChangedEventArgs e) =>
        SendButton.IsEnabled = !string.IsNullOrWhiteSpace(MessageTextBox.Text);

    private void SendButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
