/*
 * Holds the migrated Show together with per-category counts and the lines left for review;
 * Increment adds one to a category and starts an unseen category at zero.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Legacy;

/// <summary>Outcome of a .ctl subtitle-table migration.</summary>
public sealed class CtlImportResult
{
    public required Show Show { get; init; }

    /// <summary>Count of everything that migrated, by category (title, screen, color.set, ...).</summary>
    public Dictionary<string, int> Tally { get; } = new();

    /// <summary>Unrecognized lines. Non-empty means the migration is incomplete.</summary>
    public List<CtlReviewItem> ReviewItems { get; } = new();

    public void Increment(string category) => Tally[category] = Tally.GetValueOrDefault(category) + 1;
}
