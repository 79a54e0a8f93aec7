/*
 * Holds a double Time and a Type string that defaults to "green".
 */
namespace ZALNOLIN.Core.Model;

public sealed class Marker
{
    public double Time { get; set; }
    public string Type { get; set; } = "green";
}
