/*
 * Write-protection choice for a wave step; the default value 0 is Overwrite.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>The panel's Write Protection line — whether a step overwrites wave modules
/// already holding the same effect (Overwrite, the default) or retains them (Retain).</summary>
public enum Wave2Protection
{
    Overwrite = 0,
    Retain = 1,
}
