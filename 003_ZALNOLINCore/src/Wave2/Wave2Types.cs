/*
 * Stores each valve's on/off transitions in time order, as Wave2Compositor.Compose builds them,
 * and answers a valve's state at any microsecond. StateAt relies on that order: it walks the list
 * and stops at the first transition after the time asked about.
 */
namespace ZALNOLIN.Core.Wave2;

/// <summary>A transition on one valve: its new state from <see cref="Microseconds"/> on.</summary>
public readonly record struct Wave2Transition(long Microseconds, bool On);

/// <summary>Every valve's transitions.</summary>
public sealed class Wave2Timeline
{
    private readonly List<Wave2Transition>[] _valves;

    internal Wave2Timeline(List<Wave2Transition>[] valves) => _valves = valves;

    public IReadOnlyList<Wave2Transition> Transitions(int valve) => _valves[valve];

    /// <summary>The valve's state at a point in the show: that of the last transition at or
    /// before it, <see langword="false"/> before the first one.</summary>
    public bool StateAt(int valve, long microseconds)
    {
        bool state = false;
        foreach (Wave2Transition transition in _valves[valve])
        {
            // A transition exactly at the asked time counts.
            if (transition.Microseconds > microseconds) break;
            state = transition.On;
        }

        return state;
    }

    /// <summary>No valve has any transition.</summary>
    public bool IsEmpty => _valves.All(valve => valve.Count == 0);
}
