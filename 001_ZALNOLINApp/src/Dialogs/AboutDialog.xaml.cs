/*
 * Shows a fixed version string and opens the EULA and privacy policy dialogs as modal children of
 * the about box.
 */
using System.Windows;

namespace ZALNOLIN.App.Dialogs;

/// <summary>
/// Short about box: build version + buttons for the EULA and Privacy Policy.
/// </summary>
public partial class AboutDialog : Window
{
    public AboutDialog()
    {
        InitializeComponent();
        VersionText.Text = "v4.0.3537 (11-10-2026)";
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void ViewEulaButton_Click(object sender, RoutedEventArgs e)
    {
        // Owner keeps the child on top of this window; ShowDialog blocks until the child closes.
        new EulaDialog(true) { Owner = this }.ShowDialog();
    }

    private void PrivacyPolicyButton_Click(object sender, RoutedEventArgs e)
    {
        new PrivacyPolicyDialog(false) { Owner = this }.ShowDialog();
    }
}
