/*
 * Plain data shapes for the song library: a shared song with its feedback, a show report with its
 * ordered songs, the edit stamp and single-call list result for the reports page, the import
 * summary, and a minimal user for sharing. None of them holds logic. Class properties are all
 * settable, and non-nullable strings start empty, so an instance built without a value for them
 * still yields text rather than null.
 */
namespace ZALNOLIN.Core.SongLibrary;

public sealed class SharedSongEntry
{
    public int    Id             { get; set; }
    public string SongName       { get; set; } = "";
    public string Filename       { get; set; } = "";
    public string SharedByName   { get; set; } = "";
    /// <summary>"unprotected" (no password) or "protected" (author password). The
    /// new, preferred field; <see cref="Access"/> is the legacy alias now carrying
    /// the same values (kept so old exports still bind).</summary>
    public string ShareMode      { get; set; } = "unprotected";
    public string Access         { get; set; } = "unprotected";   // "unprotected" | "protected" (legacy alias)
    /// <summary>
    /// A long, so sizes past the 2,147,483,647-byte limit of int still fit.
    /// </summary>
    public long   FileSizeBytes  { get; set; }
    public List<string> Collaborators { get; set; } = new();   // @mention list
    public string SharedAt       { get; set; } = "";
    /// <summary>
    /// A stored number; it is not computed from any ShareFeedback list in this type.
    /// </summary>
    public int    FeedbackCount  { get; set; }
}

public sealed class ShareFeedback
{
    public int    Id         { get; set; }
    public string AuthorName { get; set; } = "";
    public string Message    { get; set; } = "";
    public string CreatedAt  { get; set; } = "";
}

/// <summary>
/// A whole show's local record — the mirror of the userfile's `show` table.
/// Editable in place and exported back to userfile SQL for by-hand import there.
/// </summary>
public sealed class ShowReportRecord
{
    public int     Id                { get; set; }
    public string  ShowDate          { get; set; } = "";
    public string  ShowTime          { get; set; } = "";
    public string  Theme             { get; set; } = "";
    public string? WeatherConditions { get; set; }
    /// <summary>
    /// Temperature, WindSpeed and Attendance are nullable, so an unknown value stays distinct from
    /// a real zero.
    /// </summary>
    public int?    Temperature       { get; set; }
    public int?    WindSpeed         { get; set; }
    public int?    Attendance        { get; set; }
    public string? AttendanceRaw     { get; set; }
    /// <summary>
    /// Stored on the show itself rather than counted from ShowReportSongRecord rows.
    /// </summary>
    public int     SongCount         { get; set; }
    public string? EditedByName      { get; set; }
    public string? EditedAt          { get; set; }
}

public sealed class ShowReportSongRecord
{
    /// <summary>
    /// Orders a song within its show; SongId is nullable, so a row can carry only a Title.
    /// </summary>
    public int     Position    { get; set; }
    public int?    SongId      { get; set; }
    public string  Title       { get; set; } = "";
    public string? Artist      { get; set; }
    public string? Status      { get; set; }
    public int?    ReleaseYear { get; set; }
    public bool    InCatalog   => SongId is not null;
}

/// <summary>Result of stamping who/when last edited a show report.</summary>
public sealed record ShowReportEditResult(string? EditedByName, string? EditedAt);

/// <summary>
/// Everything the Show Reports page renders in ONE round trip: the synced reports
/// plus the result of the open-time sync and its ui-row log line.
/// </summary>
public sealed record ShowReportListResult(
    IReadOnlyList<ShowReportRecord> Shows,
    ShowReportImportResult?         Sync,
    string?                         SyncError);

/// <summary>What the userfile show-report import did (parity with the Python result dict).</summary>
public sealed class ShowReportImportResult
{
    /// <summary>
    /// Every count starts at zero, so a new instance reads as an import that changed nothing until
    /// its fields are set.
    /// </summary>
    public string File                 { get; set; } = "";
    public int    ShowsInFile          { get; set; }
    public int    Inserted             { get; set; }
    public int    Updated              { get; set; }
    public int    KeptEdited           { get; set; }
    public int    SkippedInvalid       { get; set; }
    public int    SongsImported        { get; set; }
    public int    SongsMatchedToCatalog { get; set; }
    public int    ShowsWithoutWeather  { get; set; }
    public int    FilledFromPlaylist   { get; set; }
}

public sealed class ShareUser
{
    public int    Id   { get; set; }
    public string Name { get; set; } = "";
}
