/*
 * Counts frames into roughly one-second windows, and each completed window drives a counter-based
 * state machine. Consecutive slow windows step Level toward Minimal, consecutive fast windows step
 * it toward High, and a settle countdown ignores the windows right after any change.
 * _windowsSinceStepUp tracks how long the latest step up has held, so a quick fall back doubles
 * the wait before the next one. Update is fed once per frame, and Reset re-seeds every counter.
 */
namespace ZALNOLIN.Core;

/// <summary>
/// Resolves <see cref="SimulatorQualityMode.Auto"/> into a concrete
/// <see cref="SimulatorQuality"/> from the app's measured frame rate: sustained
/// slow frames step the quality down, and a step back up is throttled — with a
/// doubling retry interval — after one proves to break the limit it was
/// reached at.
/// </summary>
/// <remarks>
/// Frame time is wall-clock, so weak hardware earning a quality it can't
/// sustain is handled by the same down/up oscillation as a momentary stall.
/// Fps is averaged over one-second windows so a single slow frame can't
/// trigger a change.
/// </remarks>
public sealed class SimulatorQualityAutoTuner
{
    /// <summary>Windowed fps below this starts/continues stepping down.</summary>
    public double DownFps { get; init; } = 40.0;

    /// <summary>Windowed fps at or above this counts toward an increase.</summary>
    public double UpFps { get; init; } = 55.0;

    /// <summary>Consecutive slow one-second windows needed before one step down.</summary>
    public int WindowsBeforeDown { get; init; } = 2;

    /// <summary>Windows ignored after any quality change, so a transition
    /// frame can't immediately trigger the next step.</summary>
    public int WindowsSettleAfterChange { get; init; } = 2;

    /// <summary>Fast windows required for the first step up.</summary>
    public int InitialUpWaitWindows { get => _initialUpWait; init { _initialUpWait = value; _upWait = value; } }
    int _initialUpWait = 12;

    /// <summary>Cap on the step-up wait, so a hard limit is re-tested occasionally.</summary>
    public int MaxUpWaitWindows { get; init; } = 180;

    /// <summary>A step-up only counts as disproven (doubling the wait) when it
    /// stuck for no more than this many windows — i.e. the machine fell back
    /// soon after reaching the higher quality.</summary>
    public int FailedStepUpWindows { get; init; } = 15;

    /// <summary>
    /// Seconds and frame count accumulated for the window in progress; both return to zero when a
    /// window completes.
    /// </summary>
    double _windowTime;
    int _windowFrames;
    /// <summary>
    /// Streak counters. A slow window clears the fast streak, a fast window clears the slow streak,
    /// and an in-between window clears both.
    /// </summary>
    int _slowWindows;
    int _fastWindows;
    /// <summary>
    /// Windows still to ignore after a change. It starts at zero after construction, so the first
    /// windows are judged right away, unlike after Reset.
    /// </summary>
    int _settleLeft;
    /// <summary>
    /// Fast windows currently required for a step up. It starts at InitialUpWaitWindows and
    /// doubles, capped at MaxUpWaitWindows.
    /// </summary>
    int _upWait;
    /// <summary>
    /// int.MaxValue means no step up is being tracked. A step up sets it to 0, and each adjusted
    /// window then counts it up.
    /// </summary>
    int _windowsSinceStepUp = int.MaxValue;

    public SimulatorQualityAutoTuner(SimulatorQuality start = SimulatorQuality.High)
    {
        Level = start;
        // Object initializers set init properties after the constructor body runs, so a custom
        // InitialUpWaitWindows also sets _upWait from its init accessor.
        _upWait = InitialUpWaitWindows;
    }

    /// <summary>The currently resolved level.</summary>
    public SimulatorQuality Level { get; private set; }

    /// <summary>Last window's measured frame rate (0 until one completes).</summary>
    public double Fps { get; private set; }

    /// <summary>Re-seed at <paramref name="level"/> with a fresh window — used
    /// when re-entering Auto with the previously resolved level as the start.</summary>
    public void Reset(SimulatorQuality level)
    {
        Level = level;
        _windowTime = 0;
        _windowFrames = 0;
        _slowWindows = 0;
        _fastWindows = 0;
        _settleLeft = WindowsSettleAfterChange;
        _upWait = InitialUpWaitWindows;
        _windowsSinceStepUp = int.MaxValue;
    }

    /// <summary>Feed one real-time frame's delta. <paramref name="adjust"/> false
    /// only refreshes the reported fps (while a literal mode is pinned, so an
    /// Auto resume starts with a fresh window).</summary>
    public SimulatorQuality Update(double dt, bool adjust = true)
    {
        // A zero, negative or over-0.25 s delta is dropped entirely: it is neither counted as a
        // frame nor added to the time.
        if (dt <= 0 || dt > 0.25) return Level; // skip hitches — long frames are not a performance signal
        _windowTime += dt;
        _windowFrames++;
        // A window closes on the first frame that brings the accumulated time to 1 s or more, so
        // Fps is frames over actual elapsed time. For example, 45 frames totalling 1.02 s give
        // about 44.1 fps.
        if (_windowTime < 1) return Level;

        Fps = _windowFrames / _windowTime;
        _windowTime = 0;
        _windowFrames = 0;

        // With adjust false, the window still completes and Fps updates, but no counter or level
        // changes.
        if (!adjust) return Level;

        // Saturating count: it stays at int.MaxValue while no step up is tracked.
        if (_windowsSinceStepUp < int.MaxValue) _windowsSinceStepUp++;

        if (_settleLeft > 0)
        {
            _settleLeft--;
            return Level;
        }

        if (Fps < DownFps)
        {
            _fastWindows = 0;
            // Level++ moves toward Minimal, so higher enum values mean lower quality. With the
            // defaults, two consecutive windows under 40 fps drop one level, then two settle
            // windows pass before counting resumes.
            if (++_slowWindows >= WindowsBeforeDown && Level < SimulatorQuality.Minimal)
            {
                // A step-up this recently failing backs the next one off.
                if (_windowsSinceStepUp <= FailedStepUpWindows)
                    _upWait = Math.Min(_upWait * 2, MaxUpWaitWindows);
                // For example, falling back within 15 windows of a step up doubles the wait from
                // 12 to 24, then 48, and so on, never above 180.
                Level++;
                _slowWindows = 0;
                _settleLeft = WindowsSettleAfterChange;
                _windowsSinceStepUp = int.MaxValue;
            }
        }
        else if (Fps >= UpFps)
        {
            _slowWindows = 0;
            // The possibly doubled _upWait sets the bar. With the defaults, the first step up
            // needs 12 consecutive windows at 55 fps or more, and 24 after one failed step up.
            if (++_fastWindows >= _upWait && Level > SimulatorQuality.High)
            {
                Level--;
                _fastWindows = 0;
                _settleLeft = WindowsSettleAfterChange;
                // Starting the survival count at 0 lets a fall back within FailedStepUpWindows
                // windows count as a failed step up.
                _windowsSinceStepUp = 0;
            }
        }
        else
        {
            // A window between DownFps and UpFps breaks both streaks.
            _slowWindows = 0;
            _fastWindows = 0;
        }
        return Level;
    }
}
