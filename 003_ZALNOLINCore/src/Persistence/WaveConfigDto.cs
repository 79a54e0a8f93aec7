/*
 * Wave setup for a cell: two optional actions, a timer and a start column.
 */
namespace ZALNOLIN.Core.Persistence;

using System.Collections.Generic;

internal sealed class WaveConfigDto
{
    public WaveActionDto? Action1 { get; set; }

    public WaveActionDto? Action2 { get; set; }

    public double Timer { get; set; }

    public int StartCol { get; set; }
}

internal sealed class WaveActionDto
{
    /// <summary>
    /// Each action holds an individual integer list, a group string and direction, action and
    /// pulsate values.
    /// </summary>
    public List<int>? Individual { get; set; }

    public string? Group { get; set; }

    public string? Direction { get; set; }

    public string? Action { get; set; }

    /// <summary>
    /// Pulsate is non-nullable, so a missing value loads as 0.
    /// </summary>
    public double Pulsate { get; set; }
}
