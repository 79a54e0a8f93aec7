/*
 * Fetches the song catalog and rebuilds the start page's catalog cards: one card per entry, with
 * an optional priority badge and either a clickable Request badge or the user's current request
 * status. A shared counter, _startCatalogFetch, handles overlapping loads. Each call takes a new
 * number, and after the await a call whose number is no longer current drops its result or error,
 * so only the newest fetch updates the cards and status. The private enums give names to scroll
 * modes, accordion sections, share restrictions and start-page views.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Web.WebView2.Core;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Audio;
using ZALNOLIN.Core.Wave2;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    // ═══════════════════════════ Start page — song catalog ═══════════════════════════

    private async Task LoadStartCatalogAsync()
    {
        // Incrementing before the await gives each call a unique ticket. Comparing it with the
        // field afterwards shows whether a later call started while this one waited.
        var fetch = ++_startCatalogFetch;
        IReadOnlyList<CatalogEntry> catalog;
        try
        {
            // The using declaration disposes the client when the try block exits, whether the
            // fetch succeeded or threw.
            using var client = new SongLibraryClient(_appSettings.SongLibraryApiKey, null, null);
            catalog = await client.GetCatalogAsync();
        }
        catch (Exception ex)
        {
            // A stale failure returns without touching the cards, so it cannot wipe out a newer
            // fetch's results or overwrite its status.
            if (fetch != _startCatalogFetch)
            {
                return;
            }
            _startCatalogCards.Children.Clear();
            SetStatus(_startCatalogStatus, "Couldn't load the catalog: " + ex.Message);
            return;
        }

        if (fetch != _startCatalogFetch)
        {
            return;
        }
        // An empty catalog shows a message; otherwise the status text is set to empty.
        SetStatus(_startCatalogStatus, catalog.Count == 0 ? "No songs are available to request right now." : "");
        _startCatalogCards.Children.Clear();
        foreach (var entry in catalog)
        {
            var badges = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrWhiteSpace(entry.Priority))
            {
                (Brush Fill, SolidColorBrush Text) colors;
                // Only "High" and "Medium" get their own colours. Any other non-blank priority
                // uses the default brush with white text.
                switch (entry.Priority)
                {
                    case "High":
                        colors = (NewBadgeBrush, Brushes.White);
                        break;
                    case "Medium":
                        colors = (PendingBadgeBrush, Brushes.Black);
                        break;
                    default:
                        colors = (PriorityBadgeBrush, Brushes.White);
                        break;
                }
                var priority = StartBadge(entry.Priority, colors.Fill, null, colors.Text, "How important this song is");
                priority.Margin = new Thickness(0, 0, 8, 0);
                badges.Children.Add(priority);
            }

            // The badge is clickable only when the user has no request for this entry. Otherwise
            // it shows the status with its first letter capitalised and has no click action.
            badges.Children.Add(entry.MyRequestStatus == null
                ? StartBadge("Request", RequestBadgeBrush, () => RequestCatalogSong(entry), null, "Request this song")
                : StartBadge(CapitalizeFirst(entry.MyRequestStatus), RequestedBadgeBrush, null, null, "Your request"));

            // Clicking the card previews the song. The subtitle joins the artist with the genres
            // separated by commas, and the tooltip depends on whether a SpotifyTrackId is present.
            _startCatalogCards.Children.Add(BuildStartCard(
                "🎵",
                entry.TrackName,
                Join(new[] { entry.Artist, string.Join(", ", entry.Genres) }),
                badges,
                () => PreviewCatalogSong(entry),
                string.IsNullOrWhiteSpace(entry.SpotifyTrackId) ? "No preview available" : "Click to preview"));
        }
    }

    private enum PlaybackScrollMode
    {
        Scroll = 0,
        PageScroll = 1,
        ViewArea = 2,
    }

    private enum ServerAccordionSection
    {
        MyMusic = 0,
        Catalog = 1,
        SharedSongs = 2,
        NeedsReview = 3,
        Archive = 4,
        TestingVideos = 5,
    }

    private enum ShareRestriction
    {
        None = 0,
        Protected = 1,
        Unprotected = 2,
    }

    private enum StartView
    {
        Recent = 0,
        MyMusic = 1,
        Archive = 2,
        AvailableSongs = 3,
        SharedSongs = 4,
        NeedsReview = 5,
        CtlReview = 6,
        TestingVideos = 7,
        TrainingVideos = 8,
        TutorialSongs = 9,
        SandboxSongs = 10,
    }
}
