/*
 * Top-level store for a show's advanced-sweep blocks, with a version that starts at
 * CurrentVersion.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

public sealed class AdvancedSweepsData
{
    public const int CurrentVersion = 1;
    public int Version { get; set; } = CurrentVersion;
    public List<AdvancedSweepBlock> Blocks { get; set; } = new();
}
