/*
 * The daily usage report as MainWindow builds it: per-second samples go into an
 * EditingPerformanceLog that is saved and loaded back, CpuReportSchedule says when a report is due,
 * and CpuReport.From joins the machine readings, the OS line from WindowsDescription and the day's
 * editing summary.
 */
using Xunit;
using ZALNOLIN.Core.UsageReport;

namespace ZALNOLIN.Core.Tests;

public sealed class UsageReportTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("zalnolin-usage-").FullName;
    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void A_day_of_samples_becomes_the_due_report_and_resets_after_sending()
    {
        var path = Path.Combine(_dir, "perf", "editing.json");
        var log = new EditingPerformanceLog();
        log.Add(60, 2000, "High", "Auto", 20, 7.95);
        log.Add(50, 3001, "High", "Auto", null, null);
        log.Add(40, 1000, "Low", "Manual", 40, 8.05);
        log.Save(path);

        var now = new DateTime(2026, 12, 25, 9, 0, 0);
        Assert.True(CpuReportSchedule.IsDue("", now, null, 3537));
        var os = WindowsDescription.Format("Windows 10 Pro", "23H2", 22631, 4317);
        var report = CpuReport.From("Intel(R) Core(TM) i7-9700 CPU @ 3.00GHz", 8, 15.94, os, 3537,
            EditingPerformanceLog.Load(path).Summarize());

        Assert.Equal("Intel(R) Core(TM) i7-9700 CPU", report.CpuName);
        Assert.Equal(3.0, report.CpuGhz);
        Assert.Equal(15.9, report.RamTotalGb);
        Assert.Equal("Windows 11 Pro 23H2 (build 22631.4317)", report.OsVersion);
        Assert.Equal((2000, 50.0, "Auto", "High"), (report.AvgParticles, report.AvgFps, report.QualityMode, report.QualityLevel));
        Assert.Equal((30.0, 8.0, 3), (report.AvgCpuPercent, report.AvgRamUsedGb, report.EditSeconds));

        var sent = CpuReportSchedule.Today(now);
        Assert.False(CpuReportSchedule.IsDue(sent, now.AddHours(14), 3537, 3537));
        Assert.True(CpuReportSchedule.IsDue(sent, now.AddHours(14), 3536, 3537));
        Assert.True(CpuReportSchedule.IsDue(sent, now.AddDays(1), 3537, 3537));
        log.Reset();
        log.Save(path);
        Assert.Null(CpuReport.From("x", 1, null, os, 3537, EditingPerformanceLog.Load(path).Summarize()).EditSeconds);
    }

    [Fact]
    public void Odd_readings_keep_names_and_a_broken_log_starts_empty()
    {
        Assert.Equal(("AMD Ryzen 7 5800X 8-Core Processor", null), CpuReport.SplitProcessor(" AMD Ryzen 7 5800X 8-Core Processor "));
        Assert.Equal(("X @ 3,60GHz", null), CpuReport.SplitProcessor("X @ 3,60GHz"));
        Assert.Equal("Windows 10 Home (build 19045)", WindowsDescription.Format("Windows 10 Home", null, 19045, null));
        Assert.Equal("Windows", WindowsDescription.Format(null, null, 0, null));
        // On Linux there is no product name, and the kernel's third number reads as a Windows 10 build
        // (a third number of 0 reads as no build, checked above).
        var v = Environment.OSVersion.Version;
        if (OperatingSystem.IsLinux() && v.Build > 0)
            Assert.Equal($"Windows 10 (build {v.Build})", WindowsDescription.Format(null, null, v.Build, null));

        var path = Path.Combine(_dir, "broken.json");
        File.WriteAllText(path, "{ not json");
        Assert.False(EditingPerformanceLog.Load(path).HasData);
    }
}
