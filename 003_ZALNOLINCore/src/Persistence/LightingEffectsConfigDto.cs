/*
 * Holds lighting-effect settings grouped by prefix: sparkle, bounce, scroll, flash, group colors
 * and gradient. Each family that has a modules field stores it as a bool array, except
 * GradientModules, which is a string. Sparkle and bounce reuse GradientDataDto for their
 * background gradients.
 */
namespace ZALNOLIN.Core.Persistence;

using System.Collections.Generic;

internal sealed class LightingEffectsConfigDto
{
    public string? Description { get; set; }

    public string? FxRow { get; set; }

    /// <summary>
    /// Every property here is nullable, so an effect family that is absent from the JSON stays
    /// entirely null instead of taking default values.
    /// </summary>
    public bool[]? SparkleModules { get; set; }

    public string? SparkleBackground { get; set; }

    /// <summary>
    /// Sparkle stores exactly seven glint color strings as separate properties, not as a list.
    /// </summary>
    public string? SparkleGlint1 { get; set; }

    public string? SparkleGlint2 { get; set; }

    public string? SparkleGlint3 { get; set; }

    public string? SparkleGlint4 { get; set; }

    public string? SparkleGlint5 { get; set; }

    public string? SparkleGlint6 { get; set; }

    public string? SparkleGlint7 { get; set; }

    public double? SparkleSpeedSeconds { get; set; }

    public string? SparkleMode { get; set; }

    public double? SparkleFadeSeconds { get; set; }

    public GradientDataDto? SparkleBackgroundGradient { get; set; }

    public bool[]? BounceModules { get; set; }

    public List<string>? BounceColors { get; set; }

    public string? BounceDirection { get; set; }

    /// <summary>
    /// Nullable bool, so false and an unset value stay distinct after loading.
    /// </summary>
    public bool? BouncePingPongStartLeft { get; set; }

    public double? BounceSpeedSeconds { get; set; }

    public string? BounceFillType { get; set; }

    public string? BounceBackground { get; set; }

    public GradientDataDto? BounceBackgroundGradient { get; set; }

    public string? BounceBlendMode { get; set; }

    public bool[]? ScrollModules { get; set; }

    public List<string>? ScrollColors { get; set; }

    public string? ScrollDirection { get; set; }

    public string? ScrollFillType { get; set; }

    public string? ScrollCycleMode { get; set; }

    public double? ScrollSpeedSeconds { get; set; }

    /// <summary>
    /// ScrollWidth and FlashSensitivity are the only integer settings here; the other numeric
    /// settings are doubles in seconds.
    /// </summary>
    public int? ScrollWidth { get; set; }

    public bool[]? FlashModules { get; set; }

    public string? FlashEffect { get; set; }

    public string? FlashDirection { get; set; }

    public string? FlashColor { get; set; }

    public double? FlashSpeedSeconds { get; set; }

    public int? FlashSensitivity { get; set; }

    public string? FlashEqStyle { get; set; }

    /// <summary>
    /// The group colors are five independent strings, A, B, Left, Right and All, and none depends
    /// on another.
    /// </summary>
    public string? GroupsColorA { get; set; }

    public string? GroupsColorB { get; set; }

    public string? GroupsColorLeft { get; set; }

    public string? GroupsColorRight { get; set; }

    public string? GroupsColorAll { get; set; }

    public List<string>? GradientColors { get; set; }

    public string? GradientModules { get; set; }
}
