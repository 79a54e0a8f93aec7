/*
 * Result of listing attendee places and dates, with the count of test entries and the stadium and
 * stream channel counts.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed record AttendeeZipResult(IReadOnlyList<AttendeeZipRecord> Places, IReadOnlyList<AttendeeDateRecord> Dates,
    int TestEntries, AttendeeChannelCounts Channels);

  public sealed record AttendeeChannelCounts(int Stadium, int Stream);
}
