/*
 * A small waveform strip for the dialogs: it draws a span of a song's peaks, the dividers that cut
 * the span into segments (the selected segment tinted) and a playhead. A click seeks and picks the
 * segment under it; a press near a divider drags that divider instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.App.Audio;

namespace ZALNOLIN.App.Dialogs;

public sealed class StageWaveform : FrameworkElement
{
    private static readonly Brush Back = Frozen(new SolidColorBrush(Color.FromRgb(16, 24, 44)));
    private static readonly Brush WaveBrush = Frozen(new SolidColorBrush(Color.FromRgb(111, 168, 220)));
    private static readonly Brush SelectedFill = Frozen(new SolidColorBrush(Color.FromArgb(60, 76, 143, 214)));
    private static readonly Pen WavePen = Frozen(new Pen(WaveBrush, 1));
    private static readonly Pen DividerPen = Frozen(new Pen(new SolidColorBrush(Color.FromRgb(251, 191, 36)), 2));
    private static readonly Pen PlayheadPen = Frozen(new Pen(Brushes.White, 1.5));

    private WaveformPeaks? _peaks;
    private double _start;
    private double _end = 1;
    private IReadOnlyList<double> _dividers = Array.Empty<double>();
    private int _selected;
    private double _playhead = -1;
    /// <summary>The divider being dragged, or -1.</summary>
    private int _dragging = -1;

    /// <summary>A click asks to move the playhead to this many seconds.</summary>
    public event Action<double>? SeekRequested;
    /// <summary>A divider (by index) was dragged to this many seconds.</summary>
    public event Action<int, double>? DividerMoved;
    public event Action? DividerReleased;
    /// <summary>A click landed in this segment (0 is the segment before the first divider).</summary>
    public event Action<int>? SegmentClicked;

    public StageWaveform()
    {
        ClipToBounds = true;
        Cursor = Cursors.Hand;
    }

    /// <summary>Seconds; a negative value hides the playhead.</summary>
    public double Playhead
    {
        get => _playhead;
        set { _playhead = value; InvalidateVisual(); }
    }

    /// <summary>Shows <paramref name="peaks"/> from <paramref name="start"/> to <paramref name="end"/> seconds.</summary>
    public void SetSelection(WaveformPeaks? peaks, double start, double end)
    {
        _peaks = peaks;
        _start = start;
        _end = end > start ? end : start + 1;
        InvalidateVisual();
    }

    /// <summary>Divider times in seconds, in order, and the segment to tint.</summary>
    public void SetSegments(IReadOnlyList<double> dividers, int selected)
    {
        _dividers = dividers;
        _selected = selected;
        InvalidateVisual();
    }

    private double XOf(double seconds) => (seconds - _start) / (_end - _start) * ActualWidth;

    private double SecondsOf(double x) => _start + Math.Clamp(x / Math.Max(1, ActualWidth), 0, 1) * (_end - _start);

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight, middle = height / 2;
        dc.DrawRectangle(Back, null, new Rect(0, 0, width, height));

        // The selected segment runs from the divider before it (or the start) to the one after it (or the end).
        if (_dividers.Count > 0)
        {
            double from = _selected > 0 && _selected - 1 < _dividers.Count ? _dividers[_selected - 1] : _start;
            double to = _selected < _dividers.Count ? _dividers[_selected] : _end;
            dc.DrawRectangle(SelectedFill, null, new Rect(XOf(from), 0, Math.Max(0, XOf(to) - XOf(from)), height));
        }

        if (_peaks is { } peaks && peaks.Max.Length > 0 && peaks.SecondsPerBucket > 0)
        {
            for (int x = 0; x < (int)width; x++)
            {
                int first = (int)(SecondsOf(x) / peaks.SecondsPerBucket);
                int last = (int)(SecondsOf(x + 1) / peaks.SecondsPerBucket);
                if (first >= peaks.Max.Length) break;
                last = Math.Clamp(last, first, peaks.Max.Length - 1);
                float min = peaks.Min[first], max = peaks.Max[first];
                for (int b = first + 1; b <= last; b++)
                {
                    min = Math.Min(min, peaks.Min[b]);
                    max = Math.Max(max, peaks.Max[b]);
                }
                dc.DrawLine(WavePen, new Point(x + 0.5, middle - max * middle), new Point(x + 0.5, middle - min * middle + 1));
            }
        }

        foreach (double divider in _dividers)
            dc.DrawLine(DividerPen, new Point(XOf(divider), 0), new Point(XOf(divider), height));

        if (_playhead >= 0)
            dc.DrawLine(PlayheadPen, new Point(XOf(_playhead), 0), new Point(XOf(_playhead), height));
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        double x = e.GetPosition(this).X;
        for (int i = 0; i < _dividers.Count; i++)
        {
            if (Math.Abs(XOf(_dividers[i]) - x) <= 5)
            {
                _dragging = i;
                CaptureMouse();
                e.Handled = true;
                return;
            }
        }
        double seconds = SecondsOf(x);
        SeekRequested?.Invoke(seconds);
        int segment = 0;
        while (segment < _dividers.Count && seconds >= _dividers[segment]) segment++;
        SegmentClicked?.Invoke(segment);
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_dragging >= 0)
            DividerMoved?.Invoke(_dragging, SecondsOf(e.GetPosition(this).X));
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_dragging < 0) return;
        _dragging = -1;
        ReleaseMouseCapture();
        DividerReleased?.Invoke();
    }

    private static T Frozen<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
