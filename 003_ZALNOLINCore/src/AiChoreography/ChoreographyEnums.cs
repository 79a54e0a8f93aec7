/*
 * Top-level choreography choices: whether to enhance or create a show, the style, scene and
 * song-section kinds, and which wave effect a cast rolls.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Whether choreography enhances an existing show or creates a new one.</summary>
public enum ChoreographyMode
{
    Enhance,
    CreateNew,
}

/// <summary>The choreography styles.</summary>
public enum ChoreographyStyleId
{
    Blend,
    Brad,
    Don,
    Erin,
    Ryan,
}

/// <summary>The kind of a scene.</summary>
internal enum SceneKind
{
    /// <summary>
    /// Internal, so it is usable only inside this assembly, unlike the public enums around it.
    /// </summary>
    Normal,
    Intro,
    Build,
    Impact,
    Soften,
    Finale,
}

/// <summary>The kind of a song section.</summary>
public enum SectionKind
{
    Intro,
    Verse,
    Build,
    Chorus,
    Breakdown,
    Outro,
}

/// <summary>Which wave effect a cast rolls.</summary>
public enum WaveCastEffect
{
    Auto,
    LeftToRight,
    RightToLeft,
    BothDirections,
    SplitFromCenter,
    SidesToCenter,
}
