/*
 * Builds one card per flagged sequence line, showing its time, the reasons it was flagged and an
 * editable copy of the line with the offending tokens painted red, then writes the edits back into
 * the split text. The constructor maps each review column to a line index, groups the review items
 * by column and records each card's editor in _rows. ReconvertButton_Click later reads those
 * editors back into their lines and rejoins everything into UpdatedCtlText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Legacy;

namespace ZALNOLIN.App.Dialogs;

public partial class CtlIssueEditorDialog : Window
{
    private static readonly Brush OffendingTokenBrush = new SolidColorBrush(Color.FromRgb(0xFF, 0x55, 0x55));

    /// <summary>
    /// Pairs each card's editor with the index in _lines that it replaces; the constructor fills it
    /// and Re-convert reads it back.
    /// </summary>
    private readonly List<(int LineIndex, RichTextBox Editor)> _rows = new();
    /// <summary>
    /// Split on '\n' only, so lines from CRLF text keep a trailing '\r' until an edit overwrites
    /// them.
    /// </summary>
    private readonly string[] _lines;

    /// <summary>
    /// Assigned only in ReconvertButton_Click, so it holds no result unless the dialog returned
    /// true.
    /// </summary>
    public string UpdatedCtlText { get; private set; }

    public CtlIssueEditorDialog(string ctlText, IReadOnlyList<CtlReviewItem> reviewItems)
    {
        InitializeComponent();

        _lines = ctlText.Split('\n');

        // Maps a column (Item2 of each parsed entry) to the Item1 of its first entry, which is
        // used below as an index into _lines; later entries for the same column are dropped.
        var lineIndexByColumn = CtlLegacyParser.ParseLines(ctlText)
            .GroupBy(l => l.Item2)
            .ToDictionary(g => g.Key, g => g.First().Item1);

        // Cards appear in ascending column order, one per column no matter how many review items
        // share it.
        foreach (var group in reviewItems.GroupBy(r => r.Column).OrderBy(g => g.Key))
        {
            // Issues whose column has no parsed line get no card; if every group is skipped, the
            // fallback message below is shown.
            if (!lineIndexByColumn.TryGetValue(group.Key, out var lineIndex))
                continue;

            var time = Timing.ColumnToTime(group.Key);
            var reason = string.Join("\n", group.Select(r => "• " + r.Message));
            // Null tokens are dropped and repeats collapsed, so the remove button and the
            // highlighter each see every token once.
            var tokens = group.Select(r => r.Token).Where(t => t != null).Distinct().ToList()!;

            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x12, 0x18, 0x2B)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3F, 0x4B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 0, 0, 12)
            };

            var panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = time,
                FontFamily = new FontFamily("Consolas"),
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xC9, 0x66)),
                Margin = new Thickness(0, 0, 0, 4)
            });

            panel.Children.Add(new TextBlock
            {
                Text = reason,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xEC, 0xF2)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            var editor = new RichTextBox
            {
                FontFamily = new FontFamily("Consolas"),
                FontSize = 13,
                Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x12, 0x23)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x3F, 0x4B)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6),
                AcceptsReturn = false,
                VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            var paragraph = new Paragraph { Margin = new Thickness(0) };
            // The '\r' is trimmed for display; the text written back on Re-convert is trimmed of
            // line endings too.
            BuildHighlightedInlines(paragraph, _lines[lineIndex].TrimEnd('\r'), tokens);
            editor.Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };

            panel.Children.Add(editor);

            // With no tokens there is nothing to remove, so the card offers only manual editing.
            if (tokens.Count > 0)
            {
                var removeButton = new Button
                {
                    Content = tokens.Count == 1 ? "Remove offending command" : "Remove offending commands",
                    Padding = new Thickness(10, 4, 10, 4),
                    Margin = new Thickness(0, 8, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    FontSize = 11
                };
                // The lambda captures this card's editor and token list, so each button changes
                // only its own row.
                removeButton.Click += (_, _) => RemoveTokensFromEditor(editor, tokens!);
                panel.Children.Add(removeButton);
            }

            card.Child = panel;
            RowsPanel.Children.Add(card);

            _rows.Add((lineIndex, editor));
        }

        if (_rows.Count == 0)
        {
            RowsPanel.Children.Add(new TextBlock
            {
                Text = "Couldn't find the original line(s) for these issues — nothing to edit here.",
                Foreground = Brushes.Gray,
                TextWrapping = TextWrapping.Wrap
            });
            // There is nothing to write back, so Re-convert is disabled and Cancel is left to
            // close the dialog.
            ReconvertButton.IsEnabled = false;
        }
    }

    // Splits lineText into runs, painting each offending token's matched range in red-bold.
    // Tokens are matched with IndexOf (ordinal).
    private static void BuildHighlightedInlines(Paragraph paragraph, string lineText, IEnumerable<string?> tokens)
    {
        // Only the first occurrence of each token is marked; later repeats on the same line stay
        // plain.
        var ranges = new List<(int Start, int Length)>();
        foreach (var tok in tokens)
        {
            if (tok == null)
                continue;
            var idx = lineText.IndexOf(tok, StringComparison.Ordinal);
            if (idx >= 0)
                ranges.Add((idx, tok.Length));
        }
        // Sorting by start lets one left-to-right pass emit plain and red runs: for line "A B C"
        // and token "B", the range (2,1) yields "A ", a red "B", and then " C" from the tail step.
        ranges.Sort((a, b) => a.Start.CompareTo(b.Start));

        var cursor = 0;
        foreach (var (start, length) in ranges)
        {
            if (start < cursor)
                continue; // overlaps an already-painted range, skip
            if (start > cursor)
                paragraph.Inlines.Add(new Run(lineText[cursor..start]));
            paragraph.Inlines.Add(new Run(lineText.Substring(start, length))
            {
                Foreground = OffendingTokenBrush,
                FontWeight = FontWeights.Bold
            });
            cursor = start + length;
        }

        // For an empty line the second test still adds one empty run, so the paragraph is never
        // left without inlines.
        if (cursor < lineText.Length || paragraph.Inlines.Count == 0)
            paragraph.Inlines.Add(new Run(lineText[cursor..]));
    }

    private static void RemoveTokensFromEditor(RichTextBox editor, IReadOnlyList<string> tokens)
    {
        // The range's text ends with the paragraph break, which is trimmed before splitting so it
        // does not stick to the last word.
        var currentText = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.TrimEnd('\r', '\n');

        var tokenSet = new HashSet<string>(tokens, StringComparer.Ordinal);
        // Only whole space-separated words equal to a token are removed, and runs of spaces
        // collapse to one: "A  B C" with token "B" becomes "A C".
        var words = currentText.Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(w => !tokenSet.Contains(w));
        var newText = string.Join(' ', words);

        var paragraph = new Paragraph { Margin = new Thickness(0) };
        paragraph.Inlines.Add(new Run(newText));
        // Replacing the document drops the red highlighting, so the remaining text is shown plain.
        editor.Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) };
    }

    private void ReconvertButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var (lineIndex, editor) in _rows)
        {
            var text = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text;
            // Each edit replaces exactly the line its card was built from; lines without a card
            // keep their original text.
            _lines[lineIndex] = text.TrimEnd('\r', '\n');
        }

        UpdatedCtlText = string.Join("\n", _lines);
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
