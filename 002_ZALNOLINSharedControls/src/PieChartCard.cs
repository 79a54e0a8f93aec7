/*
 * A titled card that draws one pie chart with a legend (label and value text per slice) and an
 * optional footer line. ShowStatisticsPanel fills three of them with SetData and SetFooter; the
 * header may hold an extra control beside the title (HeaderContent).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ZALNOLIN.Shared.Controls;

/// <summary>One slice: its legend label, its size and the text shown for its value.</summary>
public sealed record PieSlice(string Label, double Value, string ValueText);

/// <summary>A card with a title, a pie chart, its legend and a footer.</summary>
public class PieChartCard : UserControl
{
    private static readonly Brush[] Palette =
    [
        Brushes.SteelBlue, Brushes.DarkOrange, Brushes.SeaGreen, Brushes.IndianRed,
        Brushes.MediumPurple, Brushes.Goldenrod, Brushes.CadetBlue, Brushes.OliveDrab,
        Brushes.Peru, Brushes.SlateGray, Brushes.Orchid, Brushes.Teal,
    ];

    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold };
    private readonly ContentControl _header = new() { Margin = new Thickness(8, 0, 0, 0) };
    private readonly Canvas _pie = new() { Width = 140, Height = 140, Margin = new Thickness(4) };
    private readonly StackPanel _legend = new() { Margin = new Thickness(8, 4, 0, 0) };
    private readonly TextBlock _footer = new() { Margin = new Thickness(0, 4, 0, 0) };

    public PieChartCard()
    {
        var head = new DockPanel();
        head.Children.Add(_title);
        head.Children.Add(_header);
        DockPanel.SetDock(_title, Dock.Left);
        var body = new StackPanel { Orientation = Orientation.Horizontal };
        body.Children.Add(_pie);
        body.Children.Add(_legend);
        var card = new DockPanel();
        card.Children.Add(head);
        card.Children.Add(_footer);
        card.Children.Add(body);
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        Content = new Border
        {
            BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(1),
            Padding = new Thickness(8), Child = card,
        };
    }

    public string Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    public object? HeaderContent
    {
        get => _header.Content;
        set => _header.Content = value;
    }

    /// <summary>Redraws the pie and its legend; the footer is cleared.</summary>
    public void SetData(IReadOnlyList<PieSlice> slices)
    {
        _pie.Children.Clear();
        _legend.Children.Clear();
        _footer.Text = "";
        var total = slices.Sum(s => Math.Max(0, s.Value));
        if (total <= 0)
        {
            _legend.Children.Add(new TextBlock { Text = "No data" });
            return;
        }
        double radius = _pie.Width / 2, start = 0;
        var centre = new Point(radius, radius);
        for (var i = 0; i < slices.Count; i++)
        {
            var brush = Palette[i % Palette.Length];
            var sweep = Math.Max(0, slices[i].Value) / total * 360;
            _pie.Children.Add(sweep >= 359.999
                ? new Ellipse { Width = radius * 2, Height = radius * 2, Fill = brush }
                : new Path { Fill = brush, Data = Wedge(centre, radius, start, sweep) });
            start += sweep;
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Rectangle { Width = 10, Height = 10, Fill = brush, Margin = new Thickness(0, 0, 4, 0) });
            row.Children.Add(new TextBlock { Text = $"{slices[i].Label}: {slices[i].ValueText}" });
            _legend.Children.Add(row);
        }
    }

    /// <summary>Shows "label: value" under the chart.</summary>
    public void SetFooter(string label, string value) => _footer.Text = $"{label}: {value}";

    private static Geometry Wedge(Point centre, double radius, double startDegrees, double sweepDegrees)
    {
        Point At(double degrees) => new(
            centre.X + radius * Math.Sin(degrees * Math.PI / 180),
            centre.Y - radius * Math.Cos(degrees * Math.PI / 180));
        var figure = new PathFigure { StartPoint = centre, IsClosed = true };
        figure.Segments.Add(new LineSegment(At(startDegrees), true));
        figure.Segments.Add(new ArcSegment(At(startDegrees + sweepDegrees), new Size(radius, radius), 0,
            sweepDegrees > 180, SweepDirection.Clockwise, true));
        return new PathGeometry([figure]);
    }
}
