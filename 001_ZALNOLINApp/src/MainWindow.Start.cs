/*
 * The main window's constructor: loads the settings, builds the timeline controls on the shared
 * viewport, places the named controls of MainWindow.4.cs in a plain layout, then connects their
 * handlers, the grid's events and the cards, relay and window hooks the other partials define.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.App.Simulator;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The grid, both waveforms, the ruler and the notes overlay are created before BuildLayout,
    /// which puts them into their hosts. The settings are loaded before anything reads _appSettings
    /// later in this constructor.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        _appSettings = AppSettings.Load();
        // The second WaveformControl (_nativeWaveform) is a separate instance on the same
        // viewport, used beside the playback grid and wired to seek further down.
        _waveform = new WaveformControl(_viewport);
        _grid = new TimelineGridControl(_viewport);
        _nativeWaveform = new WaveformControl(_viewport);
        _ruler = new TimeRulerControl(_viewport);
        _notesFlagOverlay = new NotesFlagOverlay(_viewport);
        _simRenderer = new GpuParticleRenderer();
        // The calibration goes onto the renderer before ApplySavedSettings sets its warning flag.
        _simCalibrationSettings.ApplyTo(_simRenderer);
        _simQualityMode = _appSettings.SimQuality;
        _chorusCutoffs = LoadChorusCutoffsFromDisk();
        // Assigning Content replaces whatever content InitializeComponent gave the window with the
        // Grid that BuildLayout builds.
        Content = BuildLayout();

        ConnectLayout();
        ApplySavedSettings();
        InitAdvancedSweepsCard();
        InitWave2Card();
        WireAdvancedSweepsGrid();
        InitFdRelay();
        // The grid's events are subscribed here. SelectionChanged and ChaseSelectionCompleted
        // further down both call RefreshChaseCardVisibility, so the chase card follows either kind
        // of selection.
        _grid.WaterCellClicked += Grid_WaterCellClicked;
        _grid.SweepCellClicked += Grid_SweepCellClicked;
        _grid.NoteCellClicked += Grid_NoteCellClicked;
        _grid.CoachRowClicked += OnCoachRowClicked;
        _grid.IdeaRangeChosen += OnIdeaRangeChosen;
        _grid.RangeStatusChanged += OnRangeStatusChanged;
        _grid.RangeExportReady += OnRangeExportReady;
        _grid.LightingEffectsStartMarkerClicked += OpenLightingEffectsBuilderForEdit;
        _grid.ChaseStartMarkerClicked += OpenChaseSequenceForEdit;
        _grid.SelectionChanged += RefreshChaseCardVisibility;
        // The overlays start hidden and the testing video plays only when told, as their handlers expect.
        SettingsHost.Visibility = Visibility.Collapsed;
        ShowStatsHost.Visibility = Visibility.Collapsed;
        TestingVideoPlayer.LoadedBehavior = MediaState.Manual;
        // The colour panel is built from the saved palette settings and hosted in the colour
        // controls card.
        _colorPanel = new Dialogs.CurrentColorPanel(PaletteSettings.Load());
        ColorControlsCardBody.Child = _colorPanel;
        // The panel and grid form a loop: turning the eyedropper on arms the grid, and the grid's
        // ColorPicked event goes back to the panel's OnColorPicked.
        _colorPanel.EyedropperToggled += on => _grid.EyedropperActive = on;
        // The choice becomes the grid's colour; a chip clicked to wait for a colour takes it (and stops waiting), else it paints the selection.
        _colorPanel.ColorSelected += hex =>
        {
            // The grid's current colour is set in every case, before the branch. Then only the
            // first armed chip takes the colour, checked as gradient, then sparkle, then groups.
            // If a gradient and a sparkle slot were both armed, only the gradient slot is
            // assigned.
            _grid.CurrentColor = hex;
            if (_armedGradientSlot is { } gradientSlot) AssignGradientSlot(gradientSlot, hex);
            else if (_armedSparkleSlot is { } sparkleSlot) AssignSparkleSlot(sparkleSlot, hex);
            else if (_armedGroupsSlot is { } groupsSlot) AssignGroupsSlot(groupsSlot, hex);
            else _grid.PaintSelectionColorFromPalette(hex);
        };
        _colorPanel.FillRequested += _grid.PaintSelectionColor;
        _colorPanel.FadeRequested += _grid.ApplyFadeToSelection;
        _colorPanel.GradientApplyRequested += (start, end, center) =>
        {
            // The event passes start, end and centre, but the three-colour call takes them as
            // start, centre, end. Without a centre a plain two-colour gradient is applied.
            if (center is { } c) _grid.ApplyThreeColorGradientToSelection(start, c, end);
            else _grid.ApplyGradientToSelection(start, end);
        };
        // The flag is written to the grid and the settings together and saved at once, so the
        // assignment further down restores it at the next start.
        _colorPanel.PaintModeChanged += on => { _grid.PaintOnClick = _appSettings.PaintOnClick = on; _appSettings.Save(); };
        // These two lines seed the grid from the panel's current colour and the grid's paint mode
        // from the settings, so the panel and grid agree before any click. The assignment's value
        // is also passed to the panel.
        _grid.CurrentColor = _colorPanel.CurrentHex;
        _colorPanel.SetPaintOnClickMode(_grid.PaintOnClick = _appSettings.PaintOnClick);
        _grid.ColorPicked += _colorPanel.OnColorPicked;
        // A click on the waveform and a click on the ruler both seek through SeekToColumn.
        _waveform.SeekRequested += SeekToColumn;
        _ruler.SeekRequested += SeekToColumn;
        // The playback grid and waveform, shown while a song plays, share the viewport, note clicks and seeks.
        _nativePlaybackGrid.Viewport = _viewport;
        _nativePlaybackGrid.NoteCellClicked += Grid_NoteCellClicked;
        _nativeWaveform.SeekRequested += SeekToColumn;
        // An edit the grid refuses is reported in StatusText, not in a dialog.
        _grid.EditBlocked += message => StatusText.Text = message;
        _grid.WaveStartMarkerClicked += OpenWaveForEdit;
        _grid.WaveSelectionCompleted += OpenWaveBuilderForNewSelection;
        _grid.ChaseSelectionCompleted += RefreshChaseCardVisibility;
        // A note change counts as edit activity and also redraws the note displays; a fixture
        // change counts only as activity.
        _grid.NotesChanged += () => { OnEditActivity(); RefreshNoteDisplays(); };
        _grid.DoveFixtureChanged += OnEditActivity;

        // Once a second the editing performance notes take the second's frame rate, CPU and memory use.
        var editingSecondTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // A DispatcherTimer raises Tick on the UI thread, so RecordSystemSecond can touch controls
        // directly.
        editingSecondTimer.Tick += (_, _) => RecordSystemSecond();
        // The processor does not change, so its name is read once.
        CpuModelText.Text = Diagnostics.SystemStats.ProcessorDescription;
        editingSecondTimer.Start();

        SourceInitialized += MainWindow_SourceInitialized;
        PreviewKeyDown += MainWindow_PreviewKeyDown;
        // The calls before the first await run in order, synchronously within Loaded. The two user
        // and statistics refreshes are not awaited, so the calls after them start at once. The
        // chorus cutoffs and the CPU report are awaited one after the other.
        Loaded += async (_, _) =>
        {
            ApplyAiButtonAccess();
            WarnIfRunningOnBattery();
            CheckForScatteredSongs();
            RefreshMusicLibraryList();
            BuildStartScreen();
            ApplyMusicSourceTab();
            RefreshServerCardsIfKeyConfigured();
            RefreshShowStatisticsAccessAsync();
            RefreshUserNameAsync();
            RunStartupFollowUps();
            // The manual chase starts with its one default step, and the saved presets are listed.
            ResetChaseDefaults();
            RefreshChaseSelectCombo();
            await RefreshChorusCutoffsAsync();
            await ReportCpuIfDueAsync();
        };
    }

    /// <summary>
    /// Info bar on top; below it the dock bar beside the grid and simulator columns, with the
    /// start, settings, statistics and video overlays over them.
    /// </summary>
    private Grid BuildLayout()
    {
        PlaceNamedControls();
        GridHost.Child = _grid;
        WaveformHost.Child = _waveform;
        RulerHost.Child = _ruler;
        NotesFlagHost.Child = _notesFlagOverlay;
        // DockPanel gives edges to children in the order they are added, and the last child fills
        // the rest. Ruler, waveform and notes flag stack down from the top in that order, the
        // scrollbar takes the bottom, the two scroll icons take the sides, and GridHost, added
        // last, fills the middle.
        foreach (var top in new FrameworkElement[] { RulerHost, WaveformHost, NotesFlagHost })
        {
            DockPanel.SetDock(top, Dock.Top);
            GridAreaHost.Children.Add(top);
        }
        DockPanel.SetDock(HorizontalScrollBar, Dock.Bottom);
        HorizontalScrollBar.Orientation = Orientation.Horizontal;
        GridAreaHost.Children.Add(HorizontalScrollBar);
        DockPanel.SetDock(GridScrollLeftIcon, Dock.Left);
        DockPanel.SetDock(GridScrollRightIcon, Dock.Right);
        GridAreaHost.Children.Add(GridScrollLeftIcon);
        GridAreaHost.Children.Add(GridScrollRightIcon);
        GridAreaHost.Children.Add(GridHost);

        // Rows are simulator (0), splitter (1) and palette (2). SimulatorHost stays in the default
        // row 0, and the splitter row's height is set later by ApplySavedSettings.
        SimulatorPaletteHost.RowDefinitions.Add(SimulatorRowDef);
        SimulatorPaletteHost.RowDefinitions.Add(SimulatorPaletteSplitterRowDef);
        SimulatorPaletteHost.RowDefinitions.Add(PaletteControlsRowDef);
        Grid.SetRow(PaletteControlsHost, 2);
        SimulatorPaletteHost.Children.Add(SimulatorHost);
        SimulatorPaletteHost.Children.Add(PaletteControlsHost);
        Grid.SetColumn(SimulatorSplitterLine, 1);

        // Three columns: the grid area in the default column 0, a 5-pixel auto column for the
        // splitter and its line, and the simulator/palette in column 2. PreviousAndNext makes
        // dragging resize columns 0 and 2.
        GridSimulatorSplit.ColumnDefinitions.Add(LeftColumnDef);
        GridSimulatorSplit.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        GridSimulatorSplit.ColumnDefinitions.Add(RightColumnDef);
        Grid.SetColumn(SimulatorPaletteHost, 2);
        Grid.SetColumn(SimulatorSplitter, 1);
        SimulatorSplitter.Width = 5;
        SimulatorSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
        GridSimulatorSplit.Children.Add(GridAreaHost);
        GridSimulatorSplit.Children.Add(SimulatorSplitterLine);
        GridSimulatorSplit.Children.Add(SimulatorSplitter);
        GridSimulatorSplit.Children.Add(SimulatorPaletteHost);

        DockPlayButton.Content = DockPlayIcon;
        DockBarPanel.Children.Add(DockBarGrip);
        foreach (var (button, label) in new (Button, string)[]
        {
            (PackageDockButton, "Package"), (DockPlayButton, ""), (AudioDockButton, "Audio"), (ZoomInButton, "+"),
            (ZoomOutButton, "-"), (PrevMarkerDockButton, "Prev"), (NextMarkerDockButton, "Next"), (StartDockButton, "Start"),
            (EndDockButton, "End"), (DesignIntelligenceDockButton, "Design"), (EditingDockButton, "Edit"), (ToolsDockButton, "Tools"),
            (LyricsDockButton, "Lyrics"), (TipsDockButton, "Tips"), (SimulatorSideDockButton, "Side"), (AiDockButton, "AI"),
        })
        {
            // ??= keeps content that is already set. DockPlayButton already holds DockPlayIcon, so
            // its empty label is never used.
            button.Content ??= label;
            DockBarPanel.Children.Add(button);
        }
        // The About button is made here, so unlike the named buttons it exists only in this panel.
        var aboutButton = CreateActionButton(AboutDockButton_Click);
        aboutButton.Content = "About";
        DockBarPanel.Children.Add(aboutButton);
        DockBar.Child = DockBarPanel;
        // The dock bar is docked on the left of the timeline area, with the grid/simulator split
        // added after it.
        DockPanel.SetDock(DockBar, Dock.Left);
        TimelineArea.Children.Add(DockBar);
        TimelineArea.Children.Add(GridSimulatorSplit);

        var infoItems = new WrapPanel();
        foreach (var item in new FrameworkElement[] { UserSwitchHost, PlaybackModeValueText, StatusValueText, SongNameText, SongLengthText,
            IdeaAssistIndicator, SaveNoticeText, CreativityModelText, ParticleToggleButton, ParticleIndicator, BlackLevelButton,
            WorkTimePanel, WorkTimeToggleButton, CpuStatsToggleButton, SystemStatsPanel, ShowStatsToggleButton, BluetoothWarningPanel, StatusText,
            MasterVolumeSlider, UpdateStatusText, VersionText })
        {
            infoItems.Children.Add(item);
        }
        MasterVolumeSlider.Width = 120;
        InfoBar.Child = infoItems;

        var root = new Grid();
        // Row 0 is auto-sized for the info bar and row 1 takes the rest. All five layers share row
        // 1, and later children draw over earlier ones, so each overlay covers the timeline while
        // it is visible.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.Children.Add(InfoBar);
        foreach (var layer in new FrameworkElement[] { TimelineArea, StartScreenHost, SettingsHost, ShowStatsHost, TestingVideoPlayerHost })
        {
            Grid.SetRow(layer, 1);
            root.Children.Add(layer);
        }
        return root;
    }
}
