/*
 * Immutable positional records holding the planner's output, each positioned by column: water
 * levels, tile colours, wave module placements, sweeps and FX blocks.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// One water cue, identified by row name and column; RingSides matches rows by exact string and
/// copies only Level into new events.
/// </summary>
public sealed record WaterEvent(string Row, int Col, int Level);

/// <summary>One tile's colour: FromHex when set crossfades there over FadeCols columns
/// from the colour solved backwards at Col (the chase trick), then holds.</summary>
public sealed record LightEvent(
    string Row, int Col, string Hex, int FadeCols = 0, string FromHex = null);

/// <summary>A clicked Wave 2 module squatting on the pool: its clicks come first, the
/// clear of the ring and its frozen tail after.</summary>
public sealed record WavePlacement(int Col, WaveConfig Config);

/// <summary>One advanced sweep: its bar starts as the beat does and moves from Col
/// (the bar's left column) by Speed each beat - any integer, a whole row's chase
/// included.</summary>
public sealed record SweepEvent(int Col, int Speed, string Direction, string Distance);

/// <summary>Launch FX the colors pass triggers over columns FirstCol..LastCol: a thread
/// of lighting layered over a firework stretch.</summary>
public sealed record FxBlock(int FirstCol, int LastCol, LightingEffectsConfig Config);
