/*
 * Holds the inputs of one sweep block being added or edited over a fixed run of columns, and turns
 * them into a candidate block on demand. The constructor takes a snapshot of the show's other
 * blocks, their return-home lengths in cells and the valves they keep busy over the run. Every
 * later check reads those snapshots, not the show. The setters accept only values in the current
 * effect's range, and SetEffect and SetVariant also reset or clip dependent parameters and the
 * selection. BuildBlock assembles the candidate, Evaluate runs it through the editor's check for
 * the panel, and FindAdjustment tries altered leg, pause or fan style values through the same
 * check.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// The Configure step of the effect builder overlay. Holds the candidate block, the valve picker
/// selection, the busy set, and everything the step's choices read: find-a-speed, the validator's
/// reason for the live block, the live estimate, and the message line.
///
/// It owns the candidate's inputs (effect, variant, selection and the timing parameters) and
/// validates against the show it is handed, which the model never writes to.
/// <see cref="StartCol"/>/<see cref="EndCol"/> are not inputs: the candidate covers the whole run
/// of columns it was opened on, and <see cref="Selected"/> has to fit in it.
/// </summary>
public sealed class EffectBuilderModel
{
    /// <summary>The effects offered in the first slice of the overlay.</summary>
    public static readonly SweepEffect[] FirstSliceEffects = new[]
    {
        SweepEffect.Hold, SweepEffect.Legacy, SweepEffect.Custom,
        SweepEffect.Fan, SweepEffect.Cascade, SweepEffect.Formation,
    };

    /// <summary>
    /// Passed to the editor's check and to the planner's reset columns; nothing here assigns into
    /// it.
    /// </summary>
    private readonly Show _show;
    private readonly SweepCalibration _calibration;
    /// <summary>
    /// The show's blocks minus the one being edited, fixed at construction; busy valves, blockers
    /// and plans are all taken against this list.
    /// </summary>
    private readonly List<AdvancedSweepBlock> _others;

    /// <summary>Return-home, in cells, of every block except the one being edited.</summary>
    private readonly Dictionary<Guid, int> _returnCells;

    /// <summary>The run's left edge, and its right edge.</summary>
    public int StartCol { get; }
    public int EndCol { get; }

    /// <summary>The block being changed through the effect builder, or null for an add.</summary>
    public Guid? EditingId { get; }

    public SweepEffect Effect { get; private set; }
    public int Variant { get; private set; }
    /// <summary>
    /// An add starts from the preselect minus Busy; an edit takes the block's valves as stored.
    /// </summary>
    public ValveSet Selected { get; private set; }

    // Timing. Width and position mean something only for an effect that uses them
    // (<see cref="SweepEffectTraits.UsesWidth"/>, <see cref="SweepEffectTraits.UsesPosition"/>).
    public SweepWidth Width { get; private set; }
    /// <summary>
    /// Tenths of a second; the accepted range depends on Effect (see SetLegTenths), and it is zero
    /// where the effect has no leg.
    /// </summary>
    public int LegTenths { get; private set; }
    /// <summary>
    /// 2-12 here, the inner steps of SweepPositions' 1-13; zero when the effect takes no aim.
    /// </summary>
    public int Position { get; private set; }

    /// <summary>
    /// The fan's arm count and cutoff (the arm count is also the pop-it's). Zero in either means
    /// the natural default for the variant.
    /// </summary>
    public int Arms { get; private set; }
    public int Cutoff { get; private set; }

    /// <summary>
    /// The breather between up and down (tenths), for the effects that have one at all
    /// (<see cref="SweepEffectTraits.UsesPause"/>).
    /// </summary>
    public int PauseTenths { get; private set; }

    /// <summary>The formation's end tilt in steps; zero is a level formation.</summary>
    public int Tilt { get; private set; }

    /// <summary>
    /// The traveling sine's and the pinwheel's spacing in rows; zero where the notion does not
    /// apply.
    /// </summary>
    public int Spacing { get; private set; }

    /// <summary>The pop-it's pop time in tenths of a second; zero elsewhere.</summary>
    public int Pop { get; private set; }

    /// <summary>Valves unusable for the drawn range, as <see cref="AdvancedSweepsValidator.BusyValves"/> has it.</summary>
    public ValveSet Busy { get; }

    public EffectBuilderModel(
        Show show,
        SweepCalibration calibration,
        int startCol,
        int endCol,
        AdvancedSweepBlock? editing = null,
        ValveSet? preselect = null)
    {
        _show = show;
        _calibration = calibration;
        // An edit uses the block's own columns and ignores startCol and endCol, so the edited
        // block keeps its span.
        StartCol = editing?.StartCol ?? startCol;
        EndCol = editing?.EndCol ?? endCol;
        EditingId = editing?.Id;

        // Filtering by id keeps the edited block's stored copy out of every later conflict check;
        // on an add EditingId is null and every block stays.
        _others = AdvancedSweepsEditing.BlocksOf(show).Where(b => EditingId is not { } id || b.Id != id).ToList();
        // Plans the other blocks as one timeline to learn how long each takes to return home after
        // it ends.
        var plan = AdvancedSweepsPlanner.PlanAll(_others, calibration, AdvancedSweepsPlanner.ResetCols(show));
        // Each plan's return-home seconds are converted to cells with CeilCells; a block whose
        // plan is not valid counts as returning at once, zero cells.
        _returnCells = plan.ToDictionary(
            p => p.Block.Id,
            p => p.Plan.IsValid ? AdvancedSweepsEngine.CeilCells(p.Plan.ReturnHomeSeconds, calibration) : 0);

        // Busy is fixed for the model's life: valves the other blocks hold over this run, each
        // block's claim stretched by its return-home cells, with a block missing from the
        // dictionary counting zero.
        Busy = AdvancedSweepsValidator.BusyValves(_others, StartCol, EndCol, returnHomeCells: b => _returnCells.GetValueOrDefault(b.Id));

        if (editing is null)
        {
            // SetEffect runs before Selected is assigned, and the preselect on the next line is
            // stripped only of Busy valves; a fan at variant 0 has no unusable valves, so nothing
            // else needs removing.
            SetEffect(SweepEffect.Fan);
            Selected = (preselect ?? ValveSet.Empty).Except(Busy);
        }
        else
        {
            // The edited block's values are copied as stored, without the setters' range checks or
            // SetEffect's resets, and its valves are not trimmed against Busy.
            Effect = editing.Effect;
            Variant = editing.Variant;
            Selected = editing.Valves;
            Width = editing.Width;
            LegTenths = editing.LegTenths;
            Position = editing.Position;
            Arms = editing.Arms;
            Cutoff = editing.Cutoff;
            PauseTenths = editing.PauseTenths;
            Tilt = editing.Tilt;
            Spacing = editing.Spacing;
            Pop = editing.Pop;
        }
    }

    // ----- the candidate's present values, read by the panel ---------------------------------

    public bool UsesWidth => SweepEffectTraits.UsesWidth(Effect);
    public bool UsesLegTime => SweepEffectTraits.UsesLegTime(Effect);
    public bool UsesPosition => SweepEffectTraits.UsesPosition(Effect);

    /// <summary>The effect's variant menu, in variant-number order.</summary>
    public IReadOnlyList<string> VariantNames => Enumerable.Range(0, SweepEffectTraits.MaxVariant(Effect) + 1).Select(v => VariantLabel(Effect, v)).ToList();

    // The panel's per-variant labels. The shared table reads for most effects, but the fan, the
    // formation and the cascade swap what a variant number means per mode, so their labels are
    // decided here.
    private static string VariantLabel(SweepEffect effect, int variant) => effect switch
    {
        SweepEffect.Hold => "Hold",
        SweepEffect.Legacy or SweepEffect.Custom => variant % 2 == 0 ? "Together" : "Opposed",
        SweepEffect.Fan => variant switch { 0 => "Right", 1 => "Left", 2 => "Sides to center", _ => "Center to sides" },
        SweepEffect.Cascade => variant switch { 0 => "Left to Right", 1 => "Right to Left", 2 => "Split Out", _ => "Split In" },
        SweepEffect.Formation => variant switch { >= 3 and <= 8 => "Ripple " + SweepFormation.DirectionName(SweepFormation.DirectionOf(variant)), > 8 => SweepNames.VariantName(effect, variant), 0 => "Tilt", 1 => "Tilt In", _ => "Tilt Out" },
        _ => SweepNames.VariantName(effect, variant),
    };

    /// <summary>
    /// Whether a variant is reachable right now. The model never hides one: a variant its engine
    /// does not implement yet is <see cref="AdvancedSweepsEngine.Validate"/>'s refusal to give,
    /// shown on the candidate like any other.
    /// </summary>
    public bool IsVariantAvailable(int variant) => true;

    /// <summary>
    /// Picks the effect, dropping the parameters the new effect does not use and opening the
    /// ones it does at a default when the current value does not fit. An inapplicable parameter
    /// is cleared to zero, which is what the engine takes as unspecified.
    /// </summary>
    public void SetEffect(SweepEffect effect)
    {
        // Variant always restarts at 0, since a variant number means something different for each
        // effect.
        Effect = effect;
        Variant = 0;
        // A used width keeps its value unless it is the zero value, which opens as Super Short; an unused
        // one returns to the zero value.
        Width = SweepEffectTraits.UsesWidth(effect) ? Width == 0 ? SweepWidth.SuperShort : Width : default;
        // The current leg is kept only when legal for the new effect: a formation keeps 2-20
        // tenths, a cascade any valid fall, other leg users any positive value; otherwise they
        // open at 10, 10 and 30 tenths, and an effect with no leg gets 0. E.g. moving from a
        // formation at 15 to Custom keeps 15.
        LegTenths = effect == SweepEffect.Formation ? LegTenths is >= 2 and <= 20 ? LegTenths : 10
                  : effect == SweepEffect.Cascade ? SweepDomino.IsValidFall(LegTenths) ? LegTenths : 10
                  : SweepEffectTraits.UsesLegTime(effect) ? LegTenths > 0 ? LegTenths : 30 : 0;
        // Only a formation can hold a tilt, so any other effect clears it.
        if (effect != SweepEffect.Formation) Tilt = 0;
        // An aim outside 2-12, including the zero an unused position holds, opens at 9.
        Position = SweepEffectTraits.UsesPosition(effect) ? Position is >= 2 and <= 12 ? Position : 9 : 0;

        // Arms and cutoff survive only for a fan, so a pop-it formation's arm count opens at zero,
        // the variant's natural default.
        if (effect != SweepEffect.Fan) { Arms = 0; Cutoff = 0; }

        // A spacing SweepSine accepts is kept, else it opens at 3 rows; other effects take 0.
        Spacing = effect is SweepEffect.TravelingSine or SweepEffect.Pinwheel
            ? SweepSine.IsValidSpacing(Spacing) ? Spacing : 3 : 0;

        // This runs after the general leg rule, so any pinwheel leg under 10 tenths becomes 20;
        // e.g. a 0.5 s leg carried over from Legacy becomes 2.0 s.
        if (effect == SweepEffect.Pinwheel && LegTenths < 10) LegTenths = 20;

        // A breather keeps a positive value, else it opens at 0.5 s.
        PauseTenths = SweepEffectTraits.UsesPause(effect) ? PauseTenths > 0 ? PauseTenths : 5 : 0;

        DropUnusableValves();
    }

    /// <summary>
    /// Picks a variant of the current effect, refusing one <see cref="IsVariantAvailable"/> gives
    /// no.
    /// </summary>
    public void SetVariant(int variant)
    {
        // Out-of-range numbers are ignored, not clamped, leaving the current variant.
        // IsVariantAvailable returns true for any number, so the bounds test is what refuses.
        if (variant < 0 || variant > SweepEffectTraits.MaxVariant(Effect) || !IsVariantAvailable(variant)) return;
        Variant = variant;
        // A side split allows at most three arms per side, so switching a five-arm fan into one
        // caps Arms at 3; zero stays as the natural default.
        if (Effect == SweepEffect.Fan && SweepFan.IsSideSplit(variant) && Arms > 3) Arms = 3;
        // Moving a fan to variant 2 or 3 makes valve 11 unusable, so it leaves the selection here.
        DropUnusableValves();
    }

    /// <summary>The width, where the effect has one (<see cref="SweepEffectTraits.UsesWidth"/>); ignored otherwise.</summary>
    public void SetWidth(SweepWidth width)
    {
        // No range check: the enum value is taken as given.
        if (UsesWidth) Width = width;
    }

    /// <summary>
    /// The leg time in tenths. The bounds depend on the effect: a formation's speed card, a
    /// cascade's fall time (<see cref="SweepDomino.IsValidFall"/>), and the 0.5-9.9 seconds
    /// range every other leg-using effect shares.
    /// </summary>
    public void SetLegTenths(int tenths)
    {
        // Each branch ignores a value its rule rejects and keeps the old leg; a formation's
        // accepted speeds are looked up per variant through IsValidSpeed.
        if (Effect == SweepEffect.Formation) { if (SweepFormation.IsValidSpeed(Variant, tenths)) LegTenths = tenths; }
        else if (Effect == SweepEffect.Cascade) { if (SweepDomino.IsValidFall(tenths)) LegTenths = tenths; }
        else if (UsesLegTime && SweepLeg.IsValid(tenths)) LegTenths = tenths;
    }

    /// <summary>
    /// The formation's end tilt in steps, nine positions from -4 to 4. Formation only.
    /// </summary>
    public void SetTilt(int tilt)
    {
        // Stored for any formation variant, but BuildBlock passes it on only for a tilt variant.
        if (Effect == SweepEffect.Formation && tilt is >= -4 and <= 4) Tilt = tilt;
    }

    /// <summary>The spacing in rows. Traveling Sine and Pinwheel only.</summary>
    public void SetSpacing(int spacing)
    {
        if (Effect is SweepEffect.TravelingSine or SweepEffect.Pinwheel && SweepSine.IsValidSpacing(spacing)) Spacing = spacing;
    }

    /// <summary>
    /// The breather between up and down in tenths, for the effects with one
    /// (<see cref="SweepEffectTraits.UsesPause"/>).
    /// </summary>
    public void SetPauseTenths(int tenths)
    {
        // A rejected value, or any value for an effect with no breather, leaves PauseTenths as it
        // was.
        if (SweepEffectTraits.UsesPause(Effect) && SweepPause.IsValid(tenths)) PauseTenths = tenths;
    }

    /// <summary>
    /// The fan's arm count (up to three per side for a side split, five otherwise), or, for the
    /// pop-it, the line's arm count from one to five.
    /// </summary>
    public void SetArms(int arms)
    {
        // A pop-it formation reuses Arms as its line's arm count; it is handled before the fan
        // branch and returns on its own.
        if (Effect == SweepEffect.Formation && SweepFormation.IsPopIt(Variant))
        {
            if (arms is >= 1 and <= 5) Arms = arms;
            return;
        }
        if (Effect != SweepEffect.Fan) return;
        // Three per side for a side split, five otherwise; an out-of-range value is ignored.
        int max = SweepFan.IsSideSplit(Variant) ? 3 : 5;
        if (arms >= 1 && arms <= max) Arms = arms;
        // This runs even when the arm count was refused. EffectiveArms is given a temporary block
        // carrying just the variant and arm count, and if the result allows no cutoff, Cutoff is
        // set to 2.
        if (!SweepFan.AllowsCutoff(SweepFan.EffectiveArms(new AdvancedSweepBlock { Variant = Variant, Arms = Arms }))) Cutoff = 2;
    }

    /// <summary>
    /// The pop-it's pop time in tenths: one to ten for the looped patterns, one to five for the
    /// others.
    /// </summary>
    public void SetPop(int pop)
    {
        // Only a pop-it formation has a pop time.
        if (Effect != SweepEffect.Formation || !SweepFormation.IsPopIt(Variant)) return;
        // The pattern behind the variant sets the range: a looping pattern allows 1-10 tenths,
        // others 1-5, so 8 is taken only when looped.
        bool looped = SweepFormation.PopLoops(SweepFormation.PopPatternOf(Variant));
        int min = 1;
        int max = looped ? 10 : 5;
        if (pop >= min && pop <= max) Pop = pop;
    }

    /// <summary>
    /// The fan's cutoff arm (<see cref="SweepFan"/>): 1 stops at the first arm and comes back,
    /// 2 at the second, 3 the full sweep, where the fan's arms allow a cutoff at all.
    /// </summary>
    public void SetCutoff(int cutoff)
    {
        // Refused unless the effective arm count allows a cutoff; in that case SetArms has already
        // set it to 2.
        if (Effect == SweepEffect.Fan && cutoff is >= 1 and <= 3 && SweepFan.AllowsCutoff(SweepFan.EffectiveArms(new AdvancedSweepBlock { Variant = Variant, Arms = Arms }))) Cutoff = cutoff;
    }

    /// <summary>
    /// The aim position, 2-12, for the effects that use one.
    /// </summary>
    public void SetPosition(int position)
    {
        // Positions 1 and 13, the fan-only steps in SweepPositions, are not accepted here.
        if (UsesPosition && position is >= 2 and <= 12) Position = position;
    }

    /// <summary>Valves a range cannot use but the picker can still show.</summary>
    public ValveSet NotUsable => Effect == SweepEffect.Fan && Variant is 2 or 3
        ? ValveSet.FromValves(11)
        : ValveSet.Empty;

    /// <summary>
    /// Whether the picker offers a valve at all: never a busy one, and never one a split fan
    /// cannot use. Every selectable valve can join <see cref="Selected"/>.
    /// </summary>
    public bool CanSelect(int valve) => !Busy.Contains(valve) && !NotUsable.Contains(valve);

    /// <summary>
    /// The block occupying the range for the oscillating effects
    /// (<see cref="AdvancedSweepsValidator.OscillatingBlocker"/>), or null where there is none.
    /// </summary>
    public AdvancedSweepBlock? OscillatingBlocker(SweepEffect effect) =>
        AdvancedSweepsValidator.OscillatingBlocker(effect, _others, StartCol, EndCol, b => _returnCells.GetValueOrDefault(b.Id));

    /// <summary>
    /// Why the card dims an effect, or a module of it (only its valves in <paramref name="slots"/>
    /// count): the oscillating blocker, or no free valve left. Null when it can be picked.
    /// </summary>
    public string? BlockReason(SweepEffect effect, int? module = null, SweepSlot slots = SweepSlot.All)
    {
        if (OscillatingBlocker(effect) is { } blocker) return $"In use by {SweepNames.Name(blocker)} (cells {blocker.StartCol}-{blocker.EndCol}).";
        if (module is not { } m) return null;
        var free = SweepLayout.GroupValves((SweepGroup)m).Except(Busy).Except(NotUsable).Valves;
        return free.Any(v => (SweepLayout.SlotOf(v) & slots) != 0) ? null : "In use by another block.";
    }

    /// <summary>
    /// The reason the picker dims <paramref name="valve"/>: the side split's center, or the
    /// block taking it. Null when the valve is not dimmed.
    /// </summary>
    public string? UnavailableReason(int valve)
    {
        // The side-split check comes first, so valve 11 under a split fan gives this reason even
        // if another block also holds it.
        if (NotUsable.Contains(valve)) return "Valve 11 is not used by the side-split fans.";
        if (!Busy.Contains(valve)) return null;
        // Finds the first other block that holds the valve and whose span, stretched to
        // ClaimEndCol by the same return-home cells Busy used, overlaps this run.
        var taker = _others.FirstOrDefault(b => b.Valves.Contains(valve)
            && b.StartCol <= EndCol && AdvancedSweepsValidator.ClaimEndCol(b, x => _returnCells.GetValueOrDefault(x.Id)) >= StartCol);
        // With no such block the generic text stands; otherwise the block's name and its own
        // columns, without the return-home tail, are shown.
        return taker is null ? "In use by another block." : $"In use by {SweepNames.Name(taker)} (cells {taker.StartCol}-{taker.EndCol}).";
    }

    /// <summary>
    /// Whether a valve stays still in this effect: <see cref="SweepSlot.Center"/> for Legacy.
    /// </summary>
    public bool IsIdleInThisEffect(int valve) =>
        Effect == SweepEffect.Legacy && SweepLayout.SlotOf(valve) == SweepSlot.Center;

    // ----- picker interaction ----------------------------------------------------------------

    /// <summary>Picks or unpicks one valve. Busy and unusable valves do nothing.</summary>
    public void ToggleValve(int valve)
    {
        // Busy and NotUsable valves are refused here as well, so the picker cannot add them even
        // if it shows them.
        if (!CanSelect(valve)) return;
        Selected = Selected.Contains(valve)
            ? Selected.Except(ValveSet.FromValves(valve))
            : Selected.Union(ValveSet.FromValves(valve));
    }

    /// <summary>
    /// The section buttons' toggle: pick the whole section, or clear it when it is already all
    /// selected.
    /// </summary>
    public void ToggleModule(int module)
    {
        // A section's candidates are its valves minus Busy and NotUsable, so a section counts as
        // full once all of its selectable valves are picked.
        ValveSet picks = SweepLayout.GroupValves((SweepGroup)module).Except(Busy).Except(NotUsable);
        // A section with nothing selectable is left alone rather than clearing anything.
        if (picks.IsEmpty) return;
        // The section is fully picked when intersecting it with Selected gives it back; a partly
        // picked section is completed, not cleared. E.g. with four free valves and one picked, one
        // press picks all four and the next clears them.
        Selected = picks.Intersect(Selected) == picks ? Selected.Except(picks) : Selected.Union(picks);
    }

    /// <summary>Whether a preset placement can be picked: not empty, and clear of busy and unusable valves.</summary>
    public bool IsTargetSelectable(SweepTarget target) =>
        !target.Valves.IsEmpty && !target.Valves.Overlaps(Busy) && !target.Valves.Overlaps(NotUsable);

    /// <summary>The hint line's answer for a placement: a conflict's reason, or none when the placement can be picked.</summary>
    public string? TargetHint(SweepTarget target)
    {
        // Busy is tested first, and only the first conflicting valve is named.
        var conflict = target.Valves.Intersect(Busy);
        // The reason is reused from UnavailableReason with its final period dropped and
        // lowercased, e.g. "In use by another block." reads "valve 4 is in use by another block."
        if (!conflict.IsEmpty) return $"Unavailable: valve {conflict.Valves.First()} is {UnavailableReason(conflict.Valves.First())?.TrimEnd('.')?.ToLowerInvariant()}.";
        if (!target.Valves.Intersect(NotUsable).IsEmpty) return "Unavailable: valve 11 is not used by this fan.";
        return null;
    }

    /// <summary>
    /// The preset buttons' pick: the placement's valves replace the selection, when the
    /// placement can be picked at all.
    /// </summary>
    public void SelectTarget(SweepTarget target)
    {
        // A placement that is empty or touches a Busy or NotUsable valve leaves the selection
        // unchanged.
        if (IsTargetSelectable(target)) Selected = target.Valves;
    }

    /// <summary>Clears the pick to nothing.</summary>
    public void ClearSelection() => Selected = ValveSet.Empty;

    /// <summary>Sets the pick outright, minus valves this context cannot animate (the fan clear of valve 11).</summary>
    public void ForceSelect(ValveSet valves) => Selected = valves.Except(NotUsable);

    /// <summary>
    /// Called by SetEffect and SetVariant, the two changes that can alter NotUsable.
    /// </summary>
    private void DropUnusableValves() => Selected = Selected.Except(NotUsable);

    /// <summary>
    /// The candidate as it stands, for the live estimate and the speed search. Not validated or
    /// committed: <see cref="Evaluate"/> and <see cref="AdvancedSweepsEditing.Commit"/> do that.
    /// </summary>
    public AdvancedSweepBlock BuildBlock() => new()
    {
        Id = EditingId ?? Guid.NewGuid(),
        Effect = Effect,
        Variant = Variant,
        Targets = SweepTarget.Cover(Selected).ToList(),
        StartCol = StartCol,
        EndCol = EndCol,
        Width = UsesWidth ? Width : default,
        LegTenths = UsesLegTime || Effect == SweepEffect.Cascade ? LegTenths : 0,
        Position = UsesPosition ? Position : 0,
        Arms = Effect == SweepEffect.Fan || (Effect == SweepEffect.Formation && SweepFormation.IsPopIt(Variant)) ? Arms : 0,
        Cutoff = Effect == SweepEffect.Fan ? Cutoff : 0,
        PauseTenths = SweepEffectTraits.UsesPause(Effect) ? PauseTenths : 0,
        Tilt = Effect == SweepEffect.Formation && SweepFormation.IsTilt(Variant) ? Tilt : 0,
        Spacing = Effect is SweepEffect.TravelingSine or SweepEffect.Pinwheel ? Spacing : 0,
        Pop = Effect == SweepEffect.Formation && SweepFormation.IsPopIt(Variant) ? Pop : 0,
    };

    /// <summary>
    /// The slower candidate the find-a-speed button offers, effect, variant and selection
    /// unchanged. A fan tries a wider style at the same leg; a formation steps its speed down a
    /// tenth at a time; a cascade steps its fall by half seconds and its pause by tenths; the
    /// constant-motion effects step the leg by half seconds down to the width's floor. The first
    /// candidate that passes the editor's own check unchanged wins; failing that, the candidate
    /// needing the fewest cells, when it needs fewer than the settings as they stand. Null when
    /// there is none.
    /// </summary>
    public SpeedAdjustment? FindAdjustment()
    {
        // With no valves there is no block to time, so nothing is offered.
        if (Selected.IsEmpty) return null;

        var candidates = new List<SpeedAdjustment>();
        if (Effect == SweepEffect.Fan)
        {
            // The style is read from the candidate as built; only the three styles listed here
            // have wider alternatives.
            FanStyle style = SweepFan.StyleOf(BuildBlock());
            if (style is FanStyle.Full or FanStyle.TwoToSix or FanStyle.ThreeToFive)
            {
                // Each wider style is offered at the same leg when its minimum duration is below
                // the current style's; Check later swaps in that style's variant and valves.
                foreach (FanStyle wider in new[] { FanStyle.TwoToSix, FanStyle.ThreeToFive })
                    if (SweepFan.MinSeconds(wider) < SweepFan.MinSeconds(style)) candidates.Add(new SpeedAdjustment(LegTenths, Style: wider));
            }
        }
        else if (Effect == SweepEffect.Formation)
        {
            // Every legal formation speed below the current one, down to 2 tenths, nearest first;
            // e.g. from 10 it tries 9, 8 and so on, each only where the variant allows it.
            for (int down = LegTenths - 1; down >= 2; down--)
                if (SweepFormation.IsValidSpeed(Variant, down)) candidates.Add(new SpeedAdjustment(down));
        }
        else if (Effect == SweepEffect.Cascade)
        {
            // Longest total (fall plus pause) first, then the longer fall.
            for (int fall = LegTenths; fall >= 5; fall -= 5)
                for (int pause = PauseTenths; pause >= 0; pause--)
                    if (fall != LegTenths || pause != PauseTenths)
                        if (SweepDomino.IsValidFall(fall)) candidates.Add(new SpeedAdjustment(fall, pause));

            // E.g. fall 10 and pause 2 give (10,1) total 11, (10,0) 10, (5,2) 7, (5,1) 6 and (5,0)
            // 5, tried in that order.
            candidates = candidates.OrderByDescending(c => c.LegTenths + c.PauseTenths).ThenByDescending(c => c.LegTenths).ToList();
        }
        else if (Effect is SweepEffect.Legacy or SweepEffect.Custom or SweepEffect.TravelingSine or SweepEffect.Pinwheel)
        {
            // A pinwheel's floor is 1.0 s; the others take the width's shortest leg, e.g. 1.5 s
            // for a wide wave.
            int floor = Effect == SweepEffect.Pinwheel ? 10 : SweepLeg.MinTenthsFor(Width);
            // Starts at the first half-second step strictly below the current leg: a 30 leg tries
            // 25, 20, 15 and down, and a 27 leg also starts at 25.
            for (int tenths = (LegTenths - 1) / 5 * 5; tenths >= floor; tenths -= 5) if (SweepLeg.IsValid(tenths)) candidates.Add(new SpeedAdjustment(tenths));
        }

        // Tried in the order built above; the first one the editor accepts without extending the
        // block is returned as is.
        foreach (SpeedAdjustment candidate in candidates)
        {
            SweepEditResult result = Check(candidate);
            if (result is { Ok: true, Extended: false }) return candidate;
        }

        // No candidate means nothing to offer; this includes any effect outside the branches
        // above.
        if (candidates.Count == 0) return null;

        // Nothing fits the current slot: offer the candidate needing the fewest cells, if it
        // needs fewer than the settings as they stand.
        int now = CurrentCheck().MinimumCells ?? int.MaxValue;
        // Each candidate is checked again to rank it by minimum cells, with unknown minimums last;
        // ties keep the earlier candidate because OrderBy is stable.
        SpeedAdjustment nearest = candidates.OrderBy(c => Check(c).MinimumCells ?? int.MaxValue).First();
        SweepEditResult nearestResult = Check(nearest);
        // Offered only when the editor accepts it by extending and reports a minimum below the
        // current settings' (int.MaxValue when they report none); RequiredCells carries the
        // extended length.
        if (nearestResult is { Ok: true, Extended: true, Block: { } shown, MinimumCells: { } need } && need < now)
            return nearest with { RequiredCells = shown.Cells };

        return null;
    }

    /// <summary>Evaluates the candidate for the summary, the message line and Commit.</summary>
    public BuilderEvaluation Evaluate()
    {
        // Built once; the shown block below may be the editor's extended copy of it.
        AdvancedSweepBlock block = BuildBlock();

        // An empty selection is refused before the editor's check, with a one-line summary;
        // SelectedCells still reports the run's length.
        if (Selected.IsEmpty) return new(SweepEditResult.Refused("Select at least one valve."), new[] { "No valves selected" },
            "Select at least one valve.", BuilderMessageKind.Error, false, block)
            { SelectedCells = block.Cells };

        // Checked against the whole show, passing EditingId along.
        SweepEditResult result = AdvancedSweepsEditing.Check(_show, block, _calibration, EditingId);
        // The editor may return a changed block, such as one extended to its minimum; the summary
        // describes that block when present.
        AdvancedSweepBlock shown = result.Block ?? block;
        // Set only when the candidate is shorter than the reported minimum: a 20-cell run with a
        // minimum of 35 gives 35, while a 40-cell run gives null.
        int? tooShortMinCells = result.MinimumCells is { } need && block.Cells < need ? need : null;

        var summary = new List<string>
        {
            SweepNames.Name(shown),
            SweepNames.ValveText(shown.Valves) + $" ({shown.Valves.Count} valves)",
            $"{shown.Cells / 10d:0.0} s ({shown.Cells} cells)",
        };

        // The stagger the engine will give this block, computed over what the block sees (its
        // predecessor's return home folded in).
        AdvancedSweepBlock[] timeline = [.. _others, shown];
        // Plans the other blocks plus this one, so the stagger and return home account for its
        // neighbours.
        var plan = AdvancedSweepsPlanner.PlanAll(timeline, _calibration, AdvancedSweepsPlanner.ResetCols(_show))
            .FirstOrDefault(p => p.Block.Id == shown.Id)?.Plan;
        // Staggers under 0.01 s are left out, as they would print as 0.00.
        if (plan?.StaggerSeconds is { } stagger && stagger >= 0.01) summary.Add($"Stagger {stagger:0.00} s");
        // Cells are tenths of a second, so 35 cells prints as 3.5 s.
        if (result.MinimumCells is { } shortBy) summary.Add($"Minimum {shortBy / 10d:0.0} s ({shortBy} cells)");
        if (plan is { IsValid: true, ReturnHomeSeconds: >= 0.01 and var returnHome }) summary.Add($"Returns home {returnHome:0.00} s after it ends");

        // A refusal carries the unchanged candidate; its reason doubles as ExpandBlockedReason
        // only when the run was too short.
        if (!result.Ok) return new(result, summary, result.Reason, BuilderMessageKind.Error, false, block)
            { TooShortMinCells = tooShortMinCells, ExpandBlockedReason = tooShortMinCells is null ? null : result.Reason,
              SelectedCells = block.Cells };

        // Acceptance by extension is a notice naming the new length and passes the extended block
        // on; with no reported minimum, TooShortMinCells falls back to that length. Plain
        // acceptance has no message.
        return result.Extended
            ? new(result, summary, $"Extended to {shown.Cells / 10d:0.0} s: the minimum for these settings.", BuilderMessageKind.Notice, true, shown)
                { TooShortMinCells = tooShortMinCells ?? shown.Cells, SelectedCells = block.Cells }
            : new(result, summary, null, BuilderMessageKind.None, true, shown) { SelectedCells = block.Cells };
    }

    /// <summary>Checks a candidate's leg time, through the editor's own entry rule.</summary>
    private SweepEditResult Check(SpeedAdjustment candidate)
    {
        // Starts from the current candidate, so only the adjusted fields differ.
        AdvancedSweepBlock block = BuildBlock();
        block.LegTenths = candidate.LegTenths;
        // Only cascade candidates carry a pause; the others keep the current one.
        if (candidate.PauseTenths is { } pause) block.PauseTenths = pause;
        if (candidate.Style is { } style)
        {
            // A style candidate takes that style's variant, with movingRight passed as true when the
            // current variant is 0, and that style's own valves in place of the selection.
            block.Variant = SweepFan.VariantOf(style, movingRight: Variant == 0);
            block.Targets = SweepTarget.Cover(SweepFan.ValvesOf(style)).ToList();
        }
        return AdvancedSweepsEditing.Check(_show, block, _calibration, EditingId);
    }

    /// <summary>The editor's check of the candidate as it stands.</summary>
    private SweepEditResult CurrentCheck() => AdvancedSweepsEditing.Check(_show, BuildBlock(), _calibration, EditingId);
}
