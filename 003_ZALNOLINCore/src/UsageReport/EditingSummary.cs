using System.Text.Json;

namespace ZALNOLIN.Core.UsageReport;

/// <summary>
/// Aggregated FPS / quality / particle stats over the whole editing session.
/// Never carries a scene or project name.
/// </summary>
public sealed record EditingSummary(
    int? AvgParticles,
    double? AvgFps,
    string? QualityMode,
    string? QualityLevel,
    double? AvgCpuPercent,
    double? AvgRamUsedGb,
    int? EditSeconds);
