/*
 * Rebuilds the effect card's settings from a saved sweep block, and prices the card's settings
 * over the selected grid range through an EffectBuilderModel. OpenSweepsCardForBlock clones the
 * block as the editing target and selects its columns. EvaluateSweepsCard clears any earlier time
 * fix and pending result, feeds the card's settings into the model, and then either marks a
 * pending block on the grid or stores a SweepTimeFix and shows the not-enough-time dialog. The
 * dialog's expand, adjust and cancel actions act on that stored fix and re-run the evaluation. The
 * _sweepCardExtending flag is raised only while the selection is widened.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Microsoft.Win32;
using ZALNOLIN.App;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Audio;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Shared;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    // Decodes the settings the card reopens with from a saved block (what "Edit effect" shows)
    private static SweepCardSettings SettingsFromBlock(AdvancedSweepBlock block)
    {
        // These two valve sets are read only by the fallback at the end, which uses them to tell
        // an upper, lower or mixed group apart.
        var upper = SweepLayout.GroupValves(SweepGroup.GroupA);
        var lower = SweepLayout.GroupValves(SweepGroup.GroupB);
        var valves = block.Valves;
        // Formation blocks are tested in a set order: single first, then pop, then bloom or
        // ripple, and otherwise the tilt form.
        if (block.Effect == SweepEffect.Formation)
        {
            bool ripple = SweepFormation.IsRipple(block.Variant);
            bool bloom = SweepFormation.IsBloom(block.Variant);
            // A single formation keeps only its flags, so every other setting stays at the card's
            // defaults.
            if (SweepFormation.IsSingle(block.Variant))
                return new SweepCardSettings { Effect = SweepEffect.Formation, EffectChosen = true, FormationSingle = true };
            if (SweepFormation.IsPopIt(block.Variant))
            {
                // The block's Pop value means either tenths or a width, depending on the pattern.
                // For example, with Pop = 7, a looping pattern gives PopTenths 7 and PopWidth 1,
                // while a non-looping one gives PopTenths 10 and PopWidth 5 (clamped).
                var popSettings = new SweepCardSettings
                {
                    Effect = SweepEffect.Formation,
                    EffectChosen = true,
                    FormationPop = true,
                    PopPattern = SweepFormation.PopPatternOf(block.Variant),
                    PopLength = Math.Clamp(block.Arms, 1, 5),
                    PopTenths = SweepFormation.PopLoops(SweepFormation.PopPatternOf(block.Variant)) ? Math.Clamp(block.Pop, 1, 10) : 10,
                    PopWidth = SweepFormation.PopLoops(SweepFormation.PopPatternOf(block.Variant)) ? 1 : Math.Clamp(block.Pop, 1, 5),
                    FormationSpeedTenths = SweepFormation.IsValidSpeed(block.Variant, block.LegTenths) ? block.LegTenths : 10,
                };
                // The modules are recovered from the block's valve set, because the block stores
                // valves and not modules.
                foreach (int module in SweepModuleEffect.ModulesOf(valves))
                    popSettings.Modules.Add(module);
                return popSettings;
            }
            // Ripple and bloom ignore tilt and pulsate, so those are reset to 0 and None. A
            // TiltGroup of Both reopens as Upper, Adjacent spacing reopens as Normal, and a speed
            // the variant doesn't accept falls back to 10.
            return new SweepCardSettings
            {
                Effect = SweepEffect.Formation,
                EffectChosen = true,
                FormationRipple = ripple,
                FormationBloom = bloom,
                BloomMovement = bloom ? SweepFormation.BloomMovementOf(block.Variant) : 0,
                BloomHold = bloom && SweepFormation.BloomHolds(block.Variant),
                TiltGroup = SweepFormation.TiltGroupOf(valves) is var tg && tg != TiltGroup.Custom ? tg : TiltGroup.A,
                Tilt = ripple || bloom ? 0 : block.Tilt,
                Pulsate = ripple || bloom ? TiltPulsate.None : SweepFormation.PulsateOf(block.Variant),
                RippleDirection = ripple ? SweepFormation.DirectionOf(block.Variant) : RippleDirection.Right,
                Spacing = SweepFormation.SpacingOf(valves) is var spacing && spacing != RippleSpacing.Custom ? spacing : RippleSpacing.All,
                FormationSpeedTenths = SweepFormation.IsValidSpeed(block.Variant, block.LegTenths) ? block.LegTenths : 10,
            };
        }
        // A domino keeps its pause as stored, but a fall time that SweepDomino rejects reopens as
        // 10.
        if (block.Effect == SweepEffect.Cascade)
        {
            var domino = new SweepCardSettings
            {
                Effect = SweepEffect.Cascade,
                EffectChosen = true,
                Variant = block.Variant,
                PauseTenths = block.PauseTenths,
                DominoFallTenths = SweepDomino.IsValidFall(block.LegTenths) ? block.LegTenths : 10,
            };
            foreach (int module in SweepModuleEffect.ModulesOf(valves))
                domino.Modules.Add(module);
            return domino;
        }
        // Wiggle Pop and Swoop have no card of their own. They reopen as a module pulse with
        // variant 2 or 3, and the block's variant moves into WigglePop or SwoopMovement.
        // EvaluateSweepsCard maps these back the other way.
        if (block.Effect is SweepEffect.Wiggle or SweepEffect.Swoop)
        {
            var pulse = new SweepCardSettings
            {
                Effect = SweepEffect.Custom,
                EffectChosen = true,
                Variant = block.Effect == SweepEffect.Wiggle ? 2 : block.Effect == SweepEffect.Swoop ? 3 : 0,
                WigglePop = block.Effect == SweepEffect.Wiggle ? block.Variant : 0,
                SwoopMovement = block.Effect == SweepEffect.Swoop ? block.Variant : 0,
                LegTenths = block.LegTenths > 0 ? block.LegTenths : 25,
            };
            foreach (int module in SweepModuleEffect.ModulesOf(valves))
                pulse.Modules.Add(module);
            return pulse;
        }
        // A module pulse gets its valve slots from the valve set. A width of 0 reopens as Medium.
        // EffectChosen is set only after the modules are filled in.
        if (block.Effect == SweepEffect.Custom)
        {
            var pulse = new SweepCardSettings
            {
                Effect = SweepEffect.Custom,
                Variant = block.Variant,
                Slots = SweepModuleEffect.SlotsOf(valves),
                Width = block.Width == 0 ? SweepWidth.Medium : block.Width,
                LegTenths = block.LegTenths > 0 ? block.LegTenths : 25,
            };
            foreach (int module in SweepModuleEffect.ModulesOf(valves))
                pulse.Modules.Add(module);
            pulse.EffectChosen = true;
            return pulse;
        }
        // A sine reopens on the Fan card with FanSine set. Any style but Inside or Middle shows as
        // Outside. A right-moving sine becomes variant 0 and any other becomes 1. A width of 0
        // becomes Wide, and an invalid spacing becomes 3. No modules are restored.
        if (block.Effect == SweepEffect.TravelingSine)
        {
            var sine = new SweepCardSettings
            {
                Effect = SweepEffect.Fan,
                EffectChosen = true,
                FanSine = true,
                Style = SweepFan.StyleOf(block) is var fanStyle && fanStyle is FanStyle.TwoToSix or FanStyle.ThreeToFive ? fanStyle : FanStyle.Full,
                Variant = SweepSine.MovesRight(block.Variant) ? 0 : 1,
                SinePulse = SweepSine.IsPulse(block.Variant),
                Width = block.Width == 0 ? SweepWidth.Wide : block.Width,
                LegTenths = block.LegTenths > 0 ? block.LegTenths : 25,
                SineSpacing = SweepSine.IsValidSpacing(block.Spacing) ? block.Spacing : 3,
            };
            return sine;
        }
        // A pinwheel is also a Fan card mode. Its variant is clamped to 0..2, and a leg under 10
        // tenths reopens as 20.
        if (block.Effect == SweepEffect.Pinwheel)
        {
            var pinwheel = new SweepCardSettings
            {
                Effect = SweepEffect.Fan,
                EffectChosen = true,
                FanPinwheel = true,
                Variant = Math.Clamp(block.Variant, 0, 2),
                LegTenths = block.LegTenths >= 10 ? block.LegTenths : 20,
            };
            foreach (int module in SweepModuleEffect.ModulesOf(valves))
                pinwheel.Modules.Add(module);
            return pinwheel;
        }
        // A plain fan whose style reads as Both is shown as Outside. Any variant other than 1
        // becomes 0.
        if (block.Effect == SweepEffect.Fan)
        {
            var fanStyle = SweepFan.StyleOf(block);
            return new SweepCardSettings
            {
                Effect = SweepEffect.Fan,
                EffectChosen = true,
                Style = fanStyle == FanStyle.Custom ? FanStyle.Full : fanStyle,
                Variant = block.Variant == 1 ? 1 : 0,
                Arms = SweepFan.EffectiveArms(block),
                Cutoff = SweepFan.EffectiveCutoff(block),
            };
        }
        // All other effects are given a group. If every valve is in the upper set, the group is
        // Upper. Otherwise, if every valve is in the lower set, it is Lower, and in all other
        // cases it is Both. An empty valve set therefore counts as Upper.
        var settings = new SweepCardSettings { Effect = block.Effect, EffectChosen = true };
        var common = valves.Except(upper);
        settings.Group = common.IsEmpty ? SweepCardGroup.A : (valves.Except(lower).IsEmpty ? SweepCardGroup.B : SweepCardGroup.Both);
        // For a Chase, the stored variant holds the start side as well: variants 2 and 3 start on
        // the right. For example, variant 3 reopens as Variant 1 with StartRight true, and
        // EvaluateSweepsCard adds the 2 back.
        settings.Variant = block.Effect == SweepEffect.Legacy ? block.Variant % 2 : block.Variant;
        settings.StartRight = block.Effect == SweepEffect.Legacy && block.Variant >= 2;
        settings.Width = block.Width == 0 ? SweepWidth.Medium : block.Width;
        settings.LegTenths = block.LegTenths > 0 ? block.LegTenths : 25;
        return settings;
    }

    private void OpenSweepsCardForBlock(AdvancedSweepBlock block)
    {
        // Nothing opens without a show, with the feature off, on a read-only show, or during
        // playback.
        if (_show is null || !AdvancedSweepsEnabled || _currentShowIsReadOnly || IsPlaybackActive()) return;
        StopSweepPreview();
        // The card edits a clone. The block found in the show is not changed while the card is
        // open.
        _sweepCardEditing = block.Clone();
        _grid.SelectedSweepBlockId = block.Id;
        _grid.SelectSweepRange(block.StartCol, block.EndCol);
    }

    // Prices the card's settings over the grid range, reports it, and returns the result;
    // returns null when nothing could be built (no effect chosen, or none valid for the valves).
    private BuilderEvaluation? EvaluateSweepsCard()
    {
        // An evaluation always starts by clearing the old dialog, fix and pending result. A stale
        // fix or pending block can then never be applied to new settings.
        if (_sweepCard is null || _show is null) return null;
        _sweepCard.HideTimeDialog();
        _sweepTimeFix = null;
        _sweepPendingEval = null;
        var settings = _sweepCard.Settings;
        var model = new EffectBuilderModel(_show, SweepCalibration.Assumed, _sweepCardRange.Start, _sweepCardRange.End, _sweepCardEditing);
        // Each effect is offered only when the model gives no block reason for it over this range;
        // a null reason means usable.
        _sweepCard.SetEffectAvailability(effect => model.BlockReason(effect));
        if (!settings.EffectChosen)
        {
            // With no effect chosen, the result text and the grid's pending block are both
            // cleared.
            _sweepCard.ShowResult(null, BuilderMessageKind.None, false);
            _grid.SetSweepPending(null);
            return null;
        }
        // If the chosen effect isn't pickable here, start on the first effect that is.
        if (_sweepCardEditing is null && model.BlockReason(settings.Effect) is not null)
        {
            // The first usable effect is taken in the card's own order, with Chase as the
            // fallback. The recursion re-reads Settings after SelectEffect. It stops once the
            // effect is usable or equals this fallback, because no further switch is then made.
            var firstUsable = AdvancedSweepsCard.Effects.Select(e => e.Effect).FirstOrDefault(e => model.BlockReason(e) is null, SweepEffect.Legacy);
            if (firstUsable != settings.Effect)
            {
                _sweepCard.SelectEffect(firstUsable);
                return EvaluateSweepsCard();
            }
        }
        if (!AdvancedSweepsCard.IsDefined(settings.Effect)) { _sweepCard.ShowResult(null, BuilderMessageKind.None, false); _grid.SetSweepPending(null); return null; }
        // The Fan card builds one of three effects: a sine, a pinwheel, or a plain fan.
        if (settings.Effect == SweepEffect.Fan)
        {
            var styles = AvailableFanStyles(_sweepCardRange.Start, _sweepCardRange.End, _sweepCardEditing);
            _sweepCard.SetStyleAvailability(s => styles.GetValueOrDefault(s));
            if (settings.FanSine)
            {
                model.SetEffect(SweepEffect.TravelingSine);
                // This reverses SettingsFromBlock: variant 0 means moving right, combined with the
                // pulse flag.
                model.SetVariant(SweepSine.VariantOf(settings.Variant == 0, settings.SinePulse));
                model.SetWidth(settings.Width);
                model.SetLegTenths(settings.LegTenths);
                model.SetSpacing(settings.SineSpacing);
                model.ForceSelect(SweepFan.ValvesOf(settings.Style));
            }
            else if (settings.FanPinwheel)
            {
                // Module availability is checked against the pinwheel, and the card stops here
                // until at least one module is ticked.
                _sweepCard.SetModuleAvailability(m => model.BlockReason(SweepEffect.Pinwheel, m));
                if (settings.Modules.Count == 0) { _sweepCard.ShowResult("Choose at least one module.", BuilderMessageKind.Info, false); _grid.SetSweepPending(null); return null; }
                model.SetEffect(SweepEffect.Pinwheel);
                model.SetVariant(Math.Clamp(settings.Variant, 0, 2));
                model.SetLegTenths(settings.LegTenths);
                // The pinwheel is always built with a spacing of 3.
                model.SetSpacing(3);
                model.ForceSelect(SweepModuleEffect.ValvesOf(settings.Modules, SweepSlot.All));
            }
            else
            {
                model.SetEffect(SweepEffect.Fan);
                model.SetVariant(SweepFan.VariantOf(settings.Style, settings.Variant == 0));
                model.SetArms(settings.Arms);
                model.SetCutoff(settings.Cutoff);
                model.ForceSelect(SweepFan.ValvesOf(settings.Style));
            }
        }
        else if (settings.Effect == SweepEffect.Formation)
        {
            model.SetEffect(SweepEffect.Formation);
            if (settings.FormationSingle)
            {
                model.SetVariant(21);
                model.SetLegTenths(settings.FormationSpeedTenths);
                model.ForceSelect(SweepFormation.SingleValves);
            }
            else if (settings.FormationPop)
            {
                _sweepCard.SetModuleAvailability(m => model.BlockReason(SweepEffect.Formation, m));
                if (settings.Modules.Count == 0) { _sweepCard.ShowResult("Choose at least one module.", BuilderMessageKind.Info, false); _grid.SetSweepPending(null); return null; }
                model.SetVariant(SweepFormation.PopVariantOf(settings.PopPattern));
                model.SetLegTenths(settings.FormationSpeedTenths);
                model.SetArms(settings.PopLength);
                // This is the reverse of SettingsFromBlock's split. A looping pattern sends
                // PopTenths, and any other pattern sends PopWidth.
                model.SetPop(SweepFormation.PopLoops(settings.PopPattern) ? settings.PopTenths : settings.PopWidth);
                model.ForceSelect(SweepModuleEffect.ValvesOf(settings.Modules, SweepSlot.All));
            }
            else if (settings.FormationBloom)
            {
                model.SetVariant(SweepFormation.BloomVariantOf(settings.BloomMovement, settings.BloomHold));
                model.SetLegTenths(settings.FormationSpeedTenths);
                model.ForceSelect(SweepFormation.BloomValves);
            }
            else if (settings.FormationRipple)
            {
                model.SetVariant(SweepFormation.VariantOf(settings.RippleDirection));
                model.SetLegTenths(settings.FormationSpeedTenths);
                model.ForceSelect(SweepFormation.RippleValves(settings.Spacing));
            }
            else
            {
                model.SetVariant(SweepFormation.VariantOf(settings.Pulsate));
                model.SetTilt(settings.Tilt);
                model.SetLegTenths(settings.FormationSpeedTenths);
                model.ForceSelect(SweepFormation.TiltValves(settings.TiltGroup));
            }
        }
        else if (settings.Effect is SweepEffect.Cascade or SweepEffect.Custom)
        {
            // Module availability is checked only against the slots the build will use. Variant 2
            // (Wiggle Pop) uses the left side, variant 3 (Swoop) the right side, and every other
            // case both sides.
            var usedSlots = settings.Effect == SweepEffect.Custom
                ? (settings.Variant == 2 ? SweepSlot.Left : settings.Variant == 3 ? SweepSlot.Right : SweepSlot.All)
                : SweepSlot.All;
            _sweepCard.SetModuleAvailability(m => model.BlockReason(settings.Effect, m, usedSlots));
            if (settings.Effect == SweepEffect.Cascade)
            {
                if (settings.Modules.Count == 0) { _sweepCard.ShowResult("Choose at least one module.", BuilderMessageKind.Info, false); _grid.SetSweepPending(null); return null; }
                model.SetEffect(SweepEffect.Cascade);
                model.SetVariant(settings.Variant);
                model.SetPauseTenths(settings.PauseTenths);
                model.SetLegTenths(settings.DominoFallTenths);
                model.ForceSelect(SweepModuleEffect.ValvesOf(settings.Modules, SweepSlot.All));
            }
            else
            {
                // Wiggle Pop (2) and Swoop (3) are picked through the module pulse's variant
                bool wigglePop = settings.Variant == 2, swoop = settings.Variant == 3;
                // A plain module pulse also needs at least one valve slot. Wiggle Pop and Swoop
                // fix their own side, so they need only modules.
                if (settings.Modules.Count == 0 || (!wigglePop && !swoop && settings.Slots == SweepSlot.None))
                {
                    _sweepCard.ShowResult(wigglePop || swoop ? "Choose at least one module." : "Choose at least one module and one valve.", BuilderMessageKind.Info, false);
                    _grid.SetSweepPending(null);
                    return null;
                }
                if (wigglePop)
                {
                    model.SetEffect(SweepEffect.Wiggle);
                    model.SetVariant(settings.WigglePop);
                    model.SetLegTenths(settings.LegTenths);
                    model.ForceSelect(SweepModuleEffect.ValvesOf(settings.Modules, SweepSlot.Left));
                }
                else if (swoop)
                {
                    model.SetEffect(SweepEffect.Swoop);
                    model.SetVariant(settings.SwoopMovement);
                    model.SetLegTenths(settings.LegTenths);
                    model.ForceSelect(SweepModuleEffect.ValvesOf(settings.Modules, SweepSlot.Right));
                }
                else
                {
                    model.SetEffect(SweepEffect.Custom);
                    model.SetVariant(settings.Variant);
                    model.SetWidth(settings.Width);
                    model.SetLegTenths(settings.LegTenths);
                    model.ForceSelect(SweepModuleEffect.ValvesOf(settings.Modules, settings.Slots));
                }
            }
        }
        else
        {
            // For the remaining effects, each group is offered by whether it is free over the
            // range.
            var availability = AvailableSweepGroups(_sweepCardRange.Start, _sweepCardRange.End, _sweepCardEditing);
            _sweepCard.SetGroupAvailability(g => availability.GetValueOrDefault(g));
            model.SetEffect(settings.Effect);
            // A Chase that starts on the right adds 2 back to the variant, which is the reverse of
            // the split in SettingsFromBlock.
            model.SetVariant(settings.Effect == SweepEffect.Legacy && settings.StartRight ? settings.Variant + 2 : settings.Variant);
            model.SetWidth(settings.Width);
            model.SetLegTenths(settings.LegTenths);
            model.ForceSelect(SweepCardGroupValves(settings.Group));
        }
        var evaluation = model.Evaluate();
        // When the settings need more cells than are selected, a fix is stored instead of a
        // pending block. Expanding is offered only if the model reports the block could apply. The
        // returned copy has CanApply forced false, so the caller never applies a block that is too
        // short.
        if (evaluation.SelectionTooShort)
        {
            // The selection is too short: offer to expand it or to speed up the settings.
            var fit = model.FindAdjustment();
            bool canExpand = evaluation.CanApply;
            _sweepTimeFix = new SweepTimeFix(canExpand ? evaluation.Block.EndCol : null, fit);
            ShowSweepTimeDialog(evaluation, canExpand, fit);
            _sweepCard.ShowResult(null, BuilderMessageKind.None, false);
            _grid.SetSweepPending(null);
            return evaluation with { CanApply = false };
        }
        // The layer comes from the grid selection when it is positive. Otherwise it is the edited
        // block's layer, or 0 for a new effect.
        var sweepLayer = _grid.SelectionSweepLayer > 0 ? _grid.SelectionSweepLayer : _sweepCardEditing?.Layer ?? 0;
        var layer = sweepLayer;
        evaluation.Block.Layer = layer;
        _sweepCard.ShowResult(evaluation.Message, evaluation.MessageKind, evaluation.CanApply);
        // A pending evaluation is recorded only when it can apply, along with the id of the block
        // being edited, if any.
        if (evaluation.CanApply) { _sweepPendingEval = evaluation; _sweepPendingEditingId = _sweepCardEditing?.Id; }
        _grid.SetSweepPending(evaluation.CanApply
            ? new TimelineGridControl.SweepPending(evaluation.Block.StartCol, evaluation.Block.EndCol, evaluation.Block.Effect, _sweepCardEditing?.Id, layer)
            : null);
        return evaluation;
    }

    // Shown in place of the card's result while the settings can't fit the selection.
    private void ShowSweepTimeDialog(BuilderEvaluation eval, bool canExpand, SpeedAdjustment? fit)
    {
        // A grid cell is a tenth of a second, so 23 cells reads as 2.3 s.
        double selectedSeconds = eval.SelectedCells / 10d;
        // This is only called on the too-short path, where the minimum cell count is expected to
        // be present.
        double requiredSeconds = eval.TooShortMinCells!.Value / 10d;
        bool canAdjust = fit is not null;
        int? required = fit?.RequiredCells;
        // Without a speed fit, the text only asks for a change to the settings, and no length is
        // quoted.
        var quickest = required is null ? "change the settings to fit the selection" : $"change the settings to their quickest, which need {required.Value / 10d:0.0} s, and adjust the grid to that";
        if (canExpand)
        {
            var expandPart = canAdjust ? $"Do you want to expand the grid selection to {requiredSeconds:0.0} s, or {quickest}?" : $"Do you want to expand the grid selection to {requiredSeconds:0.0} s?";
            _sweepCard!.ShowTimeDialog("Not enough time",
                $"The selected time is {selectedSeconds:0.0} s, but these settings need at least {requiredSeconds:0.0} s.\n\n{expandPart}",
                canExpand: true, canAdjust: canAdjust);
            return;
        }
        // The block reason picks the wording. An exact match of the valve-conflict message means a
        // clash with assigned valves. Otherwise, "past the end of the song" in any letter case
        // means the end of the song, and any other reason gets a general phrase.
        var reason = eval.ExpandBlockedReason ?? "";
        var why = reason == "This effect can't be created because it uses valves\nthat are already in use."
            ? "would cross over into valves that are already assigned to another effect"
            : reason.Contains("past the end of the song", StringComparison.OrdinalIgnoreCase) ? "would run past the end of the song" : "cannot be made that long here";
        var offer = canAdjust ? "Do you want to " + quickest + "?" : "The settings cannot be made quick enough to fit here.";
        _sweepCard!.ShowTimeDialog("Does not fit here",
            $"The selected time is {selectedSeconds:0.0} s, but these settings need at least {requiredSeconds:0.0} s, which {why}.\n\n{offer}",
            canExpand: false, canAdjust: canAdjust);
    }

    private void ExpandSweepSelection()
    {
        // This acts only when the dialog offered expanding and the stored fix holds an end column.
        if (_sweepCard?.TimeDialogHasExpand != true || _sweepTimeFix?.ExpandToEndCol is not { } end) return;
        var range = _sweepCardRange;
        // The flag is reset in finally, so it drops even if the selection change throws.
        _sweepCardExtending = true;
        try
        {
            // The edited clone's end is moved too, so the next evaluation prices the widened
            // range.
            if (_sweepCardEditing is not null) _sweepCardEditing.EndCol = end;
            _grid.SelectSweepRange(range.Start, end);
        }
        finally { _sweepCardExtending = false; }
        // After re-evaluating, an edit of an existing block is applied at once; a new effect is
        // left pending on the card.
        EvaluateSweepsCard();
        ApplyResolvedSweepEdit();
    }

    // Only edits of an existing block are applied here.
    private void ApplyResolvedSweepEdit()
    {
        // New effects return here without change and wait for the user to apply them.
        if (_sweepCardEditing is null) return;
        ApplySweepsCard();
    }

    // Replaces the settings with the quickest ones that fit and grows the selection to what they need.
    private void AdjustSweepSettings()
    {
        // Nothing happens unless the stored fix carries a speed fit.
        if (_sweepCard is null || _sweepTimeFix?.Fit is not { } fit) return;
        var settings = _sweepCard.Settings;
        // The fit changes one field, chosen by effect: the style if the fit names one, the domino
        // fall time and optional pause, the formation speed, or otherwise the leg length.
        if (fit.Style is { } style) settings.Style = style;
        else if (settings.Effect == SweepEffect.Cascade) { settings.DominoFallTenths = fit.LegTenths; if (fit.PauseTenths is { } pause) settings.PauseTenths = pause; }
        else if (settings.Effect == SweepEffect.Formation) settings.FormationSpeedTenths = fit.LegTenths;
        else settings.LegTenths = fit.LegTenths;
        // The card is reloaded so its controls show the faster settings before the evaluation
        // runs.
        _sweepCard.Load(settings, SpanText(_sweepCardRange), editing: _sweepCardEditing is not null);
        if (fit.RequiredCells is { } required)
        {
            var range = _sweepCardRange;
            // The end column is inclusive. Starting at column 40 with 25 required cells gives an
            // end of 64, which is 2.5 s.
            var end = range.Start + required - 1;
            _sweepCardExtending = true;
            try
            {
                if (_sweepCardEditing is not null) _sweepCardEditing.EndCol = end;
                _grid.SelectSweepRange(range.Start, end);
            }
            finally { _sweepCardExtending = false; }
        }
        // This is the same evaluate-then-apply step that ExpandSweepSelection uses.
        EvaluateSweepsCard();
        ApplyResolvedSweepEdit();
    }

    private void CancelSweepTimeDialog()
    {
        if (_sweepCard is null) return;
        StopSweepPreview();
        // A card opened from a grid edit is closed entirely instead of being reset.
        if (_sweepFromGridEdit)
        {
            CloseSweepsCard();
            return;
        }
        // An edit is restored from the clone's own settings.
        if (_sweepCardEditing is not null)
            _sweepCard.Load(SettingsFromBlock(_sweepCardEditing), SpanText(_sweepCardRange), editing: true);
        else
        {
            // A new effect is unchosen, so the evaluation that follows clears the result and the
            // pending block.
            _sweepCard.Settings.EffectChosen = false;
            _sweepCard.Load(_sweepCard.Settings, SpanText(_sweepCardRange), editing: false);
        }
        EvaluateSweepsCard();
    }
}
