/*
 * Shows the length of the whole recording as minutes, seconds and tenths and collects an optional
 * description, handing back a new LightingEffectsConfig through Result only when Add is pressed.
 * The constructor prefills the description from an existing config and hooks the light title bar
 * to SourceInitialized, when the native handle first exists.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Dialogs;

// The add-effect dialog: it shows how long the range is and only
// asks for an optional description of the effect.
public partial class LightingEffectsBuilderDialog : Window
{
    private readonly int _baseColumns;

    public LightingEffectsBuilderDialog(int baseColumns, LightingEffectsConfig? existing = null)
    {
        InitializeComponent();
        SourceInitialized += (_, _) => ForceLightTitleBar();
        // A zero or negative count is raised to one column, so the range never shows a bare
        // 0:00.0.
        _baseColumns = Math.Max(1, baseColumns);

        DescriptionBox.Text = existing?.Description ?? "";
        RangeRun.Text = FormatDuration(_baseColumns);
    }

    // The native title bar stays light even when the system is dark.
    private const int DwmwaUseImmersiveDarkMode = 20;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd, int attribute, ref int value, int valueSize);

    public LightingEffectsConfig? Result { get; private set; }

    private static string FormatDuration(int columns)
    {
        // Columns already count tenths, so 754 columns give 754 tenths: minutes 754/600 = 1,
        // seconds 75 % 60 = 15, tenth 4, shown as 1:15.4.
        int tenths = (int)Math.Round(columns * 1.0); // 100 ms per column
        int minutes = tenths / 600;
        int seconds = (tenths / 10) % 60;
        int dec = tenths % 10;
        return $"{minutes}:{seconds:D2}.{dec}";
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only text is stored as null, and Result stays null when Cancel closes the
        // dialog.
        Result = new LightingEffectsConfig
        {
            Description = string.IsNullOrWhiteSpace(DescriptionBox.Text) ? null : DescriptionBox.Text,
        };
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ForceLightTitleBar()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        int value = 0; // BOOL false: light title bar.
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref value, sizeof(int));
    }
}
