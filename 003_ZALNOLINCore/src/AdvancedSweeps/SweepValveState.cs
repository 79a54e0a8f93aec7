using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>What one valve is doing at one instant: where it is pointing and whether its water is on. An immutable value.</summary>
public readonly record struct SweepValveState(double AngleDegrees, bool WaterOn);
