/*
 * Shows a list of tips one at a time in a floating window that does not take focus from its owner,
 * and can play a looping video for the current tip. Display loads the list and renders the
 * starting tip. Previous and Next move through the list, and each Render reports the tip through
 * TipShown. PlayVideoAsync downloads a video through TrainingVideoCache before playing it. The
 * shared _videoTicket counter lets StopVideo, a new tip, or closing the window make any download
 * still in progress finish without touching the player.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.SongLibrary;
using MessageBox = System.Windows.MessageBox;

namespace ZALNOLIN.App.Dialogs
{
    /// <summary>
    /// Shows the "Make It Your Own" checklist produced by EditAdvisor, one tip
    /// at a time. Non-modal: it floats next to the main window without taking
    /// focus.
    /// </summary>
    public partial class OwnTipsWindow
    {
        /// <summary>
        /// Win32 index of the extended window style, read and written through GetWindowLong and
        /// SetWindowLong below.
        /// </summary>
        private const int GwlExStyle = -20;
        /// <summary>
        /// Win32 WS_EX_NOACTIVATE flag: clicking the window does not make it the active window, so
        /// the main window keeps keyboard focus.
        /// </summary>
        private const int WsExNoActivate = 0x8000000;

        [DllImport("user32.dll")] private static extern int GetWindowLong(nint hWnd, int nIndex);
        [DllImport("user32.dll")] private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Starts empty so CurrentTip and Render work before Display is first called.
        /// </summary>
        private IReadOnlyList<OwnTip> _tips = Array.Empty<OwnTip>();
        /// <summary>
        /// Stays within 0..Count-1 whenever the list is non-empty, because Display clamps it and
        /// Previous and Next check both bounds before moving.
        /// </summary>
        private int _index;
        /// <summary>
        /// Raised by every PlayVideoAsync and StopVideo call. A download whose captured value no
        /// longer matches is stale and is dropped.
        /// </summary>
        private int _videoTicket;

        /// <summary>
        /// The tip currently shown, or null when there are none.
        /// </summary>
        public OwnTip? CurrentTip => _tips.Count > 0 ? _tips[_index] : null;

        /// <summary>
        /// Raised whenever a tip is displayed, so the host can move the fountain
        /// preview to that tip's highlight window.
        /// </summary>
        public event Action<OwnTip>? TipShown;

        public OwnTipsWindow()
        {
            InitializeComponent();
            // The "- 40" is horizontal padding from the main window's right edge,
            // 90 px from the top. Math.Max keeps it from going left of the owner.
            Loaded += (_, _) =>
            {
                if (Owner is { } owner)
                {
                    // Worked example: an owner at Left 100 and 1200 wide, with this window 420
                    // wide, gives 100 + 1200 - 420 - 40 = 840. An owner only 300 wide would give
                    // -60, so Math.Max pins the window to 100.
                    Left = Math.Max(owner.Left, owner.Left + owner.ActualWidth - ActualWidth - 40);
                    Top = owner.Top + 90;
                }
            };
        }

        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            var handle = new WindowInteropHelper(this).Handle;
            // The flag has to be added after the native handle exists, which is why this runs on
            // SourceInitialized and not in the constructor. OR-ing keeps the existing extended
            // style bits.
            SetWindowLong(handle, GwlExStyle, GetWindowLong(handle, GwlExStyle) | WsExNoActivate);
        }

        /// <param name="footer">The bottom note; pass null or "" to hide it.</param>
        public void Display(IReadOnlyList<OwnTip> tips, int startIndex,
                            string heading = "Make It Your Own",
                            string? footer = "Every change you make makes the song more your own.")
        {
            Title = heading;
            FooterText.Text = footer ?? "";
            FooterText.Visibility = string.IsNullOrEmpty(footer) ? Visibility.Collapsed : Visibility.Visible;
            _tips = tips;
            // Example: with 5 tips, a start of 9 becomes 4 and -2 becomes 0. With no tips the
            // upper bound is Math.Max(0, -1) = 0, so the index is 0 and CurrentTip stays null.
            _index = Math.Clamp(startIndex, 0, Math.Max(0, tips.Count - 1));
            Render();
        }

        /// <summary>
        /// Puts an extra line under the tip; null or empty hides it.
        /// </summary>
        public void ShowVideoNote(string? text)
        {
            VideoNoteText.Text = text ?? "";
            VideoNoteText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// One video at a time, and only if it is still wanted by the time it
        /// has been downloaded -- the user may have clicked on by then.
        /// </summary>
        public async System.Threading.Tasks.Task PlayVideoAsync(TrainingVideo video)
        {
            // The ticket is taken before the await, so a later call or StopVideo during the
            // download changes _videoTicket and this call can tell it is stale.
            var ticket = ++_videoTicket;

            Player.Source = null;
            VideoLoadingText.Visibility = Visibility.Visible;
            VideoArea.Visibility = Visibility.Visible;
            // Hides any note left from an earlier failure while the new video loads.
            ShowVideoNote(null);

            string fileUri;
            try
            {
                fileUri = await TrainingVideoCache.EnsureSavedAsync(video);
            }
            catch (Exception exception)
            {
                // A stale download that failed shows no message, so it cannot overwrite the state
                // of the tip now on screen.
                if (ticket != _videoTicket)
                {
                    return;
                }
                StopVideo();
                ShowVideoNote("Couldn't load the video: " + exception.Message);
                return;
            }

            if (ticket != _videoTicket)
            {
                return;
            }

            VideoLoadingText.Visibility = Visibility.Collapsed;
            // The XAML sets LoadedBehavior to Manual, so nothing plays until Play is called here.
            Player.Source = new Uri(fileUri);
            Player.Play();
        }

        public void StopVideo()
        {
            // Incrementing invalidates any pending PlayVideoAsync. Clearing Source stops playback,
            // since the window's player only starts through Play.
            _videoTicket++;
            Player.Source = null;
            VideoArea.Visibility = Visibility.Collapsed;
        }

        private void Player_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinds and plays again, so a training video loops until it is stopped.
            Player.Position = TimeSpan.Zero;
            Player.Play();
        }

        private void Player_MediaFailed(object? sender, ExceptionRoutedEventArgs e)
        {
            StopVideo();
            ShowVideoNote("This video can't be played on this computer.");
        }

        protected override void OnClosed(EventArgs e)
        {
            // Stops playback and invalidates a pending download before the window goes away.
            StopVideo();
            base.OnClosed(e);
        }

        private void Render()
        {
            // With an empty list nothing is shown and TipShown is not raised.
            if (_tips.Count == 0)
            {
                StopVideo();
                PositionText.Text = TitleText.Text = TipText.Text = "";
                ShowVideoNote(null);
                PreviousButton.IsEnabled = NextButton.IsEnabled = false;
                return;
            }

            // A new tip means the old video is no longer the point.
            StopVideo();

            var tip = _tips[_index];
            PositionText.Text = $"Tip {_index + 1} of {_tips.Count}";
            TitleText.Text = tip.Title;
            TipText.Text = tip.Text;
            ShowVideoNote(null);

            PreviousButton.IsEnabled = _index > 0;
            // Example: at index 2 of 3 tips, 3 < 3 is false, so Next is disabled on the last tip.
            NextButton.IsEnabled = _index + 1 < _tips.Count;

            // Raised after the labels and buttons are updated, so a handler reading CurrentTip
            // sees this tip.
            TipShown?.Invoke(tip);
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            if (_index > 0) { _index--; Render(); }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            if (_index + 1 < _tips.Count) { _index++; Render(); }
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
