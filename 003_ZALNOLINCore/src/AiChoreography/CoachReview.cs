/*
 * Defines the result of a coaching review: its notes, dark-colour count, brightening percentage
 * and praise.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

public sealed record CoachReview(List<CoachNote> Notes, int DarkColorCount, int BrightenPercent, List<string> Praise);
