/*
 * Collects every setting one planning round reads into a mutable property bag with no logic of its
 * own: cue-family switches, style and mode, seed and intensity, Wave2 and advanced-sweep limits,
 * unit and colour restrictions, and per-unit ring sides. By default water, lights, waves and
 * module effects are on, and both Wave2 and chorus lines are allowed. List-valued settings start
 * empty, while WaterUnits and Personal stay null until set. ChorusBusy is get-only, so callers add
 * to that list rather than replace it, and WaveModuleMask's default of 127 sets the low seven
 * bits.
 */
using System.Collections.Generic;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>The round's whole brief: everything above this reads these flags.</summary>
public sealed class ChoreographyOptions
{
    /// <summary>
    /// The four cue-family switches default to on, so a freshly built options object asks for
    /// water, lights, waves and module effects until a caller turns some off.
    /// </summary>
    public bool Water { get; set; } = true;
    public bool Lights { get; set; } = true;
    public bool Waves { get; set; } = true;
    public bool ModuleFx { get; set; } = true;
    /// <summary>
    /// RingKinds, FxKinds and the other properties without an initializer start at their type's
    /// default value, so a caller that never sets them gets that value rather than anything chosen
    /// here.
    /// </summary>
    public RingKinds RingKinds { get; set; }
    public bool ComplementaryColors { get; set; }
    public LightFxKinds FxKinds { get; set; }
    public bool FxExplicit { get; set; }
    public bool ReactToNotes { get; set; }
    public bool AvoidPopIt { get; set; }
    public bool AdvancedLighting { get; set; }
    /// <summary>
    /// AdvancedShare starts at 0.25 and AdvancedMix at 0.5; nothing in this class clamps either
    /// one, so any range the planner needs must be enforced by the code that reads them.
    /// </summary>
    public double AdvancedShare { get; set; } = 0.25;
    public double AdvancedMix { get; set; } = 0.5;
    public bool PreferChorusLine { get; set; }
    /// <summary>Units already driven this round by one module (say, by an off-beat drum
    /// cue). The round never stacks a second module on one of them: both would fire on
    /// the same beats and the sweep would bang into itself.</summary>
    public IReadOnlySet<string> WaterUnits { get; set; }
    /// <summary>The ingredients the chef's level is blended between.</summary>
    public WaterIngredients Ingredients { get; set; } = WaterIngredients.Smart;
    /// <summary>May this round use Wave2 modules at all?</summary>
    public bool AllowWave2 { get; set; } = true;
    /// <summary>May this round use advanced sweeps at all?</summary>
    public bool AllowChorusLine { get; set; } = true;
    /// <summary>Must this round use a Wave2 module (the Wave page's AI on: a Wave2 line,
    /// churning or not)?</summary>
    public bool RequireWave { get; set; }
    /// <summary>Must this round use an advanced sweep (the Sweeps page's AI on: a chorus
    /// line)?</summary>
    public bool RequireChorusLine { get; set; }
    /// <summary>Let the spinning ring join in? A line that sweeps can still regularly spin
    /// (and vice versa), but only when this allows it - and only sensible ones, so noodles
    /// chase and domino beats.</summary>
    public bool UseWave2AndChorusLine { get; set; }
    /// <summary>The units the round MUST use (the 'Only use these tiles' picks).</summary>
    public IReadOnlyList<string> RequiredUnits { get; set; } = System.Array.Empty<string>();
    public ChoreographyStyleId Style { get; set; }
    public ChoreographyMode Mode { get; set; }
    /// <summary>User-calibrated style profile for the Personal mode.</summary>
    public PersonalStyleProfile Personal { get; set; }
    /// <summary>
    /// Seed defaults to 1 and Intensity to 1.0; neither is validated here, so zero or negative
    /// values pass through unchanged.
    /// </summary>
    public int Seed { get; set; } = 1;
    public double Intensity { get; set; } = 1.0;
    /// <summary>Rows emptied for a light flood: Party/Do, or wherever the Photo colors are painted.</summary>
    public IReadOnlyList<string> ExtraClearRows { get; set; } = System.Array.Empty<string>();
    /// <summary>Which Wave2 effects are switched ON (the Wave page's Effect checkboxes,
    /// bit per Wave2Effect). A line's effect is ANDed with this before the click.</summary>
    public int WaveModuleMask { get; set; } = 127;
    /// <summary>When set, the round's Wave2 lines use exactly this effect (the Wave page's
    /// buck toggle) - never a chorus, never a noodle.</summary>
    public Wave2Effect? WaveEffect { get; set; }
    /// <summary>When set, the round's advanced sweeps use exactly this effect (the Sweeps
    /// page's buck toggle) - never a spin.</summary>
    public SweepEffect? ChorusEffect { get; set; }
    /// <summary>When set, the round's chorus line travels this way (the Sweeps page's
    /// Direction cycle) - never another.</summary>
    public ChorusDirection ChorusDirection { get; set; }
    /// <summary>When set, the round's domino sweeps run this way (the Sweeps page's
    /// Dominoes cycle) - never another.</summary>
    public DominoDirection DominoDirection { get; set; }
    /// <summary>When set, the round's chorus line leans horizontal or vertical (the
    /// Sweeps page's Motion cycle) - never another.</summary>
    public ChorusMotion ChorusMotion { get; set; }
    /// <summary>Which Wave 1 FanMan fan each chorus line uses (the Sweeps page's Type
    /// cycle: V/W, Candles, Random, or Alternate - V and W alternate per sweep);
    /// null lets every sweep pick its own.</summary>
    public FanStyle? ChorusFanStyle { get; set; }
    /// <summary>When set, chorus lines mirror between the two ends (the Sweeps page's
    /// Balanced checkbox); false always starts on the left.</summary>
    public bool ChorusBalanced { get; set; }
    /// <summary>Which effects the Advanced Sweeps page's Effect checkboxes still allow
    /// (bit per SweepEffect) - a sweep never picks one that is switched off.</summary>
    public int ChorusModuleMask { get; set; }
    /// <summary>Chorus bars stay this many columns clear of each touch tile.</summary>
    public List<(int Col, int SpanWidth)> ChorusBusy { get; } = [];
    /// <summary>Which side of each unit's ring its ring notes use (see RingSides.Apply).</summary>
    public IReadOnlyDictionary<string, RingSide> RingSides { get; set; } =
        new Dictionary<string, RingSide>();
    /// <summary>
    /// SweepMotion defaults to true, unlike ChorusBalanced, RequireWave and RequireChorusLine,
    /// which default to false.
    /// </summary>
    public bool SweepMotion { get; set; } = true;
    /// <summary>The hexes the round is allowed to use (empty: any).</summary>
    public IReadOnlyList<string> LightColors { get; set; } = System.Array.Empty<string>();
}
