/*
 * Asks how Idea Assist should treat the selected stretch before the review opens. Continue closes
 * with DialogResult true and Mode holds the choice; the caller hands every mode but Replace to the
 * review as a rework.
 */
using System.Windows;

namespace ZALNOLIN.App.Dialogs;

public enum IdeaAssistMode
{
    Rework,
    Replace,
}

public partial class IdeaAssistDialog : Window
{
    /// <summary>The chosen mode. Only meaningful after ShowDialog() returns true.</summary>
    public IdeaAssistMode Mode => ReplaceOption.IsChecked == true ? IdeaAssistMode.Replace : IdeaAssistMode.Rework;

    public IdeaAssistDialog() => InitializeComponent();

    private void ContinueButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
