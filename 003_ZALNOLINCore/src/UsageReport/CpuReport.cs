/*
 * Builds the usage report's machine and editing record. From splits the processor description into
 * a model name and a clock, rounds total RAM, and passes the core count, OS text and build through
 * unchanged. It also copies the day's editing averages from an EditingSummary, and the nullable
 * properties stay null when a reading or an editing day is missing.
 */
using System.Globalization;

namespace ZALNOLIN.Core.UsageReport;

/// <summary>What the daily usage report needed beyond the basics: the CPU's name and clock, and
/// machine context for slowness analysis (RAM, OS, build). Every value is privacy-non-sensitive
/// by nature (no user data, no identifiers).</summary>
public sealed class CpuReport
{
    /// <summary>The processor name without its clock suffix.</summary>
    public string CpuName { get; set; } = "";
    /// <summary>The rated clock; null when the name carried none (rare, old parts).</summary>
    public double? CpuGhz { get; set; }
    public int LogicalCores { get; set; }
    /// <summary>Total physical RAM rounded to 0.1 GB; null where the OS gave no reading.</summary>
    public double? RamTotalGb { get; set; }
    public string OsVersion { get; set; }
    public int? AppBuild { get; set; }
    /// <summary>Over editing time; null when the user never edited that day.</summary>
    public int? AvgParticles { get; set; }
    public string? QualityMode { get; set; }
    public string? QualityLevel { get; set; }
    public double? AvgFps { get; set; }
    /// <summary>Over the same one-second samples as the FPS average.</summary>
    public double? AvgCpuPercent { get; set; }
    public double? AvgRamUsedGb { get; set; }
    /// <summary>Summed one-second samples; sample count, not elapsed wall time.</summary>
    public int? EditSeconds { get; set; }

    // Splits a name like "Intel(R) Core(TM) i9-14900KS @ 6.2GHz" into the model and its clock.
    public static (string Cpu, double? Ghz) SplitProcessor(string description)
    {
        // Only the last " @ " counts, and some text must come before it.
        var text = description.Trim();
        var at = text.LastIndexOf(" @ ", StringComparison.Ordinal);
        // "X @ 3.60 GHz" parses to 3.6; a clock that does not parse under the invariant culture,
        // such as "3,60", or one not above zero, keeps the whole text as the name with no clock.
        if (at > 0 && double.TryParse(text[(at + 3)..].Replace("GHz", "", StringComparison.OrdinalIgnoreCase).Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var ghz) && ghz > 0)
        {
            return (text[..at].Trim(), ghz);
        }
        // A name with no usable suffix comes back trimmed but otherwise unchanged.
        return (text, null);
    }

    public static CpuReport From(string processorDescription, int logicalCores, double? ramTotalGb, string osVersion,
        int? appBuild, EditingSummary editing)
    {
        var (name, ghz) = SplitProcessor(processorDescription);
        // RAM is rounded to one decimal, so 15.94 GB reports as 15.9; the editing fields are
        // copied as they are.
        return new CpuReport
        {
            CpuName = name,
            CpuGhz = ghz,
            LogicalCores = logicalCores,
            RamTotalGb = ramTotalGb is null ? null : Math.Round(ramTotalGb.Value, 1),
            OsVersion = osVersion,
            AppBuild = appBuild,
            AvgParticles = editing.AvgParticles, QualityMode = editing.QualityMode,
            QualityLevel = editing.QualityLevel, AvgFps = editing.AvgFps, AvgCpuPercent = editing.AvgCpuPercent,
            AvgRamUsedGb = editing.AvgRamUsedGb, EditSeconds = editing.EditSeconds,
        };
    }
}
