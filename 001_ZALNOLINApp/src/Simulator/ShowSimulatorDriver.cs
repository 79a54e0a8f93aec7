/*
 * Turns a playback time in seconds into a tenth-of-a-second column, then looks up the show's last
 * value at or before that column for each water row, sweep setting, wave, valve and lamp, and
 * writes the results onto the renderer. The constructor builds the wave2 and advanced-sweeps
 * timelines once, and only when the show has blocks for them. Apply samples those timelines on
 * every call. The reset column found in each call decides colour fallbacks. With no reset yet, a
 * side without a colour gets the unlit water tint; after a reset it goes black and counts as
 * having its own colour.
 */
using System;
using System.Globalization;
using ZALNOLIN.Core;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App.Simulator;

/// <summary>
/// Drives <see cref="GpuParticleRenderer"/> from an editor <see cref="Show"/>, using the
/// same last-at-or-before column resolution the editor uses to paint its rows. Read-only.
/// </summary>
public sealed class ShowSimulatorDriver
{
    // Long-cycle edge-to-edge time in seconds for each sweep-speed index (0 = still).
    private static readonly float[] SweepSpeedEdgeToEdgeSecondsLong =
        { 0f, 4.2f, 3.6667f, 3.1333f, 2.6f, 2.0667f, 1.5333f, 1f };

    private readonly Show _show;
    private readonly GpuParticleRenderer _sim;
    private readonly ChorusCutoffs _cutoffs;
    /// <summary>
    /// Stays null when the show has no wave2 blocks, and Wave2ValveStates then returns null.
    /// </summary>
    private readonly Wave2Timeline? _wave2;
    /// <summary>
    /// Stays null when the show has no advanced-sweep blocks, and Apply then clears the renderer's
    /// advanced sweep state.
    /// </summary>
    private readonly AdvancedSweepsTimeline? _sweeps;
    /// <summary>
    /// One slot per sweep valve. Sample fills it in place on each Apply call, and the same array
    /// then goes through the cutoffs to the renderer.
    /// </summary>
    private readonly SweepValveState[] _sweepStates = new SweepValveState[21];

    // Colour of a side that has no colour of its own before any reset pattern.
    private static readonly (float r, float g, float b) WaterBaseTint = GpuParticleRenderer.UnlitTint;

    public ShowSimulatorDriver(Show show, GpuParticleRenderer sim, ChorusCutoffs cutoffs)
    {
        _show = show;
        _sim = sim;
        _cutoffs = cutoffs;
        if (show.Wave2 is { Blocks.Count: > 0 } wave2)
            _wave2 = Wave2Compositor.Compose(wave2.Blocks, null, Wave2Editing.ResetCols(show));
        if (show.AdvancedSweeps is { Blocks.Count: > 0 } sweeps)
            _sweeps = new AdvancedSweepsTimeline(sweeps.Blocks, SweepCalibration.Assumed,
                AdvancedSweepsPlanner.ResetCols(show));
    }

    /// <summary>Maps the show's last-at-or-before cell resolution at <paramref name="seconds"/>
    /// onto the renderer's levels, sweeps, waves and colours.</summary>
    public void Apply(double seconds)
    {
        Show show = _show;
        // Ten columns per second, so 3.47 s gives column 34; negative times clamp to column 0.
        int col = Math.Max(0, (int)(seconds * 10.0));
        // A negative result means no reset at or before col. ApplyColors relies on this to pick
        // between the base tint and black.
        int resetCol = show.LastResetColumnAtOrBefore(col);

        // A row with no value at or before col reads as 0, so that element shows no water.
        float Level(string row) => show.LastWaterLevelAtOrBefore(row, col, resetCol) ?? 0f;

        _sim.DovesAreCyclones = show.UsesCyclone;

        _sim.Ring1Level = Level("Ring 1 -> A");
        _sim.Ring1LevelB = Level("Ring 1 -> B");
        _sim.Ring3Level = Level("Ring 3 -> A");
        _sim.Ring3LevelB = Level("Ring 3 -> B");
        _sim.Ring4Level = Level("Ring 4 -> A");
        _sim.Ring4LevelB = Level("Ring 4 -> B");
        _sim.Ring5Level = Level("Ring 5 -> A");
        _sim.Ring5LevelB = Level("Ring 5 -> B");
        _sim.CandelabraLevel = Level("Candelabra -> A");
        _sim.CandelabraLevelB = Level("Candelabra -> B");

        _sim.SweepLevel = Level("Sweeps -> A");
        _sim.SweepLevelB = Level("Sweeps -> B");
        // The speed index is clamped into the table's 0..7 range before lookup: null reads as 0
        // (still), and 9 becomes 7 (1 s edge to edge).
        _sim.SweepEdgeToEdgeSecondsLong = SweepSpeedEdgeToEdgeSecondsLong[
            Math.Clamp(show.LastSweepSpeedAtOrBefore(col) ?? 0, 0, SweepSpeedEdgeToEdgeSecondsLong.Length - 1)];
        // Only "S" selects the short amplitude; any other value, including null, uses the long
        // one.
        _sim.SweepAmplitudeDegrees = show.LastSweepDistanceAtOrBefore(col) == "S"
            ? _sim.SweepAmplitudeDegreesShort
            : _sim.SweepAmplitudeDegreesLong;
        // Only "O" makes the sweeps oppose; null or any other value leaves them unopposed.
        _sim.SweepOpposing = show.LastSweepDirectionAtOrBefore(col) == "O";
        _sim.PeacockLevel = Level("Peacock");
        _sim.HelixLevel = Level("Helix");
        _sim.SpoutLevel = Level("Spout");
        _sim.DovesLevel = Level("Doves");
        _sim.BazookaLevel = Level("Bazookas");
        _sim.WaveLevel = Level("Curtain");

        (WaveConfig Cfg, int Col)? wave = show.LastWaveAtOrBefore("Wave", col);
        _sim.PinActiveWaveElapsed(null);
        // Elapsed time is the number of columns since the wave's column divided by 10: a wave at
        // column 20 sampled at column 35 gives 1.5 s. With no wave, the config is null, the column
        // 0 and the elapsed time 0.
        _sim.SetActiveWave(wave?.Cfg, wave?.Col ?? 0,
            wave.HasValue ? (col - wave.Value.Col) / 10f : 0f);
        // With no wave in effect, -1 is passed as the wave column.
        _sim.SetIndividualWaveValveOverrides(
            show.IndividualWaveValveStateAtOrBefore(col, wave?.Col ?? -1));
        _sim.SetWave2ValveStates(Wave2ValveStates(seconds));

        if (_sweeps is null)
        {
            _sim.SetAdvancedSweepState(null);
        }
        else
        {
            // Sample writes into the shared buffer. The cutoffs then adjust that same array before
            // the renderer receives it.
            _sweeps.Sample(seconds, _sweepStates);
            _cutoffs.Apply(_sweepStates);
            _sim.SetAdvancedSweepState(_sweepStates);
        }

        // Ring visibility follows any ring level above zero on either side; the candelabra levels
        // do not count.
        _sim.ShowRings = _sim.Ring1Level > 0f || _sim.Ring1LevelB > 0f || _sim.Ring3Level > 0f
            || _sim.Ring3LevelB > 0f || _sim.Ring4Level > 0f || _sim.Ring4LevelB > 0f
            || _sim.Ring5Level > 0f || _sim.Ring5LevelB > 0f;

        ApplyColors(col, resetCol);
    }

    /// <summary>
    /// Returns 50 nullable valve states, where null leaves that valve unset. A valve gets a state
    /// only once its first transition is at or before the sample time. When per-column individual
    /// valve data exists, the state is also left null if the valve's latest transition comes before
    /// the latest wave column or before that valve's own individual column. Example: latest
    /// transition at 2.0 s and a wave at column 25 (2.5 s), sampled at 3.0 s, leaves the valve
    /// null.
    /// </summary>
    private bool?[]? Wave2ValveStates(double seconds)
    {
        if (_wave2 is null) return null;
        var states = new bool?[50];
        long sampleUs = Wave2Compositor.ToMicroseconds(seconds);
        var perCol = _show.IndividualWaveValveLastColAtOrBefore((int)(seconds * 10.0));
        // -1 stands for no wave; Math.Max with a valve's own column can still raise it.
        long timedBase = -1;
        if (_show.LastWaveAtOrBefore("Wave", (int)(seconds * 10.0)) is var wave && wave.HasValue)
            timedBase = Wave2Compositor.ToMicroseconds(wave.Value.startCol / 10.0);
        for (int v = 0; v < states.Length; v++)
        {
            var transitions = _wave2.Transitions(v);
            // The check below relies on transitions being in ascending time, because it stops at
            // the first one past the sample.
            if (transitions.Count == 0 || transitions[0].Microseconds > sampleUs) continue;
            if (perCol is not null)
            {
                long latestTransition = 0;
                foreach (var transition in transitions)
                {
                    if (transition.Microseconds > sampleUs) break;
                    latestTransition = transition.Microseconds;
                }

                long feedbackBase = timedBase;
                if (v < perCol.Length && perCol[v] >= 0)
                    feedbackBase = Math.Max(feedbackBase, Wave2Compositor.ToMicroseconds(perCol[v] / 10.0));
                // The test is strictly later, so an edit at the same microsecond as the transition
                // keeps the composed state.
                if (feedbackBase > latestTransition) continue;
            }
            states[v] = _wave2.StateAt(v, sampleUs);
        }
        return states;
    }

    /// <summary>Per-module sides, back row, doves and spout/helix — last-at-or-before, resolved
    /// against the editor's own presets and individual-water-colour sub-rows.</summary>
    private void ApplyColors(int col, int resetCol)
    {
        // A negative reset column becomes 0 for pattern lookups, while the raw value still chooses
        // the fallback colours.
        int patternCol = Math.Max(0, resetCol);

        // Modules 1..7 fill array slots 0..6.
        for (int module = 1; module <= 7; module++)
        {
            string bar = $"Module {module}";
            _sim.ModuleLeftColors[module - 1] = ModuleSide(bar, bar + " - Left Side", col, resetCol);
            _sim.ModuleRightColors[module - 1] = ModuleSide(bar, bar + " - Right Side", col, resetCol);
        }

        string? backHex = _show.BackwardScanColor("Back Row", col, patternCol);
        // The back row falls back to black even before any reset, unlike the module sides and
        // lamps.
        _sim.BackRowColor = backHex is not null && TryToRgb(backHex, out var backRgb) ? backRgb : (0f, 0f, 0f);

        (_sim.DoveColor, _sim.DoveHasOwnColor, _sim.DoveRightColor, _sim.DoveRightHasOwnColor) =
            GreenPair("Dove Left", "Dove Right", "Dove", col, resetCol);
        (_sim.SpoutHelixLeftColor, _sim.SpoutHelixLeftHasOwnColor,
            _sim.SpoutHelixRightColor, _sim.SpoutHelixRightHasOwnColor) =
            GreenPair("Spout/Helix Left", "Spout/Helix Right",
                "Spout/Helix", col, resetCol);

        // Resolved once for all lights. In individual mode each light looks up its own label;
        // otherwise every light shares the compact colour.
        LightingResolution.PeacockState peacock = LightingResolution.ResolvePeacock(_show, col, patternCol, null);
        for (int light = 0; light < LightingResolution.PeacockLightLabels.Length; light++)
        {
            string? lightHex = peacock.Individual
                ? peacock.LightHex.GetValueOrDefault(LightingResolution.PeacockLightLabels[light])
                : peacock.CompactHex;
            // Fallback order: a parsed colour counts as owned; after a reset, black counts as
            // owned; before any reset, the base tint counts as not owned.
            if (lightHex is not null && TryToRgb(lightHex, out var lightRgb))
            {
                _sim.PeacockLightColors[light] = lightRgb;
                _sim.PeacockLightHasOwnColor[light] = true;
            }
            else if (resetCol >= 0)
            {
                _sim.PeacockLightColors[light] = (0f, 0f, 0f);
                _sim.PeacockLightHasOwnColor[light] = true;
            }
            else
            {
                _sim.PeacockLightColors[light] = WaterBaseTint;
                _sim.PeacockLightHasOwnColor[light] = false;
            }
        }
    }

    private (float r, float g, float b) ModuleSide(string parentLabel, string sideLabel, int col, int resetCol)
    {
        string? hex = LightingResolution.ResolveModuleSideForSimulator(_show, sideLabel, parentLabel, col, Math.Max(0, resetCol));
        if (hex is not null && TryToRgb(hex, out var rgb)) return rgb;
        // resetCol -1 gives the unlit tint, and resetCol 40 gives black.
        return resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
    }

    /// <summary>Left/right children of one lamp, each resolved on its own through the editor's
    /// resolver.</summary>
    private ((float r, float g, float b) left, bool leftOwn, (float r, float g, float b) right, bool rightOwn) GreenPair(
        string leftLabel, string rightLabel, string parent, int col, int resetCol)
    {
        int patternCol = Math.Max(0, resetCol);
        // Only the hex string, the first item of the resolver's tuple, is used.
        string? leftHex = LightingResolution.ResolveGreenChild(_show, leftLabel, parent, col, patternCol, false).Item1;
        string? rightHex = LightingResolution.ResolveGreenChild(_show, rightLabel, parent, col, patternCol, false).Item1;

        (float r, float g, float b) Side(string? hex, out bool own)
        {
            // Ownership starts from whether a reset exists, and a parsed colour forces it true.
            own = resetCol >= 0;
            (float r, float g, float b) rgb = resetCol < 0 ? WaterBaseTint : (0f, 0f, 0f);
            if (hex is not null && TryToRgb(hex, out var parsed))
            {
                own = true;
                rgb = parsed;
            }
            return rgb;
        }
        var l = Side(leftHex, out bool lOwn);
        var r = Side(rightHex, out bool rOwn);
        return (l, lOwn, r, rOwn);
    }

    /// <summary>Parses "#RRGGBB" (the '#' optional) into 0..1 channels.</summary>
    private static bool TryToRgb(string hex, out (float r, float g, float b) rgb)
    {
        rgb = default;
        // Example: "#FF8000" gives (1, 0.502, 0). Any length other than six digits, or a pair that
        // is not hex, returns false and leaves rgb at default.
        string digits = hex.TrimStart('#');
        if (digits.Length != 6
            || !byte.TryParse(digits.Substring(0, 2), NumberStyles.HexNumber, null, out byte red)
            || !byte.TryParse(digits.Substring(2, 2), NumberStyles.HexNumber, null, out byte green)
            || !byte.TryParse(digits.Substring(4, 2), NumberStyles.HexNumber, null, out byte blue))
            return false;
        rgb = (red / 255f, green / 255f, blue / 255f);
        return true;
    }
}
