namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// One Advanced Sweeps command at a column.
/// </summary>
public abstract record SweepCommand(int Col);

/// <summary>
/// Marks the sweep's start and states its effect, variation, width,
/// position, draw-on, time and sweep time.
/// </summary>
public sealed record StartCommand(int Col, ValveSet Valves,
    SweepEffect Effect, int Variant, SweepWidth Width, int Position,
    int DrawOn, int TimeTenths, int LegTenths) : SweepCommand(Col);

/// <summary>
/// Ends the effect — END (return home) or STOP (where it stands).
/// </summary>
public sealed record EndCommand(int Col, ValveSet Valves, bool ReturnHome)
    : SweepCommand(Col);

/// <summary>
/// A stop at a column.
/// </summary>
public sealed record StopCommand(int Col) : SweepCommand(Col);
