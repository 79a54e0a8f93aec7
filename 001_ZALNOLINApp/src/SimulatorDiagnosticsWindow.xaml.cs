/*
 * Connects the diagnostics window's controls to its host: user edits are parsed and raised as
 * events, and the host pushes values back through the public Set and Select methods. Several of
 * those methods set _suppressElementEvents around their changes so the selection, scale and
 * animate handlers don't report the host's own values back as edits. Scale is edited with a slider
 * and a text box kept in step. Extra parameter rows are rebuilt on each SetExtraParams call, and
 * seven module offset rows are built once in the constructor. Text boxes commit on lost focus or
 * Enter, and text that doesn't parse as a double raises nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZALNOLIN.App;

public partial class SimulatorDiagnosticsWindow : Window
{
    /// <summary>
    /// True while code, not the user, is changing element controls. Handlers that check it return
    /// without raising events, and each setter turns it on and back off around its change.
    /// </summary>
    private bool _suppressElementEvents;

    public SimulatorDiagnosticsWindow()
    {
        // BuildModuleOffsetRows must run after InitializeComponent, which creates the
        // ModuleOffsetsPanel that the rows are added to.
        InitializeComponent();
        BuildModuleOffsetRows();
        ResetPositionsButton.Click += (_, _) => this.ResetPositionsRequested?.Invoke();
        ElementComboBox.SelectionChanged += (_, _) =>
        {
            if (_suppressElementEvents)
                return;

            // SelectedIndex is -1 when the selection is cleared, so no event is raised then.
            if (ElementComboBox.SelectedIndex >= 0)
                this.ElementSelected?.Invoke(ElementComboBox.SelectedIndex);
        };
        ElementScaleSlider.ValueChanged += (_, e) =>
        {
            if (_suppressElementEvents)
                return;

            // Keeps the box in step with the slider. The "0.###" format keeps up to three
            // decimals, so 1.23456 shows as 1.235.
            ElementScaleTextBox.Text = e.NewValue.ToString("0.###");
            this.ElementScaleEdited?.Invoke(e.NewValue);
        };
        ElementScaleTextBox.LostFocus += (_, _) => CommitElementScaleTextBox();
        ElementScaleTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                CommitElementScaleTextBox();
        };
        ElementPositionTextBox.LostFocus += (_, _) => CommitElementPositionTextBox();
        ElementPositionTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
                CommitElementPositionTextBox();
        };
        ResetElementButton.Click += (_, _) => this.ResetElementRequested?.Invoke();
        ElementAnimateCheckBox.Checked += (_, _) =>
        {
            if (!_suppressElementEvents)
                this.ElementAnimateChanged?.Invoke(true);
        };
        ElementAnimateCheckBox.Unchecked += (_, _) =>
        {
            if (!_suppressElementEvents)
                this.ElementAnimateChanged?.Invoke(false);
        };
        ShowAllElementsCheckBox.Checked += (_, _) =>
        {
            if (!_suppressElementEvents)
                this.ShowAllElementsChanged?.Invoke(true);
        };
        ShowAllElementsCheckBox.Unchecked += (_, _) =>
        {
            if (!_suppressElementEvents)
                this.ShowAllElementsChanged?.Invoke(false);
        };
    }

    public void SetShowAllElementsDisplay(bool value)
    {
        _suppressElementEvents = true;
        ShowAllElementsCheckBox.IsChecked = value;
        _suppressElementEvents = false;
    }

    public event Action? ResetPositionsRequested;
    public event Action<int, double>? ModuleOffsetEdited;
    public event Action<int>? ElementSelected;
    public event Action<double>? ElementScaleEdited;
    public event Action<double>? ElementPositionEdited;
    public event Action? ResetElementRequested;
    public event Action<int, double>? ExtraParamEdited;
    public event Action<bool>? ElementAnimateChanged;
    public event Action<bool>? ShowAllElementsChanged;

    private void CommitElementScaleTextBox()
    {
        if (_suppressElementEvents)
            return;

        if (double.TryParse(ElementScaleTextBox.Text, out double value))
        {
            // Suppression stops the slider's ValueChanged handler from raising a second event and
            // rewriting the box with the clamped value. The event still gets the typed value
            // unclamped: typing 8 moves the slider to its maximum of 5 but raises 8.
            _suppressElementEvents = true;
            ElementScaleSlider.Value = Math.Clamp(value, ElementScaleSlider.Minimum, ElementScaleSlider.Maximum);
            _suppressElementEvents = false;
            this.ElementScaleEdited?.Invoke(value);
        }
    }

    private void CommitElementPositionTextBox()
    {
        // Text that fails to parse under the current culture is ignored and raises no event.
        if (double.TryParse(ElementPositionTextBox.Text, out double value))
            this.ElementPositionEdited?.Invoke(value);
    }

    public void SetElements(IReadOnlyList<string> names)
    {
        ElementComboBox.ItemsSource = names;
    }

    public void SelectElementIndex(int index)
    {
        // Suppressed so that a selection made by the host isn't reported back as ElementSelected.
        _suppressElementEvents = true;
        ElementComboBox.SelectedIndex = index;
        _suppressElementEvents = false;
    }

    public void SetElementScaleDisplay(double value)
    {
        _suppressElementEvents = true;
        // The slider is clamped to its 0.1 to 5 range but the box shows the full value, so 7
        // leaves the slider at 5 and the box at 7.
        ElementScaleSlider.Value = Math.Clamp(value, ElementScaleSlider.Minimum, ElementScaleSlider.Maximum);
        ElementScaleTextBox.Text = value.ToString("0.###");
        _suppressElementEvents = false;
    }

    public void SetElementPositionDisplay(double value)
    {
        // Rounds to one decimal, so 12.46 shows as 12.5.
        ElementPositionTextBox.Text = value.ToString("0.#");
    }

    public void SetElementPositionRowVisible(bool visible)
    {
        ElementPositionRow.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetElementAnimateRowVisible(bool visible, string label = "Animate")
    {
        ElementAnimateCheckBox.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        ElementAnimateCheckBox.Content = label;
    }

    public void SetElementAnimateDisplay(bool value)
    {
        _suppressElementEvents = true;
        ElementAnimateCheckBox.IsChecked = value;
        _suppressElementEvents = false;
    }

    public void SetExtraParams(IReadOnlyList<(string Label, double Value, double Min, double Max)> parameters)
    {
        // Rows are rebuilt from scratch on each call, so earlier rows and their handlers are
        // dropped.
        ExtraParamsPanel.Children.Clear();
        foreach (var (label, value, min, max) in parameters)
        {
            // Counted before this row is added, so it equals the parameter's position in the list
            // (0, 1, 2 …), which is the index ExtraParamEdited reports.
            int paramIndex = ExtraParamsPanel.Children.Count;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            row.Children.Add(new TextBlock { Text = label, Foreground = System.Windows.Media.Brushes.White, Width = 90, VerticalAlignment = VerticalAlignment.Center });
            var slider = new Slider { Minimum = min, Maximum = max, Width = 140, Value = value };
            var box = new TextBox { Width = 55, Margin = new Thickness(6, 0, 0, 0), Text = value.ToString("0.###") };
            // The handler is attached after the initial Value is set, so building the row raises
            // no event.
            slider.ValueChanged += (_, e) =>
            {
                box.Text = e.NewValue.ToString("0.###");
                this.ExtraParamEdited?.Invoke(paramIndex, e.NewValue);
            };
            box.LostFocus += (_, _) => CommitExtraParamBox(slider, box);
            box.KeyDown += (_, e) => { if (e.Key == Key.Enter) CommitExtraParamBox(slider, box); };
            row.Children.Add(slider);
            row.Children.Add(box);
            ExtraParamsPanel.Children.Add(row);
        }
    }

    public void SetExtraParamDisplay(int index, double value)
    {
        // A row holds the label, the slider and the box, in that order (see SetExtraParams).
        var row = (StackPanel)ExtraParamsPanel.Children[index];
        var slider = (Slider)row.Children[1];
        slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
        ((TextBox)row.Children[2]).Text = value.ToString("0.###");
    }

    private void CommitExtraParamBox(Slider slider, TextBox box)
    {
        // Sets only the slider. If the clamped value differs from the current one, the slider's
        // ValueChanged handler updates the box and raises ExtraParamEdited.
        if (double.TryParse(box.Text, out double value))
            slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
    }

    /// <summary>
    /// One box per module, filled by BuildModuleOffsetRows. Index 0 is labelled Module 1.
    /// </summary>
    private readonly TextBox[] _moduleOffsetBoxes = new TextBox[7];

    private void BuildModuleOffsetRows()
    {
        for (int i = 0; i < _moduleOffsetBoxes.Length; i++)
        {
            // A copy of the loop variable, so each row's handlers keep their own index instead of
            // sharing i.
            int index = i;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };

            row.Children.Add(new TextBlock
            {
                Text = $"Module {i + 1}",
                Foreground = Brushes.White,
                Width = 80,
                VerticalAlignment = VerticalAlignment.Center
            });

            var box = new TextBox { Width = 70 };
            box.LostFocus += (_, _) => CommitModuleOffsetBox(index);
            box.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter)
                    CommitModuleOffsetBox(index);
            };
            _moduleOffsetBoxes[i] = box;
            row.Children.Add(box);

            ModuleOffsetsPanel.Children.Add(row);
        }
    }

    private void CommitModuleOffsetBox(int index)
    {
        if (double.TryParse(_moduleOffsetBoxes[index].Text, out double value))
            this.ModuleOffsetEdited?.Invoke(index, value);
    }

    public void SetModuleOffsetDisplay(int index, double value)
    {
        // index must be 0 to 6, or the array access throws.
        _moduleOffsetBoxes[index].Text = value.ToString("0.#");
    }
}
