/*
 * The saved settings at start: the constructor applies what Settings, the Switches dialog, the
 * dock bar drop and the simulator/palette splitter saved, through the same methods their saves
 * call, and gives the code-made sliders the ranges their handlers assume. Once the window has
 * loaded, a pending Understudy delete on the server is retried and unseen What's New entries are
 * shown.
 */
using System.Windows;
using System.Windows.Media;
using ZALNOLIN.App.Persistence;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Called by the constructor after ConnectLayout, so setting a slider's value runs its handler,
    /// which applies the saved value as dragging does.
    /// </summary>
    private void ApplySavedSettings()
    {
        _grid.RightClickDeleteEnabled = _appSettings.RightClickDeleteEnabled;
        Rendering.MarkerColor.Set(_appSettings.MarkerColor);
        _simRenderer.ModuleWarningsEnabled = _appSettings.LightingDotsEnabled;
        GridScrollLeftIcon.Width = GridScrollLeftIcon.Height = GridScrollRightIcon.Width = GridScrollRightIcon.Height = 16;
        ApplyGridScrollHoverButtonsSetting();
        ApplySimQualityMode();
        ApplyParticleIndicatorVisibility();
        ShowStatsIcon.Fill = ShowStatsIconIdleBrush;

        // ApplyDockSide sizes the Border tagged "Grip"; its background makes it take the drag.
        DockBarGrip.Tag = "Grip";
        DockBarGrip.Background = Brushes.Gray;
        var dockSettings = DockBarSettings.Load();
        ApplyDockSide(dockSettings.Side);
        ApplyDockIconVisibility(dockSettings.HiddenIcons);

        // The simulator and palette rows split by the saved fraction, as RedockSimulator sets them.
        var fraction = Math.Clamp(_simulatorLayoutSettings.SimulatorHeightFraction, 0.1, 0.9);
        SimulatorRowDef.Height = new GridLength(fraction, GridUnitType.Star);
        PaletteControlsRowDef.Height = new GridLength(1 - fraction, GridUnitType.Star);
        SimulatorPaletteSplitterRowDef.Height = GridLength.Auto;

        // Volumes run 0–1 and the black level 0–100 %, as their handlers read them; a testing video
        // starts at the player's own default volume.
        MasterVolumeSlider.Maximum = TestingVideoVolumeSlider.Maximum = 1;
        BlackLevelSlider.Maximum = 100;
        MasterVolumeSlider.Value = _appSettings.MasterVolume;
        BlackLevelSlider.Value = _appSettings.BlackLevel * 100;
        TestingVideoVolumeSlider.Value = TestingVideoPlayer.Volume;
        // A scroll chunk is at least one step wide (the preview divides by it; an edited scroll opens at 1 or more).
        ScrollWidthSlider.Minimum = 1;
    }

    /// <summary>Called when the window has loaded.</summary>
    private void RunStartupFollowUps()
    {
        // Returns at once when no delete is pending.
        _ = DeleteUnderstudyOnServerAsync();

        var unseen = WhatsNewStore.LoadUnseenEntries(_appSettings.LastSeenWhatsNewBuild);
        if (unseen.Count == 0) return;
        MessageBox.Show(this, string.Join("\n\n", unseen.Select(entry => entry.Version + "\n" + string.Join("\n", entry.Items.Select(item => "• " + item)))),
            "What's New", MessageBoxButton.OK, MessageBoxImage.Information);
        // The entries come newest first.
        _appSettings.LastSeenWhatsNewBuild = unseen[0].Build;
        _appSettings.Save();
    }
}
