/*
 * Row kinds for the Cockpit editor, written to JSON by name through the string enum converter.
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
