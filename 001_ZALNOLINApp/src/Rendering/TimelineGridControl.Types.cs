/*
 * Declares the private enum types that the partial grid control works with, and two small record
 * structs. The enums cover move and resize drags, range modes, sweep drags and wave drags. Each
 * enum starts with None. SparkleStep pairs a column span with a list of lit cells, and BounceStep
 * pairs a module name with a hex colour string.
 */
using System.Collections.Generic;
using System.Windows;

namespace ZALNOLIN.App.Rendering;

/// <summary>The Water/Lighting rows + the block grid.</summary>
public sealed partial class TimelineGridControl : FrameworkElement
{
    /// <summary>
    /// Includes separate left and right resize members for each block family, plus a move member
    /// for waves and notes.
    /// </summary>
    private enum MoveDragKind
    {
        None,
        Water,
        Lighting,
        WaveMove,
        WaveResizeRight,
        WaveResizeLeft,
        LightingEffectsResizeRight,
        LightingEffectsResizeLeft,
        ChaseResizeRight,
        ChaseResizeLeft,
        GradientResizeRight,
        GradientResizeLeft,
        FadeResizeRight,
        FadeResizeLeft,
        NoteMove,
    }

    private enum RangeMode
    {
        None,
        Copy,
        Export,
        Paste,
        Idea,
    }

    private enum SweepDragKind
    {
        None,
        Move,
        ResizeLeft,
        ResizeRight,
    }

    private enum Wave2DragKind
    {
        None,
        Move,
        ResizeLeft,
        ResizeRight,
    }
}

/// <summary>A column span and the cells lit across it.</summary>
public readonly record struct SparkleStep(int StartCol, int EndCol, IReadOnlyList<(string R, string C)> Lit);

/// <summary>A module and the hex colour it shows.</summary>
public readonly record struct BounceStep(string Module, string Hex);
