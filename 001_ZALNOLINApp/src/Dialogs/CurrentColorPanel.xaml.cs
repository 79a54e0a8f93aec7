/*
 * Builds a color picker whose single swatch area is rebuilt on demand into one of four views: the
 * default swatches plus 64 custom slots, a filtered crayon list, themed palette strips, or a hex
 * field with RGB sliders. Nearly every way of choosing a color funnels into SelectColor. It
 * updates CurrentHex and the preview chip, keeps the hex and RGB controls in step, records a
 * harmony history entry and raises ColorSelected. When a gradient end is armed, it fills that end
 * instead. Custom slots are read from and written to PaletteSettings.CustomSwatches, saved after
 * each change and redrawn by RefreshCustomSlots. Fill, fade, gradient, paint-mode and eyedropper
 * actions are only raised as events for the host to carry out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core;

namespace ZALNOLIN.App.Dialogs;

public partial class CurrentColorPanel : UserControl
{
    // Palette-specific removals — delete an entry here to drop it from
    // that palette's UI only, without touching the underlying data.
    private static readonly HashSet<string> RemovedCrayolaNames = new(StringComparer.Ordinal)
    {
        "Almond", "Antique Brass", "Apricot", "Asparagus", "Atomic Tangerine",
        "Beaver", "Black", "Blue Bell", "Blue Gray", "Brown", "Cadet Blue",
        "Chestnut", "Copper", "Eggplant", "Fern", "Forest Green", "Jazzberry Jam",
        "Macaroni and Cheese", "Mahogany", "Manatee", "Maroon", "Midnight Blue",
        "Olive Green", "Outer Space", "Periwinkle", "Plum", "Purple Heart",
        "Purple Mountain's Majesty", "Purple Pizzazz", "Raw Sienna", "Raw Umber",
        "Razzmatazz", "Salmon", "Scarlet", "Sea Green", "Sepia", "Shadow",
        "Silver", "Spring Green", "Tan", "Thistle", "Timberwolf", "Vivid Violet",
        "White", "Wild Blue Yonder", "Wisteria", "Yellow", "Yellow Green",
        "Gray", "Gold", "Desert Sand", "Green Yellow", "Magic Mint", "Maize",
        "Melon", "Orchid", "Peach", "Piggy Pink", "Red Violet", "Royal Purple",
    };

    /// <summary>
    /// Built once when the type is first used: the crayon list keeps its source order, minus any
    /// name in RemovedCrayolaNames. That set compares ordinally, so a removal entry must match the
    /// source name exactly, including case.
    /// </summary>
    private static readonly IReadOnlyList<(string Hex, string Name)> CrayonColors =
        PaletteData.CrayolaColors.Where(c => !RemovedCrayolaNames.Contains(c.Name)).ToList();

    /// <summary>
    /// Theme keys that BuildColorHuntGrid skips entirely; matching ignores case, so "Pastel" and
    /// "pastel" are both dropped.
    /// </summary>
    private static readonly HashSet<string> RemovedColorHuntThemes =
        new(new[] { "pastel", "dark", "light", "vintage" }, StringComparer.OrdinalIgnoreCase);

    // Palette numbers of the "popular" theme to drop (1-based, matching the displayed "Palette N" label).
    private static readonly HashSet<int> RemovedPopularPaletteNumbers = new() { 1, 2, 13, 14, 17, 18, 19, 20, 24, 25, 28 };

    // DefaultSwatches[1] = bright red.
    public static readonly (string Hex, string Name)[] DefaultSwatches =
    {
        ("#000000", "Off"),          // exceptional: black comes first, "off" label
        ("#FF0000", "Red"),
        ("#FFA500", "Orange"),
        ("#FFFF00", "Yellow"),
        ("#00FF00", "Green"),
        ("#0000FF", "Blue"),
        ("#8B00FF", "Indigo"),       // exceptional: indigo between blue and violet
        ("#EE82EE", "Light Violet"),
        ("#FF00FF", "Magenta"),
        ("#00FFFF", "Cyan"),
        ("#F5276C", "Hot Pink"),
        ("#00FF7F", "Spring Green"),
        ("#90EE90", "Light Green"),
        ("#FFCC99", "Light Orange"),
        ("#FFFFFF", "White"),
        ("#FFE4B5", "Incandescent"),
    };

    /// <summary>
    /// Holds the 64 custom slots; every slot change below writes into it and calls Save before
    /// redrawing.
    /// </summary>
    private readonly PaletteSettings _settings;
    /// <summary>
    /// Raised from SelectColor only when raiseEvent is true and no gradient end is armed, so the
    /// constructor's initial selection does not notify the host.
    /// </summary>
    public event Action<string>? ColorSelected;
    /// <summary>
    /// Starts as the red default. The views here produce "#RRGGBB" strings, but eyedropper, dropped
    /// and saved values are passed through as given.
    /// </summary>
    public string CurrentHex { get; private set; } = DefaultSwatches[1].Hex;

    /// <summary>
    /// Updated only when SelectColor is called with resetBrightness set, and every caller in this
    /// class passes true, so it follows CurrentHex.
    /// </summary>
    private string _baseHex = DefaultSwatches[1].Hex;

    /// <summary>
    /// Changed by reloading a gradient slot, by an armed selection, by a drop onto a gradient
    /// swatch, or by a swap.
    /// </summary>
    public string GradientStartHex { get; private set; } = "#0000FF";
    public string GradientEndHex { get; private set; } = "#000000";
    /// <summary>
    /// Null, "start" or "end"; set by the gradient swatch handlers and consumed and cleared by the
    /// next SelectColor call.
    /// </summary>
    private string? _armedGradientTarget;

    /// <summary>
    /// These references are only non-null while the hex view is built; ActivatePalette nulls them
    /// so the sync code becomes a no-op in the other views.
    /// </summary>
    private TextBox? _hexInputBox;
    private Slider? _rSlider, _gSlider, _bSlider;
    private TextBlock? _rValueText, _gValueText, _bValueText;
    /// <summary>
    /// Raised while SyncRgbSlidersFromHex writes slider values, so the resulting ValueChanged
    /// events do not call SelectColor again and loop.
    /// </summary>
    private bool _suppressRgbEvent;

    /// <summary>
    /// Custom drag format whose payload is "start|end", built by BuildGradientDragPayload and read
    /// back by TryParseGradientDragPayload.
    /// </summary>
    public const string GradientDragFormat = "AC4Gradient";
    /// <summary>
    /// Index i here always matches CustomSwatches[i]; the borders are recreated on each
    /// BuildSwatchGrid call.
    /// </summary>
    private readonly Border[] _customSlotBorders = new Border[64];

    /// <summary>
    /// Once the history exceeds 20 entries, the oldest is removed from the front.
    /// </summary>
    private const int MaxHarmonyHistory = 20;
    private readonly List<HarmonyCombination> _harmonyHistory = new();
    /// <summary>
    /// -1 means nothing has been recorded yet, and RenderHarmonyRow then leaves the row empty.
    /// </summary>
    private int _harmonyHistoryIndex = -1;

    /// <summary>
    /// Snapshots a base color together with its generated suggestions, so stepping back shows the
    /// earlier set without regenerating it.
    /// </summary>
    private readonly record struct HarmonyCombination(string BaseHex, System.Collections.Generic.IReadOnlyList<(string Hex, string Name)> Colors);

    /// <summary>
    /// Order matters here: the named XAML elements exist only after InitializeComponent, and
    /// _settings must be set before BuildSwatchGrid, because RefreshCustomSlots reads it.
    /// </summary>
    public CurrentColorPanel(PaletteSettings settings)
    {
        InitializeComponent();
        _settings = settings;

        // Builds the default view directly rather than through ActivatePalette, since no other
        // view has been shown yet.
        BuildSwatchGrid();
        // The palette buttons are the selectors themselves - rendering this
        // view right now IS selecting colors mode.
        ColorPaletteButton.IsChecked = true;

        RefreshGradientVisuals();
        // Passes raiseEvent false so the host is not notified at construction, but this still
        // records the first harmony entry and fills the suggestion row.
        SelectColor(DefaultSwatches[1].Hex, resetBrightness: true, raiseEvent: false);
    }

    /// <summary>
    /// Makes the four view toggles behave like radio buttons, then clears per-view state before the
    /// rebuild callback repopulates SwatchGrid.
    /// </summary>
    private void ActivatePalette(System.Windows.Controls.Primitives.ToggleButton button, Action rebuild)
    {
        foreach (var other in new[] { ColorPaletteButton, CrayonColorsButton, SwatchesButton, HexButton })
            other.IsChecked = ReferenceEquals(other, button);

        // Dropping the hex-view references stops later SelectColor calls from writing into
        // controls that are no longer in the grid.
        _hexInputBox = null;
        _rSlider = _gSlider = _bSlider = null;
        _rValueText = _gValueText = _bValueText = null;
        // Restores the fixed height, because the hex view sets it to NaN so the container sizes to
        // its content.
        SwatchContainerBorder.Height = 134;
        rebuild();
    }

    private void ColorPaletteButton_Click(object sender, RoutedEventArgs e)
        => ActivatePalette(ColorPaletteButton, () =>
        {
            // The other views set 2 or 1 columns, so the count must be restored before rebuilding.
            SwatchGrid.Columns = 8;
            BuildSwatchGrid();
        });

    // The custom-slot area below the fixed default swatches lets the user
    // store up to 64 of their own colors or saved gradients.
    private void BuildSwatchGrid()
    {
        // The grid is 16 default swatches followed by 64 slots, 80 children in 8 columns, which
        // gives 10 rows inside the 134-high scroll area.
        SwatchGrid.Children.Clear();

        foreach (var (hex, name) in DefaultSwatches)
        {
            var swatch = new Border
            {
                Width = 26,
                Height = 21,
                CornerRadius = new CornerRadius(4),
                Background = ToBrush(hex),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 5),
                ToolTip = name,
                Cursor = Cursors.Hand,
            };
            // Each foreach iteration has its own hex variable, so each swatch's closure selects
            // its own color.
            swatch.MouseLeftButtonDown += (_, _) => SelectColor(hex, resetBrightness: true, raiseEvent: true);
            SwatchGrid.Children.Add(swatch);
        }

        for (int i = 0; i < 64; i++)
        {
            // Copies the loop counter, because a for-loop variable is shared, and the closures
            // would otherwise all see 64.
            int slotIndex = i;
            var border = new Border
            {
                Width = 26,
                Height = 21,
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, 5),
                Cursor = Cursors.Hand,
            };
            // A left press first offers the slot for dragging, and falls back to a click if the
            // drop is not accepted.
            border.MouseLeftButtonDown += (_, e) => CustomSlot_MouseLeftButtonDown(slotIndex, border, e);
            // A right-click empties the slot; marking the event handled keeps it from bubbling
            // further.
            border.MouseRightButtonDown += (_, e) => { ClearCustomSlot(slotIndex); e.Handled = true; };
            _customSlotBorders[i] = border;
            SwatchGrid.Children.Add(border);
        }

        // Paints the freshly created borders from the saved slot data.
        RefreshCustomSlots();
    }

    // The crayon list gets its own 2-column layout of compact color chip + name rows.
    private void CrayonColorsButton_Click(object sender, RoutedEventArgs e)
    {
        // Clicking the already-checked toggle unchecks it, and that falls back to the Colors view
        // rather than leaving no view selected.
        if (CrayonColorsButton.IsChecked == true)
            ActivatePalette(CrayonColorsButton, BuildCrayonColorGrid);
        else
            ColorPaletteButton_Click(ColorPaletteButton, e);
    }

    /// <summary>
    /// Each crayon color becomes a chip-and-name row in two columns; clicking a row selects that
    /// color.
    /// </summary>
    private void BuildCrayonColorGrid()
    {
        SwatchGrid.Children.Clear();
        SwatchGrid.Columns = 2;

        foreach (var (hex, name) in CrayonColors)
        {
            var chip = new Border
            {
                Width = 18,
                Height = 18,
                CornerRadius = new CornerRadius(4),
                Background = ToBrush(hex),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
            };
            var label = new TextBlock
            {
                Text = name,
                FontSize = 10,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(4, 0, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new Thickness(0, 0, 6, 6),
                Cursor = Cursors.Hand,
                ToolTip = name,
            };
            row.Children.Add(chip);
            row.Children.Add(label);
            row.MouseLeftButtonDown += (_, _) => SelectColor(hex, resetBrightness: true, raiseEvent: true);
            SwatchGrid.Children.Add(row);
        }
    }

    private void SwatchesButton_Click(object sender, RoutedEventArgs e)
    {
        if (SwatchesButton.IsChecked == true)
            ActivatePalette(SwatchesButton, BuildColorHuntGrid);
        else
            ColorPaletteButton_Click(ColorPaletteButton, e);
    }

    /// <summary>
    /// Adds one labeled row per palette, each with a four-column strip of cells that select their
    /// color when clicked. Themes in RemovedColorHuntThemes are skipped, and so are listed palette
    /// numbers of the "popular" theme.
    /// </summary>
    private void BuildColorHuntGrid()
    {
        SwatchGrid.Children.Clear();
        SwatchGrid.Columns = 1;

        foreach (var (theme, palettes) in PaletteData.ColorHuntThemes)
        {
            if (RemovedColorHuntThemes.Contains(theme)) continue;
            var label = ToTitleCase(theme);
            for (int i = 0; i < palettes.Length; i++)
            {
                // Numbering stays tied to the source position, so labels keep gaps. Because 1 and
                // 2 are removed, the first popular row reads "Popular Palette 3".
                int paletteNumber = i + 1;
                if (theme.Equals("popular", StringComparison.OrdinalIgnoreCase)
                    && RemovedPopularPaletteNumbers.Contains(paletteNumber)) continue;
                var row = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
                row.Children.Add(new TextBlock
                {
                    Text = $"{label} Palette {paletteNumber}",
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 10,
                    Margin = new Thickness(0, 0, 0, 2),
                });

                // Cells fill the fixed four-column, 20-high strip in the palette's order, and each
                // cell's tooltip shows its hex string.
                var strip = new System.Windows.Controls.Primitives.UniformGrid { Columns = 4, Height = 20 };
                foreach (var hex in palettes[i])
                {
                    var cell = new Border
                    {
                        Background = ToBrush(hex),
                        Cursor = Cursors.Hand,
                        ToolTip = hex,
                    };
                    cell.MouseLeftButtonDown += (_, _) => SelectColor(hex, resetBrightness: true, raiseEvent: true);
                    strip.Children.Add(cell);
                }

                row.Children.Add(strip);
                SwatchGrid.Children.Add(row);
            }
        }
    }

    /// <summary>
    /// Uppercases only the first character and leaves the rest as is, so "popular" becomes
    /// "Popular"; an empty string is returned unchanged.
    /// </summary>
    private static string ToTitleCase(string s)
        => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    private void HexButton_Click(object sender, RoutedEventArgs e)
    {
        if (HexButton.IsChecked == true)
            ActivatePalette(HexButton, BuildHexInputView);
        else
            ColorPaletteButton_Click(ColorPaletteButton, e);
    }

    /// <summary>
    /// Replaces the grid with a hex text box and three RGB slider rows, keeping references to them
    /// so SelectColor and the sliders can update each other.
    /// </summary>
    private void BuildHexInputView()
    {
        SwatchGrid.Children.Clear();
        SwatchGrid.Columns = 1;
        // NaN lets the container grow to fit the four rows instead of the fixed 134.
        SwatchContainerBorder.Height = double.NaN;

        var hexRow = new Grid { Margin = new Thickness(8, 8, 8, 10) };
        hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hexRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var hexLabel = new TextBlock
        {
            Text = "HEX",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
        };

        // The padding is reused for the width calculation so the box fits six digits exactly, plus
        // 5 units of slack.
        var innerPadding = new Thickness(6, 1, 6, 1);
        // MaxLength 7 leaves room for an optional leading '#' in front of six digits; the box
        // shows the current color without its '#'.
        _hexInputBox = new TextBox
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x1F, 0x1F)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
            Padding = innerPadding,
            MaxLength = 7,
            Text = CurrentHex.TrimStart('#'),
            FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Width = MeasureTextWidth("000000", 12) + innerPadding.Left + innerPadding.Right + 5,
        };
        // Input is only committed on Enter or loss of focus, not per keystroke, so partially typed
        // values are never applied.
        _hexInputBox.LostFocus += (_, _) => CommitHexInputBox();
        _hexInputBox.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitHexInputBox(); };

        Grid.SetColumn(hexLabel, 0);
        Grid.SetColumn(_hexInputBox, 1);
        hexRow.Children.Add(hexLabel);
        hexRow.Children.Add(_hexInputBox);

        SwatchGrid.Children.Add(hexRow);

        (_rSlider, _rValueText) = AddRgbRow("R", Color.FromRgb(0xE0, 0x40, 0x40));
        (_gSlider, _gValueText) = AddRgbRow("G", Color.FromRgb(0x40, 0xC0, 0x40));
        (_bSlider, _bValueText) = AddRgbRow("B", Color.FromRgb(0x50, 0x90, 0xFF));

        // Sets the sliders to the current color under suppression, so building the view does not
        // trigger a selection.
        SyncRgbSlidersFromHex(CurrentHex);
    }

    /// <summary>
    /// Measures with a fixed Segoe UI typeface at this control's DPI, so the width matches how the
    /// text box renders the digits.
    /// </summary>
    private double MeasureTextWidth(string text, double fontSize)
    {
        var typeface = new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var formatted = new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, fontSize, Brushes.Black, dpi);
        return formatted.Width;
    }

    /// <summary>
    /// Appends the row straight to SwatchGrid, so the order of the calls sets the row order: R,
    /// then G, then B, below the hex row.
    /// </summary>
    private (Slider Slider, TextBlock Value) AddRgbRow(string label, Color labelColor)
    {
        var row = new Grid { Margin = new Thickness(8, 0, 8, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var labelText = new TextBlock
        {
            Text = label,
            Width = 14,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(labelColor),
        };

        var slider = new Slider
        {
            Minimum = 0,
            Maximum = 255,
            Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };

        var valueText = new TextBlock
        {
            Text = "0",
            Width = 28,
            TextAlignment = TextAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = Brushes.White,
        };

        Grid.SetColumn(labelText, 0);
        Grid.SetColumn(slider, 1);
        Grid.SetColumn(valueText, 2);
        row.Children.Add(labelText);
        row.Children.Add(slider);
        row.Children.Add(valueText);

        SwatchGrid.Children.Add(row);

        // Hooked up last; values set later by SyncRgbSlidersFromHex are ignored here through
        // _suppressRgbEvent.
        slider.ValueChanged += (_, _) => RgbSlider_ValueChanged();
        return (slider, valueText);
    }

    /// <summary>
    /// Accepts exactly six hex digits with an optional leading '#'. The '#' is stripped before
    /// whitespace is trimmed, so it only counts as the first character. For example, "ff8800"
    /// becomes "#FF8800". Anything else is ignored and left in the box as typed.
    /// </summary>
    private void CommitHexInputBox()
    {
        if (_hexInputBox == null) return;
        string text = _hexInputBox.Text.TrimStart('#').Trim();
        if (text.Length != 6 || !System.Text.RegularExpressions.Regex.IsMatch(text, @"^[0-9A-Fa-f]{6}$"))
            return;
        string normalized = "#" + text.ToUpperInvariant();
        SelectColor(normalized, resetBrightness: true, raiseEvent: true);
        SyncRgbSlidersFromHex(normalized);
    }

    /// <summary>
    /// Does nothing outside the hex view or for text that TryToColor rejects; otherwise it moves
    /// the sliders without triggering a selection and refreshes the number labels.
    /// </summary>
    private void SyncRgbSlidersFromHex(string hex)
    {
        if (_rSlider == null || _gSlider == null || _bSlider == null) return;
        if (!TryToColor(hex, out var color)) return;

        _suppressRgbEvent = true;
        _rSlider.Value = color.R;
        _gSlider.Value = color.G;
        _bSlider.Value = color.B;
        _suppressRgbEvent = false;

        if (_rValueText != null) _rValueText.Text = color.R.ToString();
        if (_gValueText != null) _gValueText.Text = color.G.ToString();
        if (_bValueText != null) _bValueText.Text = color.B.ToString();
    }

    /// <summary>
    /// Rebuilds the color from all three sliders whenever one moves; the byte casts truncate
    /// fractional positions, so 127.9 becomes 127. For example, R 255, G 136, B 0 gives "#FF8800".
    /// </summary>
    private void RgbSlider_ValueChanged()
    {
        if (_suppressRgbEvent || _rSlider == null || _gSlider == null || _bSlider == null) return;
        byte r = (byte)_rSlider.Value;
        byte g = (byte)_gSlider.Value;
        byte b = (byte)_bSlider.Value;
        string hex = $"#{r:X2}{g:X2}{b:X2}";

        if (_rValueText != null) _rValueText.Text = r.ToString();
        if (_gValueText != null) _gValueText.Text = g.ToString();
        if (_bValueText != null) _bValueText.Text = b.ToString();

        // SelectColor then writes the box and sliders again, but under suppression, so this does
        // not recurse.
        if (_hexInputBox != null) _hexInputBox.Text = hex.TrimStart('#');
        SelectColor(hex, resetBrightness: true, raiseEvent: true);
    }

    /// <summary>
    /// Redraws all 64 slots from settings. A slot with both gradient ends shows a gradient even if
    /// it also has a Hex value, a slot with only Hex shows a solid color, and a null slot shows the
    /// empty style.
    /// </summary>
    private void RefreshCustomSlots()
    {
        for (int i = 0; i < 64; i++)
        {
            var slot = _settings.CustomSwatches[i];
            var border = _customSlotBorders[i];
            // Both ends are required; a slot with only one end falls through to the Hex check.
            if (slot?.GradientStart is { } gs && slot.GradientEnd is { } ge)
            {
                if (slot.GradientCenter is { } gc)
                {
                    var stops = new GradientStopCollection
                    {
                        new GradientStop(ToColor(gs), 0.0),
                        new GradientStop(ToColor(gc), 0.5),
                        new GradientStop(ToColor(ge), 1.0),
                    };
                    // Start, center and end are placed at 0, 0.5 and 1 along a left-to-right axis.
                    border.Background = new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 0));
                    border.ToolTip = "Saved gradient (Start/Center/End) — click to reload into start/end";
                }
                else
                {
                    // Angle 0 gives the same left-to-right direction as the three-stop case.
                    border.Background = new LinearGradientBrush(ToColor(gs), ToColor(ge), 0);
                    border.ToolTip = "Saved gradient — click to reload into start/end";
                }
                // A white border marks gradient slots apart from the black border of solid colors.
                border.BorderBrush = Brushes.White;
                border.BorderThickness = new Thickness(1);
            }
            else if (slot?.Hex is { } h)
            {
                border.Background = ToBrush(h);
                border.BorderBrush = Brushes.Black;
                border.BorderThickness = new Thickness(1);
                border.ToolTip = h;
            }
            else
            {
                border.Background = new SolidColorBrush(Color.FromRgb(0x2B, 0x2B, 0x2B));
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(0x8A, 0x8A, 0x8A));
                border.BorderThickness = new Thickness(1);
                border.ToolTip = null;
            }
        }
    }

    /// <summary>
    /// For example, "#0000FF" and "#000000" become "#0000FF|#000000"; a center color is not carried
    /// in the payload.
    /// </summary>
    private static string BuildGradientDragPayload(string startHex, string endHex) => $"{startHex}|{endHex}";

    /// <summary>
    /// Succeeds only when the payload splits into exactly two parts, so "a|b|c" or a string without
    /// '|' fails. On failure, both outputs are empty. The parts are not checked as colors.
    /// </summary>
    public static bool TryParseGradientDragPayload(string payload, out string startHex, out string endHex)
    {
        var parts = payload.Split('|');
        if (parts.Length == 2)
        {
            startHex = parts[0];
            endHex = parts[1];
            return true;
        }
        startHex = endHex = "";
        return false;
    }

    /// <summary>
    /// DoDragDrop blocks until the drag ends and returns None when nothing accepted the data. A
    /// plain click therefore still reaches CustomSlot_Click. An empty slot has nothing to drag and
    /// goes straight to the click path.
    /// </summary>
    private void CustomSlot_MouseLeftButtonDown(int slotIndex, Border border, MouseButtonEventArgs e)
    {
        var slot = _settings.CustomSwatches[slotIndex];
        DataObject? data;
        if (slot?.GradientStart is { } gs && slot.GradientEnd is { } ge)
            data = new DataObject(GradientDragFormat, BuildGradientDragPayload(gs, ge));
        else if (slot?.Hex is { } h)
            data = new DataObject(DataFormats.StringFormat, h);
        else
            data = null;
        // The click action is skipped only when a drop target accepted the data.
        if (data is { } && DragDrop.DoDragDrop(border, data, DragDropEffects.Copy) != DragDropEffects.None)
        {
            e.Handled = true;
            return;
        }
        CustomSlot_Click(slotIndex);
    }

    /// <summary>
    /// A gradient slot reloads both ends and asks the host to apply it, including any saved center.
    /// A solid slot becomes the current color. An empty slot stores the current color.
    /// </summary>
    private void CustomSlot_Click(int slotIndex)
    {
        var slot = _settings.CustomSwatches[slotIndex];
        if (slot?.GradientStart is { } gs && slot.GradientEnd is { } ge)
        {
            GradientStartHex = gs;
            GradientEndHex = ge;
            RefreshGradientVisuals();
            // A center exists only in slots saved with one, so two-stop slots pass null here.
            GradientApplyRequested?.Invoke(gs, ge, slot.GradientCenter);
            return;
        }
        if (slot?.Hex is { } h)
        {
            SelectColor(h, resetBrightness: true, raiseEvent: true);
        }
        else
        {
            // Left-clicking an empty slot fills that slot rather than the first empty one, unlike
            // Add to Palette.
            _settings.CustomSwatches[slotIndex] = new SwatchSlot { Hex = CurrentHex };
            _settings.Save();
            RefreshCustomSlots();
        }
    }

    /// <summary>
    /// Returns early for an empty slot, so no save or redraw happens when nothing changed.
    /// </summary>
    private void ClearCustomSlot(int slotIndex)
    {
        if (_settings.CustomSwatches[slotIndex] == null) return;
        _settings.CustomSwatches[slotIndex] = null;
        _settings.Save();
        RefreshCustomSlots();
    }

    /// <summary>
    /// Uses the lowest empty index. When all 64 slots are taken, nothing is stored and nothing is
    /// reported.
    /// </summary>
    public void SaveGradientToNextEmptySlot(string startHex, string endHex, string? centerHex = null)
    {
        for (int i = 0; i < 64; i++)
        {
            if (_settings.CustomSwatches[i] != null) continue;
            _settings.CustomSwatches[i] = new SwatchSlot { GradientStart = startHex, GradientEnd = endHex, GradientCenter = centerHex };
            _settings.Save();
            RefreshCustomSlots();
            return;
        }
    }

    /// <summary>
    /// Stores the current color in the lowest empty slot; does nothing when all 64 are full.
    /// </summary>
    private void AddToPaletteButton_Click(object sender, RoutedEventArgs e)
    {
        for (int i = 0; i < 64; i++)
        {
            if (_settings.CustomSwatches[i] != null) continue;
            _settings.CustomSwatches[i] = new SwatchSlot { Hex = CurrentHex };
            _settings.Save();
            RefreshCustomSlots();
            break;
        }
    }

    // When a gradient target is armed, the next swatch click
    // fills the start or end slot instead of becoming the current color.
    private void SelectColor(string hex, bool resetBrightness, bool raiseEvent)
    {
        // An armed selection only sets one gradient end and then disarms. CurrentHex, the chip,
        // the history and ColorSelected are all left untouched.
        if (_armedGradientTarget != null)
        {
            // Any armed value other than "start" is treated as the end.
            if (_armedGradientTarget == "start") GradientStartHex = hex;
            else GradientEndHex = hex;
            _armedGradientTarget = null;
            RefreshGradientVisuals();
            return;
        }

        if (resetBrightness) _baseHex = hex;
        CurrentHex = hex;
        CurrentColorChip.Background = ToBrush(hex);
        // Keeps the hex box, if shown, in step with colors chosen from other controls, such as a
        // harmony chip.
        if (_hexInputBox != null) _hexInputBox.Text = hex.TrimStart('#');
        SyncRgbSlidersFromHex(hex);
        // Recorded even when raiseEvent is false, which is why the suggestion row is filled at
        // startup.
        RecordHarmonyCombination(hex);
        if (raiseEvent) ColorSelected?.Invoke(hex);
    }

    /// <summary>
    /// Adds an entry unless the color equals the newest base, so repeated clicks on one color do
    /// not fill the history. The view always jumps to the newest entry, even after the user has
    /// stepped back. For example, a 21st entry evicts the first and sets the index to 19.
    /// </summary>
    private void RecordHarmonyCombination(string hex)
    {
        if (_harmonyHistory.Count == 0 || _harmonyHistory[^1].BaseHex != hex)
        {
            _harmonyHistory.Add(new HarmonyCombination(hex, ColorMath.GenerateComplementaryColors(hex)));
            if (_harmonyHistory.Count > MaxHarmonyHistory)
                _harmonyHistory.RemoveAt(0);
        }
        _harmonyHistoryIndex = _harmonyHistory.Count - 1;
        RenderHarmonyRow();
    }

    private void RenderHarmonyRow()
    {
        HarmonyColorsPanel.Children.Clear();
        // Clearing first means an empty history leaves the row blank, not stale.
        if (_harmonyHistoryIndex < 0) return;

        var combination = _harmonyHistory[_harmonyHistoryIndex];
        bool canGoBack = _harmonyHistoryIndex > 0;
        bool canGoForward = _harmonyHistoryIndex < _harmonyHistory.Count - 1;

        // The arrows move through the history without adding entries, but clicking a suggestion
        // chip calls SelectColor, which records that chip and jumps to the end.
        HarmonyColorsPanel.Children.Add(CreateHarmonyArrow("◀", canGoBack, () => { _harmonyHistoryIndex--; RenderHarmonyRow(); }));

        foreach (var (hex, _) in combination.Colors)
        {
            var chip = new Border
            {
                Width = 26,
                Height = 21,
                CornerRadius = new CornerRadius(4),
                Background = ToBrush(hex),
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 4, 0),
                Cursor = Cursors.Hand,
            };
            chip.MouseLeftButtonDown += (_, _) => SelectColor(hex, resetBrightness: true, raiseEvent: true);
            HarmonyColorsPanel.Children.Add(chip);
        }

        HarmonyColorsPanel.Children.Add(CreateHarmonyArrow("▶", canGoForward, () => { _harmonyHistoryIndex++; RenderHarmonyRow(); }));
    }

    /// <summary>
    /// Disabled arrows get no click handler, so the index can never move past either end. The
    /// transparent background makes the whole 16-wide box clickable, not just the glyph.
    /// </summary>
    private static Border CreateHarmonyArrow(string glyph, bool enabled, Action onClick)
    {
        var arrow = new Border
        {
            Width = 16,
            Height = 21,
            Background = Brushes.Transparent,
            Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
            Margin = new Thickness(0, 0, 4, 0),
            Child = new TextBlock
            {
                Text = glyph,
                FontSize = 12,
                Foreground = enabled ? Brushes.White : new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55)),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        if (enabled) arrow.MouseLeftButtonDown += (_, _) => onClick();
        return arrow;
    }

    private void RefreshGradientVisuals()
    {
    }

    /// <summary>
    /// Clicking the same gradient swatch twice disarms it; clicking the other swatch switches the
    /// target instead.
    /// </summary>
    private void GradientStartSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _armedGradientTarget = _armedGradientTarget == "start" ? null : "start";
        RefreshGradientVisuals();
    }

    private void GradientEndSwatch_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _armedGradientTarget = _armedGradientTarget == "end" ? null : "end";
        RefreshGradientVisuals();
    }

    // The whole point of the gradient feature: clicking the preview bar
    // itself — not a button — applies start..end onto the board, then saves
    // that exact start/end pair into the next empty custom slot.
    private void GradientPreviewBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The host applies the gradient before it is saved, so the board changes even when every
        // slot is full. The center is null, so the saved slot is two-stop.
        GradientApplyRequested?.Invoke(GradientStartHex, GradientEndHex, null);
        SaveGradientToNextEmptySlot(GradientStartHex, GradientEndHex);
    }

    // Reapplies the current start/end gradient without saving it to a slot.
    private void GradientButton_Click(object sender, RoutedEventArgs e)
    {
        GradientApplyRequested?.Invoke(GradientStartHex, GradientEndHex, null);
    }

    /// <summary>
    /// Arguments are start, end and an optional center; the center is only non-null when a
    /// three-stop slot is reloaded.
    /// </summary>
    public event Action<string, string, string?>? GradientApplyRequested;
    public event Action<string>? FillRequested;

    private void FillButton_Click(object sender, RoutedEventArgs e) => FillRequested?.Invoke(CurrentHex);

    /// <summary>
    /// True means paint on click, false means paint with a key.
    /// </summary>
    public event Action<bool>? PaintModeChanged;

    private void PaintModeButton_Click(object sender, RoutedEventArgs e)
    {
        // Click fires after the toggle has flipped, so IsChecked already holds the new mode.
        bool onClick = PaintModeButton.IsChecked == true;
        RefreshPaintModeVisuals(onClick);
        PaintModeChanged?.Invoke(onClick);
    }

    // Pushes a saved preference into the toggle without re-raising PaintModeChanged.
    public void SetPaintOnClickMode(bool onClick)
    {
        // Setting IsChecked from code does not raise Click, which is why PaintModeChanged stays
        // quiet here.
        PaintModeButton.IsChecked = onClick;
        RefreshPaintModeVisuals(onClick);
    }

    private void RefreshPaintModeVisuals(bool onClick)
    {
        // The label and tooltip both come from the same flag, so the button text always matches
        // the mode.
        PaintModeText.Text = onClick ? "On Click" : "With Key";
        PaintModeButton.ToolTip = onClick
            ? "On Click — clicking a lighting cell paints it with the current color instantly"
            : "With Key — click a lighting cell to select it, then press F (or Fill) to paint";
    }

    /// <summary>
    /// Swaps the two ends in one tuple assignment, so no temporary variable is needed.
    /// </summary>
    private void SwapButton_Click(object sender, RoutedEventArgs e)
    {
        (GradientStartHex, GradientEndHex) = (GradientEndHex, GradientStartHex);
        RefreshGradientVisuals();
    }

    /// <summary>
    /// The flag is true for fade up and false for fade down; both carry the current color.
    /// </summary>
    private void FadeUpButton_Click(object sender, RoutedEventArgs e) => FadeRequested?.Invoke(CurrentHex, true);
    private void FadeDownButton_Click(object sender, RoutedEventArgs e) => FadeRequested?.Invoke(CurrentHex, false);

    public event Action<string, bool>? FadeRequested;

    public void SetFadeButtonsEnabled(bool enabled)
    {
    }

    /// <summary>
    /// Carries the toggle's new checked state, so the host knows whether to start or stop picking.
    /// </summary>
    public event Action<bool>? EyedropperToggled;

    private void EyedropperButton_Click(object sender, RoutedEventArgs e) => EyedropperToggled?.Invoke(EyedropperButton.IsChecked == true);

    /// <summary>
    /// The host calls this after a pick. Unchecking from code does not raise Click, so
    /// EyedropperToggled is not raised again. If a gradient end is armed, the picked color fills
    /// that end instead of becoming the current color.
    /// </summary>
    public void OnColorPicked(string hex)
    {
        EyedropperButton.IsChecked = false;
        SelectColor(hex, resetBrightness: true, raiseEvent: true);
    }

    private void CurrentColorChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A plain string is offered, so the drop handlers below, which read StringFormat, receive
        // the hex directly.
        DragDrop.DoDragDrop(CurrentColorChip, CurrentHex, DragDropEffects.Copy);
        e.Handled = true;
    }

    private void GradientStartSwatch_Drop(object sender, DragEventArgs e)
    {
        // Only string data is accepted, so a gradient payload in GradientDragFormat is ignored
        // here. The string is stored without being checked as a color.
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        GradientStartHex = hex;
        RefreshGradientVisuals();
    }

    private void GradientEndSwatch_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
        GradientEndHex = hex;
        RefreshGradientVisuals();
    }

    /// <summary>
    /// Unparseable strings render as gray rather than throwing, so bad saved data still draws.
    /// </summary>
    private static Brush ToBrush(string hex) => TryToColor(hex, out var c) ? new SolidColorBrush(c) : Brushes.Gray;
    private static Color ToColor(string hex) => TryToColor(hex, out var c) ? c : Colors.Gray;

    /// <summary>
    /// Strips any leading '#' characters, then requires exactly six characters that parse as three
    /// hex bytes. For example, "#FF8800" gives R 255, G 136, B 0, while shorthand such as "#F80"
    /// fails. The resulting color is always fully opaque.
    /// </summary>
    private static bool TryToColor(string hex, out Color color)
    {
        color = default;
        string value = hex.TrimStart('#');
        if (value.Length != 6
            || !byte.TryParse(value.Substring(0, 2), NumberStyles.HexNumber, null, out byte r)
            || !byte.TryParse(value.Substring(2, 2), NumberStyles.HexNumber, null, out byte g)
            || !byte.TryParse(value.Substring(4, 2), NumberStyles.HexNumber, null, out byte b))
        {
            return false;
        }
        color = Color.FromRgb(r, g, b);
        return true;
    }
}
