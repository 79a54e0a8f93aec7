/*
 * Asks about one legacy water staircase the cleanup found: clean this one up, skip it, clean it
 * and every later one without asking, or stop. The caller sets Message, shows the dialog, reads
 * Result and does the cleanup itself (WaterStaircaseCleanup.Apply). Closing the window any other
 * way leaves Result at Skip.
 */
using System.Windows;

namespace ZALNOLIN.App.Dialogs;

public partial class WaterStaircaseCleanupDialog : Window
{
    public enum CleanupChoice
    {
        Skip,
        CleanUp,
        CleanAll,
        Stop,
    }

    public string Message
    {
        get => MessageText.Text;
        set => MessageText.Text = value;
    }

    public CleanupChoice Result { get; private set; } = CleanupChoice.Skip;

    public WaterStaircaseCleanupDialog() => InitializeComponent();

    private void CleanUpButton_Click(object sender, RoutedEventArgs e) => Choose(CleanupChoice.CleanUp);

    private void CleanAllButton_Click(object sender, RoutedEventArgs e) => Choose(CleanupChoice.CleanAll);

    private void SkipButton_Click(object sender, RoutedEventArgs e) => Choose(CleanupChoice.Skip);

    private void StopButton_Click(object sender, RoutedEventArgs e) => Choose(CleanupChoice.Stop);

    private void Choose(CleanupChoice choice)
    {
        Result = choice;
        Close();
    }
}
