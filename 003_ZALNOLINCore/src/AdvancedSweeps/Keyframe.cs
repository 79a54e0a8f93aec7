namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>A keyframe: a value at time T.</summary>
public readonly record struct Keyframe(double T, double Value);
