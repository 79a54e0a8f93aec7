/*
 * Simulator quality levels; the default value 0 is High.
 */
namespace ZALNOLIN.Core;

/// <summary>
/// Simulator rendering quality, highest first.
/// </summary>
public enum SimulatorQuality
{
    High,
    Medium,
    Low,
    Minimal,
}
