/*
 * Settable data holders describing a Lighting Effects block and a three-color Peacock gradient
 * section, with no behavior of their own.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>A Lighting Effects block specification.</summary>
public sealed class FxSpec
{
    /// <summary>
    /// The list properties are get-only but start empty, so callers fill them in place rather than
    /// replacing them.
    /// </summary>
    public List<string> Glints { get; } = [];
    public List<string> Colors { get; } = [];
    public FxEffect Effect { get; set; }
    public FxFill Fill { get; set; }
    public FxDirection Direction { get; set; }
    public int Modules { get; set; }
    /// <summary>Casting mode.</summary>
    public SparkleCastMode Mode { get; set; }
    public string? Background { get; set; }
}

/// <summary>A Peacock Gradient section (start/middle/end color).</summary>
public sealed class GradientSpec
{
    public string? Start { get; set; }
    public string? Middle { get; set; }
    public string? End { get; set; }
}
