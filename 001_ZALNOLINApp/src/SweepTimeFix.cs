/*
 * What the not-enough-time dialog for an advanced sweep can offer: expanding the selection to the
 * block's end column, or a speed adjustment of the settings.
 */
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.App;

/// <summary>ExpandToEndCol is null when expanding would not make the block apply; Fit is null when no adjustment fits.</summary>
internal sealed record SweepTimeFix(int? ExpandToEndCol, SpeedAdjustment? Fit);
