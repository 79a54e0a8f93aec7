/*
 * Result of rating a song: whether a vote already existed, the saved rating, the average and the
 * vote count.
 */
namespace ZALNOLIN.Core.SongLibrary
{
  public sealed record SongRatingResult(bool AlreadyVoted, int? MyRating, double? Rating, int Votes);
}
