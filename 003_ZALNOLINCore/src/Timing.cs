/*
 * Converts a spreadsheet column index into a minutes:seconds.tenths label, with each column
 * covering one tenth of a second.
 */
namespace ZALNOLIN.Core;

/// <summary>
/// Maps spreadsheet column indices to MM:SS.t time strings.
/// </summary>
public static class Timing
{
    public const int ColsPerSec = 10;

    public static string ColumnToTime(int colIndex)
    {
        // For column 725: 725 / 600 = 1 minute with remainder 125, which gives 12 seconds and 5
        // tenths, so the result is "01:12.5".
        int minutes = colIndex / (60 * ColsPerSec);
        int rem = colIndex % (60 * ColsPerSec);
        int seconds = rem / ColsPerSec;
        int tenths = rem % ColsPerSec;
        return $"{minutes:D2}:{seconds:D2}.{tenths}";
    }
}
