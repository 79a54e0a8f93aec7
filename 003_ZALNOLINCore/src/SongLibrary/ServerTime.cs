/*
 * Turns server-UTC timestamp text into US Eastern display text on a 12-hour clock with an EDT or
 * EST suffix. The zone is looked up once and shared by every call, and parsing and formatting both
 * use the invariant culture, so the host locale changes neither.
 */
using System.Globalization;

namespace ZALNOLIN.Core.SongLibrary;

/// <summary>
/// ZALNOLIN displays dates in <b>Eastern US time</b> (the festival runs on US dates).
/// This class converts server-managed timestamps for display:
///
///   • Server-managed timestamps (registered_at, shared_at, edited_at,
///     submission_date…) are plain SERVER-UTC text ("yyyy-MM-dd HH:mm:ss") written
///     by a column DEFAULT. <see cref="ToEastern"/> converts that to a friendly
///     Eastern string for display. Nothing needs to write these any differently.
///
/// Uses TimeZoneInfo (handles EST/EDT DST automatically); falls back to a fixed
/// UTC-5 if the Eastern zone is missing from the host.
/// </summary>
public static class ServerTime
{
    /// <summary>
    /// Exact match only: a "T" separator or fractional seconds fails to parse, and ToEastern then
    /// returns the text as given.
    /// </summary>
    private const string SourceFormat  = "yyyy-MM-dd HH:mm:ss";
    private const string DisplayFormat = "MM-dd-yyyy hh:mm:ss tt";   // 12-hour clock

    private static readonly TimeZoneInfo Eastern = FindEastern();

    private static TimeZoneInfo FindEastern()
    {
        // Windows id first, then the IANA alias that .NET also resolves on most
        // distros (icu/tzdata); then a hardcoded fallback.
        foreach (var id in new[] { "Eastern Standard Time", "America/New_York" })
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById(id); }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }
        // This zone has no daylight rules, so every date shows as UTC-5 tagged EST; 2026-07-01
        // 18:00:00 becomes 07-01-2026 01:00:00 PM EST.
        return TimeZoneInfo.CreateCustomTimeZone("EST", TimeSpan.FromHours(-5), "Eastern", "EST");
    }

    /// <summary>
    /// Convert a server-UTC "yyyy-MM-dd HH:mm:ss" to an Eastern-time display string
    /// like "05-18-2026 02:30:15 PM EDT". Empty/NULL returns "—"; input that does
    /// not parse returns the raw string unchanged so nothing is ever lost.
    /// </summary>
    public static string ToEastern(string? serverUtc)
    {
        if (string.IsNullOrWhiteSpace(serverUtc)) return "—";
        if (!DateTime.TryParseExact(serverUtc, SourceFormat,
                                    CultureInfo.InvariantCulture, DateTimeStyles.None,
                                    out var utc))
            return serverUtc;

        // Example: 2026-05-18 18:30:15 falls in daylight time, so it is shifted back four hours
        // and shown as 05-18-2026 02:30:15 PM EDT.
        var et  = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Eastern);
        var tag = Eastern.IsDaylightSavingTime(et) ? "EDT" : "EST";
        return et.ToString(DisplayFormat, CultureInfo.InvariantCulture) + " " + tag;
    }
}
