/*
 * Tells whether an Advanced Sweeps lane holds any block, for the pending-block outline.
 */
namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl
{
    /// <summary>True when at least one sweep block sits on the zero-based lane.</summary>
    private bool LaneHasSweepsContent(int lane) => _sweepsView.Blocks.Any(v => v.Lane == lane);
}
