/*
 * The plain layout inside the frame that BuildLayout makes: Place, the one placing helper, puts the
 * named controls of MainWindow.4.cs into the hosts, panels and card bodies they follow in that
 * file. PlaceNamedControls places the groups without an action button (info bar, simulator
 * overlay, palette cards, music library, groups effect), makes the colour chips drop targets and
 * hangs the simulator's zoom and pan transforms on its canvas; ConnectLayout places the groups whose
 * action buttons it makes, and AnchorPopups opens each popup beside the control that opens it.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Adds the items to the panel in order (a Grid gives each one a column of its own) and returns
    /// the panel. An item given as (control, "Label") first shows the label where no code has given
    /// it content: a ContentControl as Content, a TextBlock as Text, a Border as a TextBlock child.
    /// </summary>
    private static T Place<T>(T panel, params object[] items) where T : Panel
    {
        foreach (var item in items)
        {
            var element = (UIElement)(item is ITuple pair ? pair[0]! : item);
            switch (element)
            {
                case ContentControl control when item is ITuple { Length: 2 } labeled:
                    control.Content ??= labeled[1];
                    break;
                case TextBlock text when item is ITuple { Length: 2 } labeled && string.IsNullOrEmpty(text.Text):
                    text.Text = (string?)labeled[1];
                    break;
                case Border border when item is ITuple { Length: 2 } labeled:
                    border.Child ??= new TextBlock { Text = (string?)labeled[1] };
                    break;
            }
            if (panel is Grid grid)
            {
                Grid.SetColumn(element, grid.ColumnDefinitions.Count);
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
            panel.Children.Add(element);
        }
        return panel;
    }

    /// <summary>Called by BuildLayout before it places the frame's hosts.</summary>
    private void PlaceNamedControls()
    {
        // Colours are dragged onto these chips and add buttons (their Drop handlers are in ConnectLayout).
        foreach (var target in new UIElement[] { EffectGradientStartChip, EffectGradientCenterChip, EffectGradientEndChip, SparkleBackgroundChip,
            SparkleGlint1Chip, SparkleGlint2Chip, SparkleGlint3Chip, SparkleCycleBackgroundChip, SparkleCycleGlint1Chip, SparkleCycleGlint2Chip,
            SparkleCycleGlint3Chip, SparkleCycleGlint4Chip, SparkleCycleGlint5Chip, SparkleCycleGlint6Chip, SparkleCycleGlint7Chip,
            AddBounceColorButton, BounceBackgroundChip, AddScrollColorButton, FlashColorChip, GroupsAChip, GroupsBChip, GroupsLeftChip,
            GroupsRightChip, GroupsAllChip })
            target.AllowDrop = true;

        // Info bar: the user name opens the settings, so the other texts sit beside UserSwitchHost.
        Place(UserSwitchHost, UserNameText);
        Place(IdeaAssistIndicator, OriginalityFill, OriginalityLeftText);
        // The two bars are drawn by their width (set by the code that fills them).
        OriginalityFill.Height = TestingVideoLoadingProgressFill.Height = 6;
        OriginalityFill.HorizontalAlignment = TestingVideoLoadingProgressFill.HorizontalAlignment = HorizontalAlignment.Left;
        CreativityModelText.Text = "Creativity Model";
        // A notice that ShowCreativityNotice shows for three seconds.
        CreativityModelText.Visibility = Visibility.Collapsed;
        ParticleToggleIcon.Width = ParticleToggleIcon.Height = ShowStatsIcon.Width = ShowStatsIcon.Height = 10;
        ParticleToggleButton.Child = ParticleToggleIcon;
        Place(ParticleIndicator, ParticleCountText, SimQualityText);
        BlackLevelIcon.Text = "Black Level";
        BlackLevelButton.Child = BlackLevelIcon;
        BlackLevelPopup.Child = Place(new StackPanel(), BlackLevelSlider, BlackLevelValueText);
        WorkTimeToggleButton.Child = new TextBlock { Text = "Work Time" };
        Place(WorkTimePanel, Place(WorkTimeDetailsPanel, (TotalWorkTimeText, "Total Work Time"), (WorkTimePerMinuteText, "Work Time Per Minute")));
        CpuStatsToggleButton.Child = new TextBlock { Text = "CPU" };
        ShowStatsToggleButton.Child = ShowStatsIcon;
        Place(SystemStatsPanel, (CpuPercentText, "CPU %"), (RamUsageText, "RAM Usage"), (CpuModelText, "CPU Model"));

        // Simulator: the fountain stack scales the 2600 x 915 simulator canvas into the host, and
        // the time card, light dots, logo and buttons lie over it.
        var simulatorCanvas = new Grid { Width = 2600, Height = 915 };
        simulatorCanvas.Children.Add(SimulatorSurface);
        simulatorCanvas.Children.Add(SimulatorDiagnosticOverlay);
        SimFountainStack.Child = simulatorCanvas;
        // The zoom and pan buttons move the canvas through these two transforms, from the saved view.
        SimZoomTransform.ScaleX = SimZoomTransform.ScaleY = _simulatorLayoutSettings.SimZoomScale;
        (SimPanTransform.X, SimPanTransform.Y) = (_simulatorLayoutSettings.SimPanX, _simulatorLayoutSettings.SimPanY);
        simulatorCanvas.RenderTransform = new TransformGroup { Children = { SimZoomTransform, SimPanTransform } };
        SimFountainStack.ClipToBounds = true;
        SimPlaybackTimeCard.Child = Place(new StackPanel { Orientation = Orientation.Horizontal }, SimPlaybackIcon, SimPlaybackCurrentTimeText);
        var peacockDots = new[] { PeacockLightDot1, PeacockLightDot2, PeacockLightDot3, PeacockLightDot4, PeacockLightDot5, PeacockLightDot6, PeacockLightDot7, PeacockLightDot8 };
        foreach (var dot in peacockDots)
            dot.Width = dot.Height = 8;
        Place(PeacockLightDotsHost, peacockDots).Orientation = Orientation.Horizontal;
        var simButtons = Place(new StackPanel { Orientation = Orientation.Horizontal }, (SimRecordButton, "Record"), (SimulatorUndockButton, "Undock"));
        SimZoomPanControls.Child = Place(new StackPanel { Orientation = Orientation.Horizontal }, (SimZoomOutButton, "Zoom Out"),
            (SimZoomInButton, "Zoom In"), (SimPanUpButton, "Pan Up"), (SimPanDownButton, "Pan Down"), (SimPanLeftButton, "Pan Left"), (SimPanRightButton, "Pan Right"));
        var simulatorOverlay = new Grid();
        foreach (var (layer, horizontal, vertical) in new (FrameworkElement, HorizontalAlignment, VerticalAlignment)[]
        {
            (SimFountainStack, HorizontalAlignment.Stretch, VerticalAlignment.Stretch),
            (SimPlaybackTimeCard, HorizontalAlignment.Left, VerticalAlignment.Top),
            (PeacockLightDotsHost, HorizontalAlignment.Center, VerticalAlignment.Bottom),
            (SimNoSongLogo, HorizontalAlignment.Center, VerticalAlignment.Center),
            (simButtons, HorizontalAlignment.Right, VerticalAlignment.Top),
            (SimZoomPanControls, HorizontalAlignment.Right, VerticalAlignment.Bottom),
        })
        {
            layer.HorizontalAlignment = horizontal;
            layer.VerticalAlignment = vertical;
            simulatorOverlay.Children.Add(layer);
        }
        SimulatorHost.Child = simulatorOverlay;

        // Palette: the chase and sweep cards share the first row with the Wave2 and Advanced Sweeps
        // cards (one shows at a time, RefreshChaseCardVisibility); the colour controls, lighting
        // effects and music library scroll below them.
        ChaseSequenceHost.Visibility = SweepCardsHost.Visibility = Visibility.Collapsed;
        PaletteControlsHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        PaletteControlsHost.RowDefinitions.Add(new RowDefinition());
        PaletteControlsHost.Children.Add(ChaseSequenceHost);
        PaletteControlsHost.Children.Add(SweepCardsHost);
        var paletteCards = new ScrollViewer { Content = Place(new StackPanel(), ColorControlsHost, LightingEffectsHost, MusicLibraryGroupHost) };
        Grid.SetRow(paletteCards, 1);
        PaletteControlsHost.Children.Add(paletteCards);
        ColorControlsHost.Child = Place(new StackPanel(), (ColorControlsUndockButton, "Undock"), ColorControlsCardBody);
        Place(SweepCardsHost, SpeedButtonsPanel, DirectionButtonsPanel, DistanceButtonsPanel, (SweepCloseButton, "Close"));

        // Music library: RecentSongsHost itself is hosted by the Start screen's Recent page.
        RecentSongsHost.Child = RecentSongsListPanel;
        MusicLibraryHost.Child = Place(new StackPanel(), (MusicLibraryRefreshButton, "Refresh"), (MusicLibraryUpButton, "Up"), MusicLibraryPathText, MusicLibraryListPanel);
        MyMusicHost.Child = Place(new StackPanel(), (MyMusicHeaderBorder, "My Music"), (MyMusicRefreshButton, "Refresh"), Place(MyMusicBodyPanel, MyMusicStatusText, MyMusicListPanel));
        CatalogListScrollViewer.Content = CatalogListPanel;
        // The preview shows the placeholder until a song's preview is opened.
        CatalogPreviewPlaceholder.Height = CatalogPreviewWebView.Height = 80;
        CatalogPreviewWebView.Visibility = Visibility.Collapsed;
        CatalogHost.Child = Place(new StackPanel(), (CatalogHeaderBorder, "Catalog"),
            Place(CatalogBodyPanel, CatalogPreviewPlaceholder, CatalogPreviewWebView, CatalogStatusText, CatalogListScrollViewer));
        SharedSongsHost.Child = Place(new StackPanel(), (SharedSongsHeaderBorder, "Shared Songs"), Place(SharedSongsBodyPanel, SharedSongsStatusText, SharedSongsListPanel));
        NeedsReviewHost.Child = Place(new StackPanel(), (NeedsReviewHeaderBorder, "Needs Review"), Place(NeedsReviewBodyPanel, NeedsReviewStatusText, NeedsReviewListPanel));
        ArchiveHost.Child = Place(new StackPanel(), (ArchiveHeaderBorder, "Archive"), Place(ArchiveBodyPanel, ArchiveStatusText, ArchiveListPanel));
        TestingVideosHost.Child = Place(new StackPanel(), (TestingVideosHeaderBorder, "Testing Videos"), Place(TestingVideosBodyPanel, TestingVideosStatusText, TestingVideosListPanel));
        Place(MusicLibraryGroupHost, Place(new StackPanel { Orientation = Orientation.Horizontal }, (LocalTabButton, "Local"), (ServerTabButton, "Server")),
            ApiKeyPromptHost, MusicLibraryHost, MyMusicHost, CatalogHost, SharedSongsHost, NeedsReviewHost, ArchiveHost, TestingVideosHost);

        // Lighting effects: the toggles above their option panels, which show one at a time
        // (ActivateEffectPanel) and start closed like their toggles.
        LightingEffectsHost.Child = LightingEffectsCardBody;
        LightingEffectsCardBody.Child = Place(new StackPanel(),
            Place(new WrapPanel(), (GradientEffectButton, "Gradient"), (ScrollEffectButton, "Scroll"), (BounceEffectButton, "Bounce"),
                (SparkleEffectButton, "Sparkle"), (FlashEffectButton, "Flash"), (GroupsEffectButton, "Groups"), (FadeEffectButton, "Fade")),
            GradientOptionsPanel, FadeOptionsPanel, SparkleOptionsPanel, BounceOptionsPanel, ScrollOptionsPanel, FlashOptionsPanel, GroupsOptionsPanel);
        foreach (var (_, panel) in EffectPanels)
            panel.Visibility = Visibility.Collapsed;
        Place(GroupsOptionsPanel,
            Place(new WrapPanel(), (GroupsPreviewModule1, "1"), (GroupsPreviewModule2, "2"), (GroupsPreviewModule3, "3"), (GroupsPreviewModule4, "4"),
                (GroupsPreviewModule5, "5"), (GroupsPreviewModule6, "6"), (GroupsPreviewModule7, "7")),
            Place(new WrapPanel(), (GroupsAChip, "A"), (GroupsBChip, "B"), (GroupsLeftChip, "Left"), (GroupsRightChip, "Right"), (GroupsAllChip, "All")),
            (AddGroupsButton, "Add Groups"));
    }

    /// <summary>
    /// Called by ConnectLayout once the popups have their Child: each opens beside the control that
    /// opens it, on the side its handler picks, and the grid's two open at the cell the grid passes.
    /// </summary>
    private void AnchorPopups()
    {
        foreach (var (popup, target) in new (Popup, UIElement)[]
        {
            (BlackLevelPopup, BlackLevelButton), (WaterLevelPopup, GridHost), (ManualNotePopup, GridHost), (TipsPopup, TipsDockButton),
            (DesignIntelligencePopup, DesignIntelligenceDockButton), (CoachPopup, DesignIntelligenceDockButton), (EditingPopup, EditingDockButton),
            (PackagePopup, PackageDockButton), (LyricsPopup, LyricsDockButton), (AudioPopup, AudioDockButton),
            (PlaybackModePopup, DockPlayButton), (ToolsPopup, ToolsDockButton),
        })
        {
            popup.PlacementTarget = target;
            // A click outside closes it (its handlers only open it, or close it after an action).
            popup.StaysOpen = false;
            ((Panel)popup.Child).Background = SystemColors.ControlBrush;
        }
        WaterLevelPopup.Placement = ManualNotePopup.Placement = PlacementMode.Relative;
    }
}
