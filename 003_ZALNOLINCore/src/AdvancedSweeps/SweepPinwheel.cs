/*
 * Names pinwheel variants and ranks a valve's position inside its module for the spin order. Only
 * SpinLeft sweeps left; PingPong and any other value sweep right.
 */
namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Pinwheel variants and timing. A module's valves sit at positions 0, 1, 2.
/// </summary>
public static class SweepPinwheel
{
    public const int DefaultSpacing = 3;
    public const int MinLegTenths = 10; // one second
    public const int SpinRight = 0;
    public const int SpinLeft = 1;
    public const int PingPong = 2;

    public static bool IsPingPong(int variant) => variant == SweepPinwheel.PingPong;

    public static bool SweepsRight(int variant) => variant != SweepPinwheel.SpinLeft;

    /// <summary>Position of a valve within its module, 0-2, mirrored when spinning left.</summary>
    public static int Rank(int valve, int variant)
    {
        // Valve 8 sits at position 1; spinning left swaps positions 0 and 2, while 1 stays put.
        int position = (valve - 1) % SweepLayout.ValvesPerModule;
        return SweepsRight(variant) ? position : SweepLayout.ValvesPerModule - 1 - position;
    }

    /// <summary>Seconds between two valves' starts.</summary>
    public static double StaggerSeconds(double legSeconds, int spacing) => legSeconds * spacing / 12.0;

    /// <summary>
    /// Any value other than 0 or 1 reads as Ping Pong.
    /// </summary>
    public static string DirectionName(int variant) => variant switch
    {
        SpinRight => "Spin Right",
        SpinLeft => "Spin Left",
        _ => "Ping Pong",
    };
}
