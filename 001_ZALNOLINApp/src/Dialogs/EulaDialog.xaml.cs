/*
 * Shows the End User License Agreement in a scrolling dialog, built like PrivacyPolicyDialog. The
 * about box and the registration form's link open it view-only: a plain window with Close. The
 * launch-time consent (App.OnStartup) opens it without viewOnly, asking for a decision instead:
 * Accept closes with DialogResult true, Decline (or the title bar) with false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZALNOLIN.App.Dialogs;

public partial class EulaDialog : Window
{
    /// <summary>The version of the licence text below, the one the registration form records.</summary>
    public const int CurrentVersion = 2;

    public EulaDialog(bool viewOnly)
    {
        InitializeComponent();
        if (!viewOnly)
        {
            DeclineButton.Visibility = Visibility.Visible;
            AcceptButton.Visibility = Visibility.Visible;
            CloseButton.Visibility = Visibility.Collapsed;
        }

        PrivacyPolicyDialog.AddSections(EulaBodyPanel, Sections);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private void AcceptButton_Click(object sender, RoutedEventArgs e) => DialogResult = true;

    private void DeclineButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// The licence text (version 2, the version the registration form records). The wording here is
    /// a stand-in: the project's own licence text was not among the surviving files.
    /// </summary>
    private static readonly (string Heading, string Body)[] Sections =
    {
        ("", "This End User License Agreement is between you and the providers of ZALNOLIN: Lakeview Township, " +
             "the Harbor Arts Volunteers, and Sam Example (developer). By using ZALNOLIN you agree to it."),
        ("Licence", "ZALNOLIN is licensed to you, not sold. You may use it to design and play fountain and lighting " +
             "shows. You may not copy, resell, share or redistribute the software, or try to get around its API key " +
             "or its song approval."),
        ("Your API key", "Using ZALNOLIN needs an API key issued to you. It is personal: keep it to yourself."),
        ("Songs", "Only approved songs can be loaded. Make sure you have the right to use any music you bring into a show."),
        ("No warranty", "ZALNOLIN is provided as is, without warranty of any kind, to the extent the law allows."),
        ("Privacy", "How your information is handled is described in the ZALNOLIN Privacy Policy."),
        ("Contact", "Questions about this agreement can be sent to info@lakeview-shows.example."),
    };
}
