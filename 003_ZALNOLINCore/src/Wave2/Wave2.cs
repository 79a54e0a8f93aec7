/*
 * Repeat mode and per-command stop state for wave steps. Both start at 0, so their defaults are
 * FillTime and On.
 */
using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.Wave2;

/// <summary>The panel's Repeat dropdown — how many walks the step writes.</summary>
public enum Wave2Repeat
{
    /// <summary>Repeats until the time window ends.</summary>
    FillTime = 0,
    /// <summary>The forward walk alone.</summary>
    Once = 1,
    /// <summary>Repeated passes.</summary>
    Loop = 2,
}

/// <summary>One wave command's Stop state: On walks the lights on, Off walks them off,
/// Leave leaves them.</summary>
public enum Wave2OpKind
{
    On = 0,
    Off = 1,
    Leave = 2,
}
