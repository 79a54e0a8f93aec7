/*
 * Keeps the quality setting as a string so Auto can sit alongside the enum levels. Normalize maps
 * any casing onto an entry of All. FixedLevel parses that normalised name as a SimulatorQuality,
 * so the level strings must match the enum's member names.
 */
namespace ZALNOLIN.Core;

/// <summary>The user-facing render-quality setting — <see cref="Auto"/> or one of
/// the literal <see cref="SimulatorQuality"/> levels — and its cycle order.</summary>
public static class SimulatorQualityMode
{
    public const string Auto = "Auto";

    /// <summary>The modes in cycle order: Auto first, then the quality levels high→low.</summary>
    public static readonly string[] All =
        ["Auto", "High", "Medium", "Low", "Minimal"];

    /// <summary>The mode after <paramref name="current"/>, wrapping around; an
    /// unrecognised mode is treated as <see cref="Auto"/>.</summary>
    public static string Next(string current)
    {
        var index = Array.FindIndex(All, m => string.Equals(m, current, StringComparison.OrdinalIgnoreCase));
        if (index < 0) index = 0;
        // Modulo wraps the last mode back to the first: from "Minimal" (index 4) it returns All[5
        // % 5] = "Auto". An unknown mode, forced to index 0, yields "High".
        return All[(index + 1) % All.Length];
    }

    /// <summary><paramref name="mode"/> normalised to an <see cref="All"/> entry —
    /// anything unrecognised (a stale save, a typo) reads as <see cref="Auto"/>.</summary>
    public static string Normalize(string mode)
    {
        var index = Array.FindIndex(All, m => string.Equals(m, mode, StringComparison.OrdinalIgnoreCase));
        // Returns the canonical casing from All, so "medium" becomes "Medium".
        return index >= 0 ? All[index] : Auto;
    }

    /// <summary>The literal level a mode pins, or <c>null</c> when the mode is
    /// <see cref="Auto"/> and the level should track frame time instead.</summary>
    public static SimulatorQuality? FixedLevel(string mode) =>
        Enum.TryParse<SimulatorQuality>(Normalize(mode), ignoreCase: true, out var level) ? level : null;
}
