/*
 * Holds one advanced-sweep effect's placement and settings, and checks them with Validate before
 * the block can be written. Valves merges the targets' valve sets, and Clone copies every setting
 * into a new block with its own target list. Validate gathers every broken rule as a message
 * instead of stopping at the first. Which settings may be nonzero depends on the effect and
 * variant, asked of the trait and effect helpers; settings an effect doesn't use must stay zero.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>One advanced-sweep block: an effect with its variant and settings, laid over a run
/// of cells on the selected valves.</summary>
public sealed class AdvancedSweepBlock
{
    /// <summary>Identifies the block; a clone keeps the same id.</summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Checked first in Validate; an undefined value ends validation with one message.
    /// </summary>
    public SweepEffect Effect { get; set; }
    /// <summary>Which variant of the effect; 0 up to the effect's highest variant.</summary>
    public int Variant { get; set; }
    public List<SweepTarget> Targets { get; set; } = new();
    /// <summary>Where the whole block starts, in cells from the beginning of the show.</summary>
    public int StartCol { get; set; }
    /// <summary>The last cell, inclusive.</summary>
    public int EndCol { get; set; }
    /// <summary>How many cells the block covers.</summary>
    public int Cells => EndCol - StartCol + 1;
    /// <summary>The sweep's distance, for effects that use one.</summary>
    public SweepWidth Width { get; set; }
    /// <summary>The sweep time, in tenths of a second.</summary>
    public int LegTenths { get; set; }
    /// <summary>The hold position (2-12) for effects that take one; 0 otherwise.</summary>
    public int Position { get; set; }
    /// <summary>The draw-on offset, in eighths from 0 to 6.</summary>
    public int DrawOn { get; set; }
    /// <summary>
    /// Fan arm count, or a pop's length on a pop-it formation; zero on any other effect.
    /// </summary>
    public int Arms { get; set; }
    /// <summary>
    /// Fan cutoff, 0-3; must be zero on any other effect.
    /// </summary>
    public int Cutoff { get; set; }
    /// <summary>
    /// Pause before the fall, for effects that use one; zero otherwise.
    /// </summary>
    public int PauseTenths { get; set; }
    /// <summary>
    /// -4 to 4 on tilt formations only; zero otherwise.
    /// </summary>
    public int Tilt { get; set; }
    /// <summary>
    /// Wave spacing for sine and pinwheel effects; zero otherwise.
    /// </summary>
    public int Spacing { get; set; }
    /// <summary>
    /// Pop-it formations only: a width of 1-5, or 1-10 tenths of a step when the pattern loops.
    /// </summary>
    public int Pop { get; set; }
    /// <summary>The layer the block lies on.</summary>
    public int Layer { get; set; }

    /// <summary>
    /// Recomputed on every read by joining each target's valves onto an empty set; no targets gives
    /// the empty set.
    /// </summary>
    public ValveSet Valves => Targets.Aggregate(ValveSet.Empty, (set, target) => set.Union(target.Valves));

    /// <summary>
    /// Keeps the Id; Targets gets a fresh list, so adding or removing targets on the clone leaves
    /// this block's list alone.
    /// </summary>
    public AdvancedSweepBlock Clone() => new()
    {
        Id = Id,
        Effect = Effect,
        Variant = Variant,
        Targets = new(Targets),
        StartCol = StartCol,
        EndCol = EndCol,
        Width = Width,
        LegTenths = LegTenths,
        Position = Position,
        DrawOn = DrawOn,
        Arms = Arms,
        Cutoff = Cutoff,
        PauseTenths = PauseTenths,
        Tilt = Tilt,
        Spacing = Spacing,
        Pop = Pop,
        Layer = Layer,
    };

    /// <summary>
    /// The cell just after the block: StartCol 10 and EndCol 19 give 10 cells and 20 here.
    /// </summary>
    public int EndMomentCol => EndCol + 1;

    /// <summary>Every reason a block can't be written, stated plainly.</summary>
    public IReadOnlyList<string> Validate()
    {
        // Every failed check adds a message; an empty list means the block can be written.
        var errors = new List<string>();
        if (StartCol < 0) errors.Add("The block starts before the beginning of the show.");
        if (Cells < 1) errors.Add("The block must cover at least one cell.");
        if (Targets.Count == 0 || Valves.IsEmpty) errors.Add("No valves are selected.");
        // Later checks ask per-effect traits, so an unknown effect stops here.
        if (!Enum.IsDefined(Effect)) { errors.Add($"Unknown effect number {(int)Effect}."); return errors; }
        if (Variant < 0 || Variant > SweepEffectTraits.MaxVariant(Effect))
            errors.Add($"{Effect} has variants 0-{SweepEffectTraits.MaxVariant(Effect)}, not {Variant}.");
        // 999 cells is 99.9 s at ten cells a second.
        if (SweepEffectTraits.UsesTime(Effect) && Cells > 999)
            errors.Add($"{Effect} is time-driven, so it can be at most {99.9:0.0} s ({999} cells) long.");
        // A formation's speed is checked further down with IsValidSpeed instead.
        if (Effect != SweepEffect.Formation)
        {
            if (Effect == SweepEffect.Cascade)
            {
                if (!SweepDomino.IsValidFall(LegTenths)) errors.Add($"A domino's speed is {0.5:0.0}-{5.0:0.0} s in 0.5 s steps.");
            }
            else if (SweepEffectTraits.UsesLegTime(Effect))
            {
                // The else-if chain reports only the first failing sweep-time rule.
                if (!SweepLeg.IsValid(LegTenths)) errors.Add($"{Effect} needs a sweep time of {0.5:0.0}-{9.9:0.0} s.");
                else if (Width != SweepWidth.Off && LegTenths < SweepLeg.MinTenthsFor(Width))
                    errors.Add($"{SweepNames.DistanceName(Width)} sweeps take at least {SweepLeg.MinTenthsFor(Width) / 10.0:0.0} s.");
                else if (Effect == SweepEffect.Pinwheel && LegTenths < 10) errors.Add($"A pinwheel sweep takes at least {1.0:0.0} s.");
            }
            else if (LegTenths != 0) errors.Add($"{Effect} is time-driven and does not use a sweep time.");
        }
        if (SweepEffectTraits.UsesWidth(Effect) && Width == SweepWidth.Off) errors.Add($"{Effect} needs a width (Super Short to Wide).");
        if (!Enum.IsDefined(Width)) errors.Add($"Unknown width {(int)Width}.");
        if (SweepEffectTraits.UsesPosition(Effect))
        {
            if (Position < 2 || Position > 12) errors.Add("A Hold position must be 2-12 (positions 1 and 13 are fan-only).");
        }
        else if (Position != 0) errors.Add($"{Effect} does not take a hold position.");
        if (Effect is SweepEffect.TravelingSine or SweepEffect.Pinwheel)
        {
            if (!SweepSine.IsValidSpacing(Spacing))
                errors.Add($"A {(Effect == SweepEffect.Pinwheel ? "pinwheel" : "sine wave")}'s spacing is 1-13.");
        }
        else if (Spacing != 0) errors.Add($"{Effect} has no wave spacing.");
        // Pop must be zero unless this is a pop-it formation.
        if ((SweepEffect.Formation != Effect || !SweepFormation.IsPopIt(Variant)) && Pop != 0)
            errors.Add($"{Effect} has no pop settings.");
        if (SweepEffect.Formation == Effect)
        {
            if (SweepFormation.IsTilt(Variant) ? Tilt < -4 || Tilt > 4 : Tilt != 0)
                errors.Add(SweepFormation.IsTilt(Variant) ? "A tilt is Out 4 to In 4." : "Only a tilt has a tilt.");
            if (!SweepFormation.IsValidSpeed(Variant, LegTenths))
                errors.Add("A formation's speed is 0.2-2.0 s.");
            // The valves must match the required set exactly, not just contain it.
            if (SweepFormation.IsBloom(Variant) && Valves != SweepFormation.BloomValves)
                errors.Add("A bloom uses valves 7-15.");
            if (SweepFormation.IsSingle(Variant) && Valves != SweepFormation.SingleValves)
                errors.Add("A single uses the center valve (valve 11).");
            if (SweepFormation.IsPopIt(Variant))
            {
                if (Arms < 1 || Arms > 5) errors.Add("A pop's length is 1-5 valves.");
                // Looping pop patterns read Pop as tenths of a step, the others as a width in
                // valves.
                if (!SweepFormation.PopLoops(SweepFormation.PopPatternOf(Variant)))
                {
                    if (Pop < 1 || Pop > 5) errors.Add("A pop's width is 1-5 valves.");
                }
                else if (Pop < 1 || Pop > 10) errors.Add("A pop is 10-100 % of a step.");
            }
        }
        else if (Tilt != 0) errors.Add($"{Effect} has no tilt.");
        if (SweepEffectTraits.UsesPause(Effect))
        {
            if (!SweepPause.IsValid(PauseTenths)) errors.Add($"A domino's pause before the fall is 0-{2.0:0.0} s.");
            // Variants 2 and up need valves in at least two modules.
            if (Variant >= 2 && SweepModuleEffect.ModulesOf(Valves).Count < 2)
                errors.Add("Split needs two or more modules.");
        }
        else if (PauseTenths != 0) errors.Add($"{Effect} has no pause before the fall.");
        if (SweepEffect.Fan == Effect)
        {
            // Side-split fans allow up to 3 arms, the others up to 5.
            int limit = SweepFan.IsSideSplit(Variant) ? 3 : 5;
            if (Arms < 0 || Arms > limit)
                errors.Add($"A {(SweepFan.IsSideSplit(Variant) ? "side-split " : "")}fan has 1-{limit} arms.");
            if (Cutoff is < 0 or > 3) errors.Add("A fan's cutoff is Fast, Medium or Slow.");
            else if (!SweepFan.AllowsCutoff(SweepFan.EffectiveArms(this)) && Cutoff is 1 or 3)
                errors.Add("A fan with 1 or 2 arms has no cutoff to choose.");
        }
        else if (Arms != 0 && (SweepEffect.Formation != Effect || !SweepFormation.IsPopIt(Variant)) || Cutoff != 0)
            errors.Add($"{Effect} has no arms or cutoff.");
        // Except leaves every valve outside the center slot, and any leftover fails.
        if (Effect == SweepEffect.Wiggle && !Valves.Except(SweepLayout.SlotValves(SweepSlot.Center)).IsEmpty)
            errors.Add("A wiggle moves only the center valve of a module.");
        // Swoop works the side valves the way Wiggle works the center.
        if (Effect == SweepEffect.Swoop && !Valves.Except(SweepLayout.SlotValves(SweepSlot.Left | SweepSlot.Right)).IsEmpty)
            errors.Add("A swoop moves only the left and right valves of a module.");
        // The unsigned cast selects Domino and the effect numbered right after it; effects below
        // Domino wrap to large values and fail the test.
        if ((uint)(Effect - SweepEffect.Domino) <= 1 && Width != SweepWidth.Off) errors.Add($"{Effect} has no distance.");
        if (DrawOn is < 0 or > 6) errors.Add($"Draw-on is 0-{6} eighths.");
        // A side-split fan has no valve 11 - the gap between the halves
        if (Effect == SweepEffect.Fan && Variant is 2 or 3 && Valves.Contains(11))
            errors.Add($"Valve 11 is not used by the side-split fans (Sides to Center / Center to Sides).");
        return errors;
    }
}
