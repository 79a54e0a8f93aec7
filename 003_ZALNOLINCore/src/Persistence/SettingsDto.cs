/*
 * Show-level settings: fixture and artist strings, an optional creation time, a column count and
 * two durations in seconds.
 */
namespace ZALNOLIN.Core.Persistence;

using System;

internal sealed class SettingsDto
{
    public string? DoveFixture { get; set; }

    public string? Artist { get; set; }

    public DateTimeOffset? CreatedAt { get; set; }

    public int TotalCols { get; set; }

    public double DurationSec { get; set; }

    public double WorkedSeconds { get; set; }
}
