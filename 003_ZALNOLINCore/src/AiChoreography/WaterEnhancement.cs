namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Water super-detail layer: event gestures + scene phases.</summary>
/// <param name="Events">Per-gesture water events.</param>
/// <param name="Scenes">Scene phase changes.</param>
/// <param name="Spans">Runs of adjacent gestures (channel spans).</param>
/// <param name="BothSweeps">Index pairs of gestures that sweep together.</param>
internal sealed record WaterEnhancement(
    List<WaterEvent> Events,
    List<SceneChange> Scenes,
    List<WaterSpan> Spans,
    List<(int First, int Second)> BothSweeps);
