/*
 * Holds private state fields of the main window used by its partial files: the simulator
 * (selection, wave preview, docking layout), the sparkle effect panel and its preview, the Stage
 * view, the Start page (catalog, testing and training videos, shared songs), tips and style sync,
 * the Advanced Sweeps and Wave 2.0 cards and their previews, synthetic playback, the testing-video
 * player, the signed-in user, the timeline viewport and the waveform.
 */
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZALNOLIN.App.Controls;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Core.Wave2;


namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
        // Simulator: diagnostic selection and scale line; -1 means no element is selected.
        private Line? _simScaleLine;
        private int _simSelectedElementIndex = -1;
        private bool _simShowAllElements;

        // Simulator wave preview.
        private bool _simWaveForcedOff;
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
        private readonly StackPanel _startCatalogCards = new();
        private int _startCatalogFetch;
        private readonly TextBlock _startCatalogStatus = new();
        private readonly Dictionary<StartView, Border> _startPromptSlots = new();
        private readonly HashSet<int> _startSharedExpanded = new();
        private readonly Dictionary<int, IReadOnlyList<ShareFeedback>> _startSharedFeedback = new();
        private StackPanel? _startVideoCards;
        private int _startVideoFetch;
        private Border? _startVideoPlaceholder;
        private UIElement? _startVideoPlayer;
        private int? _startVideoSelected;
        private TextBlock? _startVideoStatus;
        private List<TestingVideo> _startVideos = new();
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
        private (int Start, int End) _sweepCardRange;
        private int? _sweepCardsCol;
        private AdvancedSweepBlock? _sweepClipboard;
        private bool _sweepCommitting;
        private bool _sweepFromGridEdit;
        private Guid? _sweepPendingEditingId;
        private BuilderEvaluation? _sweepPendingEval;
        private double _sweepPreviewElapsed;
        private double _sweepPreviewEndSeconds;
        private TimeSpan? _sweepPreviewOriginalPosition;
        private double _sweepPreviewStartSeconds;
        private AdvancedSweepsTimeline? _sweepPreviewTimeline;
        private int _sweepSectionAnchor;
        private List<AdvancedSweepBlock>? _sweepSectionClipboard;

        // Playback without audio.
        private bool _syntheticPlaybackActive;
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
        private WaveConfig? _waveCardEditingConfig;
    }
}
