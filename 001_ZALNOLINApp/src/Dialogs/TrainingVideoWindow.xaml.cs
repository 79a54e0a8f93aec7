/*
 * Plays one training lesson in its own non-modal window: its title and description over the video.
 * The video is fetched through TrainingVideoCache (so it is saved for next time) and then played;
 * closing the window stops it and drops a download still in flight. When there is a next lesson,
 * a Next button hands it to the callback the caller gave and closes this window.
 */
using System;
using System.Windows;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.App.Dialogs;

public partial class TrainingVideoWindow : Window
{
    private readonly TrainingVideo _lesson;
    private readonly TrainingVideo? _next;
    private readonly Action<TrainingVideo> _openLesson;
    private bool _playing;
    private bool _closed;

    public TrainingVideoWindow(TrainingVideo lesson, TrainingVideo? next, Action<TrainingVideo> openLesson)
    {
        InitializeComponent();
        _lesson = lesson;
        _next = next;
        _openLesson = openLesson;
        Title = lesson.Title;
        TitleText.Text = lesson.Title;
        DescriptionText.Text = lesson.Description;
        if (next != null)
        {
            NextButton.Content = "Next: " + next.Title;
            NextButton.Visibility = Visibility.Visible;
        }
        Loaded += async (_, _) => await LoadAsync();
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        string path;
        try
        {
            path = await TrainingVideoCache.EnsureSavedAsync(_lesson);
        }
        catch (Exception exception)
        {
            if (!_closed) StatusText.Text = "Couldn't load the video: " + exception.Message;
            return;
        }
        // The window may have been closed while the download ran.
        if (_closed) return;
        StatusText.Visibility = Visibility.Collapsed;
        Player.Source = new Uri(path);
        Player.Play();
        _playing = true;
        PlayButton.IsEnabled = true;
    }

    private void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        if (_playing) Player.Pause();
        else Player.Play();
        _playing = !_playing;
        PlayButton.Content = _playing ? "Pause" : "Play";
    }

    // At the end the video rewinds and waits, so Play starts it again from the beginning.
    private void Player_MediaEnded(object sender, RoutedEventArgs e)
    {
        Player.Stop();
        _playing = false;
        PlayButton.Content = "Play";
    }

    private void Player_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        Player.Source = null;
        _playing = false;
        PlayButton.IsEnabled = false;
        StatusText.Text = "This video can't be played on this computer.";
        StatusText.Visibility = Visibility.Visible;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        if (_next is not { } next) return;
        Close();
        _openLesson(next);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        Player.Source = null;
        base.OnClosed(e);
    }
}
