using System.Collections.Generic;

namespace ZALNOLIN.App;

/// <summary>One release's worth of changes</summary>
public sealed class WhatsNewEntry
{
    /// <summary>Build number of the release</summary>
    public int Build { get; set; }

    /// <summary>Version string for display</summary>
    public string Version { get; set; } = "";

    /// <summary>Bullet points describing changes in this release</summary>
    public List<string> Items { get; set; } = new();
}
