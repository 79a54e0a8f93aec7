/*
 * Loads show reports through the admin client, wraps each one in an editable ShowRow and fills a
 * selector of seasons and months that filters the grid. RefreshAsync rebuilds the full row list,
 * BuildScopes and ApplyScope choose the visible subset, and RebuildCharts draws the three pies and
 * writes the status line. When a changed row is committed, the edit handler waits for the bound
 * values to reach the row, validates them, sends them to the server, and then either keeps them as
 * the new saved baseline or reverts them. Expanding a row fetches its songs, and a successful
 * fetch is never repeated. Nothing loads or saves until Initialize supplies a client.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.Shared.Controls;

/// <summary>
/// The Show Statistics view (CatalogPage-embedded and /stats/statistics share this control).
/// Reads the doc-4 report file from the server (auto-imported), shows the per-show table, lets
/// the signed-in MC+ correct what the file got wrong (without that correction ever being lost to
/// a re-import), charts weather / attendance / season, and can expand a show to the songs it
/// played (title, artist, year, and catalog status — adds/edits happen in the song library).
/// </summary>
public partial class ShowStatisticsPanel : UserControl
{
    /// <summary>
    /// Inclusive bounds that ParseField applies to the edited numeric cells; wind and attendance
    /// also have a floor of 0.
    /// </summary>
    private const int MinTemperature = -80, MaxTemperature = 140, MaxWind = 200, MaxAttendance = 1_000_000;

    private AdminApiClient? _adminClient;
    private bool _canEdit;
    /// <summary>
    /// Every show from the last refresh. _rows is the scoped subset that the grid is bound to.
    /// </summary>
    private readonly List<ShowRow> _allRows = [];
    private readonly ObservableCollection<ShowRow> _rows = [];
    /// <summary>
    /// True while BuildScopes replaces the combo's items, so the resulting SelectionChanged does
    /// not apply the scope a second time.
    /// </summary>
    private bool _loadingScopes;
    /// <summary>
    /// Sentence about the server-side import, appended to the end of the status line.
    /// </summary>
    private string _syncNote = "";
    /// <summary>
    /// Built in code and placed in the attendance pie's header. Index 0 means per-show averages and
    /// index 1 means monthly totals.
    /// </summary>
    private readonly ComboBox AttendanceModeCombo;

    public ShowStatisticsPanel()
    {
        InitializeComponent();
        ShowsGrid.ItemsSource = _rows;
        AttendanceModeCombo = new ComboBox { Width = 90, Padding = new Thickness(6, 3, 6, 3), FontSize = 12,
            ToolTip = "Show the average attendance per show, or the total attendance for each month" };
        AttendanceModeCombo.Items.Add("Average");
        AttendanceModeCombo.Items.Add("Total");
        AttendanceModeCombo.SelectionChanged += AttendanceModeCombo_SelectionChanged;
        // Setting the index raises the handler, so the charts are first drawn here over an empty
        // row list.
        AttendanceModeCombo.SelectedIndex = 0;
        AttendancePie.HeaderContent = AttendanceModeCombo;
    }

    /// <summary>Whether the grid shows a catalog-match Status column. /stats/statistics has no song
    /// library behind it, so its callers turn this off.</summary>
    public bool ShowCatalogStatus { get; set; } = true;

    /// <summary>
    /// Must be called before the panel does anything. Every loader and handler returns early while
    /// the client is null. It also starts the first load without awaiting it.
    /// </summary>
    public void Initialize(AdminApiClient adminClient, bool canEdit)
    {
        _adminClient = adminClient;
        _canEdit = canEdit;
        // Read-only users can still expand rows, because the chevron is a mouse handler and not a
        // cell edit.
        ShowsGrid.IsReadOnly = !_canEdit;
        _ = RefreshAsync();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async Task RefreshAsync()
    {
        if (_adminClient is null) { return; }
        StatusText.Text = "Loading…";
        try
        {
            var listed = await _adminClient.ListShowReportsWithSyncAsync();
            _syncNote = DescribeSync(listed);
            _allRows.Clear();
            // ShowCatalogStatus is read here when the rows are built, so changing it later only
            // takes effect at the next refresh.
            _allRows.AddRange(listed.Shows.Select(s => new ShowRow(s, ShowCatalogStatus)));
            BuildScopes();
            // BuildScopes has already chosen a selection while its events were suppressed, so the
            // scope is applied explicitly here.
            ApplyScope();
        }
        catch (SongLibraryException ex)
        {
            StatusText.Text = "Couldn't load show statistics: " + ex.Message;
        }
    }

    /// <summary>What the listing did behind the scenes, phrased for the status line.</summary>
    private static string DescribeSync(ShowReportListResult listed)
    {
        // A sync error takes precedence over any sync counts. Each message starts with a space
        // because it is appended straight after a sentence.
        if (listed.SyncError is { Length: > 0 } error)
        { return " Couldn't read the latest report file: " + error; }
        if (listed.Sync is not { } sync)
        { return ""; }
        if (sync.Inserted <= 0)
        { return " Updated automatically from the latest report file."; }
        // For example, Inserted = 3 gives "…: 3 new show(s) added." A zero or negative count gives
        // the shorter message.
        return
            $" Updated automatically from the latest report file: {sync.Inserted} new show(s) added.";
    }

    private ScopeOption? SelectedScope => ScopeCombo.SelectedItem as ScopeOption;

    private void BuildScopes()
    {
        var previous = SelectedScope;
        // Seasons come newest first, then months newest first. Rows whose date failed to parse
        // produce no scope.
        var years = _allRows.Where(r => r.Date is not null).Select(r => r.Date!.Value.Year)
            .Distinct().OrderByDescending(y => y).Select(
            y => new ScopeOption($"Season {y}", y, null)).ToList();
        var months = _allRows.Where(r => r.Date is not null)
            .Select(r => (r.Date!.Value.Year, r.Date!.Value.Month))
            .Distinct().OrderByDescending(t => t.Year).ThenByDescending(t => t.Month).Select(
            t => new ScopeOption(new DateTime(t.Year, t.Month, 1).ToString(
                "MMM yyyy", CultureInfo.InvariantCulture), t.Year, t.Month)).ToList();
        var scopes = new List<ScopeOption> { };
        scopes.AddRange(years);
        scopes.AddRange(months);
        _loadingScopes = true;
        ScopeCombo.ItemsSource = scopes;
        // Keeps the earlier choice if a scope with the same label still exists; otherwise it falls
        // back to the newest season. With no dated rows the list is empty, the selection stays
        // null, and ApplyScope shows every row.
        ScopeCombo.SelectedItem = scopes.FirstOrDefault(o => previous is not null
            && o.Label == previous.Label) ?? scopes.FirstOrDefault();
        _loadingScopes = false;
    }

    private void ScopeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingScopes || _adminClient is null) { return; }
        ApplyScope();
    }

    private void ApplyScope()
    {
        var scope = SelectedScope;
        // A month scope matches both year and month, while a season scope matches the year only.
        // Undated rows appear only when no scope is selected.
        var inScope = scope is null ? _allRows : _allRows.Where(r =>
            r.Date is { } date && date.Year == scope.Year
            && (scope.Month is null || date.Month == scope.Month)).ToList();
        _rows.Clear();
        foreach (var row in inScope) { _rows.Add(row); }
        RebuildCharts();
    }

    private void AttendanceModeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Charts are rebuilt only once the pie controls exist.
        if (TopShowsPie is not null) { RebuildCharts(); }
    }

    /// <summary>
    /// Charts always cover the whole calendar year of the selected scope, even when a single month
    /// is selected in the grid.
    /// </summary>
    private List<ShowRow> SeasonRows()
    {
        var scope = SelectedScope;
        return scope is null
            ? [.. _allRows]
            : [.. _allRows.Where(r => r.Date?.Year == scope.Year)];
    }

    private void RebuildCharts()
    {
        var season = SeasonRows();
        if (AttendanceModeCombo.SelectedIndex == 1)
        {
            // Rows whose attendance text does not parse as an integer are left out. Each month's
            // attendance is summed as a long.
            var totals = season.Where(r => r.AttendanceValue is not null && r.Date is not null).GroupBy(
                    r => (r.Date!.Value.Year, r.Date!.Value.Month)).OrderBy(g => g.Key)
                .Select(g => (Month: new DateTime(g.Key.Year, g.Key.Month, 1), Total: g.Sum(r =>
                    (long)r.AttendanceValue!.Value))).ToList();
            AttendancePie.Title = "Total Attendance by Month";
            AttendancePie.SetData(totals.Select(t => new PieSlice(
                t.Month.ToString("MMM", CultureInfo.InvariantCulture),
                t.Total,
                t.Total.ToString("N0", CultureInfo.InvariantCulture))).ToList());
            // The footer is the sum of the monthly totals. For example, June 12,000 plus July
            // 8,500 gives "20,500".
            AttendancePie.SetFooter("Season total",
                totals.Sum(t => t.Total).ToString("N0", CultureInfo.InvariantCulture));
        }
        else
        {
            AttendancePie.Title = "Average Attendance by Month";
            AttendancePie.SetData(MonthlyAveragePie(r => r.AttendanceValue,
                avg => avg.ToString("N0", CultureInfo.InvariantCulture), out _, season));
        }
        TemperaturePie.SetData(MonthlyAveragePie(r => r.TemperatureValue,
            avg => $"{avg:0.#}°F", out _, season));
        // Rows with null, zero or negative attendance are dropped. Ties are broken by ShowDate
        // compared ordinally in descending order, so for ISO dates the later show comes first. At
        // most 10 slices are produced.
        TopShowsPie.SetData(season.Where(r => r.AttendanceValue > 0).OrderByDescending(
                r => r.AttendanceValue).ThenByDescending(r => r.ShowDate, StringComparer.Ordinal)
            .Take(10).Select(r => new PieSlice(
                (r.Date?.ToString("MMM d", CultureInfo.InvariantCulture) ?? r.ShowDate)
                + " · " + r.Theme,
                r.AttendanceValue!.Value,
                r.AttendanceValue!.Value.ToString("N0", CultureInfo.InvariantCulture))).ToList());
        // Counts, across all rows rather than only the visible ones, the shows that carry an
        // editor's name.
        var total = _allRows.Count(r => r.EditedByDisplay.Length > 0);
        var scope = SelectedScope?.Label ?? "all";
        StatusText.Text = _allRows.Count == 0
            ? "No shows yet. They appear here automatically once Fountain Director's show report is on the server."
            : $"{_rows.Count} show(s) in the grid ({scope}) of {_allRows.Count}"
                + (total > 0 ? $", {total} corrected here" : "")
                + (_canEdit ? ". Click a cell to edit (saves when you leave the row; a re-import never overwrites it) or the arrow to see the songs played." : ". Click the arrow to see the songs played.")
                + _syncNote;
    }

    /// <summary>One pie slice per month of the season, sized by the average of
    /// <paramref name="measure"/> over the month's shows.</summary>
    private static IReadOnlyList<PieSlice> MonthlyAveragePie(
        Func<ShowRow, int?> measure, Func<double, string> format, out int counted,
        List<ShowRow> season)
    {
        // Groups only the rows whose measure parsed, one group per year and month in ascending
        // order. For example, June shows at 70 and 75 °F make one slice with value 72.5, labelled
        // "72.5°F".
        var months = season.Where(r => measure(r) is not null && r.Date is not null).GroupBy(
            r => (r.Date!.Value.Year, r.Date!.Value.Month)).OrderBy(g => g.Key).ToList();
        // The total number of shows that contributed to any slice.
        counted = months.Sum(g => g.Count());
        return [.. months.Select(g =>
        {
            var monthNumber = new DateTime(g.Key.Year, g.Key.Month, 1);
            var avg = g.Average(r => measure(r)!.Value);
            return new PieSlice(monthNumber.ToString("MMM", CultureInfo.InvariantCulture),
                avg, format(g.Average(r => measure(r)!.Value)));
        })];
    }

    /// <summary>Expands/collapses a row and loads its songs the first time.</summary>
    private async void Chevron_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Only fires for chevrons whose data context is a ShowRow.
        if (sender is not FrameworkElement { DataContext: ShowRow row }) { return; }
        // Marks the click as handled so it goes no further up the tree.
        e.Handled = true;
        row.IsExpanded = !row.IsExpanded;
        // Collapsing does nothing else. Re-expanding calls the loader, which returns at once once
        // the songs are loaded.
        if (row.IsExpanded) { await LoadSongsAsync(row); }
    }

    private async Task LoadSongsAsync(ShowRow row)
    {
        // SongsLoaded is set only after a successful fetch, so a failed load is tried again on the
        // next expand.
        if (row.SongsLoaded || _adminClient is null) { return; }
        row.SongsMessage = "Loading songs…";
        try
        {
            var songs = await _adminClient.ListShowReportSongsAsync(row.Id);
            // Each line receives the row's status visibility, so panels without a song library
            // hide the catalog status.
            row.SongLines = [.. songs.Select(s => new SongLine(s, row.StatusColumnVisibility))];
            row.SongsLoaded = true;
            row.SongsMessage = songs.Count == 0 ? "No songs were recorded for this show." : "";
        }
        catch (SongLibraryException ex)
        {
            row.SongsMessage = "Couldn't load the songs: " + ex.Message;
        }
    }

    /// <summary>One song line of an expanded show.</summary>
    public sealed class SongLine(ShowReportSongRecord song, Visibility statusVisibility)
    {
        public Visibility StatusVisibility { get; } = statusVisibility;

        public int Position => song.Position;
        public string Title => song.Title;
        public string ArtistDisplay => song.Artist ?? "";
        public string YearDisplay => song.ReleaseYear?.ToString(CultureInfo.InvariantCulture) ?? "";

        /// <summary>
        /// A song missing from the catalog reads "Not in catalog". A catalog song with a null
        /// status reads "No status".
        /// </summary>
        public string StatusDisplay => !song.InCatalog
            ? "Not in catalog"
            : song.Status ?? "No status";
    }

    /// <summary>Write the (edited) row back to the server and drop the correction cache.</summary>
    private async void ShowsGrid_RowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
    {
        // Cancelled edits, for example from Escape, are not saved.
        if (e.EditAction != DataGridEditAction.Commit) { return; }
        if (e.Row.Item is not ShowRow row || _adminClient is null || !_canEdit) { return; }
        // RowEditEnding is raised before the edited cell values reach the ShowRow. Yielding at
        // Background priority lets that commit finish before IsDirty is checked.
        await WaitForCommit(ShowsGrid);
        // Rows whose trimmed values all equal the saved baseline are not sent.
        if (!row.IsDirty) { return; }

        try
        {
            // Theme and weather are sent trimmed. Blank weather is sent as null.
            var theme = row.Theme.Trim();
            if (theme.Length == 0)
            { throw new FormatException("A show needs a theme."); }
            // Each call may throw FormatException, which aborts the save before anything is sent.
            // A blank field becomes null.
            var temperature = ParseField(row.TemperatureText, "Temperature", MinTemperature,
                MaxTemperature);
            var wind = ParseField(row.WindText, "Wind", 0, MaxWind);
            var attendance = ParseField(row.AttendanceText, "Attendance", 0, MaxAttendance);
            var weather = row.WeatherConditions.Trim();
            var result = await _adminClient.UpdateShowReportAsync(row.Id, theme,
                weather.Length == 0 ? null : weather, temperature, wind, attendance);
            // The values just sent become the new baseline, so a later edit is compared against
            // them.
            row.MarkSaved();
            row.EditedByDisplay = result.EditedByName;
            // Redraws the charts and refreshes the status line, including the count of corrected
            // shows.
            RebuildCharts();
        }
        catch (Exception ex) when (ex is FormatException or SongLibraryException)
        {
            MessageBox.Show(Window.GetWindow(this), ex.Message, "Couldn't save the show",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            // Any validation or server failure discards the user's edit by restoring the last
            // saved values.
            row.Revert();
        }
    }

    /// <summary>
    /// Completes once the dispatcher has reached an empty action queued at Background priority.
    /// </summary>
    private static Task WaitForCommit(DataGrid grid) =>
        grid.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background).Task;

    /// <summary>Blank → null; otherwise a whole number inside the range.</summary>
    private static int? ParseField(string text, string name, int min, int max)
    {
        text = text.Trim();
        // Whitespace-only text counts as blank.
        if (text.Length == 0) { return null; }
        // Only digits with an optional leading sign are accepted. For example, "1,200" and "72.5"
        // both fail with the whole-number message.
        if (!int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
            out var value))
        { throw new FormatException(name + " must be a whole number (or left blank)."); }
        // Bounds are inclusive. For example, a temperature of -81 fails with "Temperature must be
        // between -80 and 140."
        if (value < min || value > max)
        { throw new FormatException($"{name} must be between {min:N0} and {max:N0}."); }
        return value;
    }

    /// <summary>One show row, with its edited text so a corrected row is highlighted.</summary>
    public sealed class ShowRow : INotifyPropertyChanged
    {
        private bool _isExpanded;

        public event PropertyChangedEventHandler? PropertyChanged;

        public int Id { get; }
        public string ShowDate { get; }
        public string ShowTime { get; }
        public int SongCount { get; }

        /// <summary>The ISO date as the table shows it — abbreviated day, date by itself, the
        /// calendar's date format.</summary>
        public string DayDisplay =>
            Date is { } date ? date.ToString("ddd", CultureInfo.InvariantCulture) : "";

        public string DateDisplay =>
            Date is { } date ? date.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture) : ShowDate;

        public DateTime? Date { get; }
        public (string Theme, string Weather, string Temperature, string Wind, string Attendance)
            Saved { get; private set; }
        public bool SongsLoaded { get; set; }
        public Visibility StatusColumnVisibility { get; }

        /// <summary>
        /// Edit buffers bound to the grid. They hold the text as typed, untrimmed, until IsDirty or
        /// MarkSaved trims it.
        /// </summary>
        private string _theme = "", _weather = "", _temperature = "", _wind = "", _attendance = "";
        private string _editedBy = "";
        private IReadOnlyList<SongLine> _songLines = [];
        private string _songsMessage = "";

        public ShowRow(ShowReportRecord show, bool showCatalogStatus = true)
        {
            // Collapsed status hides the status text in the song lines of this row.
            StatusColumnVisibility =
                showCatalogStatus ? Visibility.Visible : Visibility.Collapsed;
            Id = show.Id;
            ShowDate = show.ShowDate;
            ShowTime = show.ShowTime;
            SongCount = show.SongCount;
            // Only strict yyyy-MM-dd parses. Otherwise Date is null, DayDisplay is empty and
            // DateDisplay shows the raw ShowDate.
            Date = DateTime.TryParseExact(show.ShowDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var parsedDate) ? parsedDate : null;
            _theme = show.Theme;
            _weather = show.WeatherConditions ?? "";
            _temperature = show.Temperature?.ToString(CultureInfo.InvariantCulture) ?? "";
            _wind = show.WindSpeed?.ToString(CultureInfo.InvariantCulture) ?? "";
            _attendance = show.Attendance?.ToString(CultureInfo.InvariantCulture) ?? "";
            _editedBy = show.EditedByName ?? "";
            // Sets the baseline from the server's values, so a freshly loaded row is never dirty.
            MarkSaved();
        }

        public string Theme { get => _theme; set => Set(ref _theme, value); }
        public string WeatherConditions { get => _weather; set => Set(ref _weather, value); }

        public string TemperatureText
        {
            get => _temperature;
            // Also notifies the parsed value, which depends on the same text.
            set { Set(ref _temperature, value); Notify(nameof(TemperatureValue)); }
        }

        public string WindText
        {
            get => _wind;
            set { Set(ref _wind, value); Notify(nameof(WindValue)); }
        }

        public string AttendanceText
        {
            get => _attendance;
            set { Set(ref _attendance, value); Notify(nameof(AttendanceValue)); }
        }

        public string EditedByDisplay { get => _editedBy; set => Set(ref _editedBy, value); }

        /// <summary>
        /// Recomputed from the current text on every read, so the charts reflect unsaved edits as
        /// soon as they are rebuilt.
        /// </summary>
        public int? TemperatureValue => ParseInt(_temperature);
        public int? WindValue => ParseInt(_wind);
        public int? AttendanceValue => ParseInt(_attendance);

        /// <summary>Whether this show's songs are shown in a detail row under it.</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            // Setting the same value is ignored. The chevron glyph changes together with the
            // expansion.
            set { if (_isExpanded == value) { return; } _isExpanded = value;
                Notify(nameof(IsExpanded)); Notify(nameof(Chevron)); }
        }

        public string Chevron => _isExpanded ? "▾" : "▸";

        /// <summary>The songs this show played (loaded the first time the row expands).</summary>
        public IReadOnlyList<SongLine> SongLines
        {
            get => _songLines;
            // Always notifies, and also raises HasSongLines so the song list's visibility follows.
            set { _songLines = value; Notify(nameof(SongLines)); Notify(nameof(HasSongLines)); }
        }

        public bool HasSongLines => _songLines.Count > 0;

        public string SongsMessage { get => _songsMessage; set => Set(ref _songsMessage, value); }

        public bool IsDirty
        {
            get
            {
                var saved = Saved;
                // Comparison is on trimmed text. Adding surrounding spaces alone does not make a
                // row dirty.
                return saved.Theme != _theme.Trim() || saved.Weather != _weather.Trim()
                    || saved.Temperature != _temperature.Trim() || saved.Wind != _wind.Trim()
                    || saved.Attendance != _attendance.Trim();
            }
        }

        public void MarkSaved() => Saved = (_theme.Trim(), _weather.Trim(), _temperature.Trim(),
            _wind.Trim(), _attendance.Trim());

        public void Revert()
        {
            // Goes through the public setters so the grid cells and parsed values update. The
            // restored text is the trimmed baseline.
            Theme = Saved.Theme; WeatherConditions = Saved.Weather;
            TemperatureText = Saved.Temperature; WindText = Saved.Wind;
            AttendanceText = Saved.Attendance;
        }

        /// <summary>
        /// Same digits-and-sign rule as ParseField but with no range check. Unparsable text gives
        /// null.
        /// </summary>
        public static int? ParseInt(string text) =>
            int.TryParse(text.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture,
                out var value) ? value : null;

        private void Set(ref string field, string value, [CallerMemberName] string? name = null)
        {
            // An unchanged value raises no notification.
            if (field == value) { return; }
            field = value;
            Notify(name);
        }

        private void Notify(string? name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>A season (calendar year) or a calendar month of it.</summary>
    private sealed record ScopeOption(string Label, int Year, int? Month);
}
