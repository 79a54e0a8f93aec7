/*
 * Lets the user choose which optional dock bar icons are shown: one check box per icon, ticked when
 * the icon is shown. OK closes with true and HiddenIcons holds the ids of the unticked icons; the
 * ids are the ones MainWindow.ApplyDockIconVisibility looks up. Ids in the incoming set that this
 * dialog does not list are kept as they were.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ZALNOLIN.App.Dialogs;

public partial class DockIconSettingsDialog : Window
{
    private static readonly (string Id, string Label)[] Icons =
    {
        ("Audio", "Audio"),
        ("ZoomIn", "Zoom in"),
        ("ZoomOut", "Zoom out"),
        ("NextMarker", "Next marker"),
        ("PrevMarker", "Previous marker"),
        ("Start", "Go to start"),
        ("End", "Go to end"),
        ("Lyrics", "Lyrics"),
    };

    private readonly List<(string Id, CheckBox Box)> _boxes = new();

    /// <summary>The ids of the icons to hide. Only meaningful after ShowDialog() returns true.</summary>
    public HashSet<string> HiddenIcons { get; private set; }

    public DockIconSettingsDialog(IEnumerable<string> hiddenIcons)
    {
        InitializeComponent();
        HiddenIcons = new HashSet<string>(hiddenIcons);
        foreach (var (id, label) in Icons)
        {
            var box = new CheckBox { Content = label, IsChecked = !HiddenIcons.Contains(id), Margin = new Thickness(0, 0, 0, 4) };
            IconsPanel.Children.Add(box);
            _boxes.Add((id, box));
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var (id, box) in _boxes)
        {
            if (box.IsChecked == true) HiddenIcons.Remove(id);
            else HiddenIcons.Add(id);
        }
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
