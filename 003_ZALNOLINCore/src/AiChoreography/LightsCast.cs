/*
 * Tracks which lighting pieces are in a show. Boolean flags mark the plain pieces, and a non-null
 * FxSpec or GradientSpec marks the FX and Gradient pieces; the colour lists hang off these. TryAdd
 * asks Has first, then ConflictWith, and only then sets the flag or creates an empty spec. Remove
 * also clears the colour lists tied to that piece. RowsToReplace reads the same flags and specs to
 * list the show rows that a cast will write, and Clone makes a copy whose lists and specs can be
 * edited separately from the original.
 */
namespace ZALNOLIN.Core.AiChoreography;

public sealed class LightsCast
{
#region Static data

    public const int MaxFxColors = 5;

    public const int MaxGradientColors = 3;

    public const int MaxModuleColors = 7;

    public const int MaxGlints = 2;

    public const int MaxPeacockColors = 6;

    public const int MaxSideColors = 2;

    public const int MaxMixColors = 12;

    /// <summary>
    /// RowsToReplace uses this to name the rows "Module 1" through "Module 7".
    /// </summary>
    public const int ModuleCount = 7;
    public const double MinSeconds = 3;

    #endregion

    #region Properties

    public bool AutoMix { get; set; }

    public List<string> MixColors { get; } = [];

    public List<string> ModuleColors { get; } = [];

    public bool ModuleLights { get; set; }

    public bool MixComplementary { get; set; }

    public List<string> ModuleAssign { get; } = [];

    public FxSpec? ModuleFx { get; set; }
    public FxSpec? PeacockFx { get; set; }
    public GradientSpec? Gradient { get; set; }

    public bool Peacock { get; set; }

    public List<string> PeacockColors { get; } = [];

    public bool Spout { get; set; }
    public List<string> SpoutColors { get; } = [];
    public bool Helix { get; set; }
    public List<string> HelixColors { get; } = [];
    public bool Doves { get; set; }
    public List<string> DoveColors { get; } = [];

    /// <summary>
    /// The list properties are get-only and already created, so the copy fills its own lists after
    /// construction. Adding to the copy's lists leaves the source's lists unchanged.
    /// </summary>
    public LightsCast Clone()
    {
        var copy = new LightsCast
        {
            AutoMix = AutoMix,
            MixComplementary = MixComplementary,
            ModuleLights = ModuleLights,
            ModuleFx = CloneFx(ModuleFx),
            PeacockFx = CloneFx(PeacockFx),
            Gradient = Gradient is null ? null : new GradientSpec
            {
                Start = Gradient.Start,
                Middle = Gradient.Middle,
                End = Gradient.End
            },
            Peacock = Peacock,
            Spout = Spout,
            Helix = Helix,
            Doves = Doves
        };
        copy.MixColors.AddRange(MixColors);
        copy.ModuleColors.AddRange(ModuleColors);
        copy.ModuleAssign.AddRange(ModuleAssign);
        copy.PeacockColors.AddRange(PeacockColors);
        copy.SpoutColors.AddRange(SpoutColors);
        copy.HelixColors.AddRange(HelixColors);
        copy.DoveColors.AddRange(DoveColors);
        return copy;
    }

    /// <summary>
    /// A null spec stays null, so an absent FX piece is still absent in the copy. The Colors and
    /// Glints entries go into the new spec's own lists.
    /// </summary>
    static FxSpec? CloneFx(FxSpec? f)
    {
        if (f is null)
        {
            return null;
        }

        var copy = new FxSpec
        {
            Effect = f.Effect,
            Fill = f.Fill,
            Direction = f.Direction,
            Modules = f.Modules,
            Mode = f.Mode,
            Background = f.Background
        };
        copy.Colors.AddRange(f.Colors);
        copy.Glints.AddRange(f.Glints);
        return copy;
    }

    /// <summary>
    /// Only presence flags and specs count here. Colours left in lists, or MixComplementary being
    /// true, do not make a cast non-empty.
    /// </summary>
    public bool IsEmpty => !AutoMix && !ModuleLights && ModuleFx is null && PeacockFx is null
                          && Gradient is null && !Peacock && !Spout && !Helix && !Doves;

    /// <summary>
    /// The default arm answers for Doves and also for any other value outside the named kinds.
    /// </summary>
    public bool Has(LightsPieceKind kind)
    {
        return kind switch
        {
            LightsPieceKind.ModuleLights => ModuleLights,
            LightsPieceKind.ModuleFx => ModuleFx is not null,
            LightsPieceKind.PeacockFx => PeacockFx is not null,
            LightsPieceKind.Gradient => Gradient is not null,
            LightsPieceKind.Peacock => Peacock,
            LightsPieceKind.Spout => Spout,
            LightsPieceKind.Helix => Helix,
            LightsPieceKind.AutoMix => AutoMix,
            _ => Doves
        };
    }

    /// <summary>
    /// Why <paramref name="kind"/> cannot be in the cast with what is already there, or
    /// null when it can.
    /// </summary>
    public string? ConflictWith(LightsPieceKind kind)
    {
        // Arms are tried in order and the first match wins, so the AutoMix message beats the
        // pairwise ones. For example, asking for ModuleLights while AutoMix and ModuleFx are both
        // set returns AutoMixTaken. Each clash is listed in both directions, and Doves has no arm
        // that can clash.
        return kind switch
        {
            LightsPieceKind.AutoMix when AutoMixConflict() is { } reason => reason,
            LightsPieceKind.ModuleLights when AutoMix => AutoMixTaken,
            LightsPieceKind.ModuleFx when AutoMix => AutoMixTaken,
            LightsPieceKind.Gradient when AutoMix => AutoMixTaken,
            LightsPieceKind.ModuleLights when ModuleFx is not null =>
                "Module Lights and Module FX both color the modules. Pick one of them.",
            LightsPieceKind.ModuleFx when ModuleLights =>
                "Module Lights and Module FX both color the modules. Pick one of them.",
            LightsPieceKind.ModuleLights when Gradient is not null =>
                "Module Lights and the Gradient both color the modules, so they cannot be in the same chain. Pick one of them.",
            LightsPieceKind.Gradient when ModuleLights =>
                "Module Lights and the Gradient both color the modules, so they cannot be in the same chain. Pick one of them.",
            LightsPieceKind.Peacock when PeacockFx is not null =>
                "The Peacock and the Peacock FX both color the Peacock lights. Pick one of them.",
            LightsPieceKind.PeacockFx when Peacock =>
                "The Peacock and the Peacock FX both color the Peacock lights. Pick one of them.",
            LightsPieceKind.Spout when Helix =>
                "The Spout and the Helix share the same two lights. Pick one of them.",
            LightsPieceKind.Helix when Spout =>
                "The Spout and the Helix share the same two lights. Pick one of them.",
            _ => null
        };
    }

    /// <summary>Adds <paramref name="kind"/>, or returns the reason it cannot.</summary>
    public bool TryAdd(LightsPieceKind kind, out string? reason)
    {
        // A piece that is already present succeeds with a null reason and keeps its existing spec,
        // so its settings are not reset.
        reason = null;
        if (Has(kind))
        {
            return true;
        }

        if (ConflictWith(kind) is { } blocked)
        {
            reason = blocked;
            return false;
        }

        // A new FX or Gradient piece starts as an empty spec. Colour lists are not touched here.
        switch (kind)
        {
            case LightsPieceKind.ModuleLights: ModuleLights = true; break;
            case LightsPieceKind.ModuleFx: ModuleFx = new FxSpec(); break;
            case LightsPieceKind.PeacockFx: PeacockFx = new FxSpec(); break;
            case LightsPieceKind.Gradient: Gradient = new GradientSpec(); break;
            case LightsPieceKind.Peacock: Peacock = true; break;
            case LightsPieceKind.Spout: Spout = true; break;
            case LightsPieceKind.Helix: Helix = true; break;
            case LightsPieceKind.AutoMix: AutoMix = true; break;
            default: Doves = true; break;
        }

        return true;
    }

    /// <summary>
    /// Clearing the linked colour lists means a piece that is added again starts with no old
    /// colours. Removing a piece that is absent only writes false or empty values again.
    /// </summary>
    public void Remove(LightsPieceKind kind)
    {
        switch (kind)
        {
            case LightsPieceKind.ModuleLights: ModuleLights = false; ModuleColors.Clear(); ModuleAssign.Clear(); break;
            case LightsPieceKind.ModuleFx: ModuleFx = null; break;
            case LightsPieceKind.PeacockFx: PeacockFx = null; break;
            case LightsPieceKind.Gradient: Gradient = null; break;
            case LightsPieceKind.Peacock: Peacock = false; PeacockColors.Clear(); break;
            case LightsPieceKind.Spout: Spout = false; SpoutColors.Clear(); break;
            case LightsPieceKind.Helix: Helix = false; HelixColors.Clear(); break;
            // MixComplementary is reset together with AutoMix, so it does not carry over to a
            // later AutoMix.
            case LightsPieceKind.AutoMix: AutoMix = false; MixColors.Clear(); MixComplementary = false; break;
            default: Doves = false; DoveColors.Clear(); break;
        }
    }

    #region Helpers

    /// <summary>
    /// One message serves ModuleLights, ModuleFx and Gradient, because AutoMix blocks all three the
    /// same way.
    /// </summary>
    const string AutoMixTaken =
        "ZALNOLIN Chooses is already lighting the modules (Module Lights, Gradients and Module FX mixed). Take it off to pick these yourself.";

    /// <summary>
    /// The reason ZALNOLIN Chooses cannot be added while module pieces are set, or null when it can.
    /// </summary>
    public string? AutoMixConflict()
    {
        // Any one module piece is enough to block AutoMix; this is the check ConflictWith runs for
        // AutoMix.
        return ModuleLights || ModuleFx is not null || Gradient is not null
            ? "ZALNOLIN Chooses lights the modules itself (Module Lights, Gradients and Module FX mixed). Take off the Module Lights, Module FX or Gradient first."
            : null;
    }

    /// <summary>
    /// The rows whose instructions this cast replaces. A cast that writes none covers none.
    /// </summary>
    public IReadOnlyList<string> RowsToReplace(bool withMix = true)
    {
        // Rows are appended in a fixed order of pieces, and repeated names are not removed.
        List<string> rows = [];
        // When withMix is false, the AutoMix rows are left out even if AutoMix is set.
        if (withMix && AutoMix)
        {
            rows.AddRange(Enumerable.Range(1, ModuleCount).Select(i => $"Module {i}"));
            rows.Add("Lighting Effects");
        }

        if (ModuleLights || Gradient is not null || ModuleFx is not null)
        {
            rows.AddRange(Enumerable.Range(1, ModuleCount).Select(i => $"Module {i}"));
        }

        if (ModuleFx is not null)
        {
            rows.Add("Lighting Effects");
        }

        // The Peacock FX, or a Peacock with fewer than three colours, covers all six lights. With
        // three or more colours, one light is covered per colour; for example, four colours give
        // Light 1 through Light 4.
        if (PeacockFx is not null || (Peacock && PeacockColors.Count < 3))
        {
            rows.AddRange(Enumerable.Range(1, 6).Select(i => $"Light {i}"));
        }
        else if (Peacock)
        {
            rows.AddRange(Enumerable.Range(1, PeacockColors.Count).Select(i => $"Light {i}"));
        }

        if (PeacockFx is not null)
        {
            rows.Add("Peacock FX");
        }

        // Spout and Helix write the same two rows, so they are added once even when both flags are
        // set.
        if (Spout || Helix)
        {
            rows.AddRange(["Spout/Helix Left", "Spout/Helix Right"]);
        }

        if (Doves)
        {
            rows.AddRange(["Dove Left", "Dove Right"]);
        }

        return rows;
    }

    #endregion

    #endregion
}

/// <summary>
/// Has, TryAdd and Remove send any value not matched earlier to their default arm, which is the
/// Doves behaviour.
/// </summary>
public enum LightsPieceKind
{
    AutoMix,
    ModuleLights,
    ModuleFx,
    PeacockFx,
    Gradient,
    Peacock,
    Spout,
    Helix,
    Doves
}
