/*
 * Carries optional overrides for the particle renderer's tuning values and persists them in
 * simulator-calibration-settings.json. Every field is nullable. Null means nothing was saved, and
 * ApplyTo then leaves the renderer's current value alone, so a file that lacks some keys overrides
 * only the ones it has. CaptureFrom fills every field from a renderer, so the round trip is
 * CaptureFrom and Save, then, on a later run, Load and ApplyTo. Load and Save follow the same
 * default-on-failure, error-swallowing pattern as the other settings classes.
 */
using System.IO;
using System.Text.Json;

namespace ZALNOLIN.App.Persistence;

// Application-level simulator-calibration tuning, persisted. Stored as JSON at
// ZALNOLIN\simulator-calibration-settings.json (invalid/missing → factory defaults).
public sealed class SimulatorCalibrationSettings
{
    /// <summary>
    /// Rebuilt on each access under the user's local app-data ZALNOLIN folder.
    /// </summary>
    private static string FilePath => Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "ZALNOLIN", "simulator-calibration-settings.json");

    /// <summary>
    /// ApplyTo uses this array only when it has exactly 7 elements; null or any other length leaves
    /// the renderer's array unchanged.
    /// </summary>
    public float[]? PositionOffsetX { get; set; }
    /// <summary>
    /// This array and the next two must have exactly 4 elements for ApplyTo to use them.
    /// </summary>
    public float[]? RingMasterScale { get; set; }
    public float[]? RingSpacingMultiplier { get; set; }
    public float[]? RingThicknessScale { get; set; }
    /// <summary>
    /// Scalar overrides from here down are applied one by one when non-null. ApplyTo and
    /// CaptureFrom must name the same fields, or a value is saved but never applied, or applied but
    /// never saved.
    /// </summary>
    public float? GroupsMasterScale { get; set; }
    /// <summary>
    /// Rise and Fall values are applied independently, so a file may override one of them and keep
    /// the renderer's own value for the other.
    /// </summary>
    public float? Ring1RiseSeconds { get; set; }
    public float? Ring1FallSeconds { get; set; }
    public float? Ring3RiseSeconds { get; set; }
    public float? Ring3FallSeconds { get; set; }
    public float? Ring4RiseSeconds { get; set; }
    public float? Ring4FallSeconds { get; set; }
    public float? Ring5RiseSeconds { get; set; }
    public float? Ring5FallSeconds { get; set; }
    public float? CandelabraMasterScale { get; set; }
    /// <summary>
    /// ApplyTo writes this single value to both the renderer's primary and B fields, while
    /// CaptureFrom reads back only the primary, so distinct B values do not survive a
    /// capture-and-apply cycle.
    /// </summary>
    public float? CandelabraMirrorGapExtra { get; set; }
    /// <summary>
    /// Shares the same primary-and-B handling as CandelabraMirrorGapExtra.
    /// </summary>
    public float? CandelabraSeparationExtra { get; set; }
    public float? CandelabraThicknessScale { get; set; }
    public float? CandelabraRiseSeconds { get; set; }
    public float? CandelabraFallSeconds { get; set; }
    public float? HelixLengthScale { get; set; }
    public float? HelixOffsetX { get; set; }
    public float? HelixOffsetY { get; set; }
    public float? HelixRadius { get; set; }
    public float? HelixThicknessScale { get; set; }
    public float? HelixRiseSeconds { get; set; }
    public float? HelixFallSeconds { get; set; }
    public float? DovesLengthScale { get; set; }
    public float? DovesOffsetX { get; set; }
    public float? DovesOffsetY { get; set; }
    public float? DovesSpacing { get; set; }
    public float? DovesThicknessScale { get; set; }
    public float? DovesRiseSeconds { get; set; }
    public float? DovesFallSeconds { get; set; }
    public float? CycloneOuterTiltDegrees { get; set; }
    public float? PeacockMasterScale { get; set; }
    public float? PeacockOffsetX { get; set; }
    public float? PeacockOffsetY { get; set; }
    public float? PeacockThicknessScale { get; set; }
    public float? PeacockRiseSeconds { get; set; }
    public float? PeacockFallSeconds { get; set; }
    public float? SpoutLengthScale { get; set; }
    public float? SpoutOffsetX { get; set; }
    public float? SpoutOffsetY { get; set; }
    public float? SpoutThicknessScale { get; set; }
    public float? SpoutRiseSeconds { get; set; }
    public float? SpoutFallSeconds { get; set; }
    public float? WaveLengthScale { get; set; }
    public float? WaveOffsetX { get; set; }
    public float? WaveOffsetY { get; set; }
    public float? WaveThicknessScale { get; set; }
    public float? WaveSpreadScale { get; set; }
    /// <summary>
    /// Nullable so that a flag that was never saved can be told apart from a saved false; only a
    /// non-null value changes the renderer.
    /// </summary>
    public bool? WaveAnimate { get; set; }
    public float? WaveRiseSeconds { get; set; }
    public float? WaveFallSeconds { get; set; }
    public float? WaveSpawnRateMultiplier { get; set; }
    public float? WaveJitterScale { get; set; }

    /// <summary>
    /// Keys absent from the file stay null after deserialization, so they remain unset overrides
    /// rather than becoming zeros.
    /// </summary>
    public static SimulatorCalibrationSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                var json = File.ReadAllText(FilePath);
                var data = JsonSerializer.Deserialize<SimulatorCalibrationSettings>(json);
                // An unreadable file, malformed JSON or a bare JSON null all end in the all-null
                // instance below.
                if (data is not null) return data;
            }
        }
        catch { }
        return new SimulatorCalibrationSettings(); // all nulls → defaults
    }

    public void Save()
    {
        try
        {
            // Null fields are written as JSON null and read back as null, so unset overrides stay
            // unset across a save and load.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(this);
            File.WriteAllText(FilePath, json);
        }
        catch { }
    }

    // Applies only the non-null values onto the renderer. Arrays are copied when
    // they match the expected shape so partial/degenerate saved state can't
    // throw.
    public void ApplyTo(ZALNOLIN.App.Simulator.GpuParticleRenderer r)
    {
        // Copies into the renderer's existing arrays instead of assigning new ones, so the
        // renderer keeps its own array instances. A saved array of the wrong length, such as 6
        // offsets, is skipped whole rather than partly copied.
        if (PositionOffsetX is { Length: 7 } po) System.Array.Copy(po, r.PositionOffsetX, 7);
        if (RingMasterScale is { Length: 4 } rm) System.Array.Copy(rm, r.RingMasterScale, 4);
        if (RingSpacingMultiplier is { Length: 4 } rs) System.Array.Copy(rs, r.RingSpacingMultiplier, 4);
        if (RingThicknessScale is { Length: 4 } rt) System.Array.Copy(rt, r.RingThicknessScale, 4);
        // From here on each field is assigned only when it has a value, so applying a default,
        // all-null instance changes nothing on the renderer.
        if (GroupsMasterScale.HasValue) r.GroupsMasterScale = GroupsMasterScale.Value;
        if (Ring1RiseSeconds.HasValue) r.Ring1RiseSeconds = Ring1RiseSeconds.Value;
        if (Ring1FallSeconds.HasValue) r.Ring1FallSeconds = Ring1FallSeconds.Value;
        if (Ring3RiseSeconds.HasValue) r.Ring3RiseSeconds = Ring3RiseSeconds.Value;
        if (Ring3FallSeconds.HasValue) r.Ring3FallSeconds = Ring3FallSeconds.Value;
        if (Ring4RiseSeconds.HasValue) r.Ring4RiseSeconds = Ring4RiseSeconds.Value;
        if (Ring4FallSeconds.HasValue) r.Ring4FallSeconds = Ring4FallSeconds.Value;
        if (Ring5RiseSeconds.HasValue) r.Ring5RiseSeconds = Ring5RiseSeconds.Value;
        if (Ring5FallSeconds.HasValue) r.Ring5FallSeconds = Ring5FallSeconds.Value;
        if (CandelabraMasterScale.HasValue) r.CandelabraMasterScale = CandelabraMasterScale.Value;
        // The chained assignment puts the saved value into both the primary and the B field.
        if (CandelabraMirrorGapExtra.HasValue) r.CandelabraMirrorGapExtra = r.CandelabraMirrorGapExtraB = CandelabraMirrorGapExtra.Value;
        // The same applies to the separation pair: one saved value sets both renderer fields.
        if (CandelabraSeparationExtra.HasValue) r.CandelabraSeparationExtra = r.CandelabraSeparationExtraB = CandelabraSeparationExtra.Value;
        if (CandelabraThicknessScale.HasValue) r.CandelabraThicknessScale = CandelabraThicknessScale.Value;
        if (CandelabraRiseSeconds.HasValue) r.CandelabraRiseSeconds = CandelabraRiseSeconds.Value;
        if (CandelabraFallSeconds.HasValue) r.CandelabraFallSeconds = CandelabraFallSeconds.Value;
        if (HelixLengthScale.HasValue) r.HelixLengthScale = HelixLengthScale.Value;
        if (HelixOffsetX.HasValue) r.HelixOffsetX = HelixOffsetX.Value;
        if (HelixOffsetY.HasValue) r.HelixOffsetY = HelixOffsetY.Value;
        if (HelixRadius.HasValue) r.HelixRadius = HelixRadius.Value;
        if (HelixThicknessScale.HasValue) r.HelixThicknessScale = HelixThicknessScale.Value;
        if (HelixRiseSeconds.HasValue) r.HelixRiseSeconds = HelixRiseSeconds.Value;
        if (HelixFallSeconds.HasValue) r.HelixFallSeconds = HelixFallSeconds.Value;
        if (DovesLengthScale.HasValue) r.DovesLengthScale = DovesLengthScale.Value;
        if (DovesOffsetX.HasValue) r.DovesOffsetX = DovesOffsetX.Value;
        if (DovesOffsetY.HasValue) r.DovesOffsetY = DovesOffsetY.Value;
        if (DovesSpacing.HasValue) r.DovesSpacing = DovesSpacing.Value;
        if (DovesThicknessScale.HasValue) r.DovesThicknessScale = DovesThicknessScale.Value;
        if (DovesRiseSeconds.HasValue) r.DovesRiseSeconds = DovesRiseSeconds.Value;
        if (DovesFallSeconds.HasValue) r.DovesFallSeconds = DovesFallSeconds.Value;
        if (CycloneOuterTiltDegrees.HasValue) r.CycloneOuterTiltDegrees = CycloneOuterTiltDegrees.Value;
        if (PeacockMasterScale.HasValue) r.PeacockMasterScale = PeacockMasterScale.Value;
        if (PeacockOffsetX.HasValue) r.PeacockOffsetX = PeacockOffsetX.Value;
        if (PeacockOffsetY.HasValue) r.PeacockOffsetY = PeacockOffsetY.Value;
        if (PeacockThicknessScale.HasValue) r.PeacockThicknessScale = PeacockThicknessScale.Value;
        if (PeacockRiseSeconds.HasValue) r.PeacockRiseSeconds = PeacockRiseSeconds.Value;
        if (PeacockFallSeconds.HasValue) r.PeacockFallSeconds = PeacockFallSeconds.Value;
        if (SpoutLengthScale.HasValue) r.SpoutLengthScale = SpoutLengthScale.Value;
        if (SpoutOffsetX.HasValue) r.SpoutOffsetX = SpoutOffsetX.Value;
        if (SpoutOffsetY.HasValue) r.SpoutOffsetY = SpoutOffsetY.Value;
        if (SpoutThicknessScale.HasValue) r.SpoutThicknessScale = SpoutThicknessScale.Value;
        if (SpoutRiseSeconds.HasValue) r.SpoutRiseSeconds = SpoutRiseSeconds.Value;
        if (SpoutFallSeconds.HasValue) r.SpoutFallSeconds = SpoutFallSeconds.Value;
        if (WaveLengthScale.HasValue) r.WaveLengthScale = WaveLengthScale.Value;
        if (WaveOffsetX.HasValue) r.WaveOffsetX = WaveOffsetX.Value;
        if (WaveOffsetY.HasValue) r.WaveOffsetY = WaveOffsetY.Value;
        if (WaveThicknessScale.HasValue) r.WaveThicknessScale = WaveThicknessScale.Value;
        if (WaveSpreadScale.HasValue) r.WaveSpreadScale = WaveSpreadScale.Value;
        if (WaveAnimate.HasValue) r.WaveAnimate = WaveAnimate.Value;
        if (WaveRiseSeconds.HasValue) r.WaveRiseSeconds = WaveRiseSeconds.Value;
        if (WaveFallSeconds.HasValue) r.WaveFallSeconds = WaveFallSeconds.Value;
        if (WaveSpawnRateMultiplier.HasValue) r.WaveSpawnRateMultiplier = WaveSpawnRateMultiplier.Value;
        if (WaveJitterScale.HasValue) r.WaveJitterScale = WaveJitterScale.Value;
    }

    // Snapshots the renderer's current state into this object.
    public void CaptureFrom(ZALNOLIN.App.Simulator.GpuParticleRenderer r)
    {
        // Clone gives this object its own copy of each array, so later renderer edits do not
        // change the snapshot, and a later ApplyTo copies the values back rather than sharing one
        // array with the renderer.
        PositionOffsetX = (float[])r.PositionOffsetX.Clone();
        RingMasterScale = (float[])r.RingMasterScale.Clone();
        RingSpacingMultiplier = (float[])r.RingSpacingMultiplier.Clone();
        RingThicknessScale = (float[])r.RingThicknessScale.Clone();
        // Every scalar becomes non-null here, so once this capture is saved, the next ApplyTo
        // overrides each value, including values that were never changed.
        GroupsMasterScale = r.GroupsMasterScale;
        Ring1RiseSeconds = r.Ring1RiseSeconds;
        Ring1FallSeconds = r.Ring1FallSeconds;
        Ring3RiseSeconds = r.Ring3RiseSeconds;
        Ring3FallSeconds = r.Ring3FallSeconds;
        Ring4RiseSeconds = r.Ring4RiseSeconds;
        Ring4FallSeconds = r.Ring4FallSeconds;
        Ring5RiseSeconds = r.Ring5RiseSeconds;
        Ring5FallSeconds = r.Ring5FallSeconds;
        CandelabraMasterScale = r.CandelabraMasterScale;
        // Only the primary Candelabra fields are read; their B counterparts are not captured.
        CandelabraMirrorGapExtra = r.CandelabraMirrorGapExtra;
        CandelabraSeparationExtra = r.CandelabraSeparationExtra;
        CandelabraThicknessScale = r.CandelabraThicknessScale;
        CandelabraRiseSeconds = r.CandelabraRiseSeconds;
        CandelabraFallSeconds = r.CandelabraFallSeconds;
        HelixLengthScale = r.HelixLengthScale;
        HelixOffsetX = r.HelixOffsetX;
        HelixOffsetY = r.HelixOffsetY;
        HelixRadius = r.HelixRadius;
        HelixThicknessScale = r.HelixThicknessScale;
        HelixRiseSeconds = r.HelixRiseSeconds;
        HelixFallSeconds = r.HelixFallSeconds;
        DovesLengthScale = r.DovesLengthScale;
        DovesOffsetX = r.DovesOffsetX;
        DovesOffsetY = r.DovesOffsetY;
        DovesSpacing = r.DovesSpacing;
        DovesThicknessScale = r.DovesThicknessScale;
        DovesRiseSeconds = r.DovesRiseSeconds;
        DovesFallSeconds = r.DovesFallSeconds;
        CycloneOuterTiltDegrees = r.CycloneOuterTiltDegrees;
        PeacockMasterScale = r.PeacockMasterScale;
        PeacockOffsetX = r.PeacockOffsetX;
        PeacockOffsetY = r.PeacockOffsetY;
        PeacockThicknessScale = r.PeacockThicknessScale;
        PeacockRiseSeconds = r.PeacockRiseSeconds;
        PeacockFallSeconds = r.PeacockFallSeconds;
        SpoutLengthScale = r.SpoutLengthScale;
        SpoutOffsetX = r.SpoutOffsetX;
        SpoutOffsetY = r.SpoutOffsetY;
        SpoutThicknessScale = r.SpoutThicknessScale;
        SpoutRiseSeconds = r.SpoutRiseSeconds;
        SpoutFallSeconds = r.SpoutFallSeconds;
        WaveLengthScale = r.WaveLengthScale;
        WaveOffsetX = r.WaveOffsetX;
        WaveOffsetY = r.WaveOffsetY;
        WaveThicknessScale = r.WaveThicknessScale;
        WaveSpreadScale = r.WaveSpreadScale;
        // Captured as a definite true or false, replacing any earlier null.
        WaveAnimate = r.WaveAnimate;
        WaveRiseSeconds = r.WaveRiseSeconds;
        WaveFallSeconds = r.WaveFallSeconds;
        WaveSpawnRateMultiplier = r.WaveSpawnRateMultiplier;
        WaveJitterScale = r.WaveJitterScale;
    }
}
