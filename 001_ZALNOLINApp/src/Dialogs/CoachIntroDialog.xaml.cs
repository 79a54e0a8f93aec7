using System.Windows;

namespace ZALNOLIN.App.Dialogs;

public partial class CoachIntroDialog : Window
{
    public CoachIntroDialog() => InitializeComponent();
    private void Understand_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
