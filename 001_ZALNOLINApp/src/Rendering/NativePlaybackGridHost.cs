/*
 * Paints a timeline grid into a native child window, using a dedicated thread that composes a
 * frame on every desktop composition tick. Each frame has two layers. The static layer is the
 * cells, gridlines, row headers and overlays, which RenderGrid draws into an oversized offscreen
 * bitmap and which BitBlt copies back shifted by the current scroll offset. The dynamic layer is
 * the playhead line, drawn over that copy in a frame buffer that is blitted to the window in one
 * step. UpdateStaticBuffer decides each frame whether the cached bitmap can be reused, must be
 * rebuilt at once, or should be replaced by a background prefetch that is swapped in on a later
 * frame. Left clicks on the notes row come back through the static WndProc and are raised as
 * NoteCellClicked.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using DrawingPoint = System.Drawing.Point;
using DrawingRect = System.Drawing.Rectangle;
using DrawingFont = System.Drawing.Font;
using DrawingSize = System.Drawing.Size;
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using WinPoint = System.Windows.Point;
using WinRect = System.Windows.Rect;
using WinSize = System.Windows.Size;
using System.IO;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Buffers;
using System.Runtime.CompilerServices;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;

// The timeline grid drawn by a dedicated native Win32 child window.
//
// This host owns its own HWND via HwndHost: frames are drawn with GDI+ into an
// offscreen buffer and blitted onto the child window's DC, and DwmFlush() paces
// presentation to the DWM refresh clock independently of the WPF UI thread.

namespace ZALNOLIN.App.Rendering
{
    /// <summary>
    /// An <see cref="System.Windows.Interop.HwndHost"/> embedding a native child window whose
    /// message/render thread paints the timeline grid with GDI+.
    /// </summary>
    public sealed class NativePlaybackGridHost : HwndHost
    {
        // Label of the WATER notes row in the visible-row list.
        private const string NotesRowLabel = "WATER | Notes";

        // Label of the sweep parent row, coloured from the "Speed" row's codes.
        private const string SweepParentLabel = "Sweep Controls";

        private const int WM_LBUTTONDOWN = 0x0201;
        /// <summary>
        /// Static, so the window class is registered once per process and every later instance
        /// reuses it by name.
        /// </summary>
        private static bool _classRegistered;
        private static WndProcDelegate? _wndProcDelegate; // must be pinned: passed to unmanaged code
        private static NativePlaybackGridHost? _current;  // single active instance only

        /// <summary>
        /// Child window handle; zero until BuildWindowCore runs. HandleNativeClick and DrawFrame
        /// return early while it is zero.
        /// </summary>
        private nint _hwnd;
        /// <summary>
        /// Runs RenderLoop; it is started in BuildWindowCore and joined in DestroyWindowCore.
        /// </summary>
        private Thread? _renderThread;
        /// <summary>
        /// Written on the thread that builds and destroys the window, and read at the top of every
        /// RenderLoop iteration; volatile so the loop sees the false written by DestroyWindowCore.
        /// </summary>
        private volatile bool _running;

        // --- GDI backbuffer: each frame is rendered into an offscreen HDC/HBITMAP and only
        // BitBlt'd to the screen once complete, so the child HWND's DC never shows a
        // half-painted frame. Lazily recreated at the current window size; disposed in
        // DestroyWindowCore.
        private nint _frameDc = nint.Zero;
        /// <summary>
        /// Bitmap selected into _frameDc; the two are always created and deleted as a pair.
        /// </summary>
        private nint _frameBmp = nint.Zero;
        /// <summary>
        /// Compared with the client size every frame, so a resize recreates the frame buffer on the
        /// next pass.
        /// </summary>
        private int _frameWidth;
        private int _frameHeight;

        // --- Static layer cache: the grid (cells, gridlines, headers) is cached in an
        // oversized offscreen bitmap. Scrolling within the cached region just re-blits windows
        // of the cache (one BitBlt for the header strip, one for the data area) instead of
        // re-rendering every cell per frame. Rebuilt only when the cache runs out (scrolled
        // past either edge), zoom or size changes, or data is invalidated. The playhead is
        // drawn last, over the composite, so moving it never needs a rebuild.
        private nint _staticDc = nint.Zero;
        /// <summary>
        /// Bitmap selected into _staticDc; ownership moves between this field, the prefetch fields
        /// and the disposal task during a swap.
        /// </summary>
        private nint _staticBmp = nint.Zero;
        /// <summary>
        /// _staticPixelHeight is compared with the needed device height each frame, so a vertical
        /// resize forces a rebuild.
        /// </summary>
        private int _staticPixelWidth;
        private int _staticPixelHeight;
        private double _bufferOriginCol;      // grid column the cache was rendered from
        private double _bufferWidthCols;      // grid columns the cache covers beyond origin
        /// <summary>
        /// Zoom and DPI the cache was drawn at; any exact mismatch with the current values makes
        /// UpdateStaticBuffer rebuild it.
        /// </summary>
        private double _bufferPixelsPerColumn;
        private double _bufferDpiScale;
        private const double BufferWidthInVisibleWidths = 3.0; // cache holds 3 view widths

        // --- Prefetch: a background task rebuilds a replacement cache early (when less than
        // one view width of cache remains ahead of the viewport) so the swap is an O(1)
        // pointer exchange with no pause. Double-buffered: the standby DC waits until the
        // next frame, then becomes primary.
        private volatile bool _prefetchInFlight;
        /// <summary>
        /// Set by the background task only after every _prefetch* field is filled; the render
        /// thread consumes it at the start of the next UpdateStaticBuffer.
        /// </summary>
        private volatile bool _prefetchReady;
        /// <summary>
        /// The standby buffer's fields mirror the _static* and _buffer* fields one for one and are
        /// copied across during the swap.
        /// </summary>
        private nint _prefetchDc = nint.Zero;
        private nint _prefetchBmp = nint.Zero;
        private int _prefetchPixelWidth;
        private int _prefetchPixelHeight;
        private double _prefetchOriginCol;
        private double _prefetchWidthCols;
        private double _prefetchPixelsPerColumn;
        private double _prefetchDpiScale;
        /// <summary>
        /// For example, with 40 visible columns a prefetch starts once fewer than 40 cached columns
        /// remain to the right of the viewport.
        /// </summary>
        private const double PrefetchRemainingVisibleWidths = 1.0; // prefetch with 1 width left
        /// <summary>
        /// Set from any thread through InvalidateStaticBuffer and cleared only by the synchronous
        /// rebuild path.
        /// </summary>
        private volatile bool _forceRebuild;
        /// <summary>
        /// Static, so every BuildBuffer call, whether from the render thread or a prefetch task and
        /// across all instances, runs RenderGrid one at a time against the shared brushes, pens and
        /// fonts.
        /// </summary>
        private static readonly object RenderLock = new object();

        // --- Color palette.
        private static readonly Color WaterBlue = Color.FromArgb(0x00, 0x54, 0x93); // #005493
        // Faded to half opacity so adjacent held water cells read as a continuous stream.
        private static readonly Color WaterHold = Color.FromArgb(0x80, 0x00, 0x54, 0x93); // #80005493
        /// <summary>
        /// The short-segment colours come as a solid and half-alpha pair, used the same way as the
        /// blue pair: solid for a cell's own code, faded for held columns.
        /// </summary>
        private static readonly Color WaterShortSegmentYellow = Color.FromArgb(0xFF, 0xD6, 0x00); // #FFD600
        private static readonly Color WaterShortSegmentHold = Color.FromArgb(0x80, 0xFF, 0xD6, 0x00); // #80FFD600
        private static readonly Color SweepActiveOrange = Color.FromArgb(0xFF, 0x8C, 0x00); // #FF8C00
        private static readonly Color LightsGreenColor = Color.FromArgb(0x00, 0x90, 0x51); // #009051
        private static readonly Color ChaseTealColor = Color.FromArgb(0x00, 0x8B, 0x8B); // #008B8B
        private static readonly Color FunctionsBandPurple = Color.FromArgb(0x7B, 0x1F, 0xA2); // #7B1FA2
        private static readonly Color FunctionsRowPurple = Color.FromArgb(0x8B, 0x47, 0x89); // #8B4789
        private static readonly Color ChildGray = Color.FromArgb(0xD6, 0xD6, 0xD6); // #D6D6D6
        private static readonly Color EmptyCellColor = Color.FromArgb(0x8B, 0x8B, 0x8B); // #8B8B8B
        private static readonly Color BelowContentColor = Color.FromArgb(0x1A, 0x1A, 0x1A); // #1A1A1A
        private static readonly Color GridLineColor = Color.FromArgb(0x1F, 0x1F, 0x1F); // #1F1F1F
        private static readonly Color PlayheadColor = Color.FromArgb(0xFF, 0x3B, 0x3B); // #FF3B3B
        private static readonly Color SpoutHelixBlockedColor = Color.FromArgb(0x4A, 0x4A, 0x4A); // dark slate — mutual exclusion
        private static readonly Color HatchLight = Color.FromArgb(0x7A, 0x7A, 0x7A); // #7A7A7A
        private static readonly Color HatchDark = Color.FromArgb(0x5A, 0x5A, 0x5A); // slightly darker
        private static readonly Color ResetRedColor = Color.FromArgb(0xD3, 0x2F, 0x2F); // #D32F2F — reset
        private static readonly Color WaveIndividualGreenColor = Color.FromArgb(0x2E, 0x9E, 0x4F); // #2E9E4F

        // Cached solid brushes — avoids per-cell GDI object allocation through the hot path.
        private static readonly SolidBrush WaterBlueBrush        = new SolidBrush(WaterBlue);
        private static readonly SolidBrush WaterHoldBrush        = new SolidBrush(WaterHold);
        private static readonly SolidBrush WaterShortSegmentYellowBrush = new SolidBrush(WaterShortSegmentYellow);
        private static readonly SolidBrush WaterShortSegmentHoldBrush  = new SolidBrush(WaterShortSegmentHold);
        private static readonly SolidBrush SweepActiveBrush      = new SolidBrush(SweepActiveOrange);
        private static readonly SolidBrush LightsGreenBrush      = new SolidBrush(LightsGreenColor);
        private static readonly SolidBrush ChaseTealBrush        = new SolidBrush(ChaseTealColor);
        private static readonly SolidBrush FunctionsBandBrush    = new SolidBrush(FunctionsBandPurple);
        /// <summary>
        /// Coach banner fill, chosen for group headers whose header style is Yellow.
        /// </summary>
        private static readonly SolidBrush CoachBandBrush        = new SolidBrush(Color.FromArgb(0xB4, 0x7B, 0x0A));
        /// <summary>
        /// Alpha 0x90 makes the coach-note highlight translucent, so the Coach row content painted
        /// underneath stays visible.
        /// </summary>
        private static readonly SolidBrush CoachHighlightBrush   = new SolidBrush(Color.FromArgb(0x90, 0xFF, 0xE0, 0x82));
        private static readonly SolidBrush FunctionsRowBrush     = new SolidBrush(FunctionsRowPurple);
        private static readonly SolidBrush ChildGrayBrush        = new SolidBrush(ChildGray);
        private static readonly SolidBrush EmptyCellBrush        = new SolidBrush(EmptyCellColor);
        private static readonly SolidBrush BelowContentBrush     = new SolidBrush(BelowContentColor);
        private static readonly SolidBrush SpoutHelixBlockedBrush = new SolidBrush(SpoutHelixBlockedColor);
        private static readonly SolidBrush WhiteBrush            = new SolidBrush(Color.White);
        private static readonly SolidBrush BlackBrush            = new SolidBrush(Color.Black);
        private static readonly SolidBrush ResetRedBrush         = new SolidBrush(ResetRedColor);
        private static readonly SolidBrush WaveIndividualGreenBrush = new SolidBrush(WaveIndividualGreenColor);
        /// <summary>
        /// One-pixel pens in logical units, so after the DPI scale transform they come out wider on
        /// high-DPI screens.
        /// </summary>
        private static readonly Pen GridPen = new Pen(GridLineColor, 1f);
        private static readonly Pen PlayheadPen = new Pen(PlayheadColor, 1f);
        /// <summary>
        /// Diagonal hatch that marks column zero in data rows and across band banners.
        /// </summary>
        private static readonly System.Drawing.Drawing2D.HatchBrush ColumnZeroHatch =
            new System.Drawing.Drawing2D.HatchBrush(System.Drawing.Drawing2D.HatchStyle.DarkUpwardDiagonal, HatchDark, HatchLight);
        /// <summary>
        /// Fonts are sized in pixels, so their on-screen size follows only the ScaleTransform
        /// applied to each Graphics.
        /// </summary>
        private static readonly System.Drawing.Font BoldFont11 = new DrawingFont("Segoe UI Semibold", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        private static readonly DrawingFont BoldFont12 = new DrawingFont("Segoe UI Semibold", 12f, FontStyle.Regular, GraphicsUnit.Pixel);
        private static readonly System.Drawing.Font BoldFont14 = new DrawingFont("Segoe UI Semibold", 14f, FontStyle.Regular, GraphicsUnit.Pixel);
        /// <summary>
        /// An emoji face, used for the pencil note marker and the coach-note glyph.
        /// </summary>
        private static readonly System.Drawing.Font PencilFont = new DrawingFont("Segoe UI Emoji", 10f, FontStyle.Bold, GraphicsUnit.Pixel);
        private static readonly DrawingFont RegularFont11 = new DrawingFont("Segoe UI", 11f, FontStyle.Regular, GraphicsUnit.Pixel);
        private static readonly System.Drawing.Font RegularFont9 = new DrawingFont("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Pixel);

        /// <summary>
        /// Lives in the user's temp directory; RenderLoop appends a start marker and batches of
        /// slow-frame lines to it.
        /// </summary>
        private static readonly string PerfLogPath =
            Path.Combine(Path.GetTempPath(), "zalnolin_native_playback_perf.log");

        /// <summary>
        /// Caches SolidBrush objects per hex color string so cell painting doesn't
        /// allocate a GDI brush handle per drawn cell per frame.
        /// </summary>
        private readonly ConcurrentDictionary<string, SolidBrush> _cellBrushCache = new();

        /// <summary>
        /// Caches MeasureString results keyed by (text, font) so text labels that appear
        /// in multiple cells of the same row (e.g. "X" reset markers, header glyphs)
        /// don't pay for repeated MeasureString calls.
        /// </summary>
        private readonly ConcurrentDictionary<(string Text, System.Drawing.Font Font), SizeF> _textMeasurementCache = new();

        /// <summary>
        /// Raised with the grid column when a cell in the WATER notes row receives a click.
        /// </summary>
        public event Action<int>? NoteCellClicked;

        /// <summary>
        /// Live show data read by the render thread once per frame.
        /// </summary>
        public Show? Show { get; set; }

        /// <summary>
        /// Drives the renderer each frame. Written on the UI thread; read on the render
        /// thread by reference, once per frame.
        /// </summary>
        public TimelineViewport? Viewport { get; set; }

        /// <summary>
        /// Drives the renderer's playhead sweep.
        /// </summary>
        public double? PlayheadColumn { get; set; }

        /// <summary>
        /// The flattened visible-row list. Gridline and header row offsets are computed
        /// by index, not by label lookup.
        /// </summary>
        public IReadOnlyList<DisplayRow> VisibleRows { get; set; } = Array.Empty<DisplayRow>();

        /// <summary>
        /// Labels of collapsed section banners. Collapse state is mutated by the UI thread,
        /// so the renderer must never read a live HashSet — pass a copy per frame.
        /// </summary>
        public IReadOnlySet<string> CollapsedSections { get; set; } = new HashSet<string>();

        /// <summary>
        /// Keys of collapsed expandable-group parents. A copy;
        /// see <see cref="CollapsedSections"/> for why this must not be live.
        /// </summary>
        public IReadOnlySet<string> CollapsedGroups { get; set; } = new HashSet<string>();

        /// <summary>
        /// Selected advanced-sweep geometry. The renderer paints the sweeps parent row,
        /// per-sweep lane rows, per-valve trace rows and legend rows from it.
        /// </summary>
        public AdvancedSweepsView SweepsView { get; set; } = AdvancedSweepsView.Empty;

        /// <summary>
        /// The selected show's Wave 2.0 layer geometry — backing the collapsible
        /// "Wave 2.0 layers" group on the native grid.
        /// </summary>
        public Wave2View Wave2Layers { get; set; } = Wave2View.Empty;

        /// <summary>
        /// Whether the WATER notes row currently draws its note markers.
        /// </summary>
        public bool ShowNotes { get; set; } = true;

        /// <summary>
        /// All native setup is deferred to BuildWindowCore, which HwndHost calls once a parent
        /// window exists.
        /// </summary>
        public NativePlaybackGridHost()
        {
        }

        /// <summary>
        /// Registers the class, makes this instance the click target, creates the child window and
        /// starts the render thread, in that order, so the thread's first GetClientRect already has
        /// a valid handle.
        /// </summary>
        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            EnsureClassRegistered();
            // Overwrites any earlier instance: clicks always go to the most recently built host.
            _current = this;

            // Created 1x1; until the host layout gives it a real size, RenderLoop's size check
            // skips drawing.
            _hwnd = CreateWindowEx(
                0,
                ClassName,
                string.Empty,
                WS_CHILD | WS_VISIBLE,
                0,
                0,
                1,
                1,
                hwndParent.Handle,
                nint.Zero,
                GetModuleHandle(null),
                nint.Zero);

            // Set before Start so the loop's first condition check does not exit at once.
            _running = true;
            // A background thread, so it does not keep the process alive if the window is never
            // destroyed.
            _renderThread = new Thread(RenderLoop)
            {
                IsBackground = true,
                Name = "NativePlaybackGridHost render loop"
            };
            _renderThread.Start();

            return new HandleRef(this, _hwnd);
        }

        /// <summary>
        /// Stops the loop, waits for the thread, frees the cached, frame and standby GDI objects,
        /// then destroys the window, so drawing is finished before its DCs are deleted.
        /// </summary>
        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            _running = false;
            // The wait is limited to one second, which covers a loop blocked in DwmFlush or a slow
            // rebuild.
            _renderThread?.Join(millisecondsTimeout: 1000);

            // Dispose GDI objects before destroying the window.
            if (_staticDc != nint.Zero)
            {
                DeleteDC(_staticDc);
                DeleteObject(_staticBmp);
                _staticDc = nint.Zero;
            }
            DisposeFrameBuffer();
            // Frees a standby buffer that finished but was never swapped in.
            if (_prefetchReady && _prefetchDc != nint.Zero)
            {
                DeleteDC(_prefetchDc);
                DeleteObject(_prefetchBmp);
                _prefetchDc = nint.Zero;
            }

            // Cleared only while it still points at this instance, so a host built later keeps
            // receiving clicks.
            if (_current == this)
            {
                _current = null;
            }
            DestroyWindow(hwnd.Handle);
        }

        /// <summary>
        /// Called on each BuildWindowCore; only the first call does any work.
        /// </summary>
        private static void EnsureClassRegistered()
        {
            if (_classRegistered)
            {
                return;
            }

            // Kept in a static field so the delegate stays reachable for the life of the process
            // while Windows holds its function pointer.
            _wndProcDelegate = WndProc; // pin: passed to unmanaged RegisterClassW
            var wndClass = new WNDCLASS
            {
                lpfnWndProc = _wndProcDelegate,
                hInstance = GetModuleHandle(null),
                lpszClassName = ClassName
            };
            RegisterClassW(ref wndClass);
            _classRegistered = true;
        }

        /// <summary>
        /// Child-window WndProc: forwards clicks to the active instance and horizontal
        /// wheel messages to the root window.
        /// </summary>
        private static nint WndProc(nint hWnd, int msg, nint wParam, nint lParam)
        {
            // For WM_LBUTTONDOWN, lParam packs the client x in its low word and y in its high
            // word. For example, 0x00C80190 gives x = 400 and y = 200.
            if (msg == WM_LBUTTONDOWN)
            {
                var instance = _current;
                if (instance is not null)
                {
                    var l = lParam.ToInt64();
                    // The cast to short makes words above 0x7FFF come out negative, the same way
                    // GET_X_LPARAM reads them.
                    var x = unchecked((short)(l & 0xFFFF));
                    var y = unchecked((short)((l >> 16) & 0xFFFF));
                    // Execution falls through to DefWindowProc afterwards, so default click
                    // handling still runs.
                    instance.HandleNativeClick(x, y);
                }
            }
            // Horizontal wheel input goes to the top-level window instead of this child, so the
            // hosting window's own scroll handling sees it; returning zero reports it as handled.
            if (msg == WM_MOUSEHWHEEL)
            {
                var root = GetAncestor(hWnd, GA_ROOT);
                if (root != nint.Zero)
                {
                    SendMessage(root, msg, wParam, lParam);
                }
                return nint.Zero;
            }
            return DefWindowProc(hWnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Maps a device-pixel click to a row and column and raises NoteCellClicked only for clicks
        /// right of the header strip that fall on the notes row.
        /// </summary>
        private void HandleNativeClick(int physicalX, int physicalY)
        {
            var viewport = Viewport;
            if (viewport is null || VisibleRows.Count == 0 || _hwnd == nint.Zero)
            {
                return;
            }

            // Convert the Win32 physical click into logical coordinates for grid hit-testing.
            double dpi = GetDpiForWindow(_hwnd) / 96.0;
            double logicalX = physicalX / dpi;
            double logicalY = physicalY / dpi;

            if (logicalX < viewport.HeaderWidth)
            {
                return; // Clicked in the header area, ignore.
            }

            // Truncating division: with RowHeight 24, logical y = 50 falls in row 2.
            int rowIndex = (int)(logicalY / viewport.RowHeight);
            if (rowIndex < 0 || rowIndex >= VisibleRows.Count)
            {
                return;
            }

            // Notes-row cells are clickable; the hit-test is keyed on the row label,
            // not on whether the column already carries a note.
            if (VisibleRows[rowIndex].Label != NotesRowLabel)
            {
                return;
            }

            // The cast truncates toward zero, so a click at column 37.8 reports column 37.
            int col = (int)viewport.XToColumn(logicalX);
            NoteCellClicked?.Invoke(col);
        }

        /// <summary>
        /// Each iteration measures the gap since the previous frame, draws if the client area is
        /// big enough, records slow frames, and then blocks in DwmFlush until the next composition.
        /// </summary>
        private void RenderLoop()
        {
            var frameTimer = Stopwatch.StartNew();
            var wallClock = Stopwatch.StartNew();
            var pendingLines = new List<string>();
            double lastFlush = 0;
            // Log failures are swallowed so that file I/O can never stop rendering; the same
            // applies to the batched writes below.
            try { File.AppendAllLines(PerfLogPath, new[] { $"--- native playback grid started {DateTime.Now:HH:mm:ss} ---" }); } catch { }

            while (_running)
            {
                var frameGap = frameTimer.Elapsed.TotalMilliseconds;
                frameTimer.Restart();
                var work = Stopwatch.StartNew();

                // If GetClientRect fails, the frame is skipped but pacing still happens below.
                if (GetClientRect(_hwnd, out var rect))
                {
                    int width = rect.Right - rect.Left;
                    int height = rect.Bottom - rect.Top;
                    // Skips degenerate sizes such as the initial 1x1 window.
                    if (width > 8 && height > 8)
                    {
                        DrawFrame(width, height);
                    }
                }

                work.Stop();
                double now = wallClock.Elapsed.TotalSeconds;
                // Gap >18ms ≈ one missed vsync; work >8ms is a slow frame. Both are logged.
                if (frameGap > 18.0 || work.Elapsed.TotalMilliseconds > 8.0)
                {
                    // A line reads, for example, "  12.34s  gap= 33.10ms  work=  2.05ms".
                    pendingLines.Add($"{now,7:F2}s  gap={frameGap,6:F2}ms  work={work.Elapsed.TotalMilliseconds,6:F2}ms");
                }
                // Writes at most every two seconds, so file I/O stays off most frames; lines
                // gathered in between go out together.
                if (now - lastFlush >= 2.0 && pendingLines.Count > 0)
                {
                    lastFlush = now;
                    try { File.AppendAllLines(PerfLogPath, pendingLines); } catch { }
                    pendingLines.Clear();
                }

                // DwmFlush blocks until the next DWM composition — our frame pacing.
                if (DwmFlush() != 0)
                {
                    // Composition unavailable — fall back to a coarse sleep so the
                    // thread cannot spin hot.
                    Thread.Sleep(16);
                }
            }
        }

        /// <summary>
        /// Returns the memory DC for this frame at the given client size, recreating the backbuffer
        /// only on a size change. Frame contents are fully overwritten every pass, so the
        /// backbuffer is never cleared between frames.
        /// </summary>
        private nint EnsureFrameBuffer(nint hdc, int width, int height)
        {
            if (_frameDc != nint.Zero && _frameWidth == width && _frameHeight == height)
            {
                return _frameDc;
            }
            if (_frameDc != nint.Zero)
            {
                DeleteDC(_frameDc);
                DeleteObject(_frameBmp);
            }
            _frameDc = CreateCompatibleDC(hdc);
            _frameBmp = CreateCompatibleBitmap(hdc, width, height);
            // Selecting the bitmap makes drawing into _frameDc land in _frameBmp.
            SelectObject(_frameDc, _frameBmp);
            _frameWidth = width;
            _frameHeight = height;
            return _frameDc;
        }

        /// <summary>
        /// Resetting the size to zero makes the next EnsureFrameBuffer call recreate the buffer.
        /// </summary>
        private void DisposeFrameBuffer()
        {
            if (_frameDc == nint.Zero)
            {
                return;
            }
            DeleteDC(_frameDc);
            DeleteObject(_frameBmp);
            _frameDc = nint.Zero;
            _frameWidth = _frameHeight = 0;
        }

        /// <summary>
        /// Per-frame path: refresh the static cache, copy the visible window of it into the
        /// backbuffer, draw the playhead on top, then present the backbuffer with one blit.
        /// </summary>
        private void DrawFrame(int width, int height)
        {
            if (_hwnd == nint.Zero)
            {
                return;
            }

            // ----- Static layer cache: brought up to date before the frame is composed,
            // so the playhead is always painted over current cell content rather than a
            // stale buffer.
            var viewport = Viewport;
            // DPI is read every frame, so moving the window to a monitor with another scale
            // changes dpiScale and forces a cache rebuild.
            double dpiScale = GetDpiForWindow(_hwnd) / 96.0;
            if (viewport is not null)
            {
                // Passes logical (DPI-independent) sizes; UpdateStaticBuffer converts back to
                // device pixels for the bitmap.
                UpdateStaticBuffer(viewport, width / dpiScale, height / dpiScale, dpiScale);
            }

            // Compose every frame into the backbuffer, then present it.
            nint hdc = GetDC(_hwnd);
            if (hdc == nint.Zero)
            {
                return;
            }
            try
            {
                nint mdc = EnsureFrameBuffer(hdc, width, height);

                // Fast path: composite the cached grid (header strip + data window)
                // shifted horizontally by the pixels scrolled since the bitmap was built.
                // Without a cache, clear to the empty-cell color.
                if (_staticDc != nint.Zero && viewport is not null)
                {
                    // For example, a 200-logical-pixel header at scale 1.5 is 300 device pixels.
                    int headerPx = (int)Math.Round(viewport.HeaderWidth * dpiScale);
                    // Device pixels scrolled since the cache was built. For example, scrolled to
                    // column 105.5 from origin 100 at 20 px per column and scale 1.5, the shift is
                    // 5.5*20*1.5 = 165.
                    double shiftPx = (viewport.ScrollColumn - _bufferOriginCol)
                                   * viewport.PixelsPerColumn * dpiScale;
                    // The header strip is copied from the cache's left edge with no shift, which
                    // keeps the row headers fixed while the data scrolls.
                    BitBlt(mdc, 0, 0, headerPx, height, _staticDc, 0, 0, SRCCOPY);
                    // The data area is read from the cache offset right by the rounded shift, so
                    // sub-pixel scroll steps snap to whole device pixels.
                    BitBlt(mdc, headerPx, 0, width - headerPx, height,
                        _staticDc, headerPx + (int)Math.Round(shiftPx), 0, SRCCOPY);
                }
                else
                {
                    // Used while no cache exists yet, for example before Show is set or while
                    // VisibleRows is empty.
                    using var clearGraphics = System.Drawing.Graphics.FromHdc(mdc);
                    clearGraphics.FillRectangle(EmptyCellBrush, 0, 0, width, height);
                }

                if (viewport is not null)
                {
                    // A separate Graphics with the DPI scale, so DrawPlayhead works in logical
                    // coordinates like RenderGrid.
                    using var graphics = System.Drawing.Graphics.FromHdc(mdc);
                    graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                    graphics.ScaleTransform((float)dpiScale, (float)dpiScale);
                    DrawPlayhead(graphics, viewport, height / dpiScale);
                }

                // Blit the completed frame to the screen in one shot.
                BitBlt(hdc, 0, 0, width, height, mdc, 0, 0, SRCCOPY);
            }
            finally
            {
                // Every GetDC is paired with this release, including when drawing throws.
                ReleaseDC(_hwnd, hdc);
            }
        }

        // ----- Static layer cache -----

        /// <summary>
        /// Invalidates the cached grid bitmap so the next frame rebuilds it.
        /// </summary>
        public void InvalidateStaticBuffer() => _forceRebuild = true;

        /// <summary>
        /// Keeps the cached grid bitmap covering the current viewport, rebuilding only when
        /// the viewport leaves the cached region, the pixel budget changes (zoom/dpi/height),
        /// or data is invalidated. In order:
        /// 0. Prefetch completion swap — a ready standby buffer becomes primary.
        /// 1. Synchronous rebuild — cache genuinely wrong (scrolled off the edge, zoom changed,
        ///    first render, or manual invalidation). One frame may stutter; rare.
        /// 2. Background prefetch — when less than one view width of cache remains ahead and
        ///    no prefetch is running, launch a background task to build the standby. The
        ///    render thread never blocks on this task.
        /// </summary>
        private void UpdateStaticBuffer(TimelineViewport viewport, double logicalWidth, double logicalHeight, double dpiScale)
        {
            // Without a show or rows, any existing cache is kept as it is and reused by DrawFrame.
            if (Show is null || VisibleRows.Count == 0)
            {
                return;
            }

            // 0. Swap prefetched buffer → primary if the standby is ready.
            if (_prefetchReady)
            {
                if (_staticDc != nint.Zero)
                {
                    var oldDc = _staticDc;
                    var oldBmp = _staticBmp;
                    // Dispose the old GDI objects on another thread to keep this one free
                    // to draw the next frame.
                    _ = Task.Run(() => { DeleteDC(oldDc); DeleteObject(oldBmp); });
                }
                _staticDc = _prefetchDc;
                _staticBmp = _prefetchBmp;
                _staticPixelWidth = _prefetchPixelWidth;
                _staticPixelHeight = _prefetchPixelHeight;
                _bufferOriginCol = _prefetchOriginCol;
                _bufferWidthCols = _prefetchWidthCols;
                _bufferPixelsPerColumn = _prefetchPixelsPerColumn;
                _bufferDpiScale = _prefetchDpiScale;
                // Clearing the standby handles leaves the primary fields as the bitmap's only
                // owner.
                _prefetchDc = nint.Zero;
                _prefetchBmp = nint.Zero;
                _prefetchReady = false;
            }

            double headerWidth = viewport.HeaderWidth;
            // Viewport width in columns. For example, 1000 logical px minus a 200 px header at 20
            // px per column gives 40; it never drops below 1.
            double visibleCols = Math.Max(1.0,
                (logicalWidth - headerWidth) / viewport.PixelsPerColumn);
            int neededPixelHeight = (int)Math.Ceiling(logicalHeight * dpiScale);

            // Exact double comparison, so any zoom or DPI change, however small, counts.
            bool scale = viewport.PixelsPerColumn != _bufferPixelsPerColumn
                      || dpiScale != _bufferDpiScale;
            bool height = neededPixelHeight != _staticPixelHeight;

            // The cache is unusable when it is empty or the viewport sticks out of either side of
            // it. For example, origin 100 covering 120 columns ends at 220; scrolling to 181 with
            // 40 visible columns reaches 221 and forces a rebuild.
            bool cacheUnusable = _bufferWidthCols <= 0
                              || viewport.ScrollColumn < _bufferOriginCol
                              || viewport.ScrollColumn + visibleCols > _bufferOriginCol + _bufferWidthCols;

            // 1. Synchronous rebuild — the viewport has scrolled past the cache edge before
            // a prefetch swapped in. Also covers first render, zoom, and manual invalidation.
            if (cacheUnusable || scale || height || _forceRebuild || _staticDc == nint.Zero)
            {
                _forceRebuild = false;
                // A new cache starts exactly at the current scroll column, so all its spare range
                // lies to the right, and any scroll to the left forces another synchronous
                // rebuild.
                double origin = viewport.ScrollColumn;
                double widthCols = visibleCols * BufferWidthInVisibleWidths;
                double pxPerCol = viewport.PixelsPerColumn;
                double rowH = viewport.RowHeight;
                double bufferLogicalWidth = headerWidth + widthCols * pxPerCol;
                // For example, a 200 px header plus 120 columns at 20 px gives 2600 logical px, or
                // 3900 device px at scale 1.5.
                int pixelWidth = (int)Math.Ceiling(bufferLogicalWidth * dpiScale);

                // The old primary is freed here on the render thread, unlike the swap path, which
                // hands disposal to a task.
                if (_staticDc != nint.Zero)
                {
                    DeleteDC(_staticDc);
                    DeleteObject(_staticBmp);
                }

                (var newDc, var newBmp) = BuildBuffer(origin, rowH, headerWidth, pxPerCol, dpiScale,
                    bufferLogicalWidth, logicalHeight, pixelWidth, neededPixelHeight);
                _staticDc = newDc;
                _staticBmp = newBmp;
                _staticPixelWidth = pixelWidth;
                _staticPixelHeight = neededPixelHeight;
                _bufferOriginCol = origin;
                _bufferWidthCols = widthCols;
                _bufferPixelsPerColumn = pxPerCol;
                _bufferDpiScale = dpiScale;
                return;
            }

            // 2. Prefetch trigger — start a background rebuild when the viewport is within
            // one view width of the cache's right edge. Launched only when not already
            // running. The render thread continues immediately.
            if (!_prefetchInFlight
                && (_bufferOriginCol + _bufferWidthCols)
                    - (viewport.ScrollColumn + visibleCols) < visibleCols * PrefetchRemainingVisibleWidths)
            {
                StartPrefetch(viewport, visibleCols, headerWidth, neededPixelHeight, dpiScale, logicalHeight);
            }
        }

        /// <summary>
        /// Captures the viewport's values now, on the render thread, so the task builds a cache
        /// starting at the scroll column at launch; scrolling done by swap time is covered by the
        /// shift in DrawFrame.
        /// </summary>
        private void StartPrefetch(TimelineViewport viewport, double visibleCols, double headerWidth,
            int neededPixelHeight, double dpiScale, double logicalHeight)
        {
            // Set before the task is queued, so the next frames do not start a second prefetch
            // while this one runs.
            _prefetchInFlight = true;
            double origin = viewport.ScrollColumn;
            double widthCols = visibleCols * BufferWidthInVisibleWidths;
            double pxPerCol = viewport.PixelsPerColumn;
            double rowH = viewport.RowHeight;
            double bufferLogicalWidth = headerWidth + widthCols * pxPerCol;
            int pixelWidth = (int)Math.Ceiling(bufferLogicalWidth * dpiScale);

            _ = Task.Run(() =>
            {
                try
                {
                    (var pDc, var pBmp) = BuildBuffer(origin, rowH, headerWidth, pxPerCol, dpiScale,
                        bufferLogicalWidth, logicalHeight, pixelWidth, neededPixelHeight);
                    // Every field is written before _prefetchReady; since that flag is volatile, a
                    // render thread that reads true also sees these values.
                    _prefetchDc = pDc;
                    _prefetchBmp = pBmp;
                    _prefetchPixelWidth = pixelWidth;
                    _prefetchPixelHeight = neededPixelHeight;
                    _prefetchOriginCol = origin;
                    _prefetchWidthCols = widthCols;
                    _prefetchPixelsPerColumn = pxPerCol;
                    _prefetchDpiScale = dpiScale;
                    _prefetchReady = true;
                }
                finally
                {
                    // In finally, so a failed build still clears the flag and a later frame can
                    // start another prefetch; _prefetchReady stays false in that case.
                    _prefetchInFlight = false;
                }
            });
        }

        /// <summary>Renders the full grid into a fresh offscreen bitmap at the given origin.</summary>
        private (nint dc, nint bitmap) BuildBuffer(double originCol, double rowHeight, double headerWidth,
            double pxPerCol, double dpiScale, double bufferLogicalWidth, double logicalHeight,
            int pixelWidth, int pixelHeight)
        {
            nint screenDc = GetDC(nint.Zero);
            nint memDc = CreateCompatibleDC(screenDc);
            // Clamped to at least 1x1, so a zero width or height never reaches
            // CreateCompatibleBitmap.
            nint bitmap = CreateCompatibleBitmap(screenDc,
                Math.Max(1, pixelWidth), Math.Max(1, pixelHeight));
            SelectObject(memDc, bitmap);
            // The screen DC is needed only to pick a compatible format, so it is released at once.
            ReleaseDC(nint.Zero, screenDc);

            lock (RenderLock)
            {
                // Disposed at the end of the lock scope, so all drawing is flushed into the bitmap
                // before the handles are returned.
                using var g = System.Drawing.Graphics.FromHdc(memDc);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // RenderGrid then works in logical units, and the bitmap receives device pixels.
                g.ScaleTransform((float)dpiScale, (float)dpiScale);

                RenderGrid(g, originCol, rowHeight, headerWidth, pxPerCol,
                    bufferLogicalWidth, logicalHeight);
            }
            
            return (memDc, bitmap);
        }

        /// <summary>
        /// Returns a cached <see cref="SizeF"/> for the given text in the given font.
        /// Avoids repeated MeasureString calls for headers and cell glyphs.
        /// </summary>
        private SizeF MeasureCached(System.Drawing.Graphics g, string text, System.Drawing.Font font)
        {
            var key = (text, font);
            if (_textMeasurementCache.TryGetValue(key, out var cached))
            {
                return cached;
            }
            var size = g.MeasureString(text, font);
            _textMeasurementCache[key] = size;
            return size;
        }

        /// <summary>
        /// Draws the grid in passes, and each later pass paints over the earlier ones: base fill,
        /// cell contents, Spout/Helix blocking, fill below the last row, gridlines, sweeps
        /// overlays, Wave 2.0 overlays, row headers and banners, then coach highlights. The
        /// scrollColumn argument is the cache origin, not the live viewport scroll.
        /// </summary>
        private void RenderGrid(System.Drawing.Graphics g, double scrollColumn, double rowHeight,
            double headerWidth, double pxPerCol, double width, double height)
        {
            // Logical x of a column's left edge. For example, with origin 100, a 200 px header and
            // 20 px per column, column 103 sits at x = 260.
            float ColumnToX(double col) => (float)(headerWidth + (col - scrollColumn) * pxPerCol);

            // Paint of the in-between/undrawn regions.
            g.FillRectangle(EmptyCellBrush, 0, 0, (float)width, (float)height);

            var show = Show;
            var rows = VisibleRows;
            if (show is null || rows.Count == 0)
            {
                return;
            }

            // Visible data column range.
            int firstVisibleCol = Math.Max(0, (int)Math.Floor(scrollColumn));
            int lastVisibleCol = (int)Math.Ceiling(scrollColumn + (width - headerWidth) / pxPerCol);
            lastVisibleCol = Math.Min(lastVisibleCol, show.TotalCols - 1);
            int firstRow = 0;
            // Truncating division can include one row that starts exactly at the bottom edge; the
            // bitmap clips it.
            int lastRow = Math.Min(rows.Count - 1, (int)(height / rowHeight));

            // Nothing more is drawn when the origin lies beyond the show's last column, or when
            // the show has no columns.
            if (lastVisibleCol < firstVisibleCol || lastRow < firstRow)
            {
                return;
            }

            // Per-render memo for peacock step resolution, shared by all lighting rows.
            var peacockStateCache = new Dictionary<int, ZALNOLIN.Core.LightingResolution.PeacockState>();

            for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
            {
                var row = rows[rowIndex];
                // Group headers get no cell content here.
                if (row.Kind == DisplayRowKind.GroupHeader)
                {
                    continue;
                }

                // Sweeps advanced-mode rows are not CTL data rows — paint the whole range from
                // the selected geometry. See AdvancedSweepsGdiPainter.
                if (AdvancedSweepsView.IsSweepsRow(row.Label))
                {
                    // Sweeps rows take their whole visible range from SweepsView, and the
                    // collapsed state of their group is passed along.
                    AdvancedSweepsGdiPainter.DrawRow(
                        g, SweepsView, row.Label,
                        row.GroupKey is { } gk && CollapsedGroups.Contains(gk),
                        rowIndex * rowHeight, rowHeight,
                        headerWidth, pxPerCol, scrollColumn, firstVisibleCol, lastVisibleCol);
                    continue;
                }

                // A row with no entry in the grid leaves rowCells null, and its cells keep the
                // base fill.
                show.Grid.TryGetValue(row.Label, out var rowCells);

                // Gradient spans on lighting rows: start column and gradient definition.
                List<(int startCol, GradientData gd)>? gradientSpans = null;
                // Each span starts at a cell flagged GradientStart and covers GradientData.Count
                // columns from there.
                if (IsLightingRow(row.Label) && rowCells is not null)
                {
                    foreach (var kvp in rowCells)
                    {
                        var c = kvp.Value;
                        if (c?.GradientStart == true
                            && c.GradientData is { Count: > 0 } gd
                            && kvp.Value.GradientData is { } gdx)
                        {
                            (gradientSpans ??= []).Add((kvp.Key, gdx));
                        }
                    }
                }

                // Water rows hold forward from the row's own codes; short segments are
                // highlighted separately.
                HoldForwardScanner<int>? waterScanner = null;
                IReadOnlySet<int>? waterShortSegmentColumns = null;
                if (IsWaterRow(row.Label))
                {
                    // Built fresh for every row in every render, and walked once, left to right,
                    // by the column loop below.
                    waterScanner = new HoldForwardScanner<int>(rowCells, c => (c.Water.HasValue, c.Water.GetValueOrDefault()));
                    waterShortSegmentColumns = WaterSegments.GetShortSegmentColumns(rowCells, show.TotalCols - 1);
                }

                // The sweep parent row is coloured from the "Speed" row's held codes:
                // orange wherever a sweep speed is active (code 0 = off).
                HoldForwardScanner<int>? sweepSpeedScanner = null;
                if (row.Label == SweepParentLabel)
                {
                    // With no "Speed" row, the scanner has an empty timeline and the parent row
                    // stays unpainted.
                    show.Grid.TryGetValue("Speed", out var sweepSpeedCells);
                    sweepSpeedScanner = new HoldForwardScanner<int>(sweepSpeedCells, c => (c.SweepSpeed.HasValue, c.SweepSpeed.GetValueOrDefault()));
                }

                float rowY = (float)(rowIndex * rowHeight);
                for (int col = firstVisibleCol; col <= lastVisibleCol; col++)
                {
                    // Column zero never shows cell data in any data row.
                    if (col == 0)
                    {
                        // Column zero is structural — hatch it and skip the cell content.
                        float hatchX = ColumnToX(col);
                        g.FillRectangle(ColumnZeroHatch, hatchX, rowY,
                            Math.Max(1f, (float)pxPerCol), (float)(rowHeight - 1));
                        continue;
                    }

                    CellData? cell = null;
                    rowCells?.TryGetValue(col, out cell);
                    float x = ColumnToX(col);
                    // At least one pixel wide even when zoomed far out; the height leaves one
                    // pixel at the bottom for the gridline.
                    float w = Math.Max(1f, (float)pxPerCol);
                    var cellRect = new RectangleF(x, rowY, w, (float)(rowHeight - 1));

                    // Gradient override — paints the interpolated step color for this column,
                    // regardless of the stored cell.
                    if (gradientSpans is not null)
                    {
                        // In lighting rows a gradient takes precedence over every other kind of
                        // cell content at its columns.
                        var span = FindGradientSpanAt(gradientSpans, col);
                        if (span is not null)
                        {
                            var (start, gd2) = span.Value;
                            // Position within the span. For example, a span starting at column 10
                            // with Count 5 gives fraction (12-10)/4 = 0.5 at column 12; a one-step
                            // span uses 0.
                            double fraction = gd2.Count > 1 ? (double)(col - start) / (gd2.Count - 1) : 0.0;
                            string interpolated = ColorMath.Lerp(gd2.StartColor, gd2.EndColor, fraction);
                            // If the interpolated colour does not parse, the cell keeps the base
                            // fill, and the continue still skips the rest of the cell logic.
                            if (TryGetCachedBrush(interpolated, out var gradBrush))
                            {
                                g.FillRectangle(gradBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            }
                            continue;
                        }
                    }

                    // Flow-through lighting parents resolve each visible step's color from
                    // their own program merged with their children's fades.
                    if (LightingGroups.VisualFlowThroughParents.Contains(row.Label))
                    {
                        int lastResetCol = show.LastResetColumnAtOrBefore(col);
                        var (isOn, displayColor) = ZALNOLIN.Core.LightingResolution.ResolveParentCellDisplay(
                            show, row.Label, col, Math.Max(1, lastResetCol), peacockStateCache);
                        // An "on" result is painted green with an "A". Otherwise the resolved
                        // colour is used, or black once any reset has occurred at column 1 or
                        // later; with neither, the base fill shows.
                        if (isOn)
                        {
                            g.FillRectangle(LightsGreenBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            // Text is drawn only when a column is wider than 10 logical px; this
                            // threshold recurs for the single-letter glyphs below.
                            if (w > 10)
                            {
                                DrawCentered(g, "A", BoldFont11, WhiteBrush, cellRect);
                            }
                        }
                        else if (displayColor is not null && TryGetCachedBrush(displayColor, out var flowBrush))
                        {
                            g.FillRectangle(flowBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                        else if (lastResetCol >= 1)
                        {
                            g.FillRectangle(BlackBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                        continue;
                    }

                    // Children of a flow-through lighting parent — same merged-resolution rule
                    // as their parent.
                    if (LightingGroups.ChildToFlowThroughParent.TryGetValue(row.Label, out var flowParent))
                    {
                        int lastResetCol = show.LastResetColumnAtOrBefore(col);
                        var displayColor = ZALNOLIN.Core.LightingResolution.ResolveChildCellDisplay(
                            show, row.Label, flowParent, col, Math.Max(1, lastResetCol), peacockStateCache);
                        if (displayColor is not null && TryGetCachedBrush(displayColor, out var childFlowBrush))
                        {
                            g.FillRectangle(childFlowBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                        else if (lastResetCol >= 1)
                        {
                            g.FillRectangle(BlackBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                        continue;
                    }

                    // WATER rows: own code at this column draws solid, otherwise the held
                    // code (hold-forward from the most recent water code) draws faded.
                    if (IsWaterRow(row.Label))
                    {
                        // Short segments paint yellow instead of blue — purely presentational.
                        bool shortSegment = waterShortSegmentColumns?.Contains(col) ?? false;
                        if (cell?.Water is int ownCode)
                        {
                            // Own code at this column: full opacity with the code drawn over it.
                            g.FillRectangle(shortSegment ? WaterShortSegmentYellowBrush : WaterBlueBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            if (w > 10)
                            {
                                DrawCentered(g, ownCode.ToString(), BoldFont11, shortSegment ? BlackBrush : WhiteBrush, cellRect);
                            }
                        }
                        else if (waterScanner is not null
                                 && waterScanner.TryGetValueAtOrBefore(col, out int held) && held > 0)
                        {
                            // Hold-forward: translucent so adjacent cells read as a
                            // continuous stream.
                            g.FillRectangle(shortSegment ? WaterShortSegmentHoldBrush : WaterHoldBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                        continue;
                    }

                    // Sweep parent row — orange only while a sweep speed is active (code != 0).
                    if (row.Label == SweepParentLabel)
                    {
                        // The scanner reports the latest Speed code at or before this column, so a
                        // 0 after a non-zero code ends the orange.
                        if (sweepSpeedScanner is not null
                            && sweepSpeedScanner.TryGetValueAtOrBefore(col, out int speedCode)
                            && speedCode > 0)
                        {
                            g.FillRectangle(SweepActiveBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                        continue;
                    }

                    // Reset Fountain — red wash + centered white X where a reset is set.
                    if (row.Label == "Reset Fountain")
                    {
                        // Only columns that carry their own reset flag are painted; resets are not
                        // held forward.
                        if (cell?.Reset == true)
                        {
                            g.FillRectangle(ResetRedBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            if (w > 10)
                            {
                                DrawCentered(g, "X", BoldFont12, WhiteBrush, cellRect);
                            }
                        }
                        continue;
                    }

                    // All other rows: wave, lighting-effects and chase starts take precedence,
                    // then individual-valve wave codes, then the cell's own color.
                    if (cell is not null)
                    {
                        if (cell.WaveStart.HasValue)
                        {
                            g.FillRectangle(WaterBlueBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            if (cell.WaveStartMarker && w > 10)
                            {
                                DrawCentered(g, "W", BoldFont12, WhiteBrush, cellRect);
                            }
                        }
                        else if (cell.LightingEffectsStart.HasValue)
                        {
                            g.FillRectangle(LightsGreenBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            // Effect and chase glyphs need more than 18 px, because the
                            // emoji-style symbols and "FX" are wider than one letter.
                            if (cell.LightingEffectsStartMarker && w > 18)
                            {
                                var fx = cell.LightingEffectsConfig;
                                // The first configured effect kind in this order picks the glyph;
                                // "FX" is drawn when none matches.
                                string fxGlyph = fx?.SparkleModules != null ? "✦"
                                    : fx?.BounceModules != null ? "↔"
                                    : fx?.ScrollModules != null ? "⇉"
                                    : fx?.FlashEffect != null ? "⚡"
                                    : fx is not null && TimelineGridControl.IsGroupsConfigured(fx) ? "▦"
                                    : "FX";
                                DrawCentered(g, fxGlyph, fxGlyph == "FX" ? BoldFont12 : BoldFont14, WhiteBrush, cellRect);
                            }
                        }
                        else if (cell.ChaseStart.HasValue)
                        {
                            g.FillRectangle(ChaseTealBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            if (cell.ChaseStartMarker && w > 18)
                            {
                                DrawCentered(g, "≡", BoldFont12, WhiteBrush, cellRect);
                            }
                        }
                        else if (WaveIndividualValves.ContainsToken(cell.WaveCtl))
                        {
                            g.FillRectangle(WaveIndividualGreenBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                            if (w > 10)
                            {
                                DrawCentered(g, "I", BoldFont12, WhiteBrush, cellRect);
                            }
                        }
                        else if (TryGetCellBrush(cell) is { } cellBrush)
                        {
                            g.FillRectangle(cellBrush, cellRect.X, cellRect.Y, cellRect.Width, cellRect.Height);
                        }
                    }
                }
            }

            // ----- Pass 2a: Spout/Helix mutual exclusion -----
            // Spout and Helix are mutually exclusive: wherever the other output holds
            // water, this row is painted dark slate.
            for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
            {
                var row = rows[rowIndex];

                // Only the Spout and Helix rows take part; each is checked against the other's
                // water codes.
                string? otherLabel = row.Label switch
                {
                    "Spout" => "Helix",
                    "Helix" => "Spout",
                    _ => null
                };
                if (otherLabel is null)
                {
                    continue;
                }

                show.Grid.TryGetValue(otherLabel, out var otherCells);
                // Held water in the other row overpaints this row's pass-one content with the
                // blocked colour.
                var scanner = new HoldForwardScanner<int>(otherCells, c => (c.Water.HasValue, c.Water.GetValueOrDefault()));
                float rowY = (float)(rowIndex * rowHeight);
                for (int col = firstVisibleCol; col <= lastVisibleCol; col++)
                {
                    if (scanner.TryGetValueAtOrBefore(col, out int held) && held > 0)
                    {
                        float x = ColumnToX(col);
                        g.FillRectangle(SpoutHelixBlockedBrush, x, rowY, Math.Max(1f, (float)pxPerCol), (float)(rowHeight - 1));
                    }
                }
            }

            // ----- Below-content fill -----
            // Below the last visible row, the grid area is the surface color.
            double contentBottom = (lastRow + 1) * rowHeight;
            if (contentBottom < height)
            {
                g.FillRectangle(BelowContentBrush, 0, (float)contentBottom, (float)width, (float)(height - contentBottom));
            }

            // ----- Pass 2b: gridlines over the cell interiors -----
            // Horizontal lines per row boundary and vertical lines per column boundary.
            for (int i = firstRow; i <= lastRow + 1; i++)
            {
                float lineY = (float)(i * rowHeight);
                g.DrawLine(GridPen, (float)headerWidth, lineY, (float)width, lineY);
            }
            for (int i = firstVisibleCol; i <= lastVisibleCol + 1; i++)
            {
                float lineX = ColumnToX(i);
                if (lineX < headerWidth)
                {
                    continue; // inside the header columns — there are no grid cells behind them
                }
                // Vertical lines stop at the content bottom and leave the area below the rows
                // plain.
                g.DrawLine(GridPen, lineX, (float)(firstRow * rowHeight), lineX, (float)contentBottom);
            }

            // ----- Advanced-sweeps lane, valve-trace and legend pass -----
            // Runs after the gridlines so these overlays are drawn over them.
            // See AdvancedSweepsGdiPainter.
            for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
            {
                var row = rows[rowIndex];
                if (row.Kind == DisplayRowKind.GroupHeader)
                {
                    continue;
                }
                // The lane, valve-trace and legend helpers paint after the gridlines, so their
                // marks sit over the grid.
                if (AdvancedSweepsView.IsLaneRow(row.Label, out _))
                {
                    AdvancedSweepsGdiPainter.DrawLaneBlocks(
                        g, SweepsView, row.Label,
                        rowIndex * rowHeight, rowHeight,
                        headerWidth, pxPerCol, scrollColumn,
                        firstVisibleCol, lastVisibleCol);
                }
                else if (AdvancedSweepsView.IsValveRow(row.Label, out _, out _))
                {
                    AdvancedSweepsGdiPainter.DrawValveTrace(
                        g, SweepsView, row.Label,
                        rowIndex * rowHeight, rowHeight,
                        headerWidth, pxPerCol, scrollColumn,
                        firstVisibleCol, lastVisibleCol);
                }
                else if (AdvancedSweepsView.IsLegendRow(row.Label))
                {
                    AdvancedSweepsGdiPainter.DrawLegend(
                        g, row.Label,
                        rowIndex * rowHeight, rowHeight,
                        headerWidth, pxPerCol, scrollColumn,
                        lastVisibleCol);
                }
            }

            // ----- Wave 2.0 layer pass -----
            // Same pattern as the advanced-sweeps pass above, for the Wave layer rows under
            // the "Wave 2.0 layers" group. See Wave2GdiPainter.
            if (Wave2Layers.HasBlocks)
            {
                for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
                {
                    var row = rows[rowIndex];
                    // The Wave 2.0 group's own header row receives the combined wave drawing;
                    // layer rows receive their individual blocks.
                    if (row.Kind == DisplayRowKind.GroupHeader && row.GroupKey == "Wave 2.0 layers")
                    {
                        Wave2GdiPainter.DrawWaveRow(
                            g, Wave2Layers,
                            rowIndex * rowHeight, rowHeight,
                            headerWidth, pxPerCol, scrollColumn,
                            firstVisibleCol, lastVisibleCol);
                    }
                    if (row.Kind != DisplayRowKind.GroupHeader && Wave2View.IsLayerRow(row.Label))
                    {
                        Wave2GdiPainter.DrawLayerBlocks(
                            g, Wave2Layers, row.Label,
                            rowIndex * rowHeight, rowHeight,
                            headerWidth, pxPerCol, scrollColumn,
                            firstVisibleCol, lastVisibleCol);
                    }
                }
            }

            // ----- Header overlay pass -----
            // Overdraw the leftmost headerWidth pixels of each row — the header cell must appear
            // above scrolled data, with a flat-color fill per header style.
            for (int rowIndex = firstRow; rowIndex <= lastRow; rowIndex++)
            {
                var row = rows[rowIndex];
                float rowY = (float)(rowIndex * rowHeight);

                if (row.Kind == DisplayRowKind.GroupHeader && row.GroupKey is null)
                {
                    // Band banners span the full grid width (content and header alike) —
                    // they mark the major functional groups.
                    var bandBrush = (row.HeaderStyle == RowHeaderStyle.WaterBlue)
                                        ? WaterBlueBrush
                                        : ((row.HeaderStyle == RowHeaderStyle.LightsGreen)
                                            ? LightsGreenBrush
                                            : ((row.HeaderStyle == RowHeaderStyle.Yellow)
                                                ? CoachBandBrush
                                                : FunctionsBandBrush));
                    g.FillRectangle(bandBrush, 0, rowY, (float)width, (float)(rowHeight - 1));
                    // Vertical column separators across the band.
                    for (int c = firstVisibleCol; c <= lastVisibleCol + 1; c++) {
                        float vx = ColumnToX(c);
                        if (vx >= headerWidth) g.DrawLine(GridPen, vx, rowY, vx, rowY + (float)rowHeight);
                    }
                    // Column-0 hatch marker across the full-width band.
                    if (firstVisibleCol == 0)
                    {
                        float hatchX = ColumnToX(0);
                        if (hatchX >= headerWidth)
                            g.FillRectangle(ColumnZeroHatch, hatchX, rowY,
                                Math.Max(1f, (float)pxPerCol), (float)(rowHeight - 1));
                    }
                    // WATER | Notes row: overlay a pencil in columns that carry a note; a
                    // click on the row (HandleNativeClick) raises NoteCellClicked for that column.
                    if (row.Label == NotesRowLabel && ShowNotes && show is not null)
                    {
                        foreach (var noteCol in show.Notes.Keys)
                        {
                            if (noteCol < firstVisibleCol || noteCol > lastVisibleCol)
                            {
                                continue;
                            }
                            float noteCellX = ColumnToX(noteCol);
                            // For example, with a 200 px header and 20 px columns, a column
                            // starting at x = 175 ends at 195 and is skipped.
                            if (noteCellX + pxPerCol < headerWidth)
                            {
                                continue; // hidden behind the sticky header strip
                            }
                            DrawCentered(g, "✏", PencilFont, WhiteBrush,
                                new RectangleF(noteCellX, rowY, Math.Max(1f, (float)pxPerCol), (float)(rowHeight - 1)));
                        }
                    }
                    // Coach row: a marker glyph in each column that carries a coach note.
                    if (row.Label == "Coach")
                    {
                        var coach = show?.Coach;
                        if (coach is not null)
                        {
                            foreach (var note in coach.Notes)
                            {
                                if (note.Col < firstVisibleCol || note.Col > lastVisibleCol)
                                {
                                    continue;
                                }
                                float cellX = ColumnToX(note.Col);
                                if (cellX + pxPerCol < headerWidth)
                                {
                                    continue;
                                }
                                DrawCentered(g, "✦", PencilFont, WhiteBrush,
                                    new RectangleF(cellX, rowY, Math.Max(1f, (float)pxPerCol), (float)(rowHeight - 1)));
                            }
                        }
                        // The Coach banner uses a fixed label at x = 8 with no chevron, because
                        // the continue skips the section-banner drawing.
                        DrawLabel(g, "Coach", BoldFont11, WhiteBrush, 8, rowY, rowHeight);
                        continue;
                    }
                    // Section banners render a chevron glyph (▼ expanded, ▶ collapsed)
                    // before the label.
                    bool collapsed = CollapsedSections.Contains(row.Label);
                    // The chevron sits at x = 6 and the label at x = 18, whether or not the
                    // section is collapsed.
                    DrawLabel(g, collapsed ? "▶" : "▼", RegularFont9, WhiteBrush, 6, rowY, rowHeight);
                    DrawLabel(g, row.Label, BoldFont11, WhiteBrush, 18, rowY, rowHeight);
                    continue;
                }

                // Function header: background and label color per header style, indented
                // by nesting level.
                var pair =
                    (row.HeaderStyle == RowHeaderStyle.WaterBlue) ? (WaterBlueBrush, WhiteBrush) :
                    (row.HeaderStyle == RowHeaderStyle.LightsGreen) ? (LightsGreenBrush, WhiteBrush) :
                    (row.HeaderStyle == RowHeaderStyle.ChildGray) ? (ChildGrayBrush, BlackBrush) :
                    (FunctionsRowBrush, WhiteBrush);
                var (headerBrush, labelBrush) = pair;
                // Continuation headers start one pixel higher and use the full row height,
                // covering the gridline above, so consecutive continuation rows read as one block.
                if (AdvancedSweepsView.IsValveContinuationRow(row.Label)
                    || AdvancedSweepsView.IsLegendContinuationRow(row.Label))
                {
                    g.FillRectangle(headerBrush, 0, rowY - 1, (float)headerWidth, (float)rowHeight);
                }
                else if (AdvancedSweepsView.IsValveWaterRow(row.Label))
                {
                    // Valve water rows get an inset fill from rowY + 2 with height rowHeight - 5,
                    // narrower than a normal header.
                    g.FillRectangle(headerBrush, 0, rowY + 3 - 1,
                        (float)headerWidth, (float)(rowHeight - 5));
                }
                else
                {
                    g.FillRectangle(headerBrush, 0, rowY, (float)headerWidth, (float)(rowHeight - 1));
                }

                // The label indent grows 14 px per nesting level. For example, level 2 starts at x
                // = 34.
                double cursor = 6 + row.IndentLevel * 14;
                if (row.Kind == DisplayRowKind.GroupHeader)
                {
                    bool collapsed = CollapsedGroups.Contains(row.GroupKey);
                    string glyph = collapsed ? "▶" : "▼";
                    if (AdvancedSweepsView.IsHeaderRow(row.Label)
                        || row.GroupKey == "Wave 2.0 layers")
                    {
                        // Advanced-sweeps (and the Wave 2.0 group) chevron at the right edge
                        // of the header.
                        var glyphSize = MeasureCached(g, glyph, RegularFont9);
                        DrawLabel(g, glyph, RegularFont9, WhiteBrush,
                            headerWidth - 8 - glyphSize.Width, rowY, rowHeight);
                    }
                    else
                    {
                        DrawLabel(g, glyph, RegularFont9, WhiteBrush, cursor, rowY, rowHeight);
                        cursor += 12;
                    }
                }

                // Only group children use the regular font; every other row kind is bold.
                bool bold = row.Kind != DisplayRowKind.GroupChild;
                // The displayed header text also depends on whether the show uses Cyclone.
                string displayLabel = GridLayout.HeaderText(row, Show?.UsesCyclone ?? false);
                DrawLabel(g, displayLabel, bold ? BoldFont11 : RegularFont11, labelBrush, cursor, rowY, rowHeight);
            }

            // ----- Highlight overlay pass -----
            // One translucent wash per highlighted coach note span, laid over the
            // already-painted Coach row right of the header strip.
            int coachRowIndex = -1;
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Label == "Coach") { coachRowIndex = i; break; }
            }
            if (coachRowIndex >= 0 && show?.Coach is { } coachData && coachData.HasHighlights)
            {
                foreach (var note in coachData.Notes.Where(n => n.Highlighted))
                {
                    // A span covers columns First through Last inclusive, clipped at the header
                    // edge. For example, First 99 and Last 101 with origin 100 at 20 px give x =
                    // 200 to 240.
                    float first = Math.Max((float)headerWidth, ColumnToX(note.First));
                    float last = ColumnToX(note.Last + 1);
                    if (last > first)
                    {
                        g.FillRectangle(CoachHighlightBrush,
                            first, (float)(coachRowIndex * rowHeight), last - first, (float)(rowHeight - 1));
                    }
                }
            }
        }

        /// <summary>
        /// Draws a one-pixel vertical line at the playhead's logical x across the full height. For
        /// example, header 200, scroll 100, column 110.25 at 20 px per column gives x = 405, drawn
        /// at 405.5.
        /// </summary>
        private void DrawPlayhead(System.Drawing.Graphics g, TimelineViewport viewport, double height)
        {
            if (PlayheadColumn is not { } playheadColumn)
            {
                return;
            }
            double x = viewport.HeaderWidth + (playheadColumn - viewport.ScrollColumn) * viewport.PixelsPerColumn;
            // Hidden while behind the header strip; positions past the right edge are clipped by
            // the bitmap.
            if (x < viewport.HeaderWidth)
            {
                return;
            }
            // +0.5 lands the 1px line between two device pixels so it stays crisp.
            float lineX = (float)Math.Floor(x) + 0.5f;
            g.DrawLine(PlayheadPen, lineX, 0, lineX, (float)height);
        }

        /// <summary>
        /// Centres text in both directions using the cached measured size; text wider than the cell
        /// extends past both edges equally.
        /// </summary>
        private void DrawCentered(System.Drawing.Graphics g, string text, System.Drawing.Font font,
            System.Drawing.Brush brush, RectangleF rect)
        {
            var size = MeasureCached(g, text, font);
            g.DrawString(text, font, brush,
                rect.X + (rect.Width - size.Width) / 2f,
                rect.Y + (rect.Height - size.Height) / 2f);
        }

        /// <summary>
        /// Left-aligns text at x and centres it vertically within the row.
        /// </summary>
        private void DrawLabel(System.Drawing.Graphics g, string text, System.Drawing.Font font,
            System.Drawing.Brush brush, double x, double y, double rowHeight)
        {
            var size = MeasureCached(g, text, font);
            g.DrawString(text, font, brush, (float)x, (float)(y + (rowHeight - size.Height) / 2));
        }

        /// <summary>
        /// The brush for a cell's own color, falling back to its visual color; null when
        /// neither parses.
        /// </summary>
        private System.Drawing.Brush? TryGetCellBrush(CellData cell)
        {
            if (cell.Color is { } color && TryGetCachedBrush(color, out var colorBrush))
            {
                return colorBrush;
            }
            if (cell.VisualColor is { } visualColor && TryGetCachedBrush(visualColor, out var visualBrush))
            {
                return visualBrush;
            }
            return null;
        }

        /// <summary>
        /// Hands back a cached <see cref="SolidBrush"/> for the given hex color string,
        /// allocating a new GDI brush only on first use.
        /// </summary>
        private bool TryGetCachedBrush(string hex, out SolidBrush brush)
        {
            if (_cellBrushCache.TryGetValue(hex, out brush!))
            {
                return true;
            }
            if (!TryParseHex(hex, out var color))
            {
                brush = null!;
                return false;
            }
            brush = new SolidBrush(color);
            _cellBrushCache[hex] = brush;
            return true;
        }

        /// <summary>
        /// Accepts six hex digits with or without leading '#' characters; 3- or 8-digit forms are
        /// rejected. The alpha is always opaque. For example, "#336699" gives r = 0x33, g = 0x66, b
        /// = 0x99.
        /// </summary>
        private static bool TryParseHex(string hex, out System.Drawing.Color color)
        {
            color = default;
            var raw = hex.TrimStart('#');
            if (raw.Length != 6
                || !byte.TryParse(raw.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, null, out byte r)
                || !byte.TryParse(raw.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, null, out byte g)
                || !byte.TryParse(raw.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, null, out byte b))
            {
                return false;
            }
            color = System.Drawing.Color.FromArgb(r, g, b);
            return true;
        }

        /// <summary>WATER data rows carry controller-line codes (hold-forward semantics).</summary>
        private static bool IsWaterRow(string label) =>
            ZALNOLIN.Core.CtlTables.WaterFwcCommands.ContainsKey(label);

        /// <summary>
        /// Lighting/effects rows: any lighting, module-child, peacock-child or lighting-parent
        /// label that is not a water row.
        /// </summary>
        private static bool IsLightingRow(string label) =>
            !IsWaterRow(label)
            && (ZALNOLIN.Core.CtlTables.LightingCodeMap.ContainsKey(label)
                || ZALNOLIN.Core.CtlTables.ModuleChildCodes.ContainsKey(label)
                || ZALNOLIN.Core.CtlTables.PeacockChildCodes.ContainsKey(label)
                || ZALNOLIN.Core.LightingGroups.ParentToChildren.ContainsKey(label));

        /// <summary>
        /// Each span covers start to start + Count - 1; when spans overlap, the first one in list
        /// order wins.
        /// </summary>
        private static (int startCol, GradientData gd)? FindGradientSpanAt(
            List<(int startCol, GradientData gd)> spans, int col)
        {
            // Linear scan: gradient spans per row are few.
            foreach (var span in spans)
            {
                if (col >= span.startCol && col < span.startCol + span.gd.Count)
                {
                    return span;
                }
            }
            return null;
        }

        /// <summary>
        /// A forward-only cursor over a row's values sorted by column. Callers must query columns
        /// in non-decreasing order; asking for an earlier column returns the state already reached.
        /// </summary>
        private sealed class HoldForwardScanner<T>
        {
            private bool _hasCurrent;
            private T _current = default!;
            // Sorted column → value timeline derived once at construction, so the cursor
            // can advance monotonically without assuming dictionary order.
            private readonly List<(int Col, T Val)> _timeline = new List<(int, T)>();
            private int _index = -1;

            /// <summary>
            /// The selector reports whether a cell carries a value and what it is; cells without a
            /// value, or left of minCol, are left out of the timeline.
            /// </summary>
            public HoldForwardScanner(Dictionary<int, CellData>? rowCells, Func<CellData, (bool Has, T Val)> selector, int minCol = 0)
            {
                if (rowCells is null)
                {
                    return;
                }
                foreach (var (col, cell) in rowCells)
                {
                    if (col < minCol) continue;
                    var (has, val) = selector(cell);
                    if (has)
                    {
                        _timeline.Add((col, val));
                    }
                }
                // Dictionary keys are unique, so no two entries share a column and the sort order
                // is fully determined.
                _timeline.Sort((a, b) => a.Col.CompareTo(b.Col));
            }

            /// <summary>
            /// The selected value in effect at or before <paramref name="col"/> (columns are
            /// walked monotonically, so the cursor only ever advances).
            /// </summary>
            public bool TryGetValueAtOrBefore(int col, out T value)
            {
                while (_index + 1 < _timeline.Count && _timeline[_index + 1].Col <= col)
                {
                    _index++;
                    _current = _timeline[_index].Val;
                    _hasCurrent = true;
                }
                value = _current;
                return _hasCurrent;
            }
        }

        /// <summary>
        /// Name the window class is registered under and that CreateWindowEx looks up.
        /// </summary>
        private const string ClassName = "AC4NativePlaybackGridWindow";
        /// <summary>
        /// WS_CHILD makes the window a child of the host's parent; WS_VISIBLE shows it as soon as
        /// it is created.
        /// </summary>
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;

        [DllImport("user32.dll", EntryPoint = "RegisterClassW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern ushort RegisterClassW(ref WNDCLASS lpWndClass);

        [DllImport("user32.dll", EntryPoint = "CreateWindowEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern nint CreateWindowEx(
            int exStyle,
            string className,
            string windowName,
            int style,
            int x,
            int y,
            int width,
            int height,
            nint parent,
            nint menu,
            nint instance,
            nint param);

        [DllImport("user32.dll", EntryPoint = "DestroyWindow")]
        private static extern bool DestroyWindow(nint hwnd);

        [DllImport("user32.dll", EntryPoint = "DefWindowProc")]
        private static extern nint DefWindowProc(nint hWnd, int msg, nint wParam, nint lParam);

        /// <summary>
        /// Field order and types follow the Win32 WNDCLASSW structure; the delegate is marshalled
        /// as a function pointer and the strings as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WNDCLASS
        {
            public uint style;
            public NativePlaybackGridHost.WndProcDelegate lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public nint hInstance;
            public nint hIcon;
            public nint hCursor;
            public nint hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)] public string? lpszClassName;
        }

        /// <summary>
        /// Matches the Win32 WNDPROC signature: window handle, message, wParam and lParam in,
        /// LRESULT out.
        /// </summary>
        private delegate nint WndProcDelegate(nint hWnd, int msg, nint wParam, nint lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleHandle", CharSet = CharSet.Unicode)]
        private static extern nint GetModuleHandle(string? lpModuleName);

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindow(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern nint GetAncestor(nint hWnd, uint gaFlags);

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern nint SendMessage(nint hWnd, int msg, nint wParam, nint lParam);

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern nint GetDC(nint hWnd);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern int ReleaseDC(nint hWnd, nint hDC);

        [DllImport("user32.dll", EntryPoint = "GetClientRect")]
        private static extern bool GetClientRect(nint hWnd, out RECT lpRect);

        /// <summary>
        /// Win32 RECT layout; GetClientRect fills it with Left and Top at zero, so Right and Bottom
        /// give the size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        private static extern nint CreateCompatibleDC(nint hdc);

        [DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
        private static extern nint CreateCompatibleBitmap(nint hdc, int width, int height);

        [DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        private static extern nint SelectObject(nint hdc, nint hgdiobj);

        [DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        private static extern bool DeleteDC(nint hdc);

        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        private static extern bool DeleteObject(nint hObject);

        /// <summary>
        /// Copies a rectangle of pixels between DCs; used for cache-to-backbuffer and
        /// backbuffer-to-window copies.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        private static extern bool BitBlt(nint hdcDest, int xDest, int yDest, int width, int height,
            nint hdcSrc, int xSrc, int ySrc, uint rop);
        /// <summary>
        /// SRCCOPY copies source pixels unchanged, WM_MOUSEHWHEEL is the horizontal wheel message,
        /// and GA_ROOT asks GetAncestor for the top-level window.
        /// </summary>
        private const uint SRCCOPY = 0x00CC0020;
        private const int WM_MOUSEHWHEEL = 0x020E;
        private const uint GA_ROOT = 2;

        /// <summary>
        /// Blocks until the next desktop composition pass and returns an HRESULT; RenderLoop treats
        /// any non-zero result as failure.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmFlush")]
        private static extern int DwmFlush();
    }
}
