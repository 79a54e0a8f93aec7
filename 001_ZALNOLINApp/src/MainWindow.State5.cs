/*
 * Holds private state fields of the main window used by its partial files: playback scrolling
 * and the time ruler, recent songs, the save notice, the scroll effect editor and its preview,
 * the settings panel, share restriction, the loaded show, the Stage view, the sweep time fix, and
 * the simulator (renderer, calibration, diagnostic overlay and its drags, quality tuning,
 * performance log, video recording).
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.App.Recording;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.App.Simulator;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App
{
    public partial class MainWindow : Window
    {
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
        private readonly Line[] _simDiagLines = new Line[GpuParticleRenderer.DefaultPositionOffsetX.Length];
        private readonly TextBlock[] _simDiagLabels = new TextBlock[GpuParticleRenderer.DefaultPositionOffsetX.Length];
        private readonly Rectangle[] _simDiagHandles = new Rectangle[GpuParticleRenderer.DefaultPositionOffsetX.Length];
        private int _simDiagDragIndex = -1;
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
        private Stopwatch? _simRecordClock;
        private RenderTargetBitmap? _simRecordBitmap;
        private DrawingVisual? _simRecordVisual;
        private int _simRecordWidth;
        private int _simRecordHeight;
        private double _simRecordLastSeconds;
        private double _simRecordRateBefore;
    }
}
