/*
 * Holds one coach note's text, column, step span and flags, and derives its subject from Scope.
 */
namespace ZALNOLIN.Core.Model;

public sealed class CoachNote
{
    public string Text { get; set; } = "";
    public int Scope { get; set; } = 3;
    public int Col { get; set; }
    public int First { get; set; }
    public int Last { get; set; }
    public bool Highlighted { get; set; }
    public bool DarkColors { get; set; }
    public bool ShortWater { get; set; }
    public bool StopMotion { get; set; }
    /// <summary>
    /// Scope 0 and the default 3 count as both water and lights, 1 as water only, 2 as lights only,
    /// and any other value as neither.
    /// </summary>
    public bool AboutWater => Scope is 0 or 1 or 3;
    public bool AboutLights => Scope is 0 or 2 or 3;
}
