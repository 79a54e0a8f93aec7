using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.SongLibrary;

/// <summary>
/// The audience channels a song can be shown on.
/// </summary>
public static class AttendeeChannel
{
    /// <summary>The stadium channel.</summary>
    public const string Stadium = "stadium";

    /// <summary>The stream channel.</summary>
    public const string Stream = "stream";
}

/// <summary>User-management access levels for the CMS.</summary>
public static class CmsAccessLevel
{
    /// <summary>View-only access.</summary>
    public const string ReadOnly = "read";

    /// <summary>Full access.</summary>
    public const string Full = "full";
}
