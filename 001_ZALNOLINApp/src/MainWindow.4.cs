/*
 * Holds the main window's named controls as internal fields, each built by its own field
 * initializer, and ConnectLayout subscribes the window's handler methods to their click, mouse,
 * value, selection, focus, drop, media and surface events. The initializers run when the window
 * object is constructed, so every field is non-null before ConnectLayout can run. The handlers
 * attach to whichever instance each field holds at that moment. Several controls share one
 * handler, such as the gradient module buttons or the sparkle inline and cycle chips. Actions
 * without a field get a fresh button from CreateActionButton, which carries its Click handler from
 * creation.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.Wpf;
using MathNet.Numerics.LinearAlgebra;
using ZALNOLIN.Core;
using ZALNOLIN.Shared;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using Ellipse = System.Windows.Shapes.Ellipse;
using Image = System.Windows.Controls.Image;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Path = System.IO.Path;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Rectangle = System.Windows.Shapes.Rectangle;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Timer = System.Threading.Timer;
using TextBox = System.Windows.Controls.TextBox;


namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
        // Info bar
        internal Border InfoBar = new();
        /// <summary>
        /// Twelve info bar fields get handlers in ConnectLayout: UserSwitchHost,
        /// IdeaAssistIndicator, ParticleToggleButton, ParticleIndicator, BlackLevelButton,
        /// BlackLevelPopup, BlackLevelSlider, WorkTimeToggleButton, CpuStatsToggleButton,
        /// ShowStatsToggleButton, MasterVolumeSlider and UpdateStatusText. Every other field in
        /// this group gets none there.
        /// </summary>
        internal StackPanel UserSwitchHost = new();
        /// <summary>
        /// None of these fields is readonly, so assigning a new control to one after ConnectLayout
        /// has run leaves the new instance without the handlers the old instance received.
        /// </summary>
        internal TextBlock UserNameText = new();
        internal TextBlock PlaybackModeValueText = new();
        internal TextBlock StatusValueText = new();
        internal TextBlock SongNameText = new();
        internal TextBlock SongLengthText = new();
        internal StackPanel IdeaAssistIndicator = new();
        internal Border OriginalityFill = new();
        internal TextBlock OriginalityLeftText = new();
        internal TextBlock SaveNoticeText = new();
        internal TextBlock CreativityModelText = new();
        /// <summary>
        /// ParticleToggleButton is a Border, which has no Click event, so ConnectLayout wires it
        /// through MouseLeftButtonDown. It therefore reacts on press, whereas a Button's Click
        /// fires on release by default.
        /// </summary>
        internal Border ParticleToggleButton = new();
        internal Rectangle ParticleToggleIcon = new();
        internal StackPanel ParticleIndicator = new();
        internal TextBlock ParticleCountText = new();
        internal TextBlock SimQualityText = new();
        /// <summary>
        /// BlackLevelButton gets both a MouseLeftButtonDown and a MouseLeftButtonUp handler. One
        /// press-and-release on it runs the down handler first and the up handler second.
        /// </summary>
        internal Border BlackLevelButton = new();
        internal TextBlock BlackLevelIcon = new();
        internal Popup BlackLevelPopup = new();
        /// <summary>
        /// A WPF slider raises ValueChanged for any change to Value, including one made in code.
        /// Once ConnectLayout has run, setting BlackLevelSlider.Value programmatically runs
        /// BlackLevelSlider_ValueChanged just as dragging does, and the same holds for every slider
        /// in this class.
        /// </summary>
        internal Slider BlackLevelSlider = new();
        internal TextBlock BlackLevelValueText = new();
        internal StackPanel WorkTimePanel = new();
        /// <summary>
        /// WorkTimeToggleButton, CpuStatsToggleButton and ShowStatsToggleButton are Borders like
        /// ParticleToggleButton, so they also act on mouse press. Each has its own handler, while
        /// WorkTimeDetailsPanel and SystemStatsPanel get no event here.
        /// </summary>
        internal Border WorkTimeToggleButton = new();
        internal StackPanel WorkTimeDetailsPanel = new();
        internal TextBlock TotalWorkTimeText = new();
        internal TextBlock WorkTimePerMinuteText = new();
        internal Border CpuStatsToggleButton = new();
        internal Border ShowStatsToggleButton = new();
        internal Rectangle ShowStatsIcon = new();
        internal StackPanel SystemStatsPanel = new();
        internal TextBlock CpuPercentText = new();
        internal TextBlock RamUsageText = new();
        internal TextBlock CpuModelText = new();
        internal StackPanel BluetoothWarningPanel = new();
        internal TextBlock StatusText = new();
        internal Slider MasterVolumeSlider = new();
        internal TextBlock UpdateStatusText = new();
        internal TextBlock VersionText = new();

        // Timeline and dock bar
        internal DockPanel TimelineArea = new();
        /// <summary>
        /// Each of the sixteen named dock buttons has a Click handler of its own. The open, save,
        /// switches and settings actions use unnamed buttons from CreateActionButton instead of fields.
        /// </summary>
        internal Border DockBar = new();
        internal StackPanel DockBarPanel = new();
        /// <summary>
        /// DockBarGrip gets MouseLeftButtonDown, MouseMove and MouseLeftButtonUp, the three stages
        /// of a drag. MouseMove fires whether or not a button is held, so DockBarGrip_MouseMove
        /// also runs on plain hovering over the grip.
        /// </summary>
        internal Border DockBarGrip = new();
        internal Button PackageDockButton = new();
        /// <summary>
        /// DockPlayButton takes an ordinary left Click and a separate right-button release. A right
        /// click does not raise Click on a WPF Button, so the two handlers never run for the same
        /// press.
        /// </summary>
        internal Button DockPlayButton = new();
        internal Image DockPlayIcon = new();
        internal Button AudioDockButton = new();
        internal Button ZoomInButton = new();
        internal Button ZoomOutButton = new();
        /// <summary>
        /// The marker, start and end buttons are handled by methods that put Dock first, such as
        /// DockNextMarkerButton_Click for NextMarkerDockButton and DockStartButton_Click for
        /// StartDockButton. Search by the handler name, not the field name, when following these.
        /// </summary>
        internal Button NextMarkerDockButton = new();
        internal Button PrevMarkerDockButton = new();
        internal Button StartDockButton = new();
        internal Button EndDockButton = new();
        internal Button DesignIntelligenceDockButton = new();
        internal Button EditingDockButton = new();
        internal Button ToolsDockButton = new();
        internal Button LyricsDockButton = new();
        internal Button TipsDockButton = new();
        internal Button SimulatorSideDockButton = new();
        internal Button AiDockButton = new();
        /// <summary>
        /// LeftColumnDef and RightColumnDef are ColumnDefinitions, which raise no SizeChanged of
        /// their own. GridSimulatorSplit, the grid hooked in ConnectLayout, is the element whose
        /// size changes are observed.
        /// </summary>
        internal Grid GridSimulatorSplit = new();
        internal ColumnDefinition LeftColumnDef = new();
        internal ColumnDefinition RightColumnDef = new();
        internal DockPanel GridAreaHost = new();
        internal Border WaveformHost = new();
        internal Border RulerHost = new();
        internal Border NotesFlagHost = new();
        /// <summary>
        /// The left and right scroll icons share one MouseEnter and one MouseLeave handler. Those
        /// handlers see which icon is hovered only through the sender argument.
        /// </summary>
        internal Image GridScrollLeftIcon = new();
        internal Image GridScrollRightIcon = new();
        /// <summary>
        /// ScrollBar.Scroll is raised for user interaction with the bar, not when Value is set in
        /// code. Moving HorizontalScrollBar programmatically does not run
        /// HorizontalScrollBar_Scroll.
        /// </summary>
        internal ScrollBar HorizontalScrollBar = new();
        internal Border GridHost = new();

        // Popups
        internal Popup WaterLevelPopup = new();
        /// <summary>
        /// None of these popups has an event hooked in ConnectLayout; BlackLevelPopup.Closed is the
        /// only popup event wired. The popups' actions run through the named buttons below or
        /// through unnamed buttons from CreateActionButton.
        /// </summary>
        internal StackPanel WaterLevelButtonsPanel = new();
        internal Popup ManualNotePopup = new();
        internal TextBox ManualNoteTextBox = new();
        internal Popup TipsPopup = new();
        internal Popup DesignIntelligencePopup = new();
        /// <summary>
        /// DesignIntelligenceIdeasItem and CoachClearMenuItem are plain Buttons despite their Item
        /// names, so they are wired through Click like the other buttons.
        /// </summary>
        internal Button DesignIntelligenceIdeasItem = new();
        internal Popup CoachPopup = new();
        internal Button CoachClearMenuItem = new();
        internal Popup EditingPopup = new();
        internal Popup PackagePopup = new();
        internal Popup LyricsPopup = new();
        /// <summary>
        /// These visibility toggles are Buttons, not ToggleButtons. A Button has no IsChecked, so
        /// the button itself holds no on/off state.
        /// </summary>
        internal Button ToggleLyricsVisibilityButton = new();
        internal Button ToggleNotesVisibilityButton = new();
        internal Popup AudioPopup = new();
        internal Button ClearBeatMarkersButton = new();
        internal Button ToggleBeatMarkersVisibilityButton = new();
        internal Popup PlaybackModePopup = new();
        internal Popup ToolsPopup = new();
        internal Border ShowStatsHost = new();

        // Testing video player
        internal Border TestingVideoPlayerHost = new();
        /// <summary>
        /// In the testing video player, the seek slider, play/pause button, mute text, volume
        /// slider and MediaElement get handlers. The close text and the download button are built
        /// inside ConnectLayout rather than held as fields.
        /// </summary>
        internal TextBlock TestingVideoTitleText = new();
        internal TextBlock TestingVideoPositionText = new();
        /// <summary>
        /// A Slider and its Thumb mark the bubbling mouse-button events as handled. The tunnelling
        /// PreviewMouseDown and PreviewMouseUp still reach TestingVideoSeekSlider's handlers, and
        /// they do so before the slider's own handling.
        /// </summary>
        internal Slider TestingVideoSeekSlider = new();
        internal TextBlock TestingVideoDurationText = new();
        internal Button TestingVideoPlayPauseButton = new();
        internal TextBlock TestingVideoMuteText = new();
        internal Slider TestingVideoVolumeSlider = new();
        /// <summary>
        /// A MediaElement's NaturalDuration has no time span until MediaOpened has fired, so
        /// duration-based work succeeds only from that point on. A file that cannot open raises
        /// MediaFailed instead, and MediaEnded fires when playback reaches the end.
        /// </summary>
        internal MediaElement TestingVideoPlayer = new();
        internal TextBlock TestingVideoErrorText = new();
        internal StackPanel TestingVideoLoadingPanel = new();
        internal Border TestingVideoLoadingProgressFill = new();
        internal TextBlock TestingVideoLoadingPercentText = new();

        // Simulator
        internal GridSplitter SimulatorSplitter = new();
        /// <summary>
        /// A GridSplitter's DragCompleted fires once, when the user releases the splitter, and not
        /// during the drag. SimulatorSplitter_DragCompleted sees only the final position.
        /// </summary>
        internal Border SimulatorSplitterLine = new();
        internal Grid SimulatorPaletteHost = new();
        internal RowDefinition SimulatorRowDef = new();
        /// <summary>
        /// The splitter that sits between the simulator and palette rows is not a field. It is a
        /// local GridSplitter created in ConnectLayout, with its own DragCompleted handler.
        /// </summary>
        internal RowDefinition SimulatorPaletteSplitterRowDef = new();
        internal RowDefinition PaletteControlsRowDef = new();
        internal Border SimulatorHost = new();
        internal Viewbox SimFountainStack = new();
        /// <summary>
        /// SimZoomTransform and SimPanTransform get no events in this file. The six zoom and pan
        /// buttons below are the controls wired to change the view.
        /// </summary>
        internal ScaleTransform SimZoomTransform = new();
        internal TranslateTransform SimPanTransform = new();
        /// <summary>
        /// SimulatorSurface is a Vortice.Wpf DrawingSurface whose LoadContent, Draw and
        /// UnloadContent are subscribed in ConnectLayout. An event the surface raises before that
        /// call reaches no handler.
        /// </summary>
        internal DrawingSurface SimulatorSurface = new();
        internal Canvas SimulatorDiagnosticOverlay = new();
        internal Border SimPlaybackTimeCard = new();
        internal TextBlock SimPlaybackIcon = new();
        internal TextBlock SimPlaybackCurrentTimeText = new();
        /// <summary>
        /// PeacockLightDot1 to PeacockLightDot8 are eight separate Ellipse fields rather than a
        /// collection, so code that updates all of them must name each one. None of them gets a
        /// handler here.
        /// </summary>
        internal StackPanel PeacockLightDotsHost = new();
        internal Ellipse PeacockLightDot1 = new();
        internal Ellipse PeacockLightDot2 = new();
        internal Ellipse PeacockLightDot3 = new();
        internal Ellipse PeacockLightDot4 = new();
        internal Ellipse PeacockLightDot5 = new();
        internal Ellipse PeacockLightDot6 = new();
        internal Ellipse PeacockLightDot7 = new();
        internal Ellipse PeacockLightDot8 = new();
        internal Image SimNoSongLogo = new();
        internal Button SimRecordButton = new();
        internal Button SimulatorUndockButton = new();
        internal Border SimZoomPanControls = new();
        internal Button SimZoomOutButton = new();
        internal Button SimZoomInButton = new();
        internal Button SimPanUpButton = new();
        internal Button SimPanDownButton = new();
        internal Button SimPanLeftButton = new();
        internal Button SimPanRightButton = new();

        // Palette, colour controls and chases
        internal Grid PaletteControlsHost = new();
        /// <summary>
        /// In the colour controls group, ColorControlsUndockButton is the only control with a
        /// handler. ColorControlsHost and ColorControlsCardBody get no event.
        /// </summary>
        internal Border ColorControlsHost = new();
        internal Button ColorControlsUndockButton = new();
        internal Border ColorControlsCardBody = new();
        internal Border ChaseSequenceHost = new();
        /// <summary>
        /// Selector.SelectionChanged fires for programmatic changes to SelectedIndex or
        /// SelectedItem as well as for user picks. Filling or resetting ChaseSelectCombo in code
        /// runs ChaseSelectCombo_SelectionChanged, and the same applies to every ComboBox hooked
        /// here.
        /// </summary>
        internal ComboBox ChaseSelectCombo = new();
        internal Button ChaseManualButton = new();
        internal Button ChaseAssistedButton = new();
        internal StackPanel ChaseAssistedPanel = new();
        internal Slider ChaseAssistStepsSlider = new();
        internal TextBlock ChaseAssistStepsText = new();
        internal TextBlock ChaseAssistLimitText = new();
        /// <summary>
        /// ChaseAtOnce1Button and ChaseAtOnce2Button are plain Buttons with separate handlers.
        /// Neither control marks itself as chosen or clears the other, so any either/or choice
        /// between them is not held by the buttons.
        /// </summary>
        internal Button ChaseAtOnce1Button = new();
        internal Button ChaseAtOnce2Button = new();
        internal WrapPanel ChaseAssistFixtures = new();
        internal Button ChaseAssistBuildButton = new();
        internal TextBlock ChaseAssistBuildText = new();
        internal TextBlock ChaseAssistStatus = new();
        internal TextBlock ChaseBuildHeading = new();
        internal Grid ChaseSpeedGrid = new();
        internal Slider ChaseSpeedSlider = new();
        internal TextBlock ChaseSpeedText = new();
        internal StackPanel ChaseStepsPanel = new();
        internal Button ChasePreviewButton = new();
        internal Button AddChaseSequenceButton = new();
        /// <summary>
        /// SweepCardsHost and the speed, direction and distance WrapPanels get no handler in
        /// ConnectLayout. SweepCloseButton is the only sweep control wired there.
        /// </summary>
        internal StackPanel SweepCardsHost = new();
        internal WrapPanel SpeedButtonsPanel = new();
        internal WrapPanel DirectionButtonsPanel = new();
        internal WrapPanel DistanceButtonsPanel = new();
        internal Button SweepCloseButton = new();

        // Music library
        internal StackPanel MusicLibraryGroupHost = new();
        /// <summary>
        /// LocalTabButton and ServerTabButton are plain Buttons with separate handlers, so a
        /// selected-tab state is not kept by the buttons themselves.
        /// </summary>
        internal Button LocalTabButton = new();
        internal Button ServerTabButton = new();
        /// <summary>
        /// ApiKeyPromptTextBox has no event hooked. Its text is acted on only through the save and
        /// register actions, which are unnamed buttons from CreateActionButton.
        /// </summary>
        internal Border ApiKeyPromptHost = new();
        internal TextBox ApiKeyPromptTextBox = new();
        internal Border RecentSongsHost = new();
        internal StackPanel RecentSongsListPanel = new();
        /// <summary>
        /// In the folder browser, MusicLibraryRefreshButton and MusicLibraryUpButton are the wired
        /// controls. The path text and list panel get no handler here.
        /// </summary>
        internal Border MusicLibraryHost = new();
        internal Button MusicLibraryRefreshButton = new();
        internal Button MusicLibraryUpButton = new();
        internal TextBlock MusicLibraryPathText = new();
        internal StackPanel MusicLibraryListPanel = new();
        /// <summary>
        /// Six library sections (My Music, Catalog, Shared Songs, Needs Review, Archive, Testing
        /// Videos) follow one shape: a Host, a HeaderBorder, a BodyPanel, a status TextBlock and a
        /// list panel. Each HeaderBorder is hooked on MouseLeftButtonUp, My Music adds a refresh
        /// button, and Catalog adds a preview placeholder, a WebView2 and a ScrollViewer.
        /// </summary>
        internal Border MyMusicHost = new();
        internal Border MyMusicHeaderBorder = new();
        internal Button MyMusicRefreshButton = new();
        internal StackPanel MyMusicBodyPanel = new();
        internal TextBlock MyMusicStatusText = new();
        internal StackPanel MyMusicListPanel = new();
        internal Border CatalogHost = new();
        internal Border CatalogHeaderBorder = new();
        internal StackPanel CatalogBodyPanel = new();
        internal Border CatalogPreviewPlaceholder = new();
        /// <summary>
        /// WebView2's CoreWebView2 property stays null until the control is initialised, through
        /// EnsureCoreWebView2Async or by setting Source. CatalogPreviewWebView gets no event hooked
        /// in ConnectLayout.
        /// </summary>
        internal WebView2 CatalogPreviewWebView = new();
        internal TextBlock CatalogStatusText = new();
        internal ScrollViewer CatalogListScrollViewer = new();
        internal StackPanel CatalogListPanel = new();
        internal Border SharedSongsHost = new();
        internal Border SharedSongsHeaderBorder = new();
        internal StackPanel SharedSongsBodyPanel = new();
        internal TextBlock SharedSongsStatusText = new();
        internal StackPanel SharedSongsListPanel = new();
        internal Border NeedsReviewHost = new();
        internal Border NeedsReviewHeaderBorder = new();
        internal StackPanel NeedsReviewBodyPanel = new();
        internal TextBlock NeedsReviewStatusText = new();
        internal StackPanel NeedsReviewListPanel = new();
        internal Border ArchiveHost = new();
        internal Border ArchiveHeaderBorder = new();
        internal StackPanel ArchiveBodyPanel = new();
        internal TextBlock ArchiveStatusText = new();
        internal StackPanel ArchiveListPanel = new();
        internal Border TestingVideosHost = new();
        internal Border TestingVideosHeaderBorder = new();
        internal StackPanel TestingVideosBodyPanel = new();
        internal TextBlock TestingVideosStatusText = new();
        internal StackPanel TestingVideosListPanel = new();

        // Lighting effects
        internal Border LightingEffectsHost = new();
        /// <summary>
        /// A ToggleButton flips IsChecked before it raises Click, so each of these seven effect
        /// handlers already sees the new state. They are not grouped, so checking one does not
        /// uncheck the others.
        /// </summary>
        internal Border LightingEffectsCardBody = new();
        internal ToggleButton GradientEffectButton = new();
        internal ToggleButton ScrollEffectButton = new();
        internal ToggleButton BounceEffectButton = new();
        internal ToggleButton SparkleEffectButton = new();
        internal ToggleButton FlashEffectButton = new();
        internal ToggleButton GroupsEffectButton = new();
        internal ToggleButton FadeEffectButton = new();

        /// <summary>
        /// The gradient start, centre and end chips are Borders, each with its own press handler
        /// and its own Drop handler. WPF raises Drop on an element only where AllowDrop is true.
        /// </summary>
        internal StackPanel GradientOptionsPanel = new();
        internal Border EffectGradientStartChip = new();
        internal Border EffectGradientCenterChip = new();
        internal Border EffectGradientEndChip = new();
        internal Border EffectGradientPreviewBar = new();
        /// <summary>
        /// Five module toggle buttons share GradientModulesButton_Click. The handler can tell which
        /// one was clicked only from its sender.
        /// </summary>
        internal StackPanel GradientModulesPanel = new();
        internal ToggleButton GradientModules13Button = new();
        internal ToggleButton GradientModules35Button = new();
        internal ToggleButton GradientModules57Button = new();
        internal ToggleButton GradientModules17Button = new();
        internal ToggleButton GradientModulesSplitButton = new();
        internal Grid GradientButtonsGrid = new();

        /// <summary>
        /// The four fade boxes report through LostFocus. A Button takes focus on mouse press,
        /// before its Click fires on release, so when focus moves within the same focus scope a
        /// box's LostFocus handler runs before the fade button's Click handler.
        /// </summary>
        internal StackPanel FadeOptionsPanel = new();
        internal TextBox FadeUpStartBox = new();
        internal TextBox FadeUpEndBox = new();
        internal TextBox FadeDownStartBox = new();
        internal TextBox FadeDownEndBox = new();

        /// <summary>
        /// Seven sparkle module toggles share SparkleModuleButton_Click and are told apart by
        /// sender. The all-modules action is an unnamed button from CreateActionButton.
        /// </summary>
        internal StackPanel SparkleOptionsPanel = new();
        internal ToggleButton SparkleModule1Button = new();
        internal ToggleButton SparkleModule2Button = new();
        internal ToggleButton SparkleModule3Button = new();
        internal ToggleButton SparkleModule4Button = new();
        internal ToggleButton SparkleModule5Button = new();
        internal ToggleButton SparkleModule6Button = new();
        internal ToggleButton SparkleModule7Button = new();
        internal ComboBox SparkleModeCombo = new();
        /// <summary>
        /// The inline background and glint 1 to 3 chips share their press and Drop handlers with
        /// the matching cycle chips. A change to SparkleGlint1Chip_Drop therefore affects both
        /// SparkleGlint1Chip and SparkleCycleGlint1Chip.
        /// </summary>
        internal StackPanel SparkleInlineColorsPanel = new();
        internal Border SparkleBackgroundChip = new();
        internal Border SparkleGlint1Chip = new();
        internal StackPanel SparkleGlint2Panel = new();
        internal Border SparkleGlint2Chip = new();
        internal StackPanel SparkleGlint3Panel = new();
        internal Border SparkleGlint3Chip = new();
        /// <summary>
        /// Of the cycle chips, glints 4 to 7 have handlers used by no other chip. The background
        /// and glints 1 to 3 reuse the inline chips' handlers.
        /// </summary>
        internal StackPanel SparkleCycleColorsPanel = new();
        internal Border SparkleCycleBackgroundChip = new();
        internal Border SparkleCycleGlint1Chip = new();
        internal Border SparkleCycleGlint2Chip = new();
        internal Border SparkleCycleGlint3Chip = new();
        internal Border SparkleCycleGlint4Chip = new();
        internal Border SparkleCycleGlint5Chip = new();
        internal Border SparkleCycleGlint6Chip = new();
        internal Border SparkleCycleGlint7Chip = new();
        internal Slider SparkleSpeedSlider = new();
        internal TextBlock SparkleSpeedText = new();
        internal Grid SparkleFadePanel = new();
        internal Slider SparkleFadeSlider = new();
        internal TextBlock SparkleFadeText = new();

        /// <summary>
        /// Seven bounce module toggles share BounceModuleButton_Click, and the three direction
        /// toggles share BounceDirectionButton_Click. In both groups the handler tells the buttons
        /// apart by sender.
        /// </summary>
        internal StackPanel BounceOptionsPanel = new();
        internal ToggleButton BounceModule1Button = new();
        internal ToggleButton BounceModule2Button = new();
        internal ToggleButton BounceModule3Button = new();
        internal ToggleButton BounceModule4Button = new();
        internal ToggleButton BounceModule5Button = new();
        internal ToggleButton BounceModule6Button = new();
        internal ToggleButton BounceModule7Button = new();
        internal ComboBox BounceFillTypeCombo = new();
        internal StackPanel BounceColorChipsPanel = new();
        /// <summary>
        /// AddBounceColorButton handles both Click and Drop. The Drop path reaches its handler only
        /// if AllowDrop is true on the button.
        /// </summary>
        internal Button AddBounceColorButton = new();
        internal TextBlock BounceBackgroundLabel = new();
        internal Border BounceBackgroundChip = new();
        /// <summary>
        /// Each direction ToggleButton flips its own IsChecked on every click. Clicking the
        /// direction that is already checked unchecks it unless BounceDirectionButton_Click sets it
        /// back.
        /// </summary>
        internal ToggleButton BounceDirectionLeftButton = new();
        internal ToggleButton BounceDirectionRightButton = new();
        internal ToggleButton BounceDirectionPingPongButton = new();
        internal Slider BounceSpeedSlider = new();
        internal TextBlock BounceSpeedText = new();
        internal Button AddBounceButton = new();

        /// <summary>
        /// Scroll repeats the bounce pattern: seven module toggles share ScrollModuleButton_Click,
        /// and the four direction toggles share ScrollDirectionButton_Click. AddScrollColorButton
        /// takes both Click and Drop.
        /// </summary>
        internal StackPanel ScrollOptionsPanel = new();
        internal ToggleButton ScrollModule1Button = new();
        internal ToggleButton ScrollModule2Button = new();
        internal ToggleButton ScrollModule3Button = new();
        internal ToggleButton ScrollModule4Button = new();
        internal ToggleButton ScrollModule5Button = new();
        internal ToggleButton ScrollModule6Button = new();
        internal ToggleButton ScrollModule7Button = new();
        internal ComboBox ScrollFillTypeCombo = new();
        internal StackPanel ScrollColorChipsPanel = new();
        internal Button AddScrollColorButton = new();
        internal ToggleButton ScrollDirectionLeftButton = new();
        internal ToggleButton ScrollDirectionRightButton = new();
        internal ToggleButton ScrollDirectionCenterInButton = new();
        internal ToggleButton ScrollDirectionCenterOutButton = new();
        internal Slider ScrollSpeedSlider = new();
        internal TextBlock ScrollSpeedText = new();
        internal Slider ScrollWidthSlider = new();
        internal TextBlock ScrollWidthText = new();
        internal Button AddScrollButton = new();

        /// <summary>
        /// Seven flash module toggles share FlashModuleButton_Click. FlashModulesPanel,
        /// FlashEqStylePanel, FlashColorPanel and the speed and sensitivity row grids get no
        /// events, only the controls inside them do.
        /// </summary>
        internal StackPanel FlashOptionsPanel = new();
        internal StackPanel FlashModulesPanel = new();
        internal ToggleButton FlashModule1Button = new();
        internal ToggleButton FlashModule2Button = new();
        internal ToggleButton FlashModule3Button = new();
        internal ToggleButton FlashModule4Button = new();
        internal ToggleButton FlashModule5Button = new();
        internal ToggleButton FlashModule6Button = new();
        internal ToggleButton FlashModule7Button = new();
        internal ComboBox FlashEffectCombo = new();
        internal StackPanel FlashEqStylePanel = new();
        internal ComboBox FlashEqStyleCombo = new();
        internal StackPanel FlashColorPanel = new();
        internal Border FlashColorChip = new();
        internal Grid FlashSpeedRow = new();
        internal Slider FlashSpeedSlider = new();
        internal TextBlock FlashSpeedText = new();
        internal Grid FlashSensitivityRow = new();
        internal Slider FlashSensitivitySlider = new();
        internal TextBlock FlashSensitivityText = new();
        /// <summary>
        /// FlashPlayAudioButtonText is a separate field from FlashPlayAudioButton, and only the
        /// button has a Click handler.
        /// </summary>
        internal Button FlashPlayAudioButton = new();
        internal TextBlock FlashPlayAudioButtonText = new();
        internal Button AddFlashButton = new();

        /// <summary>
        /// The seven GroupsPreviewModule Borders get no handler. The five colour chips A, B, Left,
        /// Right and All each have their own press and Drop handler, unlike the module buttons of
        /// the other effects, which share one handler.
        /// </summary>
        internal StackPanel GroupsOptionsPanel = new();
        internal Border GroupsPreviewModule1 = new();
        internal Border GroupsPreviewModule2 = new();
        internal Border GroupsPreviewModule3 = new();
        internal Border GroupsPreviewModule4 = new();
        internal Border GroupsPreviewModule5 = new();
        internal Border GroupsPreviewModule6 = new();
        internal Border GroupsPreviewModule7 = new();
        internal Border GroupsAChip = new();
        internal Border GroupsBChip = new();
        internal Border GroupsLeftChip = new();
        internal Border GroupsRightChip = new();
        internal Border GroupsAllChip = new();
        internal Button AddGroupsButton = new();

        // Overlays
        internal Grid StartScreenHost = new();
        /// <summary>
        /// StartScreenHost and SettingsHost get no events in ConnectLayout.
        /// </summary>
        internal Grid SettingsHost = new();

        /// <summary>
        /// Creates an unnamed Button with onClick already attached to its Click event and returns
        /// it. The button comes back with no content and no parent, so it shows nothing until
        /// placed in the visual tree.
        /// </summary>
        private static Button CreateActionButton(RoutedEventHandler onClick)
        {
            var button = new Button();
            // A Button's Click fires on mouse release by default, and also on keyboard activation
            // when the button has focus.
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Subscribes with +=, so each call adds one more subscription. Run it once per window, or
        /// every event would run its handler once per call. It attaches handlers and hands each
        /// action button, with the named controls of its group, on to the popup, card or panel it
        /// belongs to. No control receives two handlers for the same event here, so handler order
        /// within one event never matters.
        /// </summary>
        private void ConnectLayout()
        {
            // Info bar
            UserSwitchHost.MouseLeftButtonUp += UserSwitchHost_MouseLeftButtonUp;
            // UserSwitchHost and IdeaAssistIndicator are StackPanels. A panel with a null
            // Background is not hit-testable in its empty space, so these mouse-up handlers fire
            // only where a child or a painted background is under the pointer.
            IdeaAssistIndicator.MouseLeftButtonUp += IdeaAssistIndicator_Click;
            ParticleToggleButton.MouseLeftButtonDown += ParticleToggleButton_MouseLeftButtonDown;
            ParticleIndicator.MouseLeftButtonUp += ParticleIndicator_MouseLeftButtonUp;
            BlackLevelButton.MouseLeftButtonDown += BlackLevelButton_MouseLeftButtonDown;
            BlackLevelButton.MouseLeftButtonUp += BlackLevelButton_MouseLeftButtonUp;
            // Popup.Closed fires whenever IsOpen becomes false, including a StaysOpen=false popup
            // dismissed by a click outside it. BlackLevelPopup_Closed runs on that dismissal as
            // well as on an explicit close.
            BlackLevelPopup.Closed += BlackLevelPopup_Closed;
            BlackLevelSlider.ValueChanged += BlackLevelSlider_ValueChanged;
            WorkTimeToggleButton.MouseLeftButtonDown += WorkTimeToggleButton_MouseLeftButtonDown;
            CpuStatsToggleButton.MouseLeftButtonDown += CpuStatsToggleButton_MouseLeftButtonDown;
            ShowStatsToggleButton.MouseLeftButtonDown += ShowStatsToggleButton_MouseLeftButtonDown;
            MasterVolumeSlider.ValueChanged += MasterVolumeSlider_ValueChanged;
            // UpdateStatusText is a TextBlock with no Click event, so it responds on left-button
            // release.
            UpdateStatusText.MouseLeftButtonUp += UpdateStatusText_MouseLeftButtonUp;

            // Dock bar
            DockBarGrip.MouseLeftButtonDown += DockBarGrip_MouseLeftButtonDown;
            // Without mouse capture, MouseMove and MouseLeftButtonUp stop reaching DockBarGrip
            // once the pointer leaves it. A drag that moves faster than the grip relies on the
            // down handler capturing the mouse.
            DockBarGrip.MouseMove += DockBarGrip_MouseMove;
            DockBarGrip.MouseLeftButtonUp += DockBarGrip_MouseLeftButtonUp;
            var dockOpenButton = CreateActionButton(DockOpenButton_Click);
            var dockSaveButton = CreateActionButton(DockSaveButton_Click);
            PackageDockButton.Click += PackageDockButton_Click;
            DockPlayButton.Click += DockPlayButton_Click;
            // ButtonBase handles only the left button, so a right-button release reaches
            // DockPlayButton_RightClick and raises no Click.
            DockPlayButton.MouseRightButtonUp += DockPlayButton_RightClick;
            AudioDockButton.Click += AudioDockButton_Click;
            ZoomInButton.Click += ZoomInButton_Click;
            ZoomOutButton.Click += ZoomOutButton_Click;
            NextMarkerDockButton.Click += DockNextMarkerButton_Click;
            PrevMarkerDockButton.Click += DockPrevMarkerButton_Click;
            StartDockButton.Click += DockStartButton_Click;
            EndDockButton.Click += DockEndButton_Click;
            DesignIntelligenceDockButton.Click += DesignIntelligenceDockButton_Click;
            EditingDockButton.Click += EditingDockButton_Click;
            ToolsDockButton.Click += ToolsDockButton_Click;
            LyricsDockButton.Click += LyricsDockButton_Click;
            TipsDockButton.Click += TipsDockButton_Click;
            var switchesDockButton = CreateActionButton(SwitchesDockButton_Click);
            var settingsDockButton = CreateActionButton(SettingsDockButton_Click);
            SimulatorSideDockButton.Click += SimulatorSideDockButton_Click;
            AiDockButton.Click += AiDockButton_Click;
            Place(DockBarPanel, (dockOpenButton, "Open"), (dockSaveButton, "Save"), (switchesDockButton, "Switches"), (settingsDockButton, "Settings"));

            // Timeline grid
            GridSimulatorSplit.SizeChanged += GridSimulatorSplit_SizeChanged;
            // MouseEnter and MouseLeave are direct events raised on the element itself and never
            // bubbled from children. Both icons use one pair of handlers, which receive the
            // hovered icon as sender.
            GridScrollLeftIcon.MouseEnter += GridScrollIcon_MouseEnter;
            GridScrollLeftIcon.MouseLeave += GridScrollIcon_MouseLeave;
            GridScrollRightIcon.MouseEnter += GridScrollIcon_MouseEnter;
            GridScrollRightIcon.MouseLeave += GridScrollIcon_MouseLeave;
            // Only dragging, clicking or keyboard scrolling of the bar reaches this handler;
            // setting the bar's value in code does not.
            HorizontalScrollBar.Scroll += HorizontalScrollBar_Scroll;

            // Popups
            ManualNoteTextBox.KeyDown += ManualNoteTextBox_KeyDown;
            // Every popup action from here to the end of this group, except the named fields wired
            // with +=, gets an unnamed button whose Click subscription exists only on that button
            // object.
            var addManualNoteButton = CreateActionButton(AddManualNote_Click);
            var tipsSplashPadButton = CreateActionButton(TipsSplashPad_Click);
            var tipsMakeItYourOwnButton = CreateActionButton(TipsMakeItYourOwn_Click);
            var designIntelligenceCoachButton = CreateActionButton(DesignIntelligenceCoach_Click);
            var designIntelligenceBuilderButton = CreateActionButton(DesignIntelligenceBuilder_Click);
            DesignIntelligenceIdeasItem.Click += DesignIntelligenceIdeas_Click;
            var designIntelligenceSplashPadButton = CreateActionButton(DesignIntelligenceSplashPad_Click);
            var coachReviewButton = CreateActionButton(CoachReview_Click);
            CoachClearMenuItem.Click += CoachClear_Click;
            var editingCopyButton = CreateActionButton(EditingCopy_Click);
            var editingCutButton = CreateActionButton(EditingCut_Click);
            var editingPasteButton = CreateActionButton(EditingPaste_Click);
            var editingCopyRangeButton = CreateActionButton(EditingCopyRange_Click);
            var editingPasteRangeButton = CreateActionButton(EditingPasteRange_Click);
            var editingExportRangeButton = CreateActionButton(EditingExportRange_Click);
            var editingImportRangeButton = CreateActionButton(EditingImportRange_Click);
            var uploadSongButton = CreateActionButton(UploadSong_Click);
            var shareProtectedButton = CreateActionButton(ShareProtected_Click);
            var shareUnprotectedButton = CreateActionButton(ShareUnprotected_Click);
            var shareCollaborativeButton = CreateActionButton(ShareCollaborative_Click);
            var addLyricsButton = CreateActionButton(AddLyrics_Click);
            ToggleLyricsVisibilityButton.Click += ToggleLyricsVisibility_Click;
            ToggleNotesVisibilityButton.Click += ToggleNotesVisibility_Click;
            // The three playback speeds and the three playback modes each have their own handler
            // rather than one shared handler with sender checks.
            var playbackSpeedNormalButton = CreateActionButton(PlaybackSpeedNormal_Click);
            var playbackSpeed25SlowerButton = CreateActionButton(PlaybackSpeed25Slower_Click);
            var playbackSpeed50SlowerButton = CreateActionButton(PlaybackSpeed50Slower_Click);
            var beatDetectionButton = CreateActionButton(BeatDetection_Click);
            ClearBeatMarkersButton.Click += ClearBeatMarkers_Click;
            ToggleBeatMarkersVisibilityButton.Click += ToggleBeatMarkersVisibility_Click;
            var playbackModeScrollButton = CreateActionButton(PlaybackModeScroll_Click);
            var playbackModePageScrollButton = CreateActionButton(PlaybackModePageScroll_Click);
            var playbackModeViewAreaButton = CreateActionButton(PlaybackModeViewArea_Click);
            var toolsRearrangeButton = CreateActionButton(ToolsRearrange_Click);
            var toolsRetimeMusicButton = CreateActionButton(ToolsRetimeMusic_Click);
            var toolsRetimeLightsButton = CreateActionButton(ToolsRetimeLights_Click);
            var toolsCleanUpButton = CreateActionButton(ToolsCleanUp_Click);
            var viewCtlButton = CreateActionButton(ViewCtl_Click);
            var exportCtlButton = CreateActionButton(ExportCtl_Click);
            WaterLevelPopup.Child = WaterLevelButtonsPanel;
            ManualNotePopup.Child = Place(new StackPanel(), ManualNoteTextBox, (addManualNoteButton, "Add Note"));
            TipsPopup.Child = Place(new StackPanel(), (tipsSplashPadButton, "Splash Pad"), (tipsMakeItYourOwnButton, "Make It Your Own"));
            DesignIntelligencePopup.Child = Place(new StackPanel(), (designIntelligenceCoachButton, "Coach"), (designIntelligenceBuilderButton, "Builder"),
                (DesignIntelligenceIdeasItem, "Ideas"), (designIntelligenceSplashPadButton, "Splash Pad"));
            CoachPopup.Child = Place(new StackPanel(), (coachReviewButton, "Review"), (CoachClearMenuItem, "Clear"));
            EditingPopup.Child = Place(new StackPanel(), (editingCopyButton, "Copy"), (editingCutButton, "Cut"), (editingPasteButton, "Paste"),
                (editingCopyRangeButton, "Copy Range"), (editingPasteRangeButton, "Paste Range"), (editingExportRangeButton, "Export Range"),
                (editingImportRangeButton, "Import Range"));
            PackagePopup.Child = Place(new StackPanel(), (uploadSongButton, "Upload Song"), (shareProtectedButton, "Share Protected"),
                (shareUnprotectedButton, "Share Unprotected"), (shareCollaborativeButton, "Share Collaborative"));
            LyricsPopup.Child = Place(new StackPanel(), (addLyricsButton, "Add Lyrics"), ToggleLyricsVisibilityButton, ToggleNotesVisibilityButton);
            AudioPopup.Child = Place(new StackPanel(), (playbackSpeedNormalButton, "Normal Speed"), (playbackSpeed25SlowerButton, "25% Slower"),
                (playbackSpeed50SlowerButton, "50% Slower"), (beatDetectionButton, "Beat Detection"), (ClearBeatMarkersButton, "Clear Beat Markers"),
                ToggleBeatMarkersVisibilityButton);
            PlaybackModePopup.Child = Place(new StackPanel(), (playbackModeScrollButton, "Scroll"), (playbackModePageScrollButton, "Page Scroll"),
                (playbackModeViewAreaButton, "View Area"));
            ToolsPopup.Child = Place(new StackPanel(), (toolsRearrangeButton, "Rearrange"), (toolsRetimeMusicButton, "Retime Music"),
                (toolsRetimeLightsButton, "Retime Lights"), (toolsCleanUpButton, "Clean Up"), (viewCtlButton, "View CTL"), (exportCtlButton, "Export CTL"));
            AnchorPopups();

            // Testing video player
            var closeTestingVideoText = new TextBlock();
            // The close control is a fresh TextBlock, so it responds to left-button release rather
            // than a Click.
            closeTestingVideoText.MouseLeftButtonUp += CloseTestingVideoPlayer_MouseLeftButtonUp;
            TestingVideoSeekSlider.PreviewMouseDown += TestingVideoSeekSlider_PreviewMouseDown;
            TestingVideoSeekSlider.PreviewMouseUp += TestingVideoSeekSlider_PreviewMouseUp;
            TestingVideoPlayPauseButton.Click += TestingVideoPlayPauseButton_Click;
            TestingVideoMuteText.MouseLeftButtonUp += TestingVideoMuteText_MouseLeftButtonUp;
            TestingVideoVolumeSlider.ValueChanged += TestingVideoVolumeSlider_ValueChanged;
            var testingVideoDownloadButton = CreateActionButton(TestingVideoDownloadButton_Click);
            // MediaOpened, MediaEnded and MediaFailed are hooked only here, so a Source set on
            // TestingVideoPlayer before ConnectLayout runs can open or fail with no handler
            // notified.
            TestingVideoPlayer.MediaOpened += TestingVideoPlayer_MediaOpened;
            TestingVideoPlayer.MediaEnded += TestingVideoPlayer_MediaEnded;
            TestingVideoPlayer.MediaFailed += TestingVideoPlayer_MediaFailed;
            // MainWindow.cs hands this panel on to the Start screen's testing videos page.
            TestingVideoPlayerHost.Child = Place(new StackPanel(), (closeTestingVideoText, "Close"), TestingVideoTitleText, TestingVideoPositionText,
                TestingVideoSeekSlider, TestingVideoDurationText, TestingVideoPlayPauseButton, TestingVideoMuteText, TestingVideoVolumeSlider,
                TestingVideoPlayer, TestingVideoErrorText, Place(TestingVideoLoadingPanel, TestingVideoLoadingProgressFill, TestingVideoLoadingPercentText),
                (testingVideoDownloadButton, "Download"));

            // Simulator
            SimulatorSplitter.DragCompleted += SimulatorSplitter_DragCompleted;
            // This GridSplitter exists only as a local, and its DragCompleted fires once per drag,
            // on release.
            var simulatorPaletteSplitter = new GridSplitter();
            simulatorPaletteSplitter.DragCompleted += SimulatorPaletteSplitter_DragCompleted;
            simulatorPaletteSplitter.Height = 5;
            simulatorPaletteSplitter.HorizontalAlignment = HorizontalAlignment.Stretch;
            simulatorPaletteSplitter.ResizeBehavior = GridResizeBehavior.PreviousAndNext;
            Grid.SetRow(simulatorPaletteSplitter, 1);
            SimulatorPaletteHost.Children.Add(simulatorPaletteSplitter);
            // SizeChanged also fires on the first layout pass, when the size first changes from
            // zero. SimulatorHost_SizeChanged and GridSimulatorSplit_SizeChanged therefore run at
            // startup as well as on resize.
            SimulatorHost.SizeChanged += SimulatorHost_SizeChanged;
            // All three DrawingSurface events are subscribed together, so the load, draw and
            // unload handlers are always connected as a set.
            SimulatorSurface.LoadContent += SimulatorSurface_LoadContent;
            SimulatorSurface.Draw += SimulatorSurface_Draw;
            SimulatorSurface.UnloadContent += SimulatorSurface_UnloadContent;
            SimRecordButton.Click += SimRecordButton_Click;
            SimulatorUndockButton.Click += SimulatorUndockButton_Click;
            // Zoom out, zoom in and the four pan directions each have their own handler.
            // SimZoomTransform and SimPanTransform are not touched in this method.
            SimZoomOutButton.Click += SimZoomOutButton_Click;
            SimZoomInButton.Click += SimZoomInButton_Click;
            SimPanUpButton.Click += SimPanUpButton_Click;
            SimPanDownButton.Click += SimPanDownButton_Click;
            SimPanLeftButton.Click += SimPanLeftButton_Click;
            SimPanRightButton.Click += SimPanRightButton_Click;

            // Colour controls and chases
            ColorControlsUndockButton.Click += ColorControlsUndockButton_Click;
            ChaseSelectCombo.SelectionChanged += ChaseSelectCombo_SelectionChanged;
            var saveChaseButton = CreateActionButton(SaveChaseButton_Click);
            ChaseManualButton.Click += ChaseManualButton_Click;
            ChaseAssistedButton.Click += ChaseAssistedButton_Click;
            ChaseAssistStepsSlider.ValueChanged += ChaseAssistStepsSlider_ValueChanged;
            // The two at-once buttons have separate handlers rather than one handler that checks
            // the sender.
            ChaseAtOnce1Button.Click += ChaseAtOnce1Button_Click;
            ChaseAtOnce2Button.Click += ChaseAtOnce2Button_Click;
            ChaseAssistBuildButton.Click += ChaseAssistBuildButton_Click;
            ChaseSpeedSlider.ValueChanged += ChaseSpeedSlider_ValueChanged;
            ChasePreviewButton.Click += ChasePreviewButton_Click;
            AddChaseSequenceButton.Click += AddChaseSequenceButton_Click;
            SweepCloseButton.Click += SweepCloseButton_Click;
            ChaseAssistBuildText.Text = "Build";
            ChaseAssistBuildButton.Content = ChaseAssistBuildText;
            ChaseSequenceHost.Child = Place(new StackPanel(), ChaseSelectCombo, (saveChaseButton, "Save Chase"), (ChaseManualButton, "Manual"),
                (ChaseAssistedButton, "Assisted"),
                Place(ChaseAssistedPanel, ChaseAssistStepsSlider, ChaseAssistStepsText, ChaseAssistLimitText, (ChaseAtOnce1Button, "1 At Once"),
                    (ChaseAtOnce2Button, "2 At Once"), ChaseAssistFixtures, ChaseAssistBuildButton, ChaseAssistStatus),
                ChaseBuildHeading, Place(ChaseSpeedGrid, ChaseSpeedSlider, ChaseSpeedText), ChaseStepsPanel, (ChasePreviewButton, "Preview"),
                (AddChaseSequenceButton, "Add Chase Sequence"));

            // Music library
            LocalTabButton.Click += LocalTabButton_Click;
            ServerTabButton.Click += ServerTabButton_Click;
            var saveApiKeyButton = CreateActionButton(SaveApiKeyButton_Click);
            var registerApiKeyButton = CreateActionButton(RegisterApiKeyButton_Click);
            ApiKeyPromptHost.Child = Place(new StackPanel(), ApiKeyPromptTextBox, (saveApiKeyButton, "Save API Key"), (registerApiKeyButton, "Register"));
            MusicLibraryRefreshButton.Click += MusicLibraryRefreshButton_Click;
            MusicLibraryUpButton.Click += MusicLibraryUpButton_Click;
            // The section headers are Borders and respond on left-button release. A header with a
            // null Background is hit-testable only where its child is.
            MyMusicHeaderBorder.MouseLeftButtonUp += MyMusicHeaderBorder_MouseLeftButtonUp;
            MyMusicRefreshButton.Click += MyMusicRefreshButton_Click;
            CatalogHeaderBorder.MouseLeftButtonUp += CatalogHeaderBorder_MouseLeftButtonUp;
            SharedSongsHeaderBorder.MouseLeftButtonUp += SharedSongsHeaderBorder_MouseLeftButtonUp;
            NeedsReviewHeaderBorder.MouseLeftButtonUp += NeedsReviewHeaderBorder_MouseLeftButtonUp;
            ArchiveHeaderBorder.MouseLeftButtonUp += ArchiveHeaderBorder_MouseLeftButtonUp;
            TestingVideosHeaderBorder.MouseLeftButtonUp += TestingVideosHeaderBorder_MouseLeftButtonUp;

            // Lighting effect selection
            GradientEffectButton.Click += GradientEffectButton_Click;
            // Each effect toggle's IsChecked has already flipped when its handler runs.
            ScrollEffectButton.Click += ScrollEffectButton_Click;
            BounceEffectButton.Click += BounceEffectButton_Click;
            SparkleEffectButton.Click += SparkleEffectButton_Click;
            FlashEffectButton.Click += FlashEffectButton_Click;
            GroupsEffectButton.Click += GroupsEffectButton_Click;
            FadeEffectButton.Click += FadeEffectButton_Click;

            // Gradient
            EffectGradientStartChip.MouseLeftButtonDown += EffectGradientStartChip_MouseLeftButtonDown;
            EffectGradientStartChip.Drop += EffectGradientStartChip_Drop;
            EffectGradientCenterChip.MouseLeftButtonDown += EffectGradientCenterChip_MouseLeftButtonDown;
            EffectGradientCenterChip.Drop += EffectGradientCenterChip_Drop;
            EffectGradientEndChip.MouseLeftButtonDown += EffectGradientEndChip_MouseLeftButtonDown;
            EffectGradientEndChip.Drop += EffectGradientEndChip_Drop;
            // All five gradient module toggles go to one handler, which can tell them apart only
            // by sender.
            GradientModules13Button.Click += GradientModulesButton_Click;
            GradientModules35Button.Click += GradientModulesButton_Click;
            GradientModules57Button.Click += GradientModulesButton_Click;
            GradientModules17Button.Click += GradientModulesButton_Click;
            GradientModulesSplitButton.Click += GradientModulesButton_Click;
            // Apply, cancel, add, swap and add-to-palette for gradients are unnamed buttons from
            // CreateActionButton.
            var applyModulesGradientButton = CreateActionButton(ApplyModulesGradientButton_Click);
            var cancelModulesGradientButton = CreateActionButton(CancelModulesGradientButton_Click);
            var addGradientEffectButton = CreateActionButton(AddGradientEffectButton_Click);
            var swapGradientEffectButton = CreateActionButton(SwapGradientEffectButton_Click);
            var addGradientToPaletteButton = CreateActionButton(AddGradientToPaletteButton_Click);
            Place(GradientOptionsPanel, (EffectGradientStartChip, "Start"), (EffectGradientCenterChip, "Center"), (EffectGradientEndChip, "End"),
                (EffectGradientPreviewBar, "Preview"),
                Place(GradientModulesPanel, Place(new WrapPanel(), (GradientModules13Button, "1-3"), (GradientModules35Button, "3-5"),
                    (GradientModules57Button, "5-7"), (GradientModules17Button, "1-7"), (GradientModulesSplitButton, "Split")),
                    (applyModulesGradientButton, "Apply"), (cancelModulesGradientButton, "Cancel")),
                Place(GradientButtonsGrid, (addGradientEffectButton, "Add Gradient"), (swapGradientEffectButton, "Swap"),
                    (addGradientToPaletteButton, "Add To Palette")));

            // Fade
            var fadeUpButton = CreateActionButton(FadeUpButton_Click);
            // LostFocus tracks logical focus. Switching to another window keeps logical focus in
            // the box, so these handlers do not run until focus moves to another element in the
            // same scope.
            FadeUpStartBox.LostFocus += FadeUpStartBox_LostFocus;
            FadeUpEndBox.LostFocus += FadeUpEndBox_LostFocus;
            var fadeDownButton = CreateActionButton(FadeDownButton_Click);
            FadeDownStartBox.LostFocus += FadeDownStartBox_LostFocus;
            FadeDownEndBox.LostFocus += FadeDownEndBox_LostFocus;
            Place(FadeOptionsPanel, FadeUpStartBox, FadeUpEndBox, (fadeUpButton, "Fade Up"), FadeDownStartBox, FadeDownEndBox, (fadeDownButton, "Fade Down"));

            // Sparkle
            SparkleModule1Button.Click += SparkleModuleButton_Click;
            // One shared handler serves all seven sparkle module toggles.
            SparkleModule2Button.Click += SparkleModuleButton_Click;
            SparkleModule3Button.Click += SparkleModuleButton_Click;
            SparkleModule4Button.Click += SparkleModuleButton_Click;
            SparkleModule5Button.Click += SparkleModuleButton_Click;
            SparkleModule6Button.Click += SparkleModuleButton_Click;
            SparkleModule7Button.Click += SparkleModuleButton_Click;
            var sparkleModuleAllButton = CreateActionButton(SparkleModuleAllButton_Click);
            // The mode keys in their own order, the index the handler and OpenSparklePanelForEdit use.
            foreach (var mode in SparkleModeKeys) SparkleModeCombo.Items.Add(new ComboBoxItem { Content = mode });
            SparkleModeCombo.SelectionChanged += SparkleModeCombo_SelectionChanged;
            SparkleBackgroundChip.MouseLeftButtonDown += SparkleBackgroundChip_MouseLeftButtonDown;
            SparkleBackgroundChip.Drop += SparkleBackgroundChip_Drop;
            SparkleGlint1Chip.MouseLeftButtonDown += SparkleGlint1Chip_MouseLeftButtonDown;
            SparkleGlint1Chip.Drop += SparkleGlint1Chip_Drop;
            SparkleGlint2Chip.MouseLeftButtonDown += SparkleGlint2Chip_MouseLeftButtonDown;
            SparkleGlint2Chip.Drop += SparkleGlint2Chip_Drop;
            SparkleGlint3Chip.MouseLeftButtonDown += SparkleGlint3Chip_MouseLeftButtonDown;
            SparkleGlint3Chip.Drop += SparkleGlint3Chip_Drop;
            // The cycle background and glints 1 to 3 reuse the inline chips' handlers, so those
            // handlers receive either chip as sender.
            SparkleCycleBackgroundChip.MouseLeftButtonDown += SparkleBackgroundChip_MouseLeftButtonDown;
            SparkleCycleBackgroundChip.Drop += SparkleBackgroundChip_Drop;
            SparkleCycleGlint1Chip.MouseLeftButtonDown += SparkleGlint1Chip_MouseLeftButtonDown;
            SparkleCycleGlint1Chip.Drop += SparkleGlint1Chip_Drop;
            SparkleCycleGlint2Chip.MouseLeftButtonDown += SparkleGlint2Chip_MouseLeftButtonDown;
            SparkleCycleGlint2Chip.Drop += SparkleGlint2Chip_Drop;
            SparkleCycleGlint3Chip.MouseLeftButtonDown += SparkleGlint3Chip_MouseLeftButtonDown;
            SparkleCycleGlint3Chip.Drop += SparkleGlint3Chip_Drop;
            // Glints 4 to 7 exist only in the cycle row and have handlers used by no other chip.
            SparkleCycleGlint4Chip.MouseLeftButtonDown += SparkleGlint4Chip_MouseLeftButtonDown;
            SparkleCycleGlint4Chip.Drop += SparkleGlint4Chip_Drop;
            SparkleCycleGlint5Chip.MouseLeftButtonDown += SparkleGlint5Chip_MouseLeftButtonDown;
            SparkleCycleGlint5Chip.Drop += SparkleGlint5Chip_Drop;
            SparkleCycleGlint6Chip.MouseLeftButtonDown += SparkleGlint6Chip_MouseLeftButtonDown;
            SparkleCycleGlint6Chip.Drop += SparkleGlint6Chip_Drop;
            SparkleCycleGlint7Chip.MouseLeftButtonDown += SparkleGlint7Chip_MouseLeftButtonDown;
            SparkleCycleGlint7Chip.Drop += SparkleGlint7Chip_Drop;
            SparkleSpeedSlider.ValueChanged += SparkleSpeedSlider_ValueChanged;
            SparkleFadeSlider.ValueChanged += SparkleFadeSlider_ValueChanged;
            var addSparkleButton = CreateActionButton(AddSparkleButton_Click);
            Place(SparkleOptionsPanel,
                Place(new WrapPanel(), (SparkleModule1Button, "1"), (SparkleModule2Button, "2"), (SparkleModule3Button, "3"), (SparkleModule4Button, "4"),
                    (SparkleModule5Button, "5"), (SparkleModule6Button, "6"), (SparkleModule7Button, "7"), (sparkleModuleAllButton, "All")),
                SparkleModeCombo,
                Place(SparkleInlineColorsPanel, (SparkleBackgroundChip, "Background"), (SparkleGlint1Chip, "Glint 1"),
                    Place(SparkleGlint2Panel, (SparkleGlint2Chip, "Glint 2")), Place(SparkleGlint3Panel, (SparkleGlint3Chip, "Glint 3"))),
                Place(SparkleCycleColorsPanel, (SparkleCycleBackgroundChip, "Background"), (SparkleCycleGlint1Chip, "Glint 1"),
                    (SparkleCycleGlint2Chip, "Glint 2"), (SparkleCycleGlint3Chip, "Glint 3"), (SparkleCycleGlint4Chip, "Glint 4"),
                    (SparkleCycleGlint5Chip, "Glint 5"), (SparkleCycleGlint6Chip, "Glint 6"), (SparkleCycleGlint7Chip, "Glint 7")),
                SparkleSpeedSlider, SparkleSpeedText, Place(SparkleFadePanel, SparkleFadeSlider, SparkleFadeText), (addSparkleButton, "Add Sparkle"));

            // Bounce
            BounceModule1Button.Click += BounceModuleButton_Click;
            BounceModule2Button.Click += BounceModuleButton_Click;
            BounceModule3Button.Click += BounceModuleButton_Click;
            BounceModule4Button.Click += BounceModuleButton_Click;
            BounceModule5Button.Click += BounceModuleButton_Click;
            BounceModule6Button.Click += BounceModuleButton_Click;
            BounceModule7Button.Click += BounceModuleButton_Click;
            var bounceModuleAllButton = CreateActionButton(BounceModuleAllButton_Click);
            // In OpenBouncePanelForEdit's index order: Flow (shown as "Solid"), Blend Loop, Blend OffEnd, Single.
            foreach (var option in new[] { "Solid", "Blend Loop", "Blend Once", "Single" }) BounceFillTypeCombo.Items.Add(new ComboBoxItem { Content = option });
            BounceFillTypeCombo.SelectionChanged += BounceFillTypeCombo_SelectionChanged;
            // The add-colour button takes both a Click and a Drop, so a colour can arrive by
            // either path, and the Drop path only where AllowDrop is true.
            AddBounceColorButton.Click += AddBounceColorButton_Click;
            AddBounceColorButton.Drop += AddBounceColorButton_Drop;
            BounceBackgroundChip.MouseLeftButtonDown += BounceBackgroundChip_MouseLeftButtonDown;
            BounceBackgroundChip.Drop += BounceBackgroundChip_Drop;
            // The three bounce direction toggles share one handler. Each toggle has already
            // flipped its own IsChecked before the handler runs.
            BounceDirectionLeftButton.Click += BounceDirectionButton_Click;
            BounceDirectionRightButton.Click += BounceDirectionButton_Click;
            BounceDirectionPingPongButton.Click += BounceDirectionButton_Click;
            BounceSpeedSlider.ValueChanged += BounceSpeedSlider_ValueChanged;
            AddBounceButton.Click += AddBounceButton_Click;
            Place(BounceOptionsPanel,
                Place(new WrapPanel(), (BounceModule1Button, "1"), (BounceModule2Button, "2"), (BounceModule3Button, "3"), (BounceModule4Button, "4"),
                    (BounceModule5Button, "5"), (BounceModule6Button, "6"), (BounceModule7Button, "7"), (bounceModuleAllButton, "All")),
                BounceFillTypeCombo, BounceColorChipsPanel, (AddBounceColorButton, "Add Color"), (BounceBackgroundLabel, "Background"),
                (BounceBackgroundChip, "Background"),
                Place(new WrapPanel(), (BounceDirectionLeftButton, "Left"), (BounceDirectionRightButton, "Right"),
                    (BounceDirectionPingPongButton, "Ping Pong")),
                BounceSpeedSlider, BounceSpeedText, (AddBounceButton, "Add Bounce"));

            // Scroll
            ScrollModule1Button.Click += ScrollModuleButton_Click;
            ScrollModule2Button.Click += ScrollModuleButton_Click;
            ScrollModule3Button.Click += ScrollModuleButton_Click;
            ScrollModule4Button.Click += ScrollModuleButton_Click;
            ScrollModule5Button.Click += ScrollModuleButton_Click;
            ScrollModule6Button.Click += ScrollModuleButton_Click;
            ScrollModule7Button.Click += ScrollModuleButton_Click;
            var scrollModuleAllButton = CreateActionButton(ScrollModuleAllButton_Click);
            // In OpenScrollPanelForEdit's index order.
            foreach (var option in new[] { "Solid Loop", "Solid Once", "Blend Loop", "Blend Once" }) ScrollFillTypeCombo.Items.Add(new ComboBoxItem { Content = option });
            ScrollFillTypeCombo.SelectionChanged += ScrollFillTypeCombo_SelectionChanged;
            AddScrollColorButton.Click += AddScrollColorButton_Click;
            AddScrollColorButton.Drop += AddScrollColorButton_Drop;
            // The four scroll direction toggles share one handler, including the two centre
            // directions.
            ScrollDirectionLeftButton.Click += ScrollDirectionButton_Click;
            ScrollDirectionRightButton.Click += ScrollDirectionButton_Click;
            ScrollDirectionCenterInButton.Click += ScrollDirectionButton_Click;
            ScrollDirectionCenterOutButton.Click += ScrollDirectionButton_Click;
            ScrollSpeedSlider.ValueChanged += ScrollSpeedSlider_ValueChanged;
            ScrollWidthSlider.ValueChanged += ScrollWidthSlider_ValueChanged;
            AddScrollButton.Click += AddScrollButton_Click;
            Place(ScrollOptionsPanel,
                Place(new WrapPanel(), (ScrollModule1Button, "1"), (ScrollModule2Button, "2"), (ScrollModule3Button, "3"), (ScrollModule4Button, "4"),
                    (ScrollModule5Button, "5"), (ScrollModule6Button, "6"), (ScrollModule7Button, "7"), (scrollModuleAllButton, "All")),
                ScrollFillTypeCombo, ScrollColorChipsPanel, (AddScrollColorButton, "Add Color"),
                Place(new WrapPanel(), (ScrollDirectionLeftButton, "Left"), (ScrollDirectionRightButton, "Right"),
                    (ScrollDirectionCenterInButton, "Center In"), (ScrollDirectionCenterOutButton, "Center Out")),
                ScrollSpeedSlider, ScrollSpeedText, ScrollWidthSlider, ScrollWidthText, (AddScrollButton, "Add Scroll"));

            // Flash
            FlashModule1Button.Click += FlashModuleButton_Click;
            FlashModule2Button.Click += FlashModuleButton_Click;
            FlashModule3Button.Click += FlashModuleButton_Click;
            FlashModule4Button.Click += FlashModuleButton_Click;
            FlashModule5Button.Click += FlashModuleButton_Click;
            FlashModule6Button.Click += FlashModuleButton_Click;
            FlashModule7Button.Click += FlashModuleButton_Click;
            var flashModuleAllButton = CreateActionButton(FlashModuleAllButton_Click);
            // In OpenFlashPanelForEdit's index order (ResetFlashDefaults selects Strobe at 1); the EQ style's text is the stored style.
            foreach (var option in new[] { "Quick Ramp", "Strobe", "Sound Strobe", "Pulsate", "VU Meter Left", "VU Meter Right", "Fire" })
                FlashEffectCombo.Items.Add(new ComboBoxItem { Content = option });
            foreach (var style in new[] { "Fade", "Solid" }) FlashEqStyleCombo.Items.Add(new ComboBoxItem { Content = style });
            // Both flash combos run their handlers on programmatic selection changes as well as
            // user picks.
            FlashEffectCombo.SelectionChanged += FlashEffectCombo_SelectionChanged;
            FlashEqStyleCombo.SelectionChanged += FlashEqStyleCombo_SelectionChanged;
            FlashColorChip.MouseLeftButtonDown += FlashColorChip_MouseLeftButtonDown;
            FlashColorChip.Drop += FlashColorChip_Drop;
            FlashSpeedSlider.ValueChanged += FlashSpeedSlider_ValueChanged;
            FlashSensitivitySlider.ValueChanged += FlashSensitivitySlider_ValueChanged;
            FlashPlayAudioButton.Click += FlashPlayAudioButton_Click;
            AddFlashButton.Click += AddFlashButton_Click;
            FlashPlayAudioButtonText.Text = "Play Audio";
            FlashPlayAudioButton.Content = FlashPlayAudioButtonText;
            Place(FlashOptionsPanel,
                Place(FlashModulesPanel, Place(new WrapPanel(), (FlashModule1Button, "1"), (FlashModule2Button, "2"), (FlashModule3Button, "3"),
                    (FlashModule4Button, "4"), (FlashModule5Button, "5"), (FlashModule6Button, "6"), (FlashModule7Button, "7"),
                    (flashModuleAllButton, "All"))),
                FlashEffectCombo, Place(FlashEqStylePanel, FlashEqStyleCombo), Place(FlashColorPanel, (FlashColorChip, "Color")),
                Place(FlashSpeedRow, FlashSpeedSlider, FlashSpeedText), Place(FlashSensitivityRow, FlashSensitivitySlider, FlashSensitivityText),
                FlashPlayAudioButton, (AddFlashButton, "Add Flash"));

            // Groups
            GroupsAChip.MouseLeftButtonDown += GroupsAChip_MouseLeftButtonDown;
            // Each group chip has its own press and Drop handler rather than one shared by all
            // five.
            GroupsAChip.Drop += GroupsAChip_Drop;
            GroupsBChip.MouseLeftButtonDown += GroupsBChip_MouseLeftButtonDown;
            GroupsBChip.Drop += GroupsBChip_Drop;
            GroupsLeftChip.MouseLeftButtonDown += GroupsLeftChip_MouseLeftButtonDown;
            GroupsLeftChip.Drop += GroupsLeftChip_Drop;
            GroupsRightChip.MouseLeftButtonDown += GroupsRightChip_MouseLeftButtonDown;
            GroupsRightChip.Drop += GroupsRightChip_Drop;
            GroupsAllChip.MouseLeftButtonDown += GroupsAllChip_MouseLeftButtonDown;
            GroupsAllChip.Drop += GroupsAllChip_Drop;
            AddGroupsButton.Click += AddGroupsButton_Click;
        }
    }
}
