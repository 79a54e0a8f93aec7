/*
 * Row kinds for the Cockpit editor, written to JSON by name through the string enum converter.
 * Also holds the retime scope, which picks which lanes of a cue a retime moves.
 */
namespace ZALNOLIN.Core.Editing;

/// <summary>
/// The Cockpit row kinds.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter))]
public enum ClipRowKind
{
    Water,
    Lighting,
    SweepChild,
    Wave,
    /// <summary>
    /// One row per effect of the target's lighting effect config.
    /// </summary>
    LightingEffects,
}

/// <summary>
/// Retime scope: which of a cue's rows a retime gesture moves — both, the water
/// lane only, or the lighting lane only.
/// </summary>
public enum RetimeScope { All, Water, Lights }
