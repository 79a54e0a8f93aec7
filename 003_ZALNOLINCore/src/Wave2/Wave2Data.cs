/*
 * Pairs the saved block list with a format Version, which is 1 for new data.
 */
namespace ZALNOLIN.Core.Wave2;

public sealed class Wave2Data
{
    public const int CurrentVersion = 1;

    public int Version { get; set; } = CurrentVersion;
    public List<Wave2Block> Blocks { get; set; } = [];
}
