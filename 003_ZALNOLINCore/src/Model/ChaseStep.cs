/*
 * Describes one chase step, with Action defaulting to "Add" and Target to an empty string; Clone
 * copies all four fields.
 */
namespace ZALNOLIN.Core.Model;

public sealed class ChaseStep
{
    public string Action { get; set; } = "Add";
    public string Target { get; set; } = "";
    public int Level { get; set; }
    public bool WithPrevious { get; set; }

    public ChaseStep Clone()
    {
        return new ChaseStep
        {
            Action = Action,
            Target = Target,
            Level = Level,
            WithPrevious = WithPrevious
        };
    }
}
