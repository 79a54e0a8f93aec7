/*
 * Lets the user pick another user to share a song with. When the window loads, it fetches the user
 * list once through SongLibraryClient and keeps it in _users. Every keystroke in the search box
 * rebuilds the visible list from that cached copy, with no further requests. Share, or a
 * double-click on a row, stores the chosen user and closes with true.
 */
namespace ZALNOLIN.App.Dialogs;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZALNOLIN.Core.SongLibrary;

public partial class CollaboratorPickerDialog : Window
{
    private readonly string _apiKey;
    /// <summary>
    /// Starts empty, so filtering before the fetch finishes just shows nothing.
    /// </summary>
    private IReadOnlyList<ShareUser> _users = Array.Empty<ShareUser>();

    // Set when DialogResult is true.
    public ShareUser? SelectedUser { get; private set; }

    public CollaboratorPickerDialog(string apiKey, string songName)
    {
        InitializeComponent();
        _apiKey = apiKey;
        HeadingText.Text = $"Collaborate on \"{songName}\"";
        // The load starts only after the window is shown, so the dialog opens at once and the
        // status line reports progress.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        StatusText.Text = "Loading users…";
        try
        {
            using var client = new SongLibraryClient(_apiKey);
            _users = await client.GetShareUsersAsync();
            StatusText.Text = _users.Count == 0 ? "There is nobody else to share with yet." : "";
            ApplyFilter();
            SearchBox.Focus();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't load the users: " + ex.Message;
        }
    }

    /// <summary>
    /// A case-insensitive substring match, sorted by name. Example: "an" keeps "Dana" and "Andy"
    /// and lists Andy first. An empty or all-space filter keeps everyone.
    /// </summary>
    private void ApplyFilter()
    {
        var filter = SearchBox.Text.Trim();
        UsersList.ItemsSource = _users
            .Where(u => filter.Length == 0 ||
                        u.Name.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(u => u.Name, StringComparer.OrdinalIgnoreCase)
            .Select(u => new UserItem(u))
            .ToList();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

    /// <summary>
    /// Share stays disabled until a row is actually selected.
    /// </summary>
    private void UsersList_SelectionChanged(object sender, SelectionChangedEventArgs e) =>
        ShareButton.IsEnabled = UsersList.SelectedItem is UserItem;

    /// <summary>
    /// A double-click on a selected row goes through the same path as the Share button.
    /// </summary>
    private void UsersList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (UsersList.SelectedItem is UserItem) ShareButton_Click(sender, e);
    }

    private void ShareButton_Click(object sender, RoutedEventArgs e)
    {
        if (UsersList.SelectedItem is not UserItem item) return;
        SelectedUser = item.User;
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The wrapper's ToString supplies the display text, so each row shows the user's name.
    /// </summary>
    private sealed record UserItem(ShareUser User)
    {
        public override string ToString() => User.Name;
    }
}
