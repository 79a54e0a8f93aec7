/*
 * Derives all three readouts from NonUserShare alone, each measured against the 0.4 ceiling.
 */
namespace ZALNOLIN.Core.AiChoreography;

public sealed record IdeaAssistReport(double NonUserShare, int AiCols, int TotalCols)
{
    public int Percent => (int)Math.Round(NonUserShare * 100.0);
    /// <summary>
    /// Shares up to 1e-9 above 0.4 still count as within the limit.
    /// </summary>
    public bool OverLimit => NonUserShare > 0.4 + 1e-9;
    public double Fill => Math.Clamp(NonUserShare / 0.4, 0.0, 1.0);
}
