/*
 * Packs Wave 2.0 blocks into address-and-value tokens on addresses 190-197, and replays such
 * tokens back into blocks. Wave2Ctl holds the addresses and the arithmetic for each packed value.
 * Wave2CtlEncoder emits a block's setting tokens, then its target and effect, plus a layer release
 * at its release cell. Wave2CtlDecoder walks the tokens in order, keeping the latest setting
 * values and building a block each time an effect token arrives. The decoder depends on token
 * order, so the encoder's order within a cell is what lets blocks round-trip. Address 99 clears
 * all decoder state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.Core.Wave2;

/// <summary>The Wave 2.0 control addresses and how their values are packed.</summary>
public static class Wave2Ctl
{
    /// <summary>190: module mask + 128 * build, or 768 + range start + 1 for a range.</summary>
    public const int Target = 190;
    /// <summary>191: <c>Size</c> + 16 * <c>Style</c> for travelling effects; <c>Size</c> + 16 * <c>(int)Direction</c> + 64 * <c>(int)Repeat</c> for a Skip.</summary>
    public const int Shape = 191;
    /// <summary>192: value * 0.1 seconds.</summary>
    public const int Speed = 192;
    /// <summary>193: value cells, travelling and Skip effects only.</summary>
    public const int Time = 193;
    /// <summary>194: effect + 16 * layer + 64 * protection.</summary>
    public const int Effect = 194;
    /// <summary>195: the layer after it is released (1-3), or 0 for all three.</summary>
    public const int End = 195;
    /// <summary>196: value * 0.1 seconds.</summary>
    public const int Pop = 196;
    /// <summary>197: width + 32 * amount.</summary>
    public const int Range = 197;

    /// <summary>197's high bits: how the range is split between the modules it covers.</summary>
    public const int RangeBuild = 6;

    /// <summary>099: the control bus's ALL clear. <see cref="Wave2CtlDecoder"/>
    /// releases every layer across it and forgets what was being aimed.</summary>
    public const int LegacyReset = 99;

    /// <summary>
    /// Addresses 198 and 199 pass this test but match no case in the decoder's switch, so they are
    /// read and dropped.
    /// </summary>
    public static bool IsWave2Address(int address) => address is >= Target and <= 199;

    /// <summary>
    /// Example: module mask 5 with build 2 gives 5 + 256 = 261, and the decoder splits it as 261 %
    /// 128 and 261 / 128. The mask has to stay below 128 for that split to work.
    /// </summary>
    public static int EncodeTarget(int moduleMask, Wave2Build build) => moduleMask + 128 * (int)build;

    /// <summary>
    /// The range form starts at 768, which is 6 * 128, so dividing by 128 gives RangeBuild and the
    /// decoder reads it as a range. The start is stored plus one: start 5 encodes as 774, and 774 %
    /// 128 - 1 decodes back to 5.
    /// </summary>
    public static int EncodeTarget(Wave2Block block) =>
        block.IsRange ? 768 + block.RangeStart + 1 : EncodeTarget(block.ModuleMask, block.Build);

    public static int EncodeRange(Wave2Block block)
    {
        // Odd maps to 1 and Even to 2. Every other build becomes 0, which the decoder reads back
        // as Group.
        var amount = block.Build switch
        {
            Wave2Build.Odd => 1,
            Wave2Build.Even => 2,
            _ => 0,
        };
        // Example: width 3 with Even gives 3 + 64 = 67, and the decoder reads 67 % 32 = 3 and 67 /
        // 32 = 2. Widths must stay below 32 to round-trip.
        return block.RangeWidth + 32 * amount;
    }

    /// <summary>
    /// Example Skip: size 3, direction 1 and repeat 2 give 3 + 16 + 128 = 147, which the decoder
    /// splits as 147 % 16 = 3, 147 / 16 % 4 = 1 and 147 / 64 % 4 = 2. The travelling test runs
    /// first, so an effect that counts as both takes the travelling form.
    /// </summary>
    public static int EncodeShape(Wave2Block block) => block.Effect switch
    {
        _ when Wave2EffectTraits.IsTraveling(block.Effect) => block.Size + 16 * (int)block.Style,
        _ when Wave2EffectTraits.IsSkip(block.Effect) => block.Size + 16 * (int)block.Direction + 64 * (int)block.Repeat,
        _ => block.Size,
    };

    /// <summary>
    /// Example: effect 5 on layer 2 with protection 1 gives 5 + 32 + 64 = 101.
    /// </summary>
    public static int EncodeEffect(Wave2Effect effect, int layer, Wave2Protection protection) =>
        (int)effect + 16 * layer + 64 * (int)protection;

    public static bool TryDecodeEffect(int data, out Wave2Effect effect, out int layer, out Wave2Protection protection)
    {
        effect = default;
        layer = 0;
        protection = Wave2Protection.Overwrite;
        // Only values 0-127 are accepted, so protection can only come out as 0 or 1.
        if (data is < 0 or > 127) return false;

        var effectCode = data % 16;
        layer = data / 16 % 4;
        protection = (Wave2Protection)(data / 64);
        // Layer 0 and effect codes the traits do not define are rejected. For 101, the effect is
        // 101 % 16 = 5, the layer is 101 / 16 % 4 = 2 and protection is 1.
        if (!Wave2EffectTraits.IsDefined(effectCode) || layer is < 1 or > 3) return false;

        effect = (Wave2Effect)effectCode;
        return true;
    }
}

/// Turns blocks into the control bytes the controller executes, and back (T012, T023).
public static class Wave2CtlEncoder
{
    /// <summary>The tokens to fire in a block's start cell, in the order the controller
    /// expects: what to build it from, what it looks like, how it behaves, how the
    /// finish was anchored, what it is aimed at, then what it does. The effect goes last,
    /// so hardware worded this way carries every effect. A static effect (Random) carries
    /// no shape; only a continuous effect carries a speed; an effect with no duration
    /// (Fireworks, Bubble Pop) carries no time. A continuous effect carries no time either.
    /// </summary>
    public static IReadOnlyList<CtlToken> StartTokens(Wave2Block block)
    {
        // An invalid block throws here instead of emitting tokens, while Wave2Editing.Upsert
        // returns the first error as a refusal.
        var errors = block.Validate();
        if (errors.Count > 0)
            throw new InvalidOperationException("Wave 2.0 block is not valid: " + string.Join(" ", errors));

        var tokens = new List<CtlToken>();
        // The decoder only remembers time, shape, speed, pop and range and builds nothing until
        // the effect token, so all of them must come before it.
        if (Wave2EffectTraits.IsTraveling(block.Effect) || Wave2EffectTraits.IsSkip(block.Effect))
            tokens.Add(new CtlToken(Wave2Ctl.Time, block.Cells));
        if (!Wave2EffectTraits.IsStatic(block.Effect))
            tokens.Add(new CtlToken(Wave2Ctl.Shape, Wave2Ctl.EncodeShape(block)));
        if (Wave2EffectTraits.IsContinuous(block.Effect))
            tokens.Add(new CtlToken(Wave2Ctl.Speed, block.SpeedTenths));
        if (Wave2EffectTraits.CarriesPopIt(block.Effect))
            tokens.Add(new CtlToken(Wave2Ctl.Pop, block.PopTenths));
        // Range must come before Target, because the decoder takes width and build from the last
        // 197 value at the moment it sees a range-form 190.
        if (block.IsRange)
            tokens.Add(new CtlToken(Wave2Ctl.Range, Wave2Ctl.EncodeRange(block)));

        tokens.Add(new CtlToken(Wave2Ctl.Target, Wave2Ctl.EncodeTarget(block)));
        // In the decoder, this token creates the block and releases whatever was running on the
        // same layer.
        tokens.Add(new CtlToken(Wave2Ctl.Effect, Wave2Ctl.EncodeEffect(block.Effect, block.Layer, block.Protection)));
        return tokens;
    }

    /// <summary>195 releases exactly the layer the block claimed it with.</summary>
    public static CtlToken EndToken(Wave2Block block) => new(Wave2Ctl.End, block.Layer);

    /// <summary>Every token in the song's Wave 2.0 blocks, bucketed by grid cell with its
    /// end tokens first. Within a cell one layer's block finishing and another one starting
    /// have to be able to happen in either order, and `195` has no effect when nothing is
    /// running, so ending the block that just finished is always acting on its own.</summary>
    public static SortedDictionary<int, List<CtlToken>> Encode(IEnumerable<Wave2Block> blocks)
    {
        var starts = new SortedDictionary<int, List<CtlToken>>();
        var ends = new SortedDictionary<int, List<CtlToken>>();
        // Sorting by start and then layer fixes the token order inside a cell, so the same blocks
        // encode the same way whatever order the list is in.
        foreach (var block in blocks.OrderBy(b => b.StartCol).ThenBy(b => b.Layer))
        {
            Add(starts, block.StartCol, StartTokens(block));
            // Release tokens go in their own map, keyed by ReleaseCol, so they can be merged ahead
            // of the starts.
            Add(ends, block.ReleaseCol, new[] { EndToken(block) });
        }

        var buckets = new SortedDictionary<int, List<CtlToken>>();
        // Ends are merged first, so in a cell where one block is released and another starts on
        // the same layer, the old block's 195 cannot undo the new block's 194.
        foreach (var (cell, tokens) in ends) Add(buckets, cell, tokens);
        foreach (var (cell, tokens) in starts) Add(buckets, cell, tokens);
        return buckets;
    }

    private static void Add(SortedDictionary<int, List<CtlToken>> map, int col, IEnumerable<CtlToken> tokens)
    {
        // Creates the cell's list on first use; later calls append in arrival order.
        if (!map.TryGetValue(col, out var list)) map[col] = list = new();
        list.AddRange(tokens);
    }
}

/// <summary>The controller's side of the encoding: reads the addresses back into blocks
/// by replaying them, so a correction can be judged by what the controller will do.</summary>
public static class Wave2CtlDecoder
{
    /// <summary>
    /// Blocks for every run of a Wave 2.0 address, ordered the way the controller fires
    /// them. Address 99 stops every running effect and forgets what was being aimed;
    /// every other address outside the Wave 2.0 range passes through untouched.
    /// </summary>
    public static List<Wave2Block> Decode(IEnumerable<(int Col, CtlToken Token)> tokens, int totalCols)
    {
        var result = new List<Wave2Block>();
        // Indexed by layer 1-3; slot 0 is never used. It holds the block each layer is running, so
        // a later release or effect can trim it.
        var running = new Wave2Block?[4];

        // Trims the running block to end one cell before the release, but only if it would
        // otherwise reach that cell. A timed block that already finished keeps its end. Example: a
        // block starting at 10 with EndCol 99, released at 20, ends at 19.
        void Release(int layer, int col)
        {
            var block = running[layer];
            if (block == null) return;
            if (block.EndCol >= col) block.EndCol = col - 1;
            running[layer] = null;
        }

        // These keep the latest value seen for each setting address. They carry over to every
        // later effect token until a new value arrives or address 99 clears them.
        int module = 0;
        var build = Wave2Build.Module;
        int size = 0, speed = 0, tval = 0, pop = 0, range = 0, rangeStart = 0, rangeWidth = 0;

        foreach (var (col, token) in tokens)
        {
            // The control bus's ALL clear stops every layer and forgets what was
            // being aimed: nothing carries across it.
            if (token.Address == Wave2Ctl.LegacyReset)
            {
                for (var layer = 1; layer <= 3; layer++) Release(layer, col);
                module = 0;
                build = Wave2Build.Module;
                size = speed = tval = pop = range = rangeStart = rangeWidth = 0;
                continue;
            }

            if (!Wave2Ctl.IsWave2Address(token.Address)) continue;

            switch (token.Address)
            {
                case Wave2Ctl.Target:
                    // Range form, where the value divided by 128 is 6: the mask becomes 127, and
                    // width and build come from the last 197 value. For example, 774 after a range
                    // value of 67 gives start 5, width 3, Even.
                    if (token.Data / 128 == Wave2Ctl.RangeBuild)
                    {
                        module = 127;
                        rangeStart = token.Data % 128 - 1;
                        rangeWidth = range % 32;
                        build = (range / 32) switch { 1 => Wave2Build.Odd, 2 => Wave2Build.Even, _ => Wave2Build.Group };
                    }
                    else
                    {
                        // Module form: 261 gives mask 5 and build 2. It also clears any range left
                        // over from an earlier target.
                        module = token.Data % 128;
                        build = (Wave2Build)(token.Data / 128);
                        rangeStart = rangeWidth = 0;
                    }
                    break;
                case Wave2Ctl.Range: range = token.Data; break;
                case Wave2Ctl.Shape: size = token.Data; break;
                case Wave2Ctl.Speed: speed = token.Data; break;
                case Wave2Ctl.Time: tval = token.Data; break;
                case Wave2Ctl.Pop: pop = token.Data; break;
                case Wave2Ctl.End:
                    // 195-000 releases every layer; 1-3 releases that layer alone.
                    if (token.Data == 0)
                    {
                        for (var endLayer = 1; endLayer <= 3; endLayer++) Release(endLayer, col);
                        break;
                    }
                    if (token.Data <= 3) Release(token.Data, col);
                    break;
                case Wave2Ctl.Effect:
                    // An undecodable value is dropped; no block is built and no state changes.
                    if (!Wave2Ctl.TryDecodeEffect(token.Data, out var effect, out var layer, out var protection)) break;
                    // Starting an effect on a layer ends that layer's running block at the
                    // previous cell.
                    Release(layer, col);
                    // EndCol defaults to the song's last column; only a time value, a release or a
                    // later block on the layer shortens it.
                    var block = new Wave2Block
                    {
                        Layer = layer, StartCol = col, EndCol = totalCols - 1,
                        Effect = effect, ModuleMask = module, Build = build, Protection = protection,
                        RangeStart = rangeStart, RangeWidth = rangeWidth,
                    };
                    if (Wave2EffectTraits.CarriesPopIt(effect)) block.PopTenths = pop;
                    if (Wave2EffectTraits.IsTraveling(effect))
                    {
                        block.Size = size % 16;
                        block.Style = (Wave2Style)(size / 16 % 4);
                        // Fills to the end by default: the next block on the layer ends
                        // it, and a release 195 clears whatever is still running.
                        if (tval > 0) block.EndCol = col + tval - 1;
                    }
                    else if (Wave2EffectTraits.IsSkip(effect))
                    {
                        // Shape is Size + 16*Direction + 64*Repeat (T024).
                        block.Size = size % 16;
                        block.Direction = (Wave2Direction)(size / 16 % 4);
                        block.Repeat = (Wave2Repeat)(size / 64 % 4);
                        // Example: a Skip at column 10 with time 4 ends at 13. A time of 0 leaves
                        // it running to the song's end.
                        if (tval > 0) block.EndCol = col + tval - 1;
                    }
                    else if (Wave2EffectTraits.IsContinuous(effect))
                    {
                        block.Size = size % 16;
                        // A continuous block's end comes only from a release or from a later block
                        // on its layer.
                        block.SpeedTenths = speed;
                    }
                    else if (Wave2EffectTraits.IsFirework(effect))
                    {
                        block.Size = size % 16;
                    }
                    result.Add(block);
                    // Recorded as running so the next release or effect on this layer can trim it;
                    // result keeps blocks in firing order.
                    running[layer] = block;
                    break;
            }
        }
        return result;
    }
}
