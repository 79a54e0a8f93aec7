/* Machine facts for the CPU usage report and the CPU panel: processor name, Windows version, memory and this process's CPU share. */
using System.Diagnostics;
using Microsoft.Win32;

namespace ZALNOLIN.App.Diagnostics;

internal static class SystemStats
{
    /// <summary>The processor's marketing name, e.g. "Intel(R) Core(TM) i7-9700 CPU @ 3.00GHz".</summary>
    public static string ProcessorDescription =>
        Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")
            ?.GetValue("ProcessorNameString") as string ?? "";

    /// <summary>The Windows edition, version and build as the usage report writes them (Core WindowsDescription).</summary>
    public static string WindowsDescription
    {
        get
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            return Core.UsageReport.WindowsDescription.Format(key?.GetValue("ProductName") as string,
                key?.GetValue("DisplayVersion") as string, Environment.OSVersion.Version.Build, key?.GetValue("UBR") as int?);
        }
    }

    /// <summary>Memory in use and installed memory, in GB; null when the runtime reports none.</summary>
    public static (double UsedGb, double TotalGb)? SampleMemory()
    {
        var info = GC.GetGCMemoryInfo();
        if (info.TotalAvailableMemoryBytes <= 0) return null;
        const double gb = 1024d * 1024 * 1024;
        return (info.MemoryLoadBytes / gb, info.TotalAvailableMemoryBytes / gb);
    }

    private static (DateTime At, TimeSpan Cpu)? _lastCpuSample;

    /// <summary>This process's share of all cores since the previous call, in percent; null on the first call.</summary>
    public static double? SampleProcessCpuPercent()
    {
        using var process = Process.GetCurrentProcess();
        var last = _lastCpuSample;
        var now = (At: DateTime.UtcNow, Cpu: process.TotalProcessorTime);
        _lastCpuSample = now;
        // Processor time over elapsed time on all cores: one busy core of four reads 25 %.
        return last is { } l ? (now.Cpu - l.Cpu) / ((now.At - l.At) * Environment.ProcessorCount) * 100 : null;
    }
}
