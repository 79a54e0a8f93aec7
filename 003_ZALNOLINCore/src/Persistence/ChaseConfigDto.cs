/*
 * A chase is a list of steps plus one StepSeconds value for the whole list.
 */
namespace ZALNOLIN.Core.Persistence;

using System.Collections.Generic;

internal sealed class ChaseConfigDto
{
    public List<ChaseStepDto>? Steps { get; set; }

    public double StepSeconds { get; set; }
}

/// <summary>
/// Each step has action and target strings, an integer level and a WithPrevious flag.
/// </summary>
internal sealed class ChaseStepDto
{
    public string? Action { get; set; }

    public string? Target { get; set; }

    public int Level { get; set; }

    public bool WithPrevious { get; set; }
}
