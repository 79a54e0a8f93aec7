/*
 * The values the Advanced Sweeps card edits: the chosen effect and every option the card's
 * per-effect panels write, with the card's starting values. The host decodes a saved block into
 * one of these and builds a block back from it.
 */
using System.Collections.Generic;
using ZALNOLIN.Core.AdvancedSweeps;

namespace ZALNOLIN.App.Controls;

/// <summary>The card's Group row: valve group A, group B or both.</summary>
public enum SweepCardGroup
{
    A,
    B,
    Both,
}

/// <summary>The card's Bloom Movement row, numbered as SweepFormation.BloomVariantOf reads the
/// movement (0 On, 4 Ping Pong, 5 Anthesis).</summary>
public enum BloomMovement
{
    Static = 0,
    PingPong = 4,
    Anthesis = 5,
}

public sealed class SweepCardSettings
{
    public SweepEffect Effect { get; set; }
    /// <summary>False until an effect toggle has been picked.</summary>
    public bool EffectChosen { get; set; }
    public SweepCardGroup Group { get; set; } = SweepCardGroup.Both;
    public int Variant { get; set; }
    public bool StartRight { get; set; }
    public SweepWidth Width { get; set; } = SweepWidth.Medium;
    public int LegTenths { get; set; } = 25;

    public FanStyle Style { get; set; }
    public int Arms { get; set; } = 1;
    public int Cutoff { get; set; } = 2;
    public bool FanSine { get; set; }
    public bool FanPinwheel { get; set; }
    public bool SinePulse { get; set; }
    public int SineSpacing { get; set; } = 3;

    public List<int> Modules { get; } = new();
    public SweepSlot Slots { get; set; } = SweepSlot.All;
    public int PauseTenths { get; set; }
    public int DominoFallTenths { get; set; } = 10;
    public int WigglePop { get; set; }
    public int SwoopMovement { get; set; }

    public bool FormationRipple { get; set; }
    public bool FormationBloom { get; set; }
    public bool FormationSingle { get; set; }
    public bool FormationPop { get; set; }
    public int FormationSpeedTenths { get; set; } = 10;
    public int PopPattern { get; set; }
    public int PopWidth { get; set; } = 1;
    public int PopLength { get; set; } = 1;
    public int PopTenths { get; set; } = 10;
    public int BloomMovement { get; set; }
    public bool BloomHold { get; set; }
    public TiltGroup TiltGroup { get; set; }
    public int Tilt { get; set; }
    public TiltPulsate Pulsate { get; set; }
    public RippleDirection RippleDirection { get; set; }
    public RippleSpacing Spacing { get; set; }
}
