/* Small helpers of the main window: a brush from a hex string, a joiner for card subtitles and
   the simulator's pixel-to-scale step. */
using System.Windows.Media;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    private static SolidColorBrush Hex(string hex) =>
        new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>Joins the non-empty parts with a middle dot, e.g. "Alex · Mar 3, 4:05 PM".</summary>
    private static string Join(IEnumerable<string?> parts) =>
        string.Join(" · ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>
    /// The scale that makes a typed pixel length come out: the pixels divided by the product of
    /// every other factor.
    /// </summary>
    private static float ul(float px, float others) => px / others;
}
