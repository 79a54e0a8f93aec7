/*
 * Turns validated sweep blocks into the CTL tokens written at each block's start and end columns
 * and gathers them into a map keyed by column. StartTokens builds the start column's TIME, params,
 * speed or pause tokens, then one target-effect pair per valve set. EndTokens emits a target-END
 * pair per valve set, or nothing for effects that do not return home. Both refuse invalid blocks
 * through Validate. Encode places every block's tokens, ordered by start column then Id, and puts
 * each column's end tokens ahead of its start tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Writes sweep blocks as CTL tokens at columns.
/// </summary>
public static class AdvancedSweepsCtlEncoder
{
    /// <summary>
    /// The start-column tokens of a block in address order.
    /// </summary>
    public static IReadOnlyList<CtlToken> StartTokens(
        AdvancedSweepBlock block)
    {
        // An invalid block throws InvalidOperationException listing Validate's issues, so no
        // partial token list is returned.
        RequireValid(block);
        var tokens = new List<CtlToken>();
        // TIME takes the block's Cells count as its tenths, so 30 cells write 423-030.
        if (SweepEffectTraits.UsesTime(block.Effect))
        {
            tokens.Add(AdvancedSweepsCtl.TimeToken(block.Cells));
        }
        if (block.Effect == SweepEffect.Formation)
        {
            // A pop-it formation carries its arms in the width field and Pop in the position
            // field, with no draw-on.
            if (SweepFormation.IsPopIt(block.Variant))
            {
                tokens.Add(AdvancedSweepsCtl.ParamsToken(
                    (SweepWidth)block.Arms, block.Pop, 0));
            }
            else if (SweepFormation.IsTilt(block.Variant) ||
                block.DrawOn != 0)
            {
                // Tilt formations write 4 + Tilt as the position, so Tilt 2 writes position 6. A
                // non-tilt formation with a draw-on gets position 0, and one with neither gets no
                // params token.
                tokens.Add(AdvancedSweepsCtl.ParamsToken(SweepWidth.Off,
                    SweepFormation.IsTilt(block.Variant)
                        ? 4 + block.Tilt : 0,
                    block.DrawOn));
            }
        }
        else if (block.Effect == SweepEffect.Fan)
        {
            // FAN fills width and position from the arms and cutoff that SweepFan derives from the
            // block, not from Width and Position.
            tokens.Add(AdvancedSweepsCtl.ParamsToken(
                (SweepWidth)SweepFan.EffectiveArms(block),
                SweepFan.EffectiveCutoff(block), block.DrawOn));
        }
        else if (block.Effect == SweepEffect.Cascade)
        {
            // CASCADE stores its sweep time in half-second steps in the position field, so
            // LegTenths 20 gives position 4.
            tokens.Add(AdvancedSweepsCtl.ParamsToken(SweepWidth.Off,
                block.LegTenths / 5, block.DrawOn));
        }
        else if (block.Effect
            is SweepEffect.TravelingSine or SweepEffect.Pinwheel)
        {
            // TRAVELING SINE and PINWHEEL put Spacing where other effects put Position.
            tokens.Add(AdvancedSweepsCtl.ParamsToken(
                block.Width, block.Spacing, block.DrawOn));
        }
        else if (block.Effect is SweepEffect.Domino or
            SweepEffect.Spotlight)
        {
            // Width and position are not used by DOMINO and SPOTLIGHT.
            tokens.Add(AdvancedSweepsCtl.ParamsToken(SweepWidth.Off, 0, 0));
        }
        else if (SweepEffectTraits.UsesWidth(block.Effect) ||
            SweepEffectTraits.UsesPosition(block.Effect) ||
            block.DrawOn != 0)
        {
            // The remaining effects write params only when they use width or position or have a
            // draw-on.
            tokens.Add(AdvancedSweepsCtl.ParamsToken(
                block.Width, block.Position, block.DrawOn));
        }
        // FORMATION is checked first because its 424 range differs; leg-time and pause effects
        // also share 424, and at most one 424 token is written.
        if (block.Effect == SweepEffect.Formation)
        {
            tokens.Add(AdvancedSweepsCtl.FormationSpeedToken(
                block.LegTenths));
        }
        else if (SweepEffectTraits.UsesLegTime(block.Effect))
        {
            tokens.Add(AdvancedSweepsCtl.SpeedToken(block.LegTenths));
        }
        else if (SweepEffectTraits.UsesPause(block.Effect))
        {
            tokens.Add(AdvancedSweepsCtl.PauseToken(block.PauseTenths));
        }
        // Every valve set gets its own 420 target followed by the 421 effect, so two targets add
        // four tokens after the parameter tokens.
        foreach (SweepTarget target in block.Targets)
        {
            tokens.Add(AdvancedSweepsCtl.TargetToken(target));
            tokens.Add(AdvancedSweepsCtl.EffectToken(
                block.Effect, block.Variant));
        }
        return tokens;
    }

    /// <summary>
    /// The end-column tokens of a block in address order: each valve
    /// followed by <see cref="AdvancedSweepsCtl.End"/>, or none for an
    /// effect that does not return home.
    /// </summary>
    public static IReadOnlyList<CtlToken> EndTokens(
        AdvancedSweepBlock block)
    {
        RequireValid(block);
        var tokens = new List<CtlToken>();
        // Effects that do not return home get no end tokens, and Encode then adds nothing at their
        // end column.
        if (!SweepEffectTraits.ReturnsHome(block.Effect))
        {
            return tokens;
        }
        foreach (SweepTarget target in block.Targets)
        {
            tokens.Add(AdvancedSweepsCtl.TargetToken(target));
            tokens.Add(AdvancedSweepsCtl.EndToken(true));
        }
        return tokens;
    }

    /// <summary>
    /// Encodes blocks into tokens at their columns: starts at their start
    /// columns, ends at their end columns.
    /// </summary>
    public static SortedDictionary<int, List<CtlToken>> Encode(
        IEnumerable<AdvancedSweepBlock> blocks)
    {
        // byCol gathers only end tokens; starts are kept apart so they can be merged in after the
        // ends.
        var byCol = new SortedDictionary<int, List<CtlToken>>();
        var starts = new SortedDictionary<int, List<CtlToken>>();
        // Sorting by StartCol then Id fixes the order of tokens from blocks that share a column,
        // whatever the input order.
        foreach (AdvancedSweepBlock block in blocks
            .OrderBy(b => b.StartCol).ThenBy(b => b.Id))
        {
            IReadOnlyList<CtlToken> start = StartTokens(block);
            IReadOnlyList<CtlToken> end = EndTokens(block);
            Add(starts, block.StartCol, start);
            if (end.Count > 0)
            {
                Add(byCol, block.EndMomentCol, end);
            }
        }
        // At a shared column, the ends come before the starts.
        var ordered = new SortedDictionary<int, List<CtlToken>>();
        // Ends are added first, so in each column's list they precede that column's starts; a
        // column with only starts or only ends keeps just those.
        foreach (var (col, tokens) in byCol)
        {
            Add(ordered, col, tokens);
        }
        foreach (var (col, tokens) in starts)
        {
            Add(ordered, col, tokens);
        }
        return ordered;
    }

    private static void Add(SortedDictionary<int, List<CtlToken>> map,
        int col, IEnumerable<CtlToken> tokens)
    {
        // Creates the column's list on first use and appends to it after that, so several blocks
        // at one column share one list in insertion order.
        if (!map.TryGetValue(col, out List<CtlToken>? list))
        {
            map[col] = list = [];
        }
        list.AddRange(tokens);
    }

    private static void RequireValid(AdvancedSweepBlock block)
    {
        // All issues are joined with spaces into one exception message.
        IReadOnlyList<string> issues = block.Validate();
        if (issues.Count > 0)
        {
            throw new InvalidOperationException(
                $"Cannot encode this {block.Effect} block: " +
                $"{string.Join(" ", issues)}");
        }
    }
}
