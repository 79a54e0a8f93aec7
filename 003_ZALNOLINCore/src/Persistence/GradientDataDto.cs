/*
 * A gradient as a count with start and end color strings.
 */
namespace ZALNOLIN.Core.Persistence;

internal sealed class GradientDataDto
{
    public int Count { get; set; }

    public string? StartColor { get; set; }

    public string? EndColor { get; set; }
}
