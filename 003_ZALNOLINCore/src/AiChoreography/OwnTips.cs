/*
 * Holds the fixed list of seven editing tips and the helpers that work with it. For filters the
 * list by whether lighting placeholders are on. AllRead and FirstUnread check that list against a
 * set of read tip numbers, which ParseRead builds from comma-separated text. FindVideo pairs a tip
 * with a lesson by its title prefix.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// One numbered tip about editing a show.
public sealed record OwnTip(int Number, string Title, string Text, bool AboutPlaceholders = false);

public static class OwnTips
{
    /// Tips 5–7 are about the lighting placeholders and are only listed when
    /// placeholders are on.
    public static IReadOnlyList<OwnTip> For(bool placeholders)
        => All.Where(t => placeholders || !t.AboutPlaceholders).ToList();

    /// <summary>
    /// Read numbers outside the filtered list neither help nor hurt, such as a placeholder tip read
    /// while placeholders are off.
    /// </summary>
    public static bool AllRead(IReadOnlyCollection<int> read, bool placeholders)
        => For(placeholders).All(t => read.Contains(t.Number));

    /// Where the practice shows resume.
    public static int FirstUnread(IReadOnlyList<OwnTip> tips, IReadOnlyCollection<int> read)
    {
        int i = tips.ToList().FindIndex(t => !read.Contains(t.Number));
        // When every tip is read, FindIndex gives -1 and practice starts again at index 0; the
        // result is an index into tips, not a tip number.
        return i < 0 ? 0 : i;
    }

    /// <summary>
    /// Null reads as empty, and entries that don't parse or are zero or less are dropped; repeats
    /// collapse, so "3, x,3,-1" gives {3}.
    /// </summary>
    public static HashSet<int> ParseRead(string text)
        => new((text ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => int.TryParse(s, out var n) ? n : 0).Where(n => n > 0));

    /// The lesson video whose title starts with "Tip N".
    public static T? FindVideo<T>(OwnTip tip, IEnumerable<T> lessons, Func<T, string> titleOf) where T : class
    {
        var prefix = "Tip " + tip.Number;
        return lessons.FirstOrDefault(l =>
        {
            var t = titleOf(l).Trim();
            // The digit check stops "Tip 1" from matching "Tip 12", while "Tip 1: Height" or a
            // bare "Tip 1" match; case is ignored and the first match wins.
            return t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && (t.Length == prefix.Length || !char.IsDigit(t[prefix.Length]));
        });
    }

    public static readonly IReadOnlyList<OwnTip> All =
    [
        new(1, "Change a fixture’s height", "Click the first cell of the water fixture you " +
            "want to change, then choose a new height from the pop-up menu."),
        new(2, "Change the timing", "Click and drag the cells to a new position to change " +
            "when the water rises and falls."),
        new(3, "Add new water", "Click the fixture’s row where you want the water to begin, " +
            "then choose a height. Scroll to where you want it to stop, click that cell, and " +
            "choose 0."),
        new(4, "Remove water", "Right-click the water you don’t want, or select it and press " +
            "Delete on your keyboard."),
        new(5, "Change the lighting", "Click the Module FX section you want to change, then " +
            "pick new colors or even a different lighting effect. Click Apply, and ZALNOLIN " +
            "replaces that area with your new lighting.", AboutPlaceholders: true),
        new(6, "Adjust the lighting timing", "Hover over the beginning or end of the Module " +
            "FX section until your pointer becomes a double arrow, then click and drag it to a " +
            "new position.", AboutPlaceholders: true),
        new(7, "Create your own lighting", "Click the placeholder for the area you want to " +
            "change, then press Delete. You can then fill in the area with your own lights.",
            AboutPlaceholders: true),
    ];
}
