/*
 * Decodes a Formation block's variant number into one of its families (tilt, ripple, bloom, pop or
 * single) and supplies each family's valve sets, display names and step model. The step models
 * give each jet the step numbers at which it is hit within one repeating cycle (RippleHits,
 * PulseStep, PopHits, MirroredPopHits). WetWindows then turns those hits into timed wet intervals,
 * repeating the cycle from a start time until an end time and merging overlaps. Variants are
 * turned into RippleDirection and TiltPulsate values by offsets and casts, so the enum orders must
 * stay aligned with the variant numbers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Formation's effect block: tilt (0-2), ripple (3-8), bloom (9-16, 19, 20), pop (17, 18, 22, 23)
/// and single (21) variants, with their valve sets and step models.
/// </summary>
public static class SweepFormation
{
    /// <summary>Highest formation variant this app writes.</summary>
    public const int MaxVariant = 23;

    /// <summary>Only the centre valve.</summary>
    public const int Single = 21;

    /// <summary>The closing bloom formation.</summary>
    public const int Anthesis = 19;

    /// <summary>Same shape, repeating.</summary>
    public const int AnthesisLoop = 20;

    /// <summary>Steps in one Anthesis cycle.</summary>
    public const int AnthesisCycleSteps = 11;

    /// <summary>
    /// Bloom variants run 9 to 16, with Anthesis and its loop at 19 and 20; the range checks in
    /// IsBloom, BloomChases and BloomHolds depend on this order.
    /// </summary>
    public const int BloomOn = 9;

    /// <summary>The ring chase only.</summary>
    public const int BloomRight = 10;
    public const int BloomLeft = 11;
    public const int BloomFromCenter = 12;
    /// <summary>
    /// Ping Pong sits between the plain chases 10 to 12 and the held chases 14 to 16, so
    /// BloomVariantOf maps it, and On, directly instead of by offset.
    /// </summary>
    public const int BloomPingPong = 13;
    /// <summary>The chase, then held open.</summary>
    public const int BloomRightHold = 14;
    public const int BloomLeftHold = 15;
    public const int BloomFromCenterHold = 16;

    /// <summary>
    /// Tilt offsets that TiltPosition adds to or subtracts from centre position 7, so tilted jets
    /// land between positions 3 and 11.
    /// </summary>
    public const int MinTilt = -4;
    public const int MaxTilt = 4;

    /// <summary>Fastest speed, in tenths of a second.</summary>
    public const int MinSpeedTenths = 2;

    /// <summary>Fastest ripple speed, in tenths of a second.</summary>
    public const int MinRippleSpeedTenths = 2;
    /// <summary>
    /// Upper bound for IsValidSpeed, giving formation speeds from 0.2 to 2.0 s.
    /// </summary>
    public const int MaxSpeedTenths = 20;

    /// <summary>The default the dialog writes: 1.0 s, represented as tenths.</summary>
    public const int DefaultSpeedTenths = 10;

    /// <summary>Steps a hit stays wet.</summary>
    public const int WetSteps = 1;

    /// <summary>Alternate pop.</summary>
    public const int PopAlternateVariant = 17;

    /// <summary>Random pop.</summary>
    public const int PopRandomVariant = 18;

    /// <summary>Highest variant of the first pop pair.</summary>
    public const int PopLastVariant = 18;

    /// <summary>Pop Length, whole seconds.</summary>
    public const int MinPopLength = 1;
    public const int MaxPopLength = 5;
    public const int DefaultPopLength = 1;

    /// <summary>Number of valves popped at once.</summary>
    public const int MinPop = 1;
    public const int MaxPop = 10;
    public const int DefaultPop = 10;

    /// <summary>Pop patterns.</summary>
    public const int PopAlternate = 0;
    /// <summary>
    /// Pattern codes 0 to 3 differ from the variants 17, 18, 22 and 23 that store them;
    /// PopPatternOf and PopVariantOf convert between the two, and an unknown value falls back to
    /// Random in both directions.
    /// </summary>
    public const int PopRandom = 1;

    /// <summary>Seed of the random pop order.</summary>
    private const uint PopSeed = 123_456_789;

    /// <summary>Center Out: valves open from the centre outwards.</summary>
    public const int PopCenterOutVariant = 22;

    /// <summary>Sides In: valves open from the outside in.</summary>
    public const int PopSidesInVariant = 23;

    public const int PopCenterOut = 2;
    public const int PopSidesIn = 3;

    /// <summary>The centre valve of the 1..21 order.</summary>
    public const int PopCenterValve = 11;

    /// <summary>Pop Width, 1 through 5: jets per segment.</summary>
    public const int MinPopWidth = 1;
    /// <summary>
    /// MirroredPopHits clamps any width into this range instead of rejecting it.
    /// </summary>
    public const int MaxPopWidth = 5;
    public const int DefaultPopWidth = 1;

    /// <summary>
    /// Bloom valves 7 to 15 sit at AnthesisRing distances 0 to 4 from valve 11, giving five rings;
    /// AnthesisRemoveStep places ring 4 at step 6 and ring 0 at step 10, inside the 11-step cycle.
    /// </summary>
    public const int AnthesisRings = 5;

    /// <summary>Steps from one extreme to the other.</summary>
    public const int PulseSteps = 11;

    public static bool IsSingle(int variant) => variant == Single;

    /// <summary>The centre jet — the only jet this formation lights.</summary>
    public static ValveSet SingleValves => ValveSet.FromValves(11);

    /// <summary>
    /// Both Anthesis variants share the ring model, but only 19 holds, per BloomHolds.
    /// </summary>
    public static bool IsAnthesis(int variant) => variant is Anthesis or AnthesisLoop;

    /// <summary>Step at which a ring is removed from Anthesis.</summary>
    public static int AnthesisRemoveStep(int ring) => 6 + (4 - ring);

    /// <summary>
    /// Tilt variants 0 to 2 are also the TiltPulsate values that PulsateOf and VariantOf convert.
    /// </summary>
    public static bool IsTilt(int variant) => variant is >= 0 and <= 2;

    /// <summary>
    /// Ripple variants 3 to 8 are RippleDirection values offset by 3, as DirectionOf and VariantOf
    /// compute.
    /// </summary>
    public static bool IsRipple(int variant) => variant is >= 3 and <= 8;

    /// <summary>
    /// Pop variants are 17, 18, 22 and 23; the 19 to 21 between them belong to Anthesis, its loop
    /// and Single.
    /// </summary>
    public static bool IsPopIt(int variant) =>
        variant is >= PopAlternateVariant and <= PopLastVariant
            or PopCenterOutVariant or PopSidesInVariant;

    /// <summary>The pop pattern of a variant — Alternate, Random, Center Out or Sides In.</summary>
    public static int PopPatternOf(int variant) => variant switch
    {
        PopAlternateVariant => PopAlternate,
        PopCenterOutVariant => PopCenterOut,
        PopSidesInVariant => PopSidesIn,
        _ => PopRandom,
    };

    /// <summary>The variant written for a pattern.</summary>
    public static int PopVariantOf(int pattern) => pattern switch
    {
        PopAlternate => PopAlternateVariant,
        PopCenterOut => PopCenterOutVariant,
        PopSidesIn => PopSidesInVariant,
        _ => PopRandomVariant,
    };

    /// <summary>Display name of a pop variant's pattern.</summary>
    public static string PopPatternName(int variant) => PopPatternOf(variant) switch
    {
        PopAlternate => "Alternate",
        PopCenterOut => "Center Out",
        PopSidesIn => "Sides In",
        _ => "Random",
    };

    /// <summary>Whether the pattern repeats (Alternate and Random).</summary>
    public static bool PopLoops(int pattern) => pattern is PopAlternate or PopRandom;

    /// <summary>
    /// Each valve's hit step for Center Out / Sides In, from its distance to the centre (or to the
    /// sides), divided by the width, and the number of steps the pattern takes.
    /// </summary>
    public static (List<List<int>> Valves, int Length) MirroredPopHits(int pattern, IReadOnlyList<int> valves, int width = SweepFormation.MinPopWidth)
    {
        // Widths outside 1 to 5 are clamped instead of rejected.
        width = Math.Clamp(width, SweepFormation.MinPopWidth, SweepFormation.MaxPopWidth);
        // Center Out orders valves by distance from valve 11; Sides In uses 10 minus that
        // distance, so valves 1 and 21 (distance 10) come first.
        var hits = valves.Select(v => pattern == PopCenterOut ? Math.Abs(v - 11) : 10 - Math.Abs(v - 11)).ToList();
        // Steps are shifted so that the earliest of the given valves hits at step 0; an empty list
        // uses 0 and reports a one-step length.
        var first = hits.Count == 0 ? 0 : hits.Min();
        // Distances are divided by the width so neighbouring bands share a step: Center Out over
        // valves 9 to 13 with width 2 turns distances 2,1,0,1,2 into steps 1,0,0,0,1, with a
        // length of 2/2+1 = 2.
        return (hits.Select(k => new List<int> { (k - first) / width }).ToList(),
            hits.Count == 0 ? 1 : (hits.Max() - first) / width + 1);
    }

    /// <summary>
    /// Each jet's hit steps and the step the cycle repeats at. Alternate swaps every other jet;
    /// Random shuffles the jets once per round, over one more round than the cover needs.
    /// </summary>
    public static (List<List<int>> Hits, int Length) PopHits(int pattern, int count, int groupKey, int coverSteps)
    {
        var hits = new List<List<int>>();
        if (pattern == PopAlternate)
        {
            // Even-indexed jets hit at step 0 and odd ones at step 1, in a 2-step cycle whatever
            // the count.
            for (var k = 0; k < count; k++) hits.Add(new List<int> { k % 2 });
            return (hits, 2);
        }

        // Random covers coverSteps with one extra round: 25 cover steps over 10 jets gives
        // ceil(2.5)+1 = 4 rounds, or 40 steps.
        var rounds = Math.Max(1, (int)Math.Ceiling(coverSteps / (double)count) + 1);
        // The seed mixes in groupKey, so each group gets its own order and the same key reproduces
        // the same order every time.
        uint state = PopSeed + (uint)(groupKey * 40503);
        for (var k = 0; k < count; k++) hits.Add(new List<int>());
        for (var round = 0; round < rounds; round++)
        {
            // Each round starts from the identity order 0..count-1 and shuffles it Fisher–Yates
            // style, from the last index down.
            var perm = Enumerable.Range(0, count).ToArray();
            for (var i = count - 1; i > 0; i--)
            {
                // A linear congruential step; unchecked lets the multiply and add wrap modulo 2^32
                // even in a checked build.
                state = unchecked(state * 1664525 + 1013904223);
                // Uses the state's upper 16 bits, reduced modulo i+1, so j falls in 0..i.
                var j = (int)((state >> 16) % (uint)(i + 1));
                (perm[i], perm[j]) = (perm[j], perm[i]);
            }
            // Jet k fires once in each round at its shuffled offset, so every round hits every jet
            // exactly once; with 10 jets, round 1 covers steps 10 to 19.
            for (var k = 0; k < count; k++) hits[k].Add(round * count + perm[k]);
        }
        return (hits, rounds * count);
    }

    public static bool IsBloom(int variant) =>
        variant is >= BloomOn and <= BloomFromCenterHold or Anthesis or AnthesisLoop;

    /// <summary>
    /// Distance from valve 11 in either direction, so valves 10 and 12 share ring 1.
    /// </summary>
    public static int AnthesisRing(int valve) => Math.Abs(valve - 11);

    /// <summary>
    /// Every variant from Right to From Center Hold chases, Ping Pong included; On and the Anthesis
    /// pair do not.
    /// </summary>
    public static bool BloomChases(int variant) => variant is >= BloomRight and <= BloomFromCenterHold;

    /// <summary>
    /// Holding covers the three held chases and Anthesis; Anthesis Loop does not hold.
    /// </summary>
    public static bool BloomHolds(int variant) =>
        variant is >= BloomRightHold and <= BloomFromCenterHold or Anthesis;

    /// <summary>
    /// Variant from a movement (0 On, 1 Right, 2 Left, 3 From Center, 4 Ping Pong, 5 Anthesis)
    /// plus the Hold flag.
    /// </summary>
    public static int BloomVariantOf(int movement, bool hold) => movement switch
    {
        0 => BloomOn,
        4 => BloomPingPong,
        5 => hold ? Anthesis : AnthesisLoop,
        _ => (hold ? BloomRightHold : BloomRight) + movement - 1,
    };

    /// <summary>
    /// Inverse of BloomVariantOf: movements 1 to 3 come from both the plain and the held variants,
    /// and any variant not listed, From Center or otherwise, reads as 3.
    /// </summary>
    public static int BloomMovementOf(int variant) => variant switch
    {
        BloomOn => 0,
        BloomPingPong => 4,
        Anthesis or AnthesisLoop => 5,
        BloomRight or BloomRightHold => 1,
        BloomLeft or BloomLeftHold => 2,
        _ => 3,
    };

    /// <summary>The valves Bloom lights: 7 through 15.</summary>
    public static ValveSet BloomValves => ValveSet.FromValves(Enumerable.Range(7, 9));

    /// <summary>A valve's position along the bloom's chase.</summary>
    public static int BloomPosition(int valve) => valve - 4;

    /// <summary>
    /// Only Left, From Center and Ping Pong get their own ripple direction; On, Right and Anthesis
    /// all use Right.
    /// </summary>
    public static RippleDirection BloomDirection(int variant) => BloomMovementOf(variant) switch
    {
        2 => RippleDirection.Left,
        3 => RippleDirection.CenterOut,
        4 => RippleDirection.PingPong,
        _ => RippleDirection.Right,
    };

    public static string BloomMovementName(int variant) => BloomMovementOf(variant) switch
    {
        1 => "Right",
        2 => "Left",
        3 => "From Center",
        4 => "Ping Pong",
        5 => "Anthesis",
        _ => "On",
    };

    /// <summary>Speed must lie between the minimum and maximum tenths.</summary>
    public static bool IsValidSpeed(int variant, int tenths) => tenths >= MinSpeedTenths && tenths <= MaxSpeedTenths;

    /// <summary>
    /// Any variant other than 1 and 2 reads as no pulse, ripple and bloom variants included.
    /// </summary>
    public static TiltPulsate PulsateOf(int variant) => variant switch
    {
        1 => TiltPulsate.In,
        2 => TiltPulsate.Out,
        _ => TiltPulsate.None,
    };

    public static int VariantOf(TiltPulsate pulsate) => (int)pulsate;

    /// <summary>
    /// The variant minus 3 is cast to RippleDirection, so variant 3 gives the enum's value 0.
    /// </summary>
    public static RippleDirection DirectionOf(int variant) => (RippleDirection)(variant - 3);

    public static int VariantOf(RippleDirection direction) => 3 + (int)direction;

    /// <summary>The water groups a tilt can move.</summary>
    public static ValveSet TiltValves(TiltGroup group) => group switch
    {
        TiltGroup.A => SweepLayout.GroupValves(SweepGroup.GroupA),
        TiltGroup.B => SweepLayout.GroupValves(SweepGroup.GroupB),
        TiltGroup.Even => SweepLayout.GroupValves(SweepGroup.Even),
        TiltGroup.Odd => SweepLayout.GroupValves(SweepGroup.Odd),
        _ => ValveSet.Empty,
    };

    public static TiltGroup TiltGroupOf(ValveSet valves)
    {
        // Groups are tried in A, B, Even, Odd order, so if two groups hold the same valves the
        // earlier one is returned; any other set gives Custom.
        foreach (var group in new[] { TiltGroup.A, TiltGroup.B, TiltGroup.Even, TiltGroup.Odd })
            if (valves == TiltValves(group)) return group;
        return TiltGroup.Custom;
    }

    public static ValveSet RippleValves(RippleSpacing spacing) => spacing switch
    {
        RippleSpacing.Even => SweepLayout.GroupValves(SweepGroup.Even),
        RippleSpacing.Odd => SweepLayout.GroupValves(SweepGroup.Odd),
        _ => ValveSet.All,
    };

    public static RippleSpacing SpacingOf(ValveSet valves)
    {
        // All is tried first, then Even and Odd; any other set gives Custom.
        foreach (var spacing in new[] { RippleSpacing.All, RippleSpacing.Even, RippleSpacing.Odd })
            if (valves == RippleValves(spacing)) return spacing;
        return RippleSpacing.Custom;
    }

    /// <summary>
    /// Where a water jet stands under a tilt, by which side of centre it is on — valve <c>11</c>
    /// holds at centre. Position 7 is centre.
    /// </summary>
    public static int TiltPosition(int valve, int tilt)
    {
        // Jets left of centre move by +tilt and jets right of it by -tilt, mirroring each other:
        // tilt 2 puts valve 5 at position 9 and valve 15 at position 5.
        if (valve < 11) return 7 + tilt;
        if (valve > 11) return 7 - tilt;
        // Valve 11 stays at centre whatever the tilt.
        return 7;
    }

    /// <summary>A jet's step in a pulse, from its distance to the nearer end.</summary>
    public static int PulseStep(int valve, TiltPulsate pulsate)
    {
        // Distance from the nearer end, 1 or 21.
        var ring = Math.Min(valve - 1, 21 - valve);
        // In hits the ends first (valves 1 and 21 at step 0, valve 11 at step 10); any other
        // pulsate value takes PulseSteps - 1 - ring, so valve 11 goes first.
        return pulsate == TiltPulsate.In ? ring : PulseSteps - 1 - ring;
    }

    /// <summary>Steps one full cycle takes in this direction, and each jet's hit points in it.</summary>
    public static IReadOnlyList<int> RippleHits(RippleDirection direction, int index, int count, out int cycleSteps)
    {
        // With 5 jets half is 3; with 4 jets it is 2.
        var half = (count + 1) / 2;                       // jets per side, the centre jet included
        // Index is the jet's place in the selected list, not its valve number, so rings count from
        // the ends of that list.
        var ring = Math.Min(index, count - 1 - index);    // distance from the nearer end
        switch (direction)
        {
            case RippleDirection.Left:
                cycleSteps = count;
                // Left runs the same front backwards, from the last index down to index 0.
                return new[] { count - 1 - index };
            case RippleDirection.Right:
                cycleSteps = count;
                return new[] { index };
            case RippleDirection.CenterIn:
                // Center In hits the ends first: with 5 jets the steps are the rings 0,1,2,1,0, in
                // a 3-step cycle.
                cycleSteps = half;
                return new[] { ring };
            case RippleDirection.CenterOut:
                cycleSteps = half;
                // Center Out reverses the rings, so with 5 jets the centre jet hits at step 0 and
                // the ends at step 2.
                return new[] { half - 1 - ring };
            case RippleDirection.BothWays:
                cycleSteps = count;
                // Two fronts start from the ends and cross: with 5 jets, index 1 hits at steps 1
                // and 3, and the middle jet, its own mirror, hits once at step 2.
                return index == count - 1 - index ? new[] { index } : new[] { Math.Min(index, count - 1 - index), Math.Max(index, count - 1 - index) };
            default:
                // Out to the end and back: 2*(count-1) steps; end jets are hit once per cycle.
                if (count < 2) { cycleSteps = 1; return new[] { 0 }; }
                cycleSteps = 2 * count - 2;
                // With 4 jets the cycle is 6 steps: index 1 hits at 1 and 5, index 2 at 2 and 4,
                // and the end jets at 0 and 3.
                return index == 0 || index == count - 1 ? new[] { index } : new[] { index, 2 * count - 2 - index };
        }
    }

    /// <summary>
    /// Merges overlapping wet windows across the whole phase span into a sorted list.
    /// A hit occupies <paramref name="wetSteps"/> steps.
    /// </summary>
    public static List<(double Start, double Stop)> WetWindows(IReadOnlyList<int> hits, int cycleSteps, double stepSeconds, double start, double end, double wetSteps = WetSteps)
    {
        var raw = new List<(double, double)>();
        // Cycles repeat while a cycle's start is before end; a hit at or after end is skipped, and
        // a window running past end is cut at end.
        for (var cycle = 0; start + cycle * cycleSteps * stepSeconds < end; cycle++)
            foreach (var hit in hits)
            {
                // Example: start 0, cycleSteps 4, stepSeconds 0.5 and hit 3 open in cycle 1 at
                // (4+3)*0.5 = 3.5 s and, with one wet step, shut at 4.0 s.
                var open = start + (cycle * cycleSteps + hit) * stepSeconds;
                var shut = open + wetSteps * stepSeconds;
                if (open >= end) continue;
                raw.Add((open, Math.Min(shut, end)));
            }

        // Sorting by opening time lets one pass merge; windows that touch or overlap within 1e-9
        // join, so hits one step apart form one continuous window, and no hits give an empty list.
        raw.Sort((x, y) => x.Item1.CompareTo(y.Item1));
        var merged = new List<(double, double)>();
        foreach (var (open, shut) in raw)
            if (merged.Count > 0 && open <= merged[^1].Item2 + 1e-9)
                merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, shut));
            else
                merged.Add((open, shut));
        return merged;
    }

    /// <summary>
    /// Any direction not listed, PingPong included, reads as Ping Pong.
    /// </summary>
    public static string DirectionName(RippleDirection direction) => direction switch
    {
        RippleDirection.Left => "Left",
        RippleDirection.Right => "Right",
        RippleDirection.CenterIn => "Center In",
        RippleDirection.CenterOut => "Center Out",
        RippleDirection.BothWays => "Both Ways",
        _ => "Ping Pong",
    };

    /// <summary>0 is Middle, positive tilts are In, negative tilts Out.</summary>
    public static string TiltText(int tilt) => tilt switch
    {
        0 => "Middle",
        > 0 => $"In {tilt}",
        _ => $"Out {-tilt}",
    };
}
