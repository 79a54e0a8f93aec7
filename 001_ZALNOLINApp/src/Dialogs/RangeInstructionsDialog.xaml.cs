/*
 * Shows the message from its constructor with one OK button, which is also the default button, so
 * Enter closes it.
 */
using System.Windows;

namespace ZALNOLIN.App.Dialogs
{
    /// <summary>
    /// One line of guidance with an OK button.
    /// </summary>
    public partial class RangeInstructionsDialog : Window
    {
        public RangeInstructionsDialog(string message)
        {
            InitializeComponent();
            MessageText.Text = message;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
