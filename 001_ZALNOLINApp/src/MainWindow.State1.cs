/*
 * Holds private state fields of the main window: settings, grid, history and audio player, the
 * effect editors' working values (bounce, flash, chase, gradient, groups, fades), preview timers,
 * the FD relay state, coach state and server panel state.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;
using ZALNOLIN.Core;
using ZALNOLIN.Shared;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Core.UsageReport;

namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
        private AppSettings _appSettings;
        private TimelineGridControl _grid;
        private UndoHistory? _history;
        private AudioPlayer? _audioPlayer;
        private string _activeFxRowLabel = "Lighting Effects";
        private AdvancedSweepsTimeline? _advancedSweepsTimeline;
        private bool _aiChoreographyRunning;
        private bool _archiveAccessGranted;
        private bool _archiveRefreshInFlight;
        private bool _catalogRefreshInFlight;
        private bool _armedBounceBackground;
        private bool _armedBounceNewColor;
        private bool _armedFlashColor;
        private bool _armedScrollNewColor;
        private string? _armedGradientSlot;
        private string? _armedGroupsSlot;
        private string? _armedSparkleSlot;
        private BeatDetectionDialog? _beatDetectionDialog;
        private DateTime _blackPopupClosedAt;
        private bool _blackPopupWasOpen;
        private bool _bluetoothWarningShown;
        private GradientData? _bounceBackgroundGradient;
        private string? _bounceBackgroundHex;
        private double _bounceBlendElapsedSeconds;
        private string _bounceBlendMode = "Loop";
        private readonly List<string> _bounceColors = new();
        private string? _bounceDirection;
        private string _bounceFillType = "Flow";
        private bool _bounceLastLeftRightIsLeft = true;
        private int _bouncePatternStepIndex;
        private DispatcherTimer? _bouncePreviewTimer;
        private double _bounceSpeedSeconds;
        private int _chaseAssistAtOnce = 1;
        private bool _chaseAssistBuilt;
        private bool _chaseAssistChipsBuilt;
        private bool _chaseAssisted;
        private bool _chasePreviewActive;
        private double _chaseStepSeconds = 1.0;
        private readonly List<ChaseStep> _chaseSteps = new();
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
        private readonly Random _doveSpazRandom = new();
        private readonly EditingPerformanceLog _editingPerf = EditingPerformanceLog.Load(EditingPerformancePath);
        private int _editingPerfSecondsSinceSave;
        private string? _effectGradientCenterHex;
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
        private int _fpsFrameCount;
        private readonly Stopwatch _fpsStopwatch = new();
        private int _gridHoverScrollDirection;
        private DispatcherTimer? _gridHoverScrollTimer;
        private string? _groupsColorAHex;
        private string? _groupsColorAllHex;
        private string? _groupsColorBHex;
        private string? _groupsColorLeftHex;
        private string? _groupsColorRightHex;
    }
}
