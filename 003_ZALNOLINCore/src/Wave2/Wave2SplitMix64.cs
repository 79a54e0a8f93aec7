/*
 * Produces reproducible pseudo-random 64-bit numbers: each generator starts from a seed packed
 * from layer, start column and list id, and advances by one fixed step per draw.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>
/// Deterministic 64-bit SplitMix generator. The seed is layer/start-column/list, so the
/// same block always produces the identical pattern.
/// </summary>
public sealed class Wave2SplitMix64
{
    private ulong _state;

    public Wave2SplitMix64(ulong seed) => _state = seed;

    /// <summary>Layer, start column, and list identify a sequence without globally coupling it.</summary>
    public static ulong Seed(int layer, int startCol, int listId) =>
        ((ulong)layer << 48) ^ ((ulong)startCol << 16) ^ (ulong)listId;

    /// <summary>One 64-bit draw.</summary>
    public ulong Next()
    {
        // The state moves by a fixed odd constant on each call, so the n-th draw depends only on
        // the seed and n.
        _state += 0x9E3779B97F4A7C15UL;
        var z = _state;
        z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        return z ^ (z >> 31);
    }
}
