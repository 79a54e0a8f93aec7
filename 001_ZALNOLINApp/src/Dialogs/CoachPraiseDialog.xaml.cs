/*
 * Builds a one-off summary after Coach reviews a song: the praise list and headline, and a closing
 * line and button label chosen by how many notes were placed. The only action returns true to the
 * caller.
 */
namespace ZALNOLIN.App.Dialogs;

using System.Collections.Generic;
using System.Windows;

public partial class CoachPraiseDialog : Window
{
    // `praise` is the things about the song that landed well - may be empty; `noteCount`
    // is how many places Coach has marked for another look.
    public CoachPraiseDialog(IReadOnlyList<string> praise, int noteCount)
    {
        InitializeComponent();
        PraiseList.ItemsSource = praise;
        PraiseList.Visibility = praise.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        Headline.Text = praise.Count > 0
            ? "Seeing some good creativity. Nice work!"
            : "Thanks for sharing your song with Coach.";
        // With no notes, the button only closes. Otherwise it leads on to the marked notes, and
        // the wording is singular for 1 and "There are 3 places" for 3.
        if (noteCount == 0)
        {
            NextText.Text = "Nothing else stands out. What is on the timeline looks consistent with the music, and Coach has no recommendations. It's your song, and it's looking good.";
            ContinueButton.Content = "Thanks, Coach";
        }
        else
        {
            NextText.Text = (noteCount == 1 ? "There is one place" : $"There are {noteCount} places") +
                " you might want to take another look at. They are marked on the Coach row above your Notes row, with the stretch each one is about highlighted. They are only suggestions: it is your song, and you are under no obligation to change anything.";
            ContinueButton.Content = "Show Me";
        }
    }

    /// <summary>
    /// Setting DialogResult on a window opened with ShowDialog closes it and returns true.
    /// </summary>
    private void Continue_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
