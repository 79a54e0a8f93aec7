/*
 * Stand-in for the song encrypt dialog (F1+F2): the tool that turns dropped audio into the approved
 * .mp3cre format is not part of this build, so the window only says so. The check that songs are
 * approved stays in force: nothing here encrypts.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZALNOLIN.App.Dialogs;

public class EncryptDropDialog : Window
{
    public EncryptDropDialog()
    {
        Title = "Encrypt songs";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new TextBlock { Text = "Encrypting songs is not available in this build.", Margin = new Thickness(24) };
    }
}
