/*
 * Holds everything one show cell can carry: colours, water, import and sweep settings, plus wave,
 * lighting-effect, chase and fade ranges, each kept as a nullable start, a nullable end and a
 * start-marker flag. Wave, lighting effects and chase also carry a config object, and Clone gives
 * a copy that shares none of those objects.
 */
namespace ZALNOLIN.Core.Model;

public sealed class CellData
{
    public bool ImportMarked { get; set; }
    public int? ImportStep { get; set; }
    public string? WaveCtl { get; set; }
    public WaveConfig? WaveConfig { get; set; }
    public int? WaveStart { get; set; }
    public int? WaveEnd { get; set; }
    public bool WaveStartMarker { get; set; }
    public LightingEffectsConfig? LightingEffectsConfig { get; set; }
    public int? LightingEffectsStart { get; set; }
    public int? LightingEffectsEnd { get; set; }
    public bool LightingEffectsStartMarker { get; set; }
    public ChaseConfig? ChaseConfig { get; set; }
    public int? ChaseStart { get; set; }
    public int? ChaseEnd { get; set; }
    public bool ChaseStartMarker { get; set; }
    public int? Water { get; set; }
    public GradientData? GradientData { get; set; }
    public bool GradientStart { get; set; }
    public string? FadeHex { get; set; }
    public bool? FadeUp { get; set; }
    public string? Color { get; set; }
    public string? VisualColor { get; set; }
    public string? ModuleIndicator { get; set; }
    public int? SweepSpeed { get; set; }
    public string? SweepDirection { get; set; }
    public string? SweepDistance { get; set; }
    public string? SweepCtl { get; set; }
    public bool Reset { get; set; }

    /// <summary>
    /// Nested configs and gradient data are copied through their own Clone, so editing a copy's
    /// config leaves the original alone; nullable numbers, flags and strings are copied directly,
    /// since strings cannot change in place.
    /// </summary>
    public CellData Clone()
    {
        return new CellData
        {
            ImportMarked = ImportMarked,
            ImportStep = ImportStep,
            WaveCtl = WaveCtl,
            WaveConfig = WaveConfig?.Clone(),
            WaveStart = WaveStart,
            WaveEnd = WaveEnd,
            WaveStartMarker = WaveStartMarker,
            LightingEffectsConfig = LightingEffectsConfig?.Clone(),
            LightingEffectsStart = LightingEffectsStart,
            LightingEffectsEnd = LightingEffectsEnd,
            LightingEffectsStartMarker = LightingEffectsStartMarker,
            ChaseConfig = ChaseConfig?.Clone(),
            ChaseStart = ChaseStart,
            ChaseEnd = ChaseEnd,
            ChaseStartMarker = ChaseStartMarker,
            Water = Water,
            GradientData = GradientData?.Clone(),
            GradientStart = GradientStart,
            FadeHex = FadeHex,
            FadeUp = FadeUp,
            FadeStart = FadeStart,
            FadeEnd = FadeEnd,
            FadeStartMarker = FadeStartMarker,
            Color = Color,
            VisualColor = VisualColor,
            ModuleIndicator = ModuleIndicator,
            SweepSpeed = SweepSpeed,
            SweepDirection = SweepDirection,
            SweepDistance = SweepDistance,
            SweepCtl = SweepCtl,
            Reset = Reset
        };
    }
    /// <summary>
    /// These fade members sit after Clone yet Clone copies them; any property added to this class
    /// must also be listed in Clone, or copies silently drop it.
    /// </summary>
    public int? FadeStart { get; set; }
    public int? FadeEnd { get; set; }
    public bool FadeStartMarker { get; set; }
}
