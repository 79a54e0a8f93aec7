/*
 * Decides from the stored day and build whether the usage report should be sent: once per local
 * calendar day, and again whenever the build number changes.
 */
using System.Globalization;

namespace ZALNOLIN.Core.UsageReport;

/// <summary>When the next usage report is due, local time. Split out as a pure function so the
/// clock logic stays testable. The day is a LOCAL date string, deliberately not UTC: the cutoff
/// is the user's midnight.</summary>
public static class CpuReportSchedule
{
    public const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Any mismatch makes the report due, including a null or never-written date and a date later
    /// than today.
    /// </summary>
    public static bool IsDue(string? lastReportDate, DateTime nowLocal) =>
        !string.Equals(lastReportDate, nowLocal.ToString(DateFormat, CultureInfo.InvariantCulture), StringComparison.Ordinal);

    /// <summary>Also due when the current build differs from the last reported one. A null
    /// current build leaves the daily rule unchanged.</summary>
    public static bool IsDue(string? lastReportDate, DateTime nowLocal, int? lastReportBuild, int? currentBuild) =>
        IsDue(lastReportDate, nowLocal) || currentBuild is not null && currentBuild != lastReportBuild;

    /// <summary>
    /// Uses the same format as IsDue, so storing this value makes the report not due for the rest
    /// of the day.
    /// </summary>
    public static string Today(DateTime nowLocal) => nowLocal.ToString(DateFormat, CultureInfo.InvariantCulture);
}
