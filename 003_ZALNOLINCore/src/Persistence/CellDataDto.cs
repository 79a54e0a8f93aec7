/*
 * Settings stored for one cell. The wave, lighting-effects and chase families each have an
 * optional config object, nullable start and end ints and a start-marker flag. Further fields hold
 * gradient, fade, color, water and sweep values.
 */
namespace ZALNOLIN.Core.Persistence;


internal sealed class CellDataDto
{
    /// <summary>
    /// Bools that are missing from the JSON load as false.
    /// </summary>
    public bool ImportMarked { get; set; }

    public int? ImportStep { get; set; }

    public string? WaveCtl { get; set; }

    public WaveConfigDto? WaveConfig { get; set; }

    /// <summary>
    /// Start and end are nullable, so a cell with no range keeps null rather than 0 after loading.
    /// </summary>
    public int? WaveStart { get; set; }

    public int? WaveEnd { get; set; }

    public bool WaveStartMarker { get; set; }

    public LightingEffectsConfigDto? LightingEffectsConfig { get; set; }

    public int? LightingEffectsStart { get; set; }

    public int? LightingEffectsEnd { get; set; }

    public bool LightingEffectsStartMarker { get; set; }

    public ChaseConfigDto? ChaseConfig { get; set; }

    public int? ChaseStart { get; set; }

    public int? ChaseEnd { get; set; }

    public bool ChaseStartMarker { get; set; }

    public int? Water { get; set; }

    public GradientDataDto? GradientData { get; set; }

    public bool GradientStart { get; set; }

    public string? FadeHex { get; set; }

    public bool? FadeUp { get; set; }

    public int? FadeStart { get; set; }

    public int? FadeEnd { get; set; }

    public bool FadeStartMarker { get; set; }

    public string? Color { get; set; }

    public string? VisualColor { get; set; }

    public string? ModuleIndicator { get; set; }

    public int? SweepSpeed { get; set; }

    public string? SweepDirection { get; set; }

    public string? SweepDistance { get; set; }

    public string? SweepCtl { get; set; }

    public bool Reset { get; set; }
}
