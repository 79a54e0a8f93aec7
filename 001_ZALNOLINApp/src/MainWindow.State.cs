/*
 * Holds the private state fields of the main window that its partial files share: settings, grid,
 * history and audio player; the effect editors (bounce, flash, scroll, sparkle, chase, gradient,
 * groups, fades) and their previews; the simulator (renderer, selection, calibration, diagnostic
 * overlay and its drags, quality tuning, docking layout, wave preview, video recording); the Stage
 * view; the Start page, music library and server lists; tips, personal style and its sync; the
 * Advanced Sweeps and Wave 2.0 cards; the coach card, Idea Assist and the FD relay; playback,
 * scrolling, the time ruler, the native playback grid and the performance logs; recent songs, the
 * save notice, the settings panel, share restriction, the loaded show and the signed-in user.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Recording;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.FountainRelay;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Core.UsageReport;
using ZALNOLIN.Core.Wave2;
using ZALNOLIN.Core;
using ZALNOLIN.Shared;

namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Declared non-nullable with no initializer, so it holds null until assigned; _grid,
        /// _ruler, _simRenderer and _simQualityMode below are declared the same way.
        /// </summary>
        private AppSettings _appSettings;
        /// <summary>
        /// OpenWaveForEdit calls ApplyWaveConfig and SelectWaveRange on this grid with no null
        /// check, so it has to be assigned before any wave can be opened for editing.
        /// </summary>
        private TimelineGridControl _grid;
        private UndoHistory? _history;
        private AudioPlayer? _audioPlayer;
        private string _activeFxRowLabel = "Lighting Effects";
        private AdvancedSweepsTimeline? _advancedSweepsTimeline;
        /// <summary>
        /// Busy and access flags; like every bool here without an initializer, each starts false.
        /// </summary>
        private bool _aiChoreographyRunning;
        private bool _archiveAccessGranted;
        private bool _archiveRefreshInFlight;
        private bool _catalogRefreshInFlight;
        /// <summary>
        /// The four single colour targets (bounce background, bounce new colour, flash colour,
        /// scroll new colour) are plain bools, while the gradient, groups and sparkle targets below
        /// are nullable strings that start null.
        /// </summary>
        private bool _armedBounceBackground;
        private bool _armedBounceNewColor;
        private bool _armedFlashColor;
        private bool _armedScrollNewColor;
        private string? _armedGradientSlot;
        private string? _armedGroupsSlot;
        private string? _armedSparkleSlot;
        private BeatDetectionDialog? _beatDetectionDialog;
        /// <summary>
        /// A DateTime with no initializer starts at DateTime.MinValue, the value _fdRelayLastClock
        /// sets explicitly; the other relay, style, activity and frame timestamps start there too.
        /// </summary>
        private DateTime _blackPopupClosedAt;
        private bool _blackPopupWasOpen;
        private bool _bluetoothWarningShown;
        /// <summary>
        /// The bounce background can be held as a gradient or as a single hex colour; both start
        /// null.
        /// </summary>
        private GradientData? _bounceBackgroundGradient;
        private string? _bounceBackgroundHex;
        private double _bounceBlendElapsedSeconds;
        /// <summary>
        /// Bounce starts in blend mode "Loop" and fill "Flow"; the scroll editor also starts in
        /// "Loop" but with fill "Solid".
        /// </summary>
        private string _bounceBlendMode = "Loop";
        /// <summary>
        /// Readonly fixes only the reference, so the colours can change only through the list's own
        /// methods, never by assigning a new list; the same holds for every readonly collection
        /// here.
        /// </summary>
        private readonly List<string> _bounceColors = new();
        private string? _bounceDirection;
        private string _bounceFillType = "Flow";
        private bool _bounceLastLeftRightIsLeft = true;
        private int _bouncePatternStepIndex;
        private DispatcherTimer? _bouncePreviewTimer;
        /// <summary>
        /// With no initializer the bounce speed starts at 0 s, as do the flash, scroll and sparkle
        /// speeds; among the speed, step and fade durations only _chaseStepSeconds (1.0) and
        /// _sparkleFadeSeconds (0.5) start above zero.
        /// </summary>
        private double _bounceSpeedSeconds;
        private int _chaseAssistAtOnce = 1;
        private bool _chaseAssistBuilt;
        private bool _chaseAssistChipsBuilt;
        private bool _chaseAssisted;
        private bool _chasePreviewActive;
        private double _chaseStepSeconds = 1.0;
        private readonly List<ChaseStep> _chaseSteps = new();
        /// <summary>
        /// A nullable TimeSpan, so null means no audio position is stored; the simulator wave,
        /// sweep and Wave 2.0 previews each keep a field of the same kind.
        /// </summary>
        private TimeSpan? _chaseTimelinePreviewOriginalAudioPosition;
        private bool _chorusLineAccessShown;
        private bool _coachRunning;
        private bool _coachSelfEdit;
        private CoachNoteWindow? _coachWindow;
        private Window? _colorControlsUndockWindow;
        private DispatcherTimer? _creativityNoticeTimer;
        private bool _currentShowIsReadOnly;
        private string? _currentShowPath;
        private TestingVideo? _currentTestingVideo;
        /// <summary>
        /// One Random is made with the window and reused, so successive draws come from a single
        /// sequence rather than from fresh instances.
        /// </summary>
        private readonly Random _doveSpazRandom = new();
        /// <summary>
        /// Field initializers run before the constructor body and may use only static members, so
        /// EditingPerformancePath is static and this log is loaded as soon as the window object is
        /// created.
        /// </summary>
        private readonly EditingPerformanceLog _editingPerf = EditingPerformanceLog.Load(EditingPerformancePath);
        private int _editingPerfSecondsSinceSave;
        private string? _effectGradientCenterHex;
        /// <summary>
        /// The gradient end points start as "#000000", the #RRGGBB form ColorMath works with; the
        /// centre colour is optional and starts null.
        /// </summary>
        private string _effectGradientEndHex = "#000000";
        private string _effectGradientStartHex = "#000000";
        private ServerAccordionSection _expandedServerSection = ServerAccordionSection.MyMusic;
        private bool _fdPlcSimulatorSent;
        private DateTime _fdRelayLastClock = DateTime.MinValue;
        private double _fdRelayLastSeconds;
        private DateTime _fdRelayLastTick;
        private DateTime _fdRelayPausedSince;
        private bool _fdRelayPlaying;
        private bool _fdRelayPreviewing;
        private string? _fdRelayStatus;
        private DispatcherTimer? _fdRelayTimer;
        /// <summary>
        /// A second AudioPlayer, separate from _audioPlayer, with its own preview timer declared
        /// next to it.
        /// </summary>
        private AudioPlayer? _flashAudioPlayer;
        private DispatcherTimer? _flashAudioPreviewTimer;
        private string? _flashColorHex;
        private string _flashDirection = "Left";
        private string _flashEffect = "Strobe";
        private string _flashEqStyle = "Fade";
        private int _flashPatternStepIndex;
        private int _flashPreviewRangeFirstCol;
        private int _flashPreviewRangeLastCol;
        private DispatcherTimer? _flashPreviewTimer;
        private string[]? _flashRampColors;
        private int _flashSensitivity = 6;
        private double _flashSpeedSeconds;
        /// <summary>
        /// Created but not started: a new Stopwatch reads zero until Start is called, unlike
        /// _simPerfSessionStopwatch, which StartNew sets running with the window.
        /// </summary>
        private int _fpsFrameCount;
        private readonly Stopwatch _fpsStopwatch = new();
        private int _gridHoverScrollDirection;
        private DispatcherTimer? _gridHoverScrollTimer;
        private string? _groupsColorAHex;
        private string? _groupsColorAllHex;
        private string? _groupsColorBHex;
        private string? _groupsColorLeftHex;
        private string? _groupsColorRightHex;

        // Simulator: diagnostic selection and scale line; -1 means no element is selected.
        private Line? _simScaleLine;
        private int _simSelectedElementIndex = -1;
        private bool _simShowAllElements;

        // Simulator wave preview.
        private bool _simWaveForcedOff;
        /// <summary>
        /// CloseWaveCard in the Wave Builder treats a non-null value here as a running simulator
        /// wave preview and stops that preview before it hides the card.
        /// </summary>
        private WaveConfig? _simWavePreviewConfig;
        private float _simWavePreviewElapsed;
        private int _simWavePreviewGeneration;
        private TimeSpan? _simWavePreviewOriginalAudioPosition;
        private int _simWavePreviewStartColReal;

        // Simulator docking layout; the side and width fraction start at the settings' defaults.
        private readonly SimulatorLayoutSettings _simulatorLayoutSettings = SimulatorLayoutSettings.Load();
        private double _simulatorRowMinHeightBeforeUndock;
        private SimulatorSide _simulatorSide = SimulatorSide.Right;
        private Window? _simulatorUndockWindow;
        private double _simulatorWidthFraction = 0.30;

        // Sparkle effect panel: colours, mode, speed and fade ("Random" and 0.5 s by default).
        private GradientData? _sparkleBackgroundGradient;
        private string? _sparkleBackgroundHex;
        private Dictionary<string, Dictionary<int, string>>? _sparkleFadeColorMap;
        private double _sparkleFadeSeconds = 0.5;
        /// <summary>
        /// Seven optional glint colour slots, numbered 1 to 7, each starting null.
        /// </summary>
        private string? _sparkleGlint1Hex;
        private string? _sparkleGlint2Hex;
        private string? _sparkleGlint3Hex;
        private string? _sparkleGlint4Hex;
        private string? _sparkleGlint5Hex;
        private string? _sparkleGlint6Hex;
        private string? _sparkleGlint7Hex;
        private string _sparkleMode = "Random";
        private List<SparkleStep>? _sparklePattern;
        private int _sparklePatternStepIndex;
        private int _sparklePreviewCol;
        /// <summary>
        /// Bounce, flash, scroll and sparkle each keep two DispatcherTimers: one named as a
        /// debounce and one for the running preview.
        /// </summary>
        private DispatcherTimer? _sparklePreviewDebounceTimer;
        private int _sparklePreviewFirstCol;
        private int _sparklePreviewLastCol;
        private DispatcherTimer? _sparklePreviewTimer;
        private double _sparkleSpeedSeconds;

        // SplashPad and Stage runs.
        private bool _splashPadBusy;
        private MusicAnalysis? _stageAnalysis;
        private bool _stageBusy;
        private (int First, int Last)? _stageRange;
        private int _stageTicket;

        // Start page.
        private bool _startBuilt;
        /// <summary>
        /// The catalog cards panel and its status text exist from construction and are never
        /// replaced, while the video panel, status and placeholder are nullable and start null.
        /// </summary>
        private readonly StackPanel _startCatalogCards = new();
        private int _startCatalogFetch;
        private readonly TextBlock _startCatalogStatus = new();
        /// <summary>
        /// Keyed by StartView, so each Start view has at most one prompt slot and one view element.
        /// </summary>
        private readonly Dictionary<StartView, Border> _startPromptSlots = new();
        /// <summary>
        /// A HashSet, so adding an id that is already expanded changes nothing.
        /// </summary>
        private readonly HashSet<int> _startSharedExpanded = new();
        private readonly Dictionary<int, IReadOnlyList<ShareFeedback>> _startSharedFeedback = new();
        private StackPanel? _startVideoCards;
        private int _startVideoFetch;
        private Border? _startVideoPlaceholder;
        private UIElement? _startVideoPlayer;
        private int? _startVideoSelected;
        private TextBlock? _startVideoStatus;
        /// <summary>
        /// Not readonly, so the whole video list can be replaced by a new one; it starts empty
        /// rather than null, and _trainingOrder works the same way.
        /// </summary>
        private List<TestingVideo> _startVideos = new();
        /// <summary>
        /// An enum field with no initializer starts at its zero value; _dockSide and
        /// _playbackScrollMode start at theirs in the same way.
        /// </summary>
        private StartView _startView;
        private readonly Dictionary<StartView, FrameworkElement> _startViews = new();

        // Status line, tips box and style sync.
        private string? _statusTextBeforeRangeMode;
        private bool _styleDirty;
        private bool _styleSyncing;
        private bool _tipsBoxIsSplashPad;

        // Advanced Sweeps card, clipboards and preview.
        private AdvancedSweepsCard? _sweepCard;
        private AdvancedSweepBlock? _sweepCardEditing;
        private bool _sweepCardExtending;
        /// <summary>
        /// A non-nullable tuple, so the sweep card range starts as (0, 0) rather than null, like
        /// _waveCardSpan in the Wave Builder.
        /// </summary>
        private (int Start, int End) _sweepCardRange;
        private int? _sweepCardsCol;
        private AdvancedSweepBlock? _sweepClipboard;
        private bool _sweepCommitting;
        private bool _sweepFromGridEdit;
        private Guid? _sweepPendingEditingId;
        private BuilderEvaluation? _sweepPendingEval;
        /// <summary>
        /// Elapsed, start and end seconds together with the saved position describe one sweep
        /// preview; the Wave 2.0 preview keeps the same four fields.
        /// </summary>
        private double _sweepPreviewElapsed;
        private double _sweepPreviewEndSeconds;
        private TimeSpan? _sweepPreviewOriginalPosition;
        private double _sweepPreviewStartSeconds;
        private AdvancedSweepsTimeline? _sweepPreviewTimeline;
        private int _sweepSectionAnchor;
        private List<AdvancedSweepBlock>? _sweepSectionClipboard;

        // Playback without audio.
        private bool _syntheticPlaybackActive;
        /// <summary>
        /// Created stopped; it reads zero until Start is called on it.
        /// </summary>
        private readonly Stopwatch _syntheticPlaybackStopwatch = new();
        private double _viewAreaLoopIndex;

        // Testing-video player.
        private CancellationTokenSource? _testingVideoLoadCts;
        private DispatcherTimer? _testingVideoPositionTimer;
        private bool _testingVideoSeekDragging;
        private string? _testingVideoTempPath;
        private bool _testingVideosAccessGranted;
        private bool _testingVideosRefreshInFlight;

        // Training videos.
        private int _trainingFetch;
        private StackPanel? _trainingGroups;
        private List<TrainingVideo> _trainingOrder = new();
        private readonly Dictionary<int, Border> _trainingSavedBadges = new();
        private TextBlock? _trainingStatus;

        // Signed-in user.
        private string _userEmail = "";
        private string _userRole = "";

        // Timeline viewport and waveform; the waveform is built on _viewport by the constructor.
        private readonly TimelineViewport _viewport = new();
        private readonly WaveformControl _waveform;

        // Wave 2.0 card and preview.
        private bool _wave2AccessShown;
        private Wave2Card? _wave2Card;
        private (int layer, int startCol, int endCol) _wave2CardRange;
        private Wave2Block? _wave2Editing;
        private (int StartCol, int EndCol)? _wave2Forced;
        private double _wave2PreviewElapsed;
        private double _wave2PreviewEndSeconds;
        private TimeSpan? _wave2PreviewOriginalPosition;
        private double _wave2PreviewStartSeconds;
        private Wave2Timeline? _wave2PreviewTimeline;
        private bool _wave2StartFresh;
        private Wave2Timeline? _wave2Timeline;
        private bool _wave2Wired;
        /// <summary>
        /// OpenWaveForEdit sets this to the config stored on the wave's start column and
        /// CloseWaveCard clears it. The card's timing follows the span: a wave on columns 40..59
        /// gives SetTotalTime(20 / 10.0 = 2.0 s) and BuildConfig(20).
        /// </summary>
        private WaveConfig? _waveCardEditingConfig;

        // Advanced Sweeps: shared sample buffer (21 valves) and the cached timeline's signature.
        private readonly SweepValveState[] _advancedSweepsStates = new SweepValveState[21];
        private int _advancedSweepsTimelineSignature;
        private ChorusCutoffs _chorusCutoffs = ChorusCutoffs.None;

        // Bounce effect.
        private List<BounceStep>? _bouncePattern;
        private List<BounceStep>? _bouncePreviewCycle;
        private DispatcherTimer? _bouncePreviewDebounceTimer;
        private (int, int)? _lastBounceConfiguredRange;

        // Chase builder.
        private readonly HashSet<ChaseFixture> _chaseAssistPicked = new();
        private readonly ChasePresets _chasePresets = ChasePresets.Load();
        private Dictionary<string, int>? _chasePreviewLevels;

        // Coach card, color panel, dock bar.
        private CoachNote? _coachCurrent;
        private CurrentColorPanel? _colorPanel;
        private DockBarSide _dockSide;
        private bool _isDraggingDock;
        private ContentControl? _paletteControlsHome;

        // Fade effect percentages (0-100).
        private double _fadeDownEndPercent;
        private double _fadeDownStartPercent;
        private double _fadeUpEndPercent;
        private double _fadeUpStartPercent;

        // FD relay session; created on first use.
        private FdRelaySession? _fdRelay;

        // Flash effect.
        private List<double>? _flashEqPreviewLevels;
        private Dictionary<string, string[]>? _flashFireColors;
        private DispatcherTimer? _flashPreviewDebounceTimer;
        private List<double>? _flashSoundStrobeBeats;
        private (int FirstCol, int LastCol)? _lastFlashConfiguredRange;
        private (int FirstCol, int LastCol)? _lastGroupsConfiguredRange;
        private (int, int)? _lastScrollConfiguredRange;

        // Idea Assist: one cached analysis (audio path, write stamp, column count) and the open review.
        private (string, long, int, MusicAnalysis)? _ideaAnalysis;
        private bool _ideaApplying;
        private bool _ideaAssistRunning;
        private DispatcherTimer? _ideaIndicatorTimer;
        private (int, int)? _ideaRange;
        private int _ideaTicket;
        private IdeaView? _ideaView;
        private MusicAnalysis? _ideaViewAnalysis;

        // Playback position and simulator signals.
        private double _lastDisplayedPlayheadSeconds;
        private float _lastDovesLevel;
        private double _lastKnownPositionSeconds;
        /// <summary>
        /// A nullable double: the column value may be fractional, and null means no start column is
        /// stored.
        /// </summary>
        private double? _playStartColumn;
        private int _liveSignalShowCol;
        private Dictionary<string, int[]>? _dragShotRecordingTimeline;
        /// <summary>
        /// Created with the window and never replaced, since the field is readonly.
        /// </summary>
        private readonly NativePlaybackGridHost _nativePlaybackGrid = new();
        private WaveformControl _nativeWaveform; // given by the constructor (needs the viewport)
        private bool _ownershipBandsShown;

        // Style learning/sync and activity timestamps.
        private DateTime _lastStyleLearnUtc;
        private DateTime _lastStyleSyncUtc;
        private DateTime _lastWorkActivityUtc;
        private PersonalStyleProfile? _personalStyle;
        private string? _personalStylePath;

        // Windows, music library and server lists.
        private LyricsHelperWindow? _lyricsHelper;
        private string _musicLibraryCurrentDir = ""; // falls back to DefaultShowsDir on first listing
        private bool _musicSourceIsServer;
        private bool _myMusicRefreshInFlight;
        private bool _needsReviewAccessGranted;
        private bool _needsReviewRefreshInFlight;
        private IReadOnlyList<TrainingVideo>? _ownTipVideos;
        private OwnTipsWindow? _ownTipsWindow;

        // Pending manual note / water cell edits.
        private int _pendingManualNoteCol;
        private int _pendingWaterCol;
        private string? _pendingWaterRowLabel;

        // Playback performance log.
        private readonly Stopwatch _perfFrameGapStopwatch = new();
        private int _perfGen0;
        private int _perfGen1;
        private int _perfGen2;
        private double _perfLastFlushSeconds;
        private readonly List<string> _perfLogLines = new();
        private readonly Stopwatch _perfSessionStopwatch = new();

        // Playback scrolling, time ruler, recent songs, save notice.
        private PlaybackScrollMode _playbackScrollMode;
        private readonly Stopwatch _positionStopwatch = new();
        private double _scrollModeOrigin;
        private TimeRulerControl _ruler;
        private readonly RecentSongsSettings _recentSongs = RecentSongsSettings.Load();
        private DispatcherTimer? _saveNoticeTimer;

        // Scroll effect editor and its preview.
        private readonly List<string> _scrollColors = new();
        private string _scrollCycleMode = "Loop";
        private string _scrollFillType = "Solid";
        private string? _scrollDirection;
        private double _scrollSpeedSeconds;
        private int _scrollWidth = 1;
        private int _scrollPatternStepIndex;
        private double _scrollBlendElapsedSeconds;
        private DispatcherTimer? _scrollPreviewDebounceTimer;
        private DispatcherTimer? _scrollPreviewTimer;

        // Settings panel, show, sharing, Stage view, sweep time fix.
        private SettingsPanel? _settingsPanel;
        private Show? _show;
        private ShareRestriction _shareRestriction;
        private bool _sharedSongsRefreshInFlight;
        private StageView? _stageView;
        private SweepTimeFix? _sweepTimeFix;
        private Dictionary<string, int[]>? _shotEditorPreviewTimeline;

        // Simulator renderer, calibration, elements and quality.
        private GpuParticleRenderer _simRenderer;
        private readonly SimulatorCalibrationSettings _simCalibrationSettings = SimulatorCalibrationSettings.Load();
        private List<SimElementDescriptor>? _simElements;
        private string _simQualityMode;
        private readonly SimulatorQualityAutoTuner _simQualityTuner = new();
        private DateTime _simLastFrameTime;
        private double _simParticleCountRefreshTimer;
        private int _simFramesSinceSample;

        // Simulator diagnostic overlay: one line, label and handle per module; -1 means no drag.
        private bool _simDiagnosticMode;
        private SimulatorDiagnosticsWindow? _simDiagnosticsDialog;
        /// <summary>
        /// Each array has DefaultPositionOffsetX.Length slots, one per entry of that static array;
        /// Line, TextBlock and Rectangle are classes, so every slot is null until it is filled.
        /// </summary>
        private readonly Line[] _simDiagLines = new Line[GpuParticleRenderer.DefaultPositionOffsetX.Length];
        private readonly TextBlock[] _simDiagLabels = new TextBlock[GpuParticleRenderer.DefaultPositionOffsetX.Length];
        private readonly Rectangle[] _simDiagHandles = new Rectangle[GpuParticleRenderer.DefaultPositionOffsetX.Length];
        private int _simDiagDragIndex = -1;
        /// <summary>
        /// Drag start values: the diagnostic and position drags store a mouse Point and a float
        /// offset, while the scale drag stores only the mouse Y and a float height.
        /// </summary>
        private Point _simDiagDragStartMouse;
        private float _simDiagDragStartOffset;
        private TextBlock? _simScaleLabel;
        private Rectangle? _simScaleHandle;
        private double _simScaleDragStartMouseY;
        private float _simScaleDragStartHeightPx;
        private Line? _simPositionLine;
        private TextBlock? _simPositionLabel;
        private Rectangle? _simPositionHandle;
        private Point _simPositionDragStartMouse;
        private float _simPositionDragStartOffset;

        // Simulator performance log.
        private readonly Stopwatch _simPerfSessionStopwatch = Stopwatch.StartNew();
        private readonly List<string> _simPerfLogLines = new();
        private int _simPerfFrameCount;
        private double _simPerfLastSummarySeconds;
        private double _simPerfLastFlushSeconds;
        private double _simPerfSumApplyMs;
        private double _simPerfSumNozzleMs;
        private double _simPerfSumDispatchMs;
        private double _simPerfSumDrawMs;
        private double _simPerfSumWarnMs;
        private double _simPerfSumTotalMs;
        private double _simPerfWorstFrameMs;

        // Simulator video recording.
        private SimulatorVideoWriter? _simRecorder;
        /// <summary>
        /// Unlike the other stopwatches here, this one is nullable and has no instance until one is
        /// assigned.
        /// </summary>
        private Stopwatch? _simRecordClock;
        private RenderTargetBitmap? _simRecordBitmap;
        private DrawingVisual? _simRecordVisual;
        private int _simRecordWidth;
        private int _simRecordHeight;
        private double _simRecordLastSeconds;
        private double _simRecordRateBefore;
    }
}
