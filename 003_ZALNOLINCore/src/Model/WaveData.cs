/*
 * Holds a wave's two actions and its timer, with Clone methods that copy deeply so an edited copy
 * shares no list or action with the original.
 */
using System.Collections.Generic;

namespace ZALNOLIN.Core.Model;

/// <summary>
/// Wave action: direction/action/pulsate with optional individual spout indices.
/// </summary>
public sealed class WaveAction
{
    public List<int> Individual { get; set; } = new();
    /// <summary>
    /// Starts as "none" rather than null.
    /// </summary>
    public string Direction { get; set; } = "none";
    public string? Group { get; set; }
    public string? Action { get; set; }
    public double Pulsate { get; set; }

    /// <summary>
    /// A new list is built, so changing the clone's spout indices leaves the original untouched.
    /// </summary>
    public WaveAction Clone()
    {
        return new WaveAction
        {
            Individual = new List<int>(Individual),
            Group = Group,
            Direction = Direction,
            Action = Action,
            Pulsate = Pulsate,
        };
    }
}

public sealed class WaveConfig
{
    public WaveAction Action1 { get; set; } = new WaveAction();
    public WaveAction Action2 { get; set; } = new WaveAction();
    public double Timer { get; set; }
    public int StartCol { get; set; }

    /// <summary>
    /// Each action is cloned through WaveAction.Clone, so the Individual lists are copied as well.
    /// </summary>
    public WaveConfig Clone()
    {
        return new WaveConfig
        {
            Action1 = Action1.Clone(),
            Action2 = Action2.Clone(),
            Timer = Timer,
            StartCol = StartCol,
        };
    }
}
