/*
 * Keeps an ordered list of chase steps and a step duration defaulting to 1.0; Clone copies every
 * step, not just the list.
 */
namespace ZALNOLIN.Core.Model;

public sealed class ChaseConfig
{
    public List<ChaseStep> Steps { get; set; } = [];
    public double StepSeconds { get; set; } = 1.0;

    public ChaseConfig Clone()
    {
        return new ChaseConfig
        {
            Steps = Steps.Select(s => s.Clone()).ToList(),
            StepSeconds = StepSeconds
        };
    }
}
