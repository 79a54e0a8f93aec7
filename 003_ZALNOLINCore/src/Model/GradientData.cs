/*
 * Describes a gradient by start colour, end colour and a count, all three copied by Clone into a
 * new object.
 */
namespace ZALNOLIN.Core.Model;

public sealed class GradientData
{
    public string StartColor { get; set; } = "";
    public string EndColor { get; set; } = "";
    public int Count { get; set; }

    public GradientData Clone()
    {
        return new GradientData
        {
            Count = Count,
            StartColor = StartColor,
            EndColor = EndColor
        };
    }
}
