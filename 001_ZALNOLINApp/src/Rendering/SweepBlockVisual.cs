using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.App.Rendering;

// View model for one sweep span on the canvas.
public sealed record SweepBlockVisual(
    AdvancedSweepBlock Block,
    int Lane,
    int StartCol,
    int EndCol,
    int ReturnEndCol,
    int? HoldEndCol,
    string EffectName,
    string Tooltip,
    bool Conflict);
