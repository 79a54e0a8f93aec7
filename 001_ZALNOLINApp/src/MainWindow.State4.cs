/*
 * Holds more private state fields of the main window used by its partial files: Advanced Sweeps
 * sampling and chorus cutoffs, bounce/flash/fade/chase effect panels and their previews, the
 * coach card, dock bar, FD relay, Idea Assist, playback position and the native playback grid,
 * the music library and server lists, tips, personal style, pending note/water edits and the
 * playback performance log.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.FountainRelay;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.SongLibrary;

namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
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
        private double? _playStartColumn;
        private int _liveSignalShowCol;
        private Dictionary<string, int[]>? _dragShotRecordingTimeline;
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
    }
}
