/*
 * The Wave Builder card (Controls/WaveCard) for the waves on the grid's Wave row: a click on a
 * wave's start marker opens that wave in it. Apply writes the edited wave over the same span,
 * Preview plays it in the simulator, Cancel closes the card. While it is open,
 * _waveCardEditingConfig keeps the Wave 2.0 card closed.
 */
using System.Windows;
using ZALNOLIN.App.Controls;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App;

public partial class MainWindow
{
    /// <summary>Made on the first start marker click and kept in the palette column.</summary>
    private WaveCard? _waveCard;

    /// <summary>The first and last column of the wave being edited.</summary>
    private (int Start, int End) _waveCardSpan;

    private void OpenWaveForEdit(string rowLabel, int col)
    {
        if (BlockIfReadOnly() || _show?.GetCell(rowLabel, col) is not { WaveStart: int start, WaveEnd: int end }
            || _show.GetCell(rowLabel, start)?.WaveConfig is not { } config) return;
        if (_waveCard is null)
        {
            _waveCard = new WaveCard(key => TryFindResource(key) as Style);
            PaletteControlsHost.Children.Add(_waveCard);
            _waveCard.PreviewClicked += () => StartSimulatorWavePreview(WaveCardConfig(), _waveCardSpan.Start);
            _waveCard.ApplyClicked += () =>
            {
                var edited = WaveCardConfig();
                CloseWaveCard();
                _grid.ApplyWaveConfig(edited, _waveCardSpan.Start);
            };
            _waveCard.CancelClicked += CloseWaveCard;
        }
        _waveCardSpan = (start, end);
        _waveCardEditingConfig = config;
        _waveCard.Load(config, editing: true);
        _waveCard.SetTotalTime((end - start + 1) / 10.0);
        _waveCard.Visibility = Visibility.Visible;
        _grid.SelectWaveRange(start, end);
    }

    /// <summary>The card's wave, timed to fill the span it was opened on.</summary>
    private WaveConfig WaveCardConfig() => _waveCard!.BuildConfig(_waveCardSpan.End - _waveCardSpan.Start + 1);

    private void CloseWaveCard()
    {
        if (_simWavePreviewConfig is not null) StopSimulatorWavePreview();
        _waveCard!.Visibility = Visibility.Collapsed;
        _waveCardEditingConfig = null;
    }
}
