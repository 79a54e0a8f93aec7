/*
 * Holds a show builder's chosen water fixtures, per-ring side choices and effect settings, and
 * turns them into ChoreographyOptions for the generator. Fixtures enter through TryAdd, which
 * refuses to pair the Sweeps with the Chorus Line, and leave through Remove, which also drops any
 * side stored for them. Notes reads the same member set to produce advisory text, and FitNotes
 * checks it against a part length in seconds. ToOptions builds either a lights-only option set or
 * a water set whose switch names come from Units, mapping the window's effect picks onto
 * sweep-engine and Wave2 values along the way.
 */
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// The show's water set for the builder's main window: what is in the
/// show and, for the Chorus Line and the Wave, which effect to build.
/// Independent of the window itself so its logic can be tested.
/// </summary>
public sealed class WaterCast
{
    public const int MinCols = 20;     // 4 seconds at 5 columns per second
    /// <summary>
    /// Shortest part in seconds that FitNotes accepts for the Wave before warning that it will be
    /// left out.
    /// </summary>
    public const double WaveSeconds = 4.0;

    /// <summary>
    /// A member appears at most once, so adding it a second time changes nothing.
    /// </summary>
    private readonly HashSet<WaterCastMember> _members = new();
    /// <summary>
    /// Holds entries only for fixtures where HasSides is true and the side is not Auto; a missing
    /// entry reads as Auto through SideOf.
    /// </summary>
    private readonly Dictionary<WaterCastMember, RingSide> _sides = new();
    
    /// <summary>Which fixtures are in the show.</summary>
    public IReadOnlySet<WaterCastMember> Members => _members;

    /// <summary>The Wave2 effect to use when the Wave is in. Auto lets
    /// ZALNOLIN pick within what Wave2 plays best.</summary>
    public WaveCastEffect WaveEffect { get; set; }
    /// <summary>
    /// Module bit mask for the Wave; ToOptions passes values from 1 to 127 through and turns
    /// anything else into 127, so 0 or 200 both become 127.
    /// </summary>
    public int WaveModules { get; set; }

    /// <summary>Which Chorus Line effect to build: ZALNOLIN Chooses, the
    /// original sweep, one module, the pinwheel (tornado), the fan or
    /// the domino line.</summary>
    public ChorusCastEffect ChorusEffect { get; set; }
    /// <summary>
    /// Module bit mask for the Chorus Line; ToOptions keeps only its low seven bits, so 130 becomes
    /// 2, and treats 0 as a balanced pick.
    /// </summary>
    public int ChorusModules { get; set; }
    
    /// <summary>Which way the Domino line falls.</summary>
    public DominoDirection DominoDirection { get; set; } = DominoDirection.Auto;

    /// <summary>The lights chosen alongside the water.</summary>
    public LightsCast Lights { get; set; } = new LightsCast();

    /// <summary>
    /// Display names for the window; any value outside the named members falls back to the Auto
    /// label, as do the other name helpers below.
    /// </summary>
    public static string DominoName(DominoDirection d) => d switch
    {
        DominoDirection.Auto => "ZALNOLIN Chooses",
        DominoDirection.LeftToRight => "Left to Right",
        DominoDirection.RightToLeft => "Right to Left",
        DominoDirection.SplitOut => "Split Out",
        DominoDirection.SplitIn => "Split In",
        _ => "ZALNOLIN Chooses",
    };

    /// <summary>
    /// Auto is the first member of ChorusMotion, so an unset property reads as ZALNOLIN choosing.
    /// </summary>
    public ChorusMotion ChorusMotion { get; set; }
    /// <summary>
    /// Every motion but Auto shows its enum name exactly as written, so Lr appears as "Lr".
    /// </summary>
    public static string MotionName(ChorusMotion m) => m == ChorusMotion.Auto ? "ZALNOLIN Chooses" : m.ToString();
    
    public ChorusDirection ChorusDirection { get; set; }
    public static string DirectionName(ChorusDirection d) => d switch
    {
        ChorusDirection.Auto => "ZALNOLIN Chooses",
        ChorusDirection.Left => "Left",
        ChorusDirection.Right => "Right",
        ChorusDirection.PingPong => "Ping-Pong",
        _ => "ZALNOLIN Chooses",
    };

    /// <summary>
    /// Null is how this property says ZALNOLIN chooses, since the style enum has no Auto member to use.
    /// </summary>
    public FanStyle? ChorusFanStyle { get; set; }
    public static string StyleName(FanStyle? s) => s switch
    {
        null => "ZALNOLIN Chooses",
        FanStyle.Full => "Full",
        FanStyle.TwoToSix => "Modules 2-6",
        FanStyle.ThreeToFive => "Modules 3-5",
        FanStyle.SidesToCenter => "Sides to Center",
        FanStyle.CenterToSides => "Center to Sides",
        _ => "ZALNOLIN Chooses",
    };

    /// <summary>
    /// Shows the enum name for every pick but Auto, so Oscillating reads "Oscillating" here even
    /// though ChorusSweepEffect maps it to the Legacy sweep.
    /// </summary>
    public static string EffectName(ChorusCastEffect e) => e == ChorusCastEffect.Auto ? "ZALNOLIN Chooses" : e.ToString();

    public static string EffectName(WaveCastEffect e) => e switch
    {
        WaveCastEffect.Auto => "ZALNOLIN Chooses",
        WaveCastEffect.LeftToRight => "Left to Right",
        WaveCastEffect.RightToLeft => "Right to Left",
        WaveCastEffect.BothDirections => "Both Directions",
        WaveCastEffect.SplitFromCenter => "Split from Center",
        WaveCastEffect.SidesToCenter => "Sides to Center",
        _ => "ZALNOLIN Chooses",
    };

    /// <summary>The sweep engine's general effect for a Chorus Line
    /// pick; null when ZALNOLIN chooses.</summary>
    private static SweepEffect? ChorusSweepEffect(ChorusCastEffect e) => e switch
    {
        ChorusCastEffect.Oscillating => SweepEffect.Legacy,
        ChorusCastEffect.Module => SweepEffect.Custom,
        ChorusCastEffect.Pinwheel => SweepEffect.Pinwheel,
        ChorusCastEffect.Fan => SweepEffect.Fan,
        ChorusCastEffect.Domino => SweepEffect.Cascade,
        _ => null,
    };

    /// <summary>
    /// Auto and any unnamed value give null, which ToOptions passes on as the WaveEffect when the
    /// Wave is in.
    /// </summary>
    private static Wave2Effect? Wave2Of(WaveCastEffect e) => e switch
    {
        WaveCastEffect.LeftToRight => Wave2Effect.LeftToRight,
        WaveCastEffect.RightToLeft => Wave2Effect.RightToLeft,
        WaveCastEffect.BothDirections => Wave2Effect.BothDirections,
        WaveCastEffect.SplitFromCenter => Wave2Effect.CenterOut,
        WaveCastEffect.SidesToCenter => Wave2Effect.SidesIn,
        _ => null,
    };

    /// <summary>Whether the AiChoreography - Make Chase checkbox is on.
    /// A chase alone (with lights, say, and no water) is a valid show.</summary>
    public bool MakeChase { get; set; }

    /// <summary>True when no water at all is chosen and no chase.</summary>
    public bool IsEmpty => _members.Count == 0 && !MakeChase;

    /// <summary>Which group a water fixture belongs to: the Rings, the
    /// Independents, or the Specials & Effects that play on their own.</summary>
    public static WaterCastGroup GroupOf(WaterCastMember m) => (int)m switch
    {
        >= 0 and <= 5 => WaterCastGroup.Rings,
        6 or 7 or 8 => WaterCastGroup.Specials,
        _ => WaterCastGroup.Independents,
    };

    /// <summary>Adds a fixture, refusing the combination the builder
    /// could never honor: the Sweeps and the Chorus Line work the same
    /// water.</summary>
    public bool TryAdd(WaterCastMember member, out string? reason)
    {
        // Reason stays null on every success, including the duplicate case.
        reason = null;
        // Already present counts as success with no change, so ticking the same fixture twice is
        // harmless.
        if (_members.Contains(member)) return true;
        // The check runs both ways: whichever of the two is added second is refused, and the set
        // is left as it was.
        if (member == WaterCastMember.Sweeps && _members.Contains(WaterCastMember.ChorusLine)
         || member == WaterCastMember.ChorusLine && _members.Contains(WaterCastMember.Sweeps))
        {
            reason = "The Sweeps and the Chorus Line cannot be in the same chain: "
                   + "they work the same water and get in each other's way.";
            // The caller gets false and the reason text, and the member is not added.
            return false;
        }
        _members.Add(member);
        return true;
    }

    /// <summary>
    /// Removing an absent fixture does nothing; the side entry goes too, so a ring added again
    /// starts at Auto.
    /// </summary>
    public void Remove(WaterCastMember member)
    {
        _members.Remove(member);
        _sides.Remove(member);
    }

    /// <summary>
    /// Exactly these five fixtures may carry a side, and RowName below gives each of them a row
    /// name.
    /// </summary>
    public static bool HasSides(WaterCastMember m) =>
        m is WaterCastMember.Ring1 or WaterCastMember.Ring3 or WaterCastMember.Ring4
          or WaterCastMember.Ring5 or WaterCastMember.Candelabra;

    public RingSide SideOf(WaterCastMember m) => _sides.GetValueOrDefault(m, RingSide.Auto);
    public void SetSide(WaterCastMember m, RingSide side)
    {
        // Fixtures without sides are ignored, which keeps every _sides key among the rows RowName
        // can name.
        if (!HasSides(m)) return;
        // Auto is stored as a missing entry, so SideOf and the RingSides map in ToOptions see only
        // explicit choices.
        if (side == RingSide.Auto) _sides.Remove(m);
        else _sides[m] = side;
    }

    /// <summary>
    /// Called only on _sides keys, all of which pass HasSides, so the default arm is reached only
    /// by the Candelabra.
    /// </summary>
    private static string RowName(WaterCastMember m) => m switch
    {
        WaterCastMember.Ring1 => "Ring 1",
        WaterCastMember.Ring3 => "Ring 3",
        WaterCastMember.Ring4 => "Ring 4",
        WaterCastMember.Ring5 => "Ring 5",
        _ => "Candelabra",
    };

    /// <summary>The advisory lines the window shows about the current
    /// set: things that may want a warning but never block the build.</summary>
    public IReadOnlyList<string> Notes()
    {
        var notes = new List<string>();
        bool sweeps = _members.Contains(WaterCastMember.Sweeps);
        // Counts Ring 1 and Ring 3, each picked alone or through All Rings, plus the Candelabra
        // only when picked by itself; Sweeps with All Rings gives 2 and so the first note.
        int cannons = (Has(WaterCastMember.Ring1) ? 1 : 0) + (Has(WaterCastMember.Ring3) ? 1 : 0)
                    + (_members.Contains(WaterCastMember.Candelabra) ? 1 : 0);
        if (sweeps && cannons >= 2)
            notes.Add("The Sweeps throw a lot of water. With Ring 1, Ring 3 or the Candelabras they will take "
                + "turns and not run together, so the wave and the spray stay readable.");
        // The Wave with Ring 1, Ring 3 and the Candelabra but no Sweeps reaches 3 and also gets
        // this note.
        if (_members.Contains(WaterCastMember.Wave) && (sweeps || cannons >= 3))
            notes.Add("A wave is hard to see with this much water up. It will be placed where the water is calmer.");
        // The Any test is false when the set is empty or holds only Specials, so a chase with no
        // water picked also gets this note.
        if (MakeChase && !_members.Any(m => GroupOf(m) != WaterCastGroup.Specials))
            notes.Add("A chase needs a fixture or two to chase with; the builder will pick them.");
        return notes;
    }

    /// <summary>Whether a ring is in, on its own or through All Rings.</summary>
    private bool Has(WaterCastMember ring) =>
        _members.Contains(ring) || _members.Contains(WaterCastMember.Rings);

    /// <summary>The switches actually in the chain, by name: the four
    /// rings, the high pressure rings under "All Rings", the Spout and
    /// the Helix under "Helix (Tornado)". Nothing for All Lights.</summary>
    public IReadOnlySet<string>? Units()
    {
        // Light picks add no switches; the switch statement below also adds nothing for the Wave
        // or the Chorus Line, which have no case.
        var picks = _members.ToList();
        var units = new HashSet<string>();
        foreach (var m in picks) switch (m)
        {
            case WaterCastMember.Ring1: units.Add("R1"); break;
            case WaterCastMember.Ring3: units.Add("R3"); break;
            case WaterCastMember.Ring4: units.Add("R4"); break;
            case WaterCastMember.Ring5: units.Add("R5"); break;
            // All Rings adds the four rings and the Candelabra's Ca in one step.
            case WaterCastMember.Rings: units.UnionWith(["R1", "R3", "R4", "R5", "Ca"]); break;
            case WaterCastMember.Independents: units.UnionWith(["Pk", "Hx", "Sp", "Dv", "Bz"]); break;
            case WaterCastMember.Candelabra: units.Add("Ca"); break;
            case WaterCastMember.Sweeps: units.Add("Sw"); break;
            case WaterCastMember.Peacock: units.Add("Pk"); break;
            case WaterCastMember.Helix: units.Add("Hx"); units.Add("Sp"); break;  // its base includes the Spout
            case WaterCastMember.Spout: units.Add("Sp"); break;
            case WaterCastMember.Bazookas: units.Add("Bz"); break;
            case WaterCastMember.Doves: units.Add("Dv"); break;
        }
        // Gives null instead of an empty set; ToOptions reads null as "no concrete switch chosen"
        // and falls back to its defaults.
        return units.Count == 0 ? null : units;
    }

    /// <summary>The options for the chosen selection: either a pure
    /// light show (water off) or a water show using exactly the chosen
    /// switches, with chase and the selected Chorus Line effect.</summary>
    public ChoreographyOptions ToOptions(int seed = 1, double creativity = 1.0, bool lights = false, bool rework = false)
    {
        // Lights only, with no fixtures, no chase and some lights chosen: every water flag is off
        // and the light settings follow AutoMix. An empty cast with no lights falls through to the
        // all-water path below.
        if (_members.Count == 0 && !MakeChase && !Lights.IsEmpty)
            return new ChoreographyOptions
            {
                Style = ChoreographyStyleId.Blend,
                Seed = seed,
                Water = false,
                Lights = Lights.AutoMix,
                Waves = false,
                SweepMotion = false,
                ModuleFx = Lights.AutoMix,
                Intensity = creativity,
                LightColors = Lights.AutoMix ? Lights.MixColors.ToList() : new List<string>(),
                ComplementaryColors = Lights.AutoMix && Lights.MixComplementary,
                FxKinds = Lights.AutoMix ? LightFxKinds.All : LightFxKinds.None,
                ReactToNotes = true,
                Ingredients = WaterIngredients.None,
                AllowWave2 = false,
                AllowChorusLine = false,
                UseWave2AndChorusLine = false,
                Mode = rework ? ChoreographyMode.CreateNew : ChoreographyMode.Enhance,
                ExtraClearRows = Lights.RowsToReplace(true),
            };

        var units = Units();
        // IsEmpty here means no fixtures and no chase, so the generator gets no switch limit
        // (null) and waves, the Chorus Line and sweep motion are all switched on.
        bool allWater = IsEmpty;
        // When picks exist but yield no switches, for example only the Wave or only a chase, the
        // fixed list below, which has no Sw, is used.
        IReadOnlySet<string>? switches = allWater
            ? null
            : units ?? new HashSet<string> { "R1", "R3", "R4", "R5", "Ca", "Hx", "Sp", "Dv", "Pk", "Bz" };
        // True both for all-water and for that fallback; the ingredient flags are then Smart alone
        // instead of being built from the switches.
        bool smart = units == null;
        bool waves = allWater || _members.Contains(WaterCastMember.Wave);
        bool chorus = allWater || _members.Contains(WaterCastMember.ChorusLine);
        bool sweepMotion = allWater || _members.Contains(WaterCastMember.Sweeps);

        var ingredients = WaterIngredients.None;
        if (smart) ingredients = WaterIngredients.Smart;
        else
        {
            // For example, Ring 1 plus the Wave gives switches {R1}, so the ingredients are Rings
            // and Wave.
            if (switches!.Overlaps(["R1", "R3", "R4", "R5"])) ingredients |= WaterIngredients.Rings;
            if (switches.Contains("Hx") || switches.Contains("Sp")) ingredients |= WaterIngredients.Helix;
            if (switches.Contains("Dv")) ingredients |= WaterIngredients.Doves;
            if (switches.Contains("Pk")) ingredients |= WaterIngredients.Peacock;
            if (switches.Contains("Sw")) ingredients |= WaterIngredients.Sweeps;
            if (switches.Contains("Ca")) ingredients |= WaterIngredients.Candelabra;
            if (switches.Contains("Bz")) ingredients |= WaterIngredients.Bazookas;
            if (waves) ingredients |= WaterIngredients.Wave;
            if (chorus) ingredients |= WaterIngredients.ChorusLine;
        }
        // Only fixtures picked by name are required, so a Helix that comes in through Independents
        // is allowed but not required.
        var required = new List<string>();
        if (_members.Contains(WaterCastMember.Helix)) required.Add("Hx");
        if (_members.Contains(WaterCastMember.Doves)) required.Add("Dv");
        if (_members.Contains(WaterCastMember.Peacock)) required.Add("Pk");
        if (_members.Contains(WaterCastMember.Sweeps)) required.Add("Sw");

        // For all-water the Require flags stay false while the Allow flags are true. Chorus
        // settings pass only when the Chorus Line is in and the matching effect is picked;
        // otherwise they fall back to Auto or null, and Domino gets -1 cast to the enum.
        return new ChoreographyOptions
        {
            WaterUnits = switches,
            RequiredUnits = required,
            Style = ChoreographyStyleId.Blend,
            Seed = seed,
            Water = true,
            Lights = lights || Lights.AutoMix,
            Waves = waves,
            SweepMotion = sweepMotion,
            ModuleFx = lights || Lights.AutoMix,
            FxKinds = Lights.AutoMix ? LightFxKinds.All : LightFxKinds.None,
            LightColors = Lights.AutoMix ? Lights.MixColors.ToList() : new List<string>(),
            ComplementaryColors = Lights.AutoMix && Lights.MixComplementary,
            ReactToNotes = true,
            PreferChorusLine = smart,
            Intensity = creativity,
            Ingredients = ingredients,
            AllowWave2 = waves,
            AllowChorusLine = chorus,
            RequireWave = waves && !allWater,
            RequireChorusLine = chorus && !allWater,
            UseWave2AndChorusLine = waves || chorus,
            Mode = rework ? ChoreographyMode.CreateNew : ChoreographyMode.Enhance,
            ChorusEffect = chorus ? ChorusSweepEffect(ChorusEffect) : null,
            ChorusDirection = chorus && ChorusEffect is ChorusCastEffect.Pinwheel or ChorusCastEffect.Fan
                ? ChorusDirection : ChorusDirection.Auto,
            DominoDirection = (chorus && ChorusEffect == ChorusCastEffect.Domino) ? DominoDirection : (DominoDirection)(-1),
            ChorusMotion = chorus && ChorusEffect == ChorusCastEffect.Module ? ChorusMotion : ChorusMotion.Auto,
            ChorusFanStyle = chorus && ChorusEffect == ChorusCastEffect.Fan ? ChorusFanStyle : null,
            ExtraClearRows = Lights.RowsToReplace(true),
            ChorusBalanced = chorus && ChorusModules == 0,
            ChorusModuleMask = chorus ? ChorusModules & 0x7F : 0,
            WaveEffect = waves ? Wave2Of(WaveEffect) : null,
            WaveModuleMask = WaveModules is >= 1 and <= 127 ? WaveModules : 127,
            RingSides = _sides.Where(kv => _members.Contains(kv.Key)).ToDictionary(kv => RowName(kv.Key), kv => kv.Value),
        };
    }

    /// <summary>The seconds the chosen Chorus Line effect needs to play
    /// through; 4 at the least.</summary>
    public double ChorusSeconds() => ChorusEffect switch
    {
        ChorusCastEffect.Pinwheel => ChorusDirection == ChorusDirection.PingPong ? 9 : 6,
        ChorusCastEffect.Domino => 7,
        ChorusCastEffect.Fan => 5,
        _ => 4
    };

    /// <summary>
    /// Compares the part length in seconds with each chosen feature's minimum: the Chorus Line by
    /// ChorusSeconds, the lights at 3 and the Wave at WaveSeconds. For example, Pinwheel with
    /// PingPong needs 9, so a 6.5-second part gets a note.
    /// </summary>
    public IReadOnlyList<string> FitNotes(double seconds)
    {
        // Formats with at most one decimal, so 2.46 shows as 2.5 and 3.0 as 3.
        string S(double s) => s.ToString("0.#");
        var notes = new List<string>();
        // The test applies only when the Chorus Line is picked; for an Auto effect it uses the
        // 4-second floor.
        if (_members.Contains(WaterCastMember.ChorusLine) && seconds < ChorusSeconds())
        {
            string who = ChorusEffect switch
            {
                ChorusCastEffect.Auto => "The Chorus Line",
                ChorusCastEffect.Module => "The Module effect",
                _ => "The " + ChorusEffect,
            };
            // The advice to pick another effect is left out when the effect is Auto, since there
            // is no chosen effect to change.
            notes.Add($"{who} needs about {ChorusSeconds():0} "
                + $"seconds to play through, and this part is {S(seconds)}. Select a longer part of the song"
                + $"{(ChorusEffect == ChorusCastEffect.Auto ? "" : ", pick another effect")}, or the Chorus Line will be left out.");
        }
        // Lights with any content get the same kind of warning under 3 seconds, whatever water is
        // chosen.
        if (!Lights.IsEmpty && seconds < 3.0)
            notes.Add($"The lights need about {3.0:0} seconds to show anything, and this "
                + $"part is {S(seconds)}. Select a longer part of the song, or the lights will be left out.");
        if (_members.Contains(WaterCastMember.Wave) && seconds < WaveSeconds)
            notes.Add($"The Wave needs about {WaveSeconds:0} seconds to play through, and this part is {S(seconds)}. "
                + "Select a longer part of the song, or the Wave will be left out.");
        return notes;
    }

    /// <summary>
    /// Returns a message when the column range is reversed and null otherwise; a single column,
    /// where firstCol equals lastCol, passes.
    /// </summary>
    public string? CheckStretch(int firstCol, int lastCol, int totalCols)
    {
        if (lastCol < firstCol) return "Highlight a part of the song first.";
        return null;
    }
}

