/*
 * Adds one editing-performance sample per Add call to running sums and counts, and to per-level
 * and per-mode tallies of seconds. Summarize turns these into the EditingSummary averages that the
 * usage report copies. Load and Save keep the accumulator on disk as JSON through its public
 * settable properties, and Reset empties it in place. Seconds counts calls to Add, so it matches
 * elapsed time only when Add runs once a second.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.UsageReport;

/// <summary>The day's accumulated editing-performance samples: summed, counted, and seconds per
/// quality level and mode. Persisted with a write-then-rename so the last flush survives a crash.</summary>
public sealed class EditingPerformanceLog
{
    public int Seconds { get; set; }
    public double FpsSum { get; set; }
    public double ParticlesSum { get; set; }
    public double CpuPercentSum { get; set; }
    /// <summary>
    /// CPU and RAM keep their own counts because their readings may be missing; FPS and particles
    /// divide by Seconds instead.
    /// </summary>
    public int CpuSamples { get; set; }
    public double RamUsedGbSum { get; set; }
    public int RamSamples { get; set; }
    public Dictionary<string, int> LevelSeconds { get; set; } = new();
    public Dictionary<string, int> ModeSeconds { get; set; } = new();

    /// <summary>
    /// Derived from Seconds, so it is left out of the saved JSON.
    /// </summary>
    [JsonIgnore] public bool HasData => Seconds > 0;

    public void Add(double fps, int particles, string level, string mode, double? cpuPercent,
        double? ramUsedGb)
    {
        Seconds++;
        FpsSum += fps;
        ParticlesSum += particles;
        if (cpuPercent is { } cpu)
        {
            CpuPercentSum += cpu;
            CpuSamples++;
        }
        if (ramUsedGb is { } ram)
        {
            RamUsedGbSum += ram;
            RamSamples++;
        }
        // A new level or mode starts at 0 through GetValueOrDefault, so its first sample records
        // 1.
        LevelSeconds[level] = LevelSeconds.GetValueOrDefault(level) + 1;
        ModeSeconds[mode] = ModeSeconds.GetValueOrDefault(mode) + 1;
    }

    public void Reset()
    {
        Seconds = 0;
        CpuPercentSum = RamUsedGbSum = ParticlesSum = FpsSum = 0;
        CpuSamples = RamSamples = 0;
        LevelSeconds.Clear();
        ModeSeconds.Clear();
    }

    public EditingSummary Summarize()
    {
        // With no samples, every field is null, including EditSeconds.
        if (!HasData) return new EditingSummary(null, null, null, null, null, null, null);
        // Rounded half to even: 2505 particles over 2 seconds average 1252.5 and report 1252.
        var avgParticles = AveragePositive(ParticlesSum, Seconds) is { } particles
            ? (int?)Math.Round(particles) : null;
        var avgFps = Math.Round(FpsSum / Seconds, 1);
        return new EditingSummary(
            avgParticles, avgFps,
            MostUsed(ModeSeconds), MostUsed(LevelSeconds),
            CpuSamples > 0 ? Math.Round(CpuPercentSum / CpuSamples, 1) : null,
            RamSamples > 0 ? Math.Round(RamUsedGbSum / RamSamples, 1) : null,
            Seconds);
    }

    private static double? AveragePositive(double sum, int count) =>
        count <= 0 ? null : sum / count;

    // The mode the day was mostly spent at; ties broken by name so the report is deterministic.
    private static string? MostUsed(Dictionary<string, int> seconds) =>
        seconds.Count == 0 ? null : seconds.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).First().Key;

    public static EditingPerformanceLog Load(string path)
    {
        try
        {
            // A missing file, or JSON that deserializes to null, starts an empty log.
            return !File.Exists(path) ? new EditingPerformanceLog()
                : JsonSerializer.Deserialize<EditingPerformanceLog>(File.ReadAllText(path), JsonOptions) ?? new EditingPerformanceLog();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // I/O, access and JSON errors also start an empty log, dropping the stored tally;
            // other exceptions propagate.
            return new EditingPerformanceLog();
        }
    }

    public void Save(string path)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The full JSON lands in the temporary file first, and the overwrite-move then
            // replaces the target, so a crash mid-write leaves the previous file whole.
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
            File.Move(temp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a lost sample beats an editor stall */ }
    }

    /// <summary>
    /// Default naming, so property names are written exactly as declared.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
