/*
 * Defines the Advanced Sweeps address constants, plus checked encoders and decoders that pack
 * effect, parameter, time and speed values into three-digit CTL tokens and read them back.
 * CtlToken pairs an address with its data and round-trips the AAA-DDD text form. The static
 * helpers check each argument and throw ArgumentOutOfRangeException before building a token, while
 * the TryDecode methods return false instead of throwing. The effect and params encodings are
 * positional packings, and their decoders reverse them with modulo and division.
 */
using System;

namespace ZALNOLIN.Core.AdvancedSweeps;

/// <summary>
/// One CTL token: an address and its data (<c>AAA-DDD</c>).
/// </summary>
public readonly record struct CtlToken(int Address, int Data)
{
    /// <summary>
    /// The <c>AAA-DDD</c> token form (<c>420-000</c>).
    /// </summary>
    public override string ToString() => $"{Address:D3}-{Data:D3}";

    /// <summary>
    /// Parses a <c>AAA-DDD</c> token (each field exactly 3 digits) from a
    /// .ctl row.
    /// </summary>
    public static bool TryParse(string text, out CtlToken token)
    {
        // The out token is reset first, so every false return leaves it at its default of (0, 0).
        token = default;
        string[] parts = text.Split('-');
        // Exactly one dash and two three-digit fields are required, so "42-000" or "420-000-1"
        // fail here before any number parsing.
        if (parts.Length != 2 || parts[0].Length != 3 ||
            parts[1].Length != 3)
        {
            return false;
        }
        // NumberStyles.None admits only digits, so a sign or space inside a field, such as "+20",
        // also fails; with three digits each value lies in 0-999.
        if (!int.TryParse(parts[0], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int address) ||
            !int.TryParse(parts[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out int data))
        {
            return false;
        }
        token = new CtlToken(address, data);
        return true;
    }
}

/// <summary>
/// The Advanced Sweeps CTL addresses and their encodings.
/// </summary>
public static class AdvancedSweepsCtl
{
    /// <summary>
    /// Addresses of the commands built here; IsAdvancedSweepsAddress accepts the whole 420-499
    /// range, not only these.
    /// </summary>
    public const int Target = 420;
    public const int Effect = 421;
    public const int Params = 422;
    public const int Time = 423;
    public const int Speed = 424;
    public const int End = 426;
    public const int Stop = 427;

    /// <summary>
    /// The largest TIME (99.9 seconds).
    /// </summary>
    public const int MaxTimeTenths = 999;

    /// <summary>
    /// The largest draw-on, in eighths.
    /// </summary>
    public const int MaxDrawOn = 6;

    /// <summary>
    /// Whether an address is one of the Advanced Sweeps commands.
    /// </summary>
    public static bool IsAdvancedSweepsAddress(int address) =>
        address >= Target && address <= 499;

    /// <summary>
    /// <c>421</c>: <c>picker + 32 × variation</c>.
    /// </summary>
    public static int EncodeEffect(SweepEffect effect, int variant = 0)
    {
        // Each effect has its own top variant, so the allowed range depends on the effect; a
        // negative variant is rejected too.
        if (variant < 0 || variant > SweepEffectTraits.MaxVariant(effect))
        {
            throw new ArgumentOutOfRangeException(nameof(variant), variant,
                $"{effect} has variants 0-{
                    SweepEffectTraits.MaxVariant(effect)}.");
        }
        // The picker is the value modulo 32 and the variant counts the multiples of 32, so picker
        // 5 with variant 2 gives 5 + 64 = 69.
        return (int)effect + 32 * variant;
    }

    /// <summary>
    /// Decodes a <c>421</c> value, or <c>false</c> if its picker is not
    /// an effect.
    /// </summary>
    public static bool TryDecodeEffect(int data, out SweepEffect effect,
        out int variant)
    {
        effect = default;
        variant = 0;
        // Negative data is rejected before the modulo, which would otherwise yield a negative
        // picker.
        if (data < 0)
        {
            return false;
        }
        // For 69, the picker is 69 % 32 = 5 and the variant is 69 / 32 = 2, which reverses
        // EncodeEffect.
        int picker = data % 32;
        if (!SweepEffectTraits.IsDefined(picker))
        {
            return false;
        }
        effect = (SweepEffect)picker;
        variant = data / 32;
        // Effect and variant are already set when the variant exceeds the effect's maximum, so a
        // false result can still leave them filled.
        return variant <= SweepEffectTraits.MaxVariant(effect);
    }

    /// <summary>
    /// <c>422</c>: <c>width + 8 × position + 128 × drawOn</c>.
    /// <paramref name="position"/> 0 means unused.
    /// </summary>
    public static int EncodeParams(SweepWidth width, int position = 0,
        int drawOn = 0)
    {
        if (!Enum.IsDefined(width))
        {
            throw new ArgumentOutOfRangeException(nameof(width), width, null);
        }
        // Accepts 0 or 1-13; 13 still fits in the four bits between the width's low three bits and
        // the draw-on at 128.
        if (position is not 0 and (< 1 or > 13))
        {
            throw new ArgumentOutOfRangeException(nameof(position), position,
                "Position is 0 (unused) or 1-13.");
        }
        if (drawOn is < 0 or > MaxDrawOn)
        {
            throw new ArgumentOutOfRangeException(nameof(drawOn), drawOn,
                "Draw-on is 0-6 eighths.");
        }
        // Width 2, position 3 and draw-on 1 give 2 + 24 + 128 = 154; the largest draw-on, 6,
        // contributes 768.
        return (int)width + 8 * position + 128 * drawOn;
    }

    /// <summary>
    /// Decodes a <c>422</c> value into its parts, or <c>false</c> where a
    /// field is out of range.
    /// </summary>
    public static bool TryDecodeParams(int data, out SweepWidth width,
        out int position, out int drawOn)
    {
        width = default;
        position = 0;
        drawOn = 0;
        // Values outside 0-999, the three-digit data range, are rejected before unpacking.
        if (data < 0 || data > MaxTimeTenths)
        {
            return false;
        }
        // Unpacking 154 gives width 154 % 8 = 2, position 154 / 8 % 16 = 3 and draw-on 154 / 128 =
        // 1.
        int widthValue = data % 8;
        int positionValue = data / 8 % 16;
        int drawOnValue = data / 128;
        // Each field must fall in its range: width 0-5, position 0-13, draw-on 0-6. Anything else
        // returns false with the outputs left at their defaults.
        if (widthValue > 5 || positionValue > 13 ||
            drawOnValue > MaxDrawOn)
        {
            return false;
        }
        width = (SweepWidth)widthValue;
        position = positionValue;
        drawOn = drawOnValue;
        return true;
    }

    /// <summary>Names the valves.</summary>
    public static CtlToken TargetToken(SweepTarget target) =>
        new(Target, target.Data);

    /// <summary>Marks the sweep's start and states its effect.</summary>
    public static CtlToken EffectToken(SweepEffect effect,
        int variant = 0) =>
        new(Effect, EncodeEffect(effect, variant));

    /// <summary>States the width and position.</summary>
    public static CtlToken ParamsToken(SweepWidth width, int position = 0,
        int drawOn = 0) =>
        new(Params, EncodeParams(width, position, drawOn));

    /// <summary>States the effect's time in tenths of a second.</summary>
    public static CtlToken TimeToken(int tenths)
    {
        // Zero is excluded, so the shortest TIME is one tenth.
        if (tenths is < 1 or > MaxTimeTenths)
        {
            throw new ArgumentOutOfRangeException(nameof(tenths), tenths,
                "TIME is 1-999 tenths of a second (0.1-99.9 s).");
        }
        return new CtlToken(Time, tenths);
    }

    /// <summary>
    /// <c>424</c> for the effects that take a sweep time (5-99 tenths).
    /// </summary>
    public static CtlToken SpeedToken(int legTenths)
    {
        // The accepted range is whatever SweepLeg.IsValid allows; the message states 5-99 tenths.
        if (!SweepLeg.IsValid(legTenths))
        {
            throw new ArgumentOutOfRangeException(nameof(legTenths),
                legTenths, "SPEED is a sweep time of 0.5-9.9 s " +
                "(5-99 tenths).");
        }
        return new CtlToken(Speed, legTenths);
    }

    /// <summary>
    /// <c>424</c> for FORMATION (2-20 tenths).
    /// </summary>
    public static CtlToken FormationSpeedToken(int tenths)
    {
        // FORMATION writes the same 424 address but checks its own 2-20 tenth range instead of
        // SweepLeg's.
        if (tenths is < 2 or > 20)
        {
            throw new ArgumentOutOfRangeException(nameof(tenths), tenths,
                "A formation's speed is 0.2-2.0 s (2-20 tenths).");
        }
        return new CtlToken(Speed, tenths);
    }

    /// <summary>
    /// <c>424</c> for DOMINO (0-20 tenths): the pause between falls.
    /// </summary>
    public static CtlToken PauseToken(int pauseTenths)
    {
        // Zero is a valid pause here, unlike TIME; DOMINO's pause shares address 424 with SPEED.
        if (!SweepPause.IsValid(pauseTenths))
        {
            throw new ArgumentOutOfRangeException(nameof(pauseTenths),
                pauseTenths, "A domino's pause is 0-2.0 s (0-20 tenths).");
        }
        return new CtlToken(Speed, pauseTenths);
    }

    /// <summary>
    /// The data inverts the flag: returning home writes 0, and staying where it stands writes 1.
    /// </summary>
    public static CtlToken EndToken(bool returnHome = true) =>
        new(End, returnHome ? 0 : 1);

    /// <summary>
    /// STOP carries no data, so its data field is always 0.
    /// </summary>
    public static CtlToken StopToken() => new(Stop, 0);
}
