/*
 * Holds a cell's lighting-effect settings in five optional groups (sparkle, bounce, scroll, flash
 * with its group colours, and gradient) plus a description and row string, every member nullable
 * so unset fields stay null. Clone produces a copy whose arrays, lists and gradients are new
 * objects, so the copy can be edited apart from the source.
 */
namespace ZALNOLIN.Core.Model;

public sealed class LightingEffectsConfig
{
    public string? Description { get; set; }
    public string? FxRow { get; set; }

    /// <summary>
    /// Each group's module mask is a bool array whose length is not checked here; Clone copies it
    /// with ToArray, so flags set on a copy stay on the copy.
    /// </summary>
    public bool[]? SparkleModules { get; set; }
    public string? SparkleBackground { get; set; }
    public GradientData? SparkleBackgroundGradient { get; set; }
    /// <summary>
    /// The seven glint colours are separate properties rather than a list, so each one is copied by
    /// its own line in Clone.
    /// </summary>
    public string? SparkleGlint1 { get; set; }
    public string? SparkleGlint2 { get; set; }
    public string? SparkleGlint3 { get; set; }
    public string? SparkleGlint4 { get; set; }
    public string? SparkleGlint5 { get; set; }
    public string? SparkleGlint6 { get; set; }
    public string? SparkleGlint7 { get; set; }
    /// <summary>
    /// Speed and fade times are nullable doubles, so null stays distinct from zero and survives
    /// Clone as null.
    /// </summary>
    public double? SparkleSpeedSeconds { get; set; }
    public string? SparkleMode { get; set; }
    public double? SparkleFadeSeconds { get; set; }

    public bool[]? BounceModules { get; set; }
    /// <summary>
    /// Colour lists are copied element by element with ToList, so adding or removing colours on a
    /// copy leaves the source list unchanged.
    /// </summary>
    public List<string>? BounceColors { get; set; }
    public string? BounceDirection { get; set; }
    public bool? BouncePingPongStartLeft { get; set; }
    public double? BounceSpeedSeconds { get; set; }
    public string? BounceFillType { get; set; }
    public string? BounceBackground { get; set; }
    /// <summary>
    /// The background gradient is cloned through GradientData.Clone rather than shared between
    /// copies.
    /// </summary>
    public GradientData? BounceBackgroundGradient { get; set; }
    public string? BounceBlendMode { get; set; }

    public bool[]? ScrollModules { get; set; }
    public List<string>? ScrollColors { get; set; }
    public string? ScrollDirection { get; set; }
    public string? ScrollFillType { get; set; }
    public string? ScrollCycleMode { get; set; }
    public double? ScrollSpeedSeconds { get; set; }
    public int? ScrollWidth { get; set; }

    public bool[]? FlashModules { get; set; }
    public string? FlashEffect { get; set; }
    public string? FlashDirection { get; set; }
    public string? FlashColor { get; set; }
    public double? FlashSpeedSeconds { get; set; }
    public int? FlashSensitivity { get; set; }
    public string? FlashEqStyle { get; set; }
    /// <summary>
    /// The five group colours are flat strings with no module mask of their own, copied directly by
    /// Clone.
    /// </summary>
    public string? GroupsColorA { get; set; }
    public string? GroupsColorB { get; set; }
    public string? GroupsColorLeft { get; set; }
    public string? GroupsColorRight { get; set; }
    public string? GroupsColorAll { get; set; }

    public List<string>? GradientColors { get; set; }
    /// <summary>
    /// Unlike the other groups, GradientModules is a single string rather than a bool array, so
    /// Clone copies it as is while GradientColors gets a new list.
    /// </summary>
    public string? GradientModules { get; set; }

    /// <summary>
    /// Any member added to this class must also be listed here, because the initializer names every
    /// property one by one and omitted ones stay null in the copy.
    /// </summary>
    public LightingEffectsConfig Clone()
    {
        return new LightingEffectsConfig
        {
            Description = Description,
            FxRow = FxRow,

            SparkleModules = SparkleModules?.ToArray(),
            SparkleBackground = SparkleBackground,
            SparkleBackgroundGradient = SparkleBackgroundGradient?.Clone(),
            SparkleGlint1 = SparkleGlint1,
            SparkleGlint2 = SparkleGlint2,
            SparkleGlint3 = SparkleGlint3,
            SparkleGlint4 = SparkleGlint4,
            SparkleGlint5 = SparkleGlint5,
            SparkleGlint6 = SparkleGlint6,
            SparkleGlint7 = SparkleGlint7,
            SparkleSpeedSeconds = SparkleSpeedSeconds,
            SparkleMode = SparkleMode,
            SparkleFadeSeconds = SparkleFadeSeconds,

            BounceModules = BounceModules?.ToArray(),
            BounceColors = BounceColors?.ToList(),
            BounceDirection = BounceDirection,
            BouncePingPongStartLeft = BouncePingPongStartLeft,
            BounceSpeedSeconds = BounceSpeedSeconds,
            BounceFillType = BounceFillType,
            BounceBackground = BounceBackground,
            BounceBackgroundGradient = BounceBackgroundGradient?.Clone(),
            BounceBlendMode = BounceBlendMode,

            ScrollModules = ScrollModules?.ToArray(),
            ScrollColors = ScrollColors?.ToList(),
            ScrollDirection = ScrollDirection,
            ScrollFillType = ScrollFillType,
            ScrollCycleMode = ScrollCycleMode,
            ScrollSpeedSeconds = ScrollSpeedSeconds,
            ScrollWidth = ScrollWidth,

            FlashModules = FlashModules?.ToArray(),
            FlashEffect = FlashEffect,
            FlashDirection = FlashDirection,
            FlashColor = FlashColor,
            FlashSpeedSeconds = FlashSpeedSeconds,
            FlashSensitivity = FlashSensitivity,
            FlashEqStyle = FlashEqStyle,
            GroupsColorA = GroupsColorA,
            GroupsColorB = GroupsColorB,
            GroupsColorLeft = GroupsColorLeft,
            GroupsColorRight = GroupsColorRight,
            GroupsColorAll = GroupsColorAll,

            GradientColors = GradientColors?.ToList(),
            GradientModules = GradientModules
        };
    }
}
