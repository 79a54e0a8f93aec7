/*
 * Holds one show block's place on the column grid, its layer, effect and settings, and works out
 * how long it is and which columns it occupies. EndCol is inclusive, and Cells, EndMomentCol,
 * TailCells, OccupiedEndCol and ReleaseCol each build on it, so a traveling Wave-style block
 * holds its valves ten columns past its last one. Validate checks the settings one after another
 * and collects a message for each problem. It stops early only on an undefined effect, because the
 * checks for each effect depend on knowing which effect it is.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>A stretch of time on piano coordinates with a show on it.</summary>
/// <remarks>
/// Columns are 0.1 s wide. The right hand edge does not belong to the block: the next
/// block can have it.
/// </remarks>
public sealed class Wave2Block
{
    /// <summary>
    /// Each new block gets a fresh Guid, but Clone copies it, so a clone and its source share one
    /// Id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>1-3. Higher layers win.</summary>
    public int Layer { get; set; } = 1;

    public int StartCol { get; set; }
    /// <summary>
    /// Inclusive. For example, StartCol 10 and EndCol 19 give Cells 10, LengthSeconds 1.0 and
    /// EndMomentCol 20. A traveling Wave-style block there has OccupiedEndCol 29 and ReleaseCol
    /// 30, and ReleaseCol is where Wave2Compositor.Compose ends the block.
    /// </summary>
    public int EndCol { get; set; }

    public Wave2Effect Effect { get; set; } = Wave2Effect.On;

    /// <summary>The modules the show uses, a bit each. <see cref="Wave2Geometry.AllModulesMask"/> is all of them.</summary>
    public int ModuleMask { get; set; } = Wave2Geometry.AllModulesMask;

    public Wave2Build Build { get; set; } = Wave2Build.Group;

    // --- Settings ---

    public Wave2Style Style { get; set; }

    /// <summary>
    /// What Size means depends on the effect, as Validate enforces: valves moved at a time for
    /// Skip, explosions for Firework, and valves moved for Random. It must be 0 for traveling
    /// effects and for the remaining effects.
    /// </summary>
    public int Size { get; set; }

    /// <summary>Random's speed in tenths of a second, 0.2-1.0 s; the other effects have none.</summary>
    public int SpeedTenths { get; set; }

    /// <summary>
    /// Only Skip may use a direction other than Left.
    /// </summary>
    public Wave2Direction Direction { get; set; }

    /// <summary>
    /// In Wave2Compositor.Compose, Overwrite makes the block's ops write the valve's held state
    /// directly. Any other value makes them overlays, which outrank the held state by layer and are
    /// removed when the block ends.
    /// </summary>
    public Wave2Protection Protection { get; set; }

    /// <summary>Skip only.</summary>
    public Wave2Repeat Repeat { get; set; }

    /// <summary>Tenths of a second. 0 where the kind has none.</summary>
    public int PopTenths { get; set; }

    /// <summary>
    /// For example, PopTenths 5 gives 0.5 s.
    /// </summary>
    public double PopSeconds => PopTenths / 10.0;

    // --- Ranges ---

    /// <summary>A block with a <see cref="RangeWidth"/> above 0 is a range.</summary>
    public bool IsRange => RangeWidth > 0;

    /// <summary>
    /// RangeStart plus RangeWidth may be at most 50, so a range starting at 45 can be at most 5
    /// valves wide.
    /// </summary>
    public int RangeStart { get; set; }

    /// <summary>
    /// 0 means the block is not a range, and then RangeStart must also be 0.
    /// </summary>
    public int RangeWidth { get; set; }

    // --- Derived ---

    /// <summary>Number of 0.1 s columns the block covers.</summary>
    public int Cells => EndCol - StartCol + 1;

    /// <summary>Seconds of this block.</summary>
    public double LengthSeconds => Cells / 10.0;

    /// <summary>Where the next block may take the valves over.</summary>
    public int EndMomentCol => EndCol + 1;

    /// <summary>Extra held columns after the last one: ten for a traveling block in the
    /// group style, none otherwise.</summary>
    public int TailCells => Wave2EffectTraits.IsTraveling(Effect) && Style == Wave2Style.Wave ? 10 : 0;

    /// <summary>Last hardware column that can still be occupied by this block.</summary>
    public int OccupiedEndCol => EndCol + TailCells;

    /// <summary>First hardware column that no longer belongs to this block.</summary>
    public int ReleaseCol => OccupiedEndCol + 1;

    /// <summary>Independent of this one, for the editor.</summary>
    public Wave2Block Clone() => new()
    {
        Id = Id, Layer = Layer, StartCol = StartCol, EndCol = EndCol,
        Effect = Effect, ModuleMask = ModuleMask, Build = Build, Style = Style, Size = Size,
        SpeedTenths = SpeedTenths, Protection = Protection, PopTenths = PopTenths,
        RangeStart = RangeStart, RangeWidth = RangeWidth, Direction = Direction, Repeat = Repeat
    };

    /// <summary>A sensible block of this kind, for a newly laid one.</summary>
    public static Wave2Block Default(Wave2Effect effect, int layer, int startCol, int endCol) => new()
    {
        Effect = effect, Layer = layer, StartCol = startCol, EndCol = endCol,
        Size = Wave2EffectTraits.IsStatic(effect) || Wave2EffectTraits.IsTraveling(effect) ? 0 : effect == Wave2Effect.Random ? 3 : Wave2EffectTraits.IsSkip(effect) ? 2 : 1,
        SpeedTenths = Wave2EffectTraits.IsContinuous(effect) ? 5 : 0
    };

    /// <summary>Nothing about where it lies relative to the others.</summary>
    public IReadOnlyList<string> Validate()
    {
        // Every check adds its message instead of returning, so the caller sees all problems at
        // once, and an empty list means the block passed.
        var problems = new List<string>();

        if (Layer is < 1 or > Wave2Limits.Layers)
            problems.Add($"Layer must be 1-{Wave2Limits.Layers}.");
        if (StartCol < 0)
            problems.Add("The block starts before the beginning of the show.");
        // This also catches an EndCol before StartCol: StartCol 8 with EndCol 6 gives Cells -1.
        if (Cells < 1)
            problems.Add("The block must cover at least one cell.");
        if (ModuleMask is < 1 or > Wave2Geometry.AllModulesMask)
            problems.Add("Select at least one module.");

        // A range picks valves directly, so the module-based options (protection, Module build,
        // Firework and a partial ModuleMask) must stay at their plain values. A block that is not
        // a range must keep RangeStart at 0.
        if (IsRange)
        {
            // The bounds are checked only once the width is acceptable, so a bad range yields one
            // message about it, not two.
            if (RangeWidth is < Wave2Limits.MinRangeWidth or > Wave2Limits.MaxRangeWidth)
                problems.Add($"A range is {Wave2Limits.MinRangeWidth}-{Wave2Limits.MaxRangeWidth} valves wide.");
            else if (RangeStart < 0 || RangeStart + RangeWidth > 50)
                problems.Add("A range cannot go past valve 1 or valve 50.");
            if (Protection != Wave2Protection.Overwrite)
                problems.Add("A range has no layer protection.");
            if (Build == Wave2Build.Module)
                problems.Add("A range has no Module build.");
            if (Effect == Wave2Effect.Firework)
                problems.Add("Firework works within whole modules.");
            if (ModuleMask != Wave2Geometry.AllModulesMask)
                problems.Add("A range does not use modules.");
        }
        else if (RangeStart != 0)
            problems.Add("A range needs a width.");

        // The messages gathered so far are still returned. The branches and trait lookups below
        // need a defined effect.
        if (!Enum.IsDefined(Effect))
        {
            problems.Add($"Unknown effect number {(int)Effect}.");
            return problems;
        }

        // Exactly one of the following branches runs for each effect. A traveling effect's speed
        // comes from the block's length, so its size and speed must be 0 and its length is capped.
        if (Wave2EffectTraits.IsTraveling(Effect))
        {
            if (Size != 0)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no width.");
            if (Cells > Wave2Limits.MaxTimeTenths)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} can be at most {Wave2Limits.MaxTimeTenths / 10.0:0.0} s ({Wave2Limits.MaxTimeTenths} cells) long.");
            if (SpeedTenths != 0)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} takes its speed from the block's length.");
        }
        else if (Wave2EffectTraits.IsSkip(Effect))
        {
            // A Skip block's length or its Pop It time stands in for a speed, so SpeedTenths must
            // be 0.
            if (Size is < 2 or > Wave2Limits.MaxSkipSpacing)
                problems.Add($"Skip moves {Wave2Limits.MinSkipSpacing}-{Wave2Limits.MaxSkipSpacing} valves at a time.");
            if (Cells > Wave2Limits.MaxTimeTenths)
                problems.Add($"Skip can be at most {Wave2Limits.MaxTimeTenths / 10.0:0.0} s ({Wave2Limits.MaxTimeTenths} cells) long.");
            if (SpeedTenths != 0)
                problems.Add("Skip has no speed: Fill Time takes the block's length and Loop takes Pop It's time.");
            if (!Enum.IsDefined(Direction))
                problems.Add($"Unknown direction {(int)Direction}.");
            // The Pop It pairing is checked only for a defined Repeat. With Repeat FillTime (Fill
            // Time) Pop It must be 0, and with any other repeat it must be set.
            if (!Enum.IsDefined(Repeat))
                problems.Add($"Unknown repeat {(int)Repeat}.");
            else if (Repeat == Wave2Repeat.FillTime && PopTenths != 0)
                problems.Add("Fill Time has no Pop It.");
            else if (Repeat != Wave2Repeat.FillTime && PopTenths == 0)
                problems.Add($"{Repeat} needs a Pop It time.");
            // Skip spans every module, so it can be neither a range nor a partial module set.
            if (IsRange || ModuleMask != Wave2Geometry.AllModulesMask)
                problems.Add("Skip works on all modules.");
            if (Build != Wave2Build.Group)
                problems.Add("Skip has no build type.");
        }
        else if (Effect == Wave2Effect.Firework)
        {
            // For Firework, Size is the number of explosions set off at a time.
            if (Size is < Wave2Limits.MinExplosions or > Wave2Limits.MaxExplosions)
                problems.Add($"Firework sets off {Wave2Limits.MinExplosions}-{Wave2Limits.MaxExplosions} explosions at a time.");
            if (SpeedTenths != 0)
                problems.Add("Firework has no speed.");
            if (Protection != Wave2Protection.Overwrite)
                problems.Add("Firework has no layer protection.");
            if (Build is Wave2Build.Odd or Wave2Build.Even)
                problems.Add("Firework works within whole modules.");
        }
        else if (Effect == Wave2Effect.Random)
        {
            // Random is the one effect that must have a speed, 2-10 tenths (0.2-1.0 s), and it
            // moves 1-5 valves.
            int maximum = 5;
            if (Size is < 1 || Size > maximum)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} moves 1-{maximum} valves.");
            if (SpeedTenths is < 2 or > 10)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)}'s speed is {0.2:0.0}-{1.0:0.0} s.");
        }
        else
        {
            // The remaining effects take neither a size nor a speed.
            if (Size != 0)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no size.");
            if (SpeedTenths != 0)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no speed.");
        }

        // These checks run after the branch for every effect, so any effect other than Skip must
        // leave Direction at Left and Repeat at FillTime.
        if (!Wave2EffectTraits.IsSkip(Effect) && Direction != Wave2Direction.Left)
            problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no direction.");

        if (!Wave2EffectTraits.IsSkip(Effect) && Repeat != Wave2Repeat.FillTime)
            problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no repeat setting.");

        // Only traveling effects may use a style other than Wave. The defined-value test that
        // follows is separate, so an undefined style on a non-traveling effect gets both messages.
        if (!Wave2EffectTraits.IsTraveling(Effect) && Style != Wave2Style.Wave)
            problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no style.");
        if (!Enum.IsDefined(Style))
            problems.Add($"Unknown style {(int)Style}.");

        if (!Enum.IsDefined(Build))
            problems.Add($"Unknown build type {(int)Build}.");

        // The else-if chain reports at most one Pop It problem, in this order: an allowed value,
        // an effect that carries Pop It, then the style. For example, PopTenths 7 reports only the
        // value.
        if (PopTenths != 0)
        {
            if (!Wave2Limits.PopChoices.Contains(PopTenths))
                problems.Add("Pop It is 0.2, 0.3, 0.4, 0.5 or 1.0 s.");
            else if (!Wave2EffectTraits.CarriesPopIt(Effect))
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no Pop It.");
            else if (Wave2EffectTraits.IsTraveling(Effect) && Style != Wave2Style.Wave)
                problems.Add($"{Style} has no Pop It.");
        }

        // Static effects get these checks on top of whatever their branch above already checked.
        if (Wave2EffectTraits.IsStatic(Effect))
        {
            if (Protection != Wave2Protection.Overwrite)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} has no layer protection.");
            if (Build is Wave2Build.Odd or Wave2Build.Even)
                problems.Add($"{Wave2EffectTraits.DisplayName(Effect)} uses every valve of the selected modules.");
        }

        return problems;
    }
}
