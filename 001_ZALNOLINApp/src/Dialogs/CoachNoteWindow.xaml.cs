/*
 * A floating note window that sits beside its owner and shows one Coach remark at a time without
 * taking focus from the editor. The owner calls Display for each note, listens for the Adjust,
 * Leave and Next events, and calls ShowOutcome once it has acted on one. Display also resets what
 * ShowOutcome changed, so each note starts with its buttons back and the outcome line hidden.
 */
namespace ZALNOLIN.App.Dialogs;

using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

public partial class CoachNoteWindow : Window
{
    private const int GwlExStyle = -20;
    private const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// GWL_EXSTYLE and WS_EX_NOACTIVATE are standard Win32 values, so clicking this window does not
    /// activate it and the owner keeps keyboard focus.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public event Action? AdjustClicked;
    public event Action? LeaveClicked;
    public event Action? NextClicked;

    public CoachNoteWindow()
    {
        InitializeComponent();
        // The position is set on Loaded because ActualWidth is only known after layout. Example:
        // with the owner at Left 100 and 1200 wide and the note 300 wide, Left is 100 + 1200 - 300
        // - 40 = 960. A note wider than the owner minus 40 is clamped to the owner's left edge.
        Loaded += (_, _) =>
        {
            if (Owner is { } owner)
            {
                // Stay off the timeline and its ruler (at the top of the window) - the
                // section the note talks about must stay visible while it's in view.
                Left = Math.Max(owner.Left,
                    owner.Left + owner.ActualWidth - ActualWidth - 40);
                Top = owner.Top + 90;
            }
        };
    }

    /// <summary>
    /// This runs once the native handle exists. It keeps the existing extended style bits and adds
    /// only the no-activate flag.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        SetWindowLong(hwnd, GwlExStyle, GetWindowLong(hwnd, GwlExStyle) | WsExNoActivate);
    }

    public void Display(string text, bool adjustable, string position, bool hasNext)
    {
        PositionText.Text = position;
        NoteText.Text = text;
        OutcomeText.Visibility = Visibility.Collapsed;
        // Notes that can't be adjusted show neither action button. Next is disabled on the last
        // note.
        AdjustButton.Visibility = LeaveButton.Visibility = adjustable ? Visibility.Visible : Visibility.Collapsed;
        NextButton.IsEnabled = hasNext;
    }

    /// <summary>
    /// Hiding both buttons stops a second Adjust or Leave on a note that is already settled.
    /// </summary>
    public void ShowOutcome(string text)
    {
        AdjustButton.Visibility = LeaveButton.Visibility = Visibility.Collapsed;
        OutcomeText.Text = text;
        OutcomeText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The window only raises these events; the owner decides what each one does to the song.
    /// </summary>
    private void Adjust_Click(object sender, RoutedEventArgs e) => AdjustClicked?.Invoke();

    private void Leave_Click(object sender, RoutedEventArgs e) => LeaveClicked?.Invoke();

    private void Next_Click(object sender, RoutedEventArgs e) => NextClicked?.Invoke();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
