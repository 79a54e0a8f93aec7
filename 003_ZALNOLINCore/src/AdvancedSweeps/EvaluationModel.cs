namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Result of one immutable Local Rules evaluation (R2/R9.4). A new evaluation
/// produces a new instance rather than mutating the editor draft.
/// </summary>
public sealed partial record BuilderEvaluation(
    SweepEditResult Result,
    IReadOnlyList<string> Summary,
    string? Message,
    BuilderMessageKind MessageKind,
    bool CanApply,
    AdvancedSweepBlock? Block)
{
    /// <summary>When <see cref="SelectionTooShort"/>: the recommended minimum
    /// number of cells.</summary>
    public int? TooShortMinCells { get; init; }

    /// <summary>True when the settings need more cells than were selected.</summary>
    public bool SelectionTooShort => TooShortMinCells is not null;

    /// <summary>Why a selection cannot grow to a legal block; null when the
    /// selection expands normally.</summary>
    public string? ExpandBlockedReason { get; init; }

    /// <summary>The effective selected-cell count shown by every selection-relative
    /// warning.</summary>
    public int SelectedCells { get; init; }
}

/// <summary>
/// A speed adjustment's edits: leg length, pause, fan style and the
/// cells it requires.
/// </summary>
public sealed record SpeedAdjustment(int LegTenths, int? PauseTenths = null,
                                     FanStyle? Style = null, int? RequiredCells = null);
