/*
 * Scores how much of a cast is left on automatic settings and packs that score into one stored
 * int. Choices walks the water members and then the lights, counting every option and the ones
 * still on auto. Encode turns a quarter count and a factor into a stored value. WeightOf reads
 * that value back as a weight from 0.001 to 1.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>How much of a show is still the builder's automatic work, stored as
/// a weight.</summary>
public static class Originality
{
    /// <summary>
    /// Number of quarters in a whole show; WeightOf and Encode both divide by it.
    /// </summary>
    public const int Full = 4;
    public const int SegmentedQuarters = 2;
    public const double HandPickedFactor = 0.95;
    public const double AllAutoStart = 1.05;

    /// Stored show values: no record = full auto, 1–4 = that many quarters at full
    /// factor, 1001–2000 = a numeric fraction (1000 + per-mille).
    public static double WeightOf(int stored)
    {
        if (stored <= 0) return 1d;                            // no record = full auto
        // Values from 5 to 1000 also take the second branch and clamp to 0.001, while 1475 reads
        // as 0.475.
        return stored <= Full ? stored / (double)Full
            : Math.Clamp((stored - 1000) / 1000d, 0.001, 1d);  // numeric fraction
    }

    public static int Encode(int quarters, double factor)
    {
        quarters = Math.Clamp(quarters, 1, Full);
        // Example: 2 quarters at factor 0.95 gives w = 0.475, which is stored as 1475.
        var w = quarters / (double)Full * factor;
        if (w >= 0.9995) return 0;                             // full auto
        // A factor of 1 or more keeps the plain quarter count, so 3 quarters at AllAutoStart 1.05
        // gives w = 0.7875 but stores 3, which reads back as 0.75.
        if (factor >= 0.9995) return quarters >= Full ? 0 : quarters;
        // The rounded per-mille is kept at 1 or more, so the result stays above 1000 and never
        // reads as a quarter count.
        return 1000 + Math.Clamp((int)Math.Round(w * 1000), 1, 1000);
    }

    /// Reworking a choreographed stretch credits only its segmented start;
    /// filling a blank span credits the whole builder pass.
    public static int IdeaAssistQuarters(bool rework, bool stretchHadChoreography)
        => rework && stretchHadChoreography ? SegmentedQuarters : Full;

    /// Quarters credited to the builder for a cast, from its share of auto choices.
    public static int BuilderQuarters(WaterCast cast)
    {
        var (auto, total) = cast.Choices();
        // A cast with no choices counts as fully automatic.
        return BuilderQuarters(total == 0 ? 1d : (double)auto / total);
    }

    // Counts the cast's choices and how many of them were left on auto.
    public static (int Auto, int Total) Choices(this WaterCast cast)
    {
        int auto = 0, total = 0;
        void Option(bool isAuto) { total++; if (isAuto) auto++; }
        foreach (var m in cast.Members)
        {
            // Each member adds one choice that is never auto, so a member with every option on
            // auto still lowers the share.
            total++;
            if (WaterCast.HasSides(m)) Option(cast.SideOf(m) == RingSide.Auto);
            if (m == WaterCastMember.Wave)
            {
                Option(cast.WaveEffect == WaveCastEffect.Auto);
                Option(cast.WaveModules == 0);
            }
            else if (m == WaterCastMember.ChorusLine)
            {
                Option(cast.ChorusEffect == ChorusCastEffect.Auto);
                Option(cast.ChorusModules == 0);
                // Only the chosen effect's own options count, so an auto chorus effect adds none
                // of these.
                switch (cast.ChorusEffect)
                {
                    case ChorusCastEffect.Fan:
                        Option(cast.ChorusDirection == ChorusDirection.Auto);
                        Option(cast.ChorusFanStyle == null);
                        break;
                    case ChorusCastEffect.Pinwheel:
                        Option(cast.ChorusDirection == ChorusDirection.Auto);
                        break;
                    case ChorusCastEffect.Module: Option(cast.ChorusMotion == ChorusMotion.Auto); break;
                    case ChorusCastEffect.Domino: Option(cast.DominoDirection == DominoDirection.Auto); break;
                }
            }
        }
        var (la, lt) = cast.Lights.Choices();
        return (auto + la, total + lt);
    }

    public static (int Auto, int Total) Choices(this LightsCast lights)
    {
        int auto = 0, total = 0;
        void Option(bool isAuto) { total++; if (isAuto) auto++; }
        // As with cast members, each enabled light or effect first adds a non-auto choice before
        // its own options are counted.
        if (lights.ModuleLights) { total++; Option(lights.ModuleColors.Count == 0 && lights.ModuleAssign.Count == 0); }
        if (lights.ModuleFx is { } modFx) { total++; FxOptions(modFx); }
        if (lights.PeacockFx is { } back) { total++; FxOptions(back); }
        if (lights.Gradient is { } grad)
        {
            total++; Option(grad.Start is null); Option(grad.Middle is null); Option(grad.End is null);
        }
        if (lights.Peacock) { total++; Option(lights.PeacockColors.Count == 0); }
        if (lights.Spout) { total++; Option(lights.SpoutColors.Count == 0); }
        if (lights.Helix) { total++; Option(lights.HelixColors.Count == 0); }
        if (lights.Doves) { total++; Option(lights.DoveColors.Count == 0); }
        return (auto, total);

        void FxOptions(FxSpec fx)
        {
            Option(fx.Effect == FxEffect.Auto);
            Option(fx.Colors.Count == 0);
            // A gradient effect counts only effect, colors and modules; fill and direction are not
            // counted for it.
            if (fx.Effect == FxEffect.Gradient)
            {
                Option(fx.Modules == 0);
                return;
            }
            if (fx.Effect == FxEffect.Sparkle)
            {
                // Sparkle counts background and glints in place of fill and direction.
                Option(fx.Background is null);
                Option(fx.Glints.Count == 0);
            }
            else { Option(fx.Fill == FxFill.Auto); Option(fx.Direction == FxDirection.Auto); }
            Option(fx.Modules == 0);
        }
    }

    public static int BuilderQuarters(double autoShare)
    {
        return SegmentedQuarters;
    }

    /// The factor for a quarter count.
    public static double BuilderFactor(int quarters) => quarters >= 2 ? Math.Min(1d, 0.8400000000000001) : 1d;
}
