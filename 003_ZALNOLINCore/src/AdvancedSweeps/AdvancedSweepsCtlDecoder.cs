/*
 * Turns the control tokens of one channel, fed one cell at a time, into start, end and stop
 * commands for sweep effects. TARGET, PARAMS, TIME and SPEED tokens only update registers that
 * persist across Feed calls, so a value set in an earlier cell still applies later. EFFECT and END
 * tokens read those registers at the moment they arrive. STOP ALL and Reset clear the registers,
 * so a TARGET is needed again before the next effect. Bad tokens add a message to Errors and are
 * skipped, and decoding goes on.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// Stateful per-channel .ctl decoder for the Advanced Sweeps RAM map.
///
/// Malformed sequences are recorded (∫5: say so) but never crash the decode:
/// ∫7 — any undecodable bytes simply don't play.
/// </summary>
public sealed class AdvancedSweepsCtlDecoder
{
    /// <summary>Warnings accumulated during decoding ("Cell N: …").</summary>
    public List<string> Errors { get; } = new();

    /// <summary>
    /// Null until a valid TARGET arrives; EFFECT and END tokens are refused while it is null.
    /// </summary>
    private SweepTarget? _target;
    /// <summary>
    /// Holds the raw PARAMS value and decodes it again only when an EFFECT is built.
    /// </summary>
    private int _paramsData;
    private int _timeTenths;
    private int _legTenths;

    /// <summary>
    /// Feed the tokens of one cell; returns the sweep commands to play at that
    /// instant (each to be played in column order).
    /// </summary>
    public IReadOnlyList<SweepCommand> Feed(int col, IEnumerable<CtlToken> tokens)
    {
        // A cell can yield several commands, listed in the order their tokens appear.
        var commands = new List<SweepCommand>();
        foreach (CtlToken token in tokens)
        {
            // Tokens for any other address are dropped without a message.
            if (!AdvancedSweepsCtl.IsAdvancedSweepsAddress(token.Address))
            {
                continue;
            }

            // Tokens are handled in order, so a TARGET must come before an EFFECT in the same cell
            // to apply to it.
            switch (token.Address)
            {
                case 420: // TARGET
                    // A bad TARGET leaves the previous target in place rather than clearing it.
                    if (SweepTarget.TryDecode(token.Data, out SweepTarget target))
                    {
                        _target = target;
                    }
                    else
                    {
                        Errors.Add($"Cell {col}: {token} is not a valid TARGET.");
                    }

                    break;

                case 422: // PARAMS
                    // Only the validity check matters here; the decoded parts are discarded until
                    // an EFFECT needs them.
                    if (AdvancedSweepsCtl.TryDecodeParams(token.Data, out _, out _, out _))
                    {
                        _paramsData = token.Data;
                    }
                    else
                    {
                        Errors.Add($"Cell {col}: {token} is not a valid PARAMS value.");
                    }

                    break;

                case 423: // TIME
                    // Out-of-range values are refused and the previous TIME is kept; 999 tenths is
                    // 99.9 s, the same cap the editor enforces.
                    if (token.Data is >= 1 and <= 999)
                    {
                        _timeTenths = token.Data;
                    }
                    else
                    {
                        Errors.Add($"Cell {col}: {token} is not a valid TIME (1-999).");
                    }

                    break;

                case 424: // SPEED
                    // A SPEED of 0 is accepted and stored.
                    if (token.Data is >= 0 and <= 99)
                    {
                        _legTenths = token.Data;
                    }
                    else
                    {
                        Errors.Add($"Cell {col}: {token} is not a valid SPEED (0-99 tenths of a second).");
                    }

                    break;

                case 421: // EFFECT
                    if (_target is null)
                    {
                        Errors.Add($"Cell {col}: {token} has no TARGET before it.");
                        // `continue` moves on to the next token, so this EFFECT produces no
                        // command.
                        continue;
                    }

                    if (!AdvancedSweepsCtl.TryDecodeEffect(token.Data, out SweepEffect effect, out int words))
                    {
                        Errors.Add($"Cell {col}: {token} is not a valid EFFECT.");
                        continue;
                    }

                    // Decodes whatever PARAMS value is currently stored, which is the last
                    // accepted one or the value Reset left.
                    AdvancedSweepsCtl.TryDecodeParams(_paramsData, out SweepWidth width, out int order, out int shape);
                    // SPEED is passed only to effects that use a leg time or a pause; for example,
                    // with SPEED 5, an effect using neither gets 0.
                    commands.Add(new StartCommand(col, _target.Value.Valves, effect, words, width, order,
                        shape, _timeTenths,
                        SweepEffectTraits.UsesLegTime(effect) || SweepEffectTraits.UsesPause(effect)
                            ? _legTenths
                            : 0));
                    break;

                case 426: // END
                    if (_target is null)
                    {
                        Errors.Add($"Cell {col}: {token} has no TARGET before it.");
                        continue;
                    }

                    // The flag is true only when the token's data is 0.
                    commands.Add(new EndCommand(col, _target.Value.Valves, token.Data == 0));
                    break;

                case 427: // STOP ALL
                    commands.Add(new StopCommand(col));
                    // Clears the registers after queuing the stop, so a later EFFECT or END in
                    // this same cell reports a missing TARGET.
                    Reset();
                    break;

                default:
                    // Reached by addresses that IsAdvancedSweepsAddress accepts but that have no
                    // case above.
                    Errors.Add($"Cell {col}: {token} is a reserved Advanced Sweeps address.");
                    break;
            }
        }

        return commands;
    }

    /// <summary>Reset the decoder's per-channel registers (start of a song).</summary>
    public void Reset()
    {
        // Also called by STOP ALL, so it restores the same register values a song starts with.
        _target = null;
        _paramsData = 0;
        _timeTenths = 0;
        _legTenths = 0;
    }
}
