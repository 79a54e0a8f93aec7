/*
 * Holds one advanced sweep block as plain settable properties for JSON mapping: an Id, integer
 * effect, variant, column, width and position fields, a target list, and optional tuning values.
 */
namespace ZALNOLIN.Core.Persistence;

using System.Collections.Generic;

internal sealed class AdvancedSweepBlockDto
{
    public string? Id { get; set; }

    public int Effect { get; set; }

    public int Variant { get; set; }

    public List<int>? Targets { get; set; }

    public int StartCol { get; set; }

    public int EndCol { get; set; }

    public int Width { get; set; }

    /// <summary>
    /// The nullable ints stay null when their key is absent from the JSON; the non-nullable ones
    /// read back as 0.
    /// </summary>
    public int? LegTenths { get; set; }

    public int? Tempo { get; set; }

    public int Position { get; set; }

    public int DrawOn { get; set; }

    public int? Layer { get; set; }

    public int? Tilt { get; set; }

    public int? PauseTenths { get; set; }

    public int? Arms { get; set; }

    public int? Cutoff { get; set; }

    public int? Spacing { get; set; }

    public int? Pop { get; set; }
}
