/*
 * Constants, frozen brushes, data paths and fixed tables of the main window: folders under
 * %LocalAppData%\ZALNOLIN, badge/tab/card brushes, simulator pan/zoom limits, zoom bounds, the
 * chase and sparkle choice lists, the effect toggle/panel pairs, and a stand-in for
 * ProductionFolderAudio (it encrypts nothing).
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Editing;

namespace ZALNOLIN.App
{
    public partial class MainWindow
    {
        // Data folders, under %LocalAppData%\ZALNOLIN like the Lyrics extension and the stage log.
        private static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALNOLIN");
        private static readonly string DefaultShowsDir = Path.Combine(DataDir, "Shows");
        private static readonly string ArchiveDownloadDir = Path.Combine(DataDir, "Downloads");
        private static readonly string TestingVideoDownloadDir = Path.Combine(DataDir, "TestingVideos");
        private static readonly string ReviewDir = Path.Combine(DataDir, "Review");
        private static readonly string ChorusCutoffsPath = Path.Combine(DataDir, "chorus-cutoffs.json");
        private static readonly string EditingPerformancePath = Path.Combine(DataDir, "editing-performance.json");
        // Perf logs live in the temp directory, like the native playback grid's log.
        private static readonly string PerfLogPath = Path.Combine(Path.GetTempPath(), "zalnolin_playback_perf.log");
        private static readonly string SimPerfLogPath = Path.Combine(Path.GetTempPath(), "zalnolin_sim_perf.log");

        private static readonly HttpClient TestingVideoDownloadHttpClient = new();

        private static SolidColorBrush FrozenRgb(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // Badges: colours from the App's palette (blue 4B7BC9, green 34D399, red EF4444, amber E0A000).
        private static readonly SolidColorBrush RequestBadgeBrush = FrozenRgb(75, 123, 201);
        private static readonly SolidColorBrush RequestedBadgeBrush = FrozenRgb(100, 116, 139);
        private static readonly SolidColorBrush NewBadgeBrush = FrozenRgb(0, 144, 81);
        private static readonly SolidColorBrush PendingBadgeBrush = FrozenRgb(224, 160, 0);
        private static readonly SolidColorBrush PriorityBadgeBrush = FrozenRgb(211, 47, 47);
        private static readonly SolidColorBrush ApprovedBadgeBrush = FrozenRgb(46, 158, 79);
        private static readonly SolidColorBrush ReviewApproveBadgeBrush = FrozenRgb(46, 158, 79);
        private static readonly SolidColorBrush RecoveryBadgeBrush = FrozenRgb(224, 138, 30);
        private static readonly SolidColorBrush FountainBadgeBrush = FrozenRgb(0, 84, 147);
        private static readonly SolidColorBrush CtlBadgeBrush = FrozenRgb(123, 31, 162);

        // Start page cards and text on the dark background.
        private static readonly SolidColorBrush StartCardBrush = FrozenRgb(0x2A, 0x2A, 0x2A);
        private static readonly SolidColorBrush StartCardBorderBrush = FrozenRgb(0x3A, 0x3A, 0x3A);
        private static readonly SolidColorBrush StartAccentBrush = FrozenRgb(0x9C, 0xC0, 0xFF);
        private static readonly SolidColorBrush StartMutedBrush = FrozenRgb(0x88, 0x88, 0x88);

        // Tabs, accordions and the show-stats icons: active is the accent blue, idle is grey.
        private static readonly SolidColorBrush MusicSourceTabActiveBrush = FrozenRgb(75, 123, 201);
        private static readonly SolidColorBrush MusicSourceTabInactiveBrush = FrozenRgb(0x2A, 0x2A, 0x2A);
        private static readonly SolidColorBrush ServerAccordionHeaderActiveBrush = FrozenRgb(0x3A, 0x3A, 0x3A);
        private static readonly SolidColorBrush ServerAccordionHeaderInactiveBrush = FrozenRgb(0x20, 0x20, 0x20);
        private static readonly SolidColorBrush ServerAccordionBorderActiveBrush = FrozenRgb(75, 123, 201);
        private static readonly SolidColorBrush ServerAccordionBorderInactiveBrush = FrozenRgb(0x55, 0x55, 0x55);
        private static readonly SolidColorBrush ShowStatsIconActiveBrush = FrozenRgb(0x9C, 0xC0, 0xFF);
        private static readonly SolidColorBrush ShowStatsIconIdleBrush = FrozenRgb(0x88, 0x88, 0x88);

        // Water blue (0, 84, 147) as 0–1 floats.
        private static readonly (float R, float G, float B) WaterBaseTint = (0f, 84 / 255f, 147 / 255f);

        private const int RecordFps = 60;
        private const int TestingVideoNewBadgeDays = 15;
        private const double DefaultPixelsPerColumn = 20;
        private const double MaxPixelsPerColumn = 60;
        private const double TrainingCardWidth = 280;
        private const double OriginalityBarWidth = 120;
        private const double MaxBufferingLatencySeconds = 0.05;

        // The simulator canvas is 2600 × 915 and pans ±1300 × ±457.5 around its centre.
        private const double SimCanvasWidth = 2600;
        private const double SimPanRangeX = 1300;
        private const double SimPanRangeY = 457.5;
        private const double SimPanStep = 50;
        private const double SimZoomStep = 1.25;
        private const int SimWavePreviewStartCol = 1_000_000;

        private static readonly TimeSpan FdRelayClockInterval = TimeSpan.FromMilliseconds(200);
        private static readonly TimeSpan FdRelayIdleStop = TimeSpan.FromSeconds(30);

        private const string PasteRangeInstructions = "Select Paste Column";

        // Same table as ShowSimulatorDriver: long-cycle edge-to-edge seconds per sweep speed (0 = still).
        private static readonly float[] SweepSpeedEdgeToEdgeSecondsLong =
            { 0f, 4.2f, 3.6667f, 3.1333f, 2.6f, 2.0667f, 1.5333f, 1f };

        private static readonly int[] WaterPopupLevels = { 0, 1, 2, 3, 4, 5 };

        private static readonly string[] SparkleModeKeys = { "Random", "Cycle", "FadeDown", "FadeUpDown", "FadeCycle" };

        // One entry per chase target row; the label shown is the row name, and Id/Token is what a
        // ChaseStep stores as its Target.
        private readonly record struct ChaseTargetChoice(string Label, string Id)
        {
            public string Token => Id;
        }

        private static readonly ChaseTargetChoice[] ChaseTargets =
            ChaseEditing.TargetRows.Select(t => new ChaseTargetChoice(t, t)).ToArray();

        private static readonly (string, ChaseFixture)[] ChaseAssistFixtureChoices =
        {
            ("Ring 1", ChaseFixture.Ring1), ("Ring 3", ChaseFixture.Ring3), ("Ring 4", ChaseFixture.Ring4),
            ("Ring 5", ChaseFixture.Ring5), ("Candelabra", ChaseFixture.Candelabra), ("Sweeps", ChaseFixture.Sweeps),
            ("Spout", ChaseFixture.Spout), ("Doves", ChaseFixture.Doves), ("Bazookas", ChaseFixture.Bazookas),
        };

        // (category, heading) of the Start page training groups, in display order.
        private static readonly (string, string)[] TrainingGroups =
        {
            ("Getting Started", "Getting started"),
            ("Editing", "Editing shows"),
            ("Effects", "Lighting effects"),
        };

        private (ToggleButton, StackPanel)[] EffectPanels =>
        [
            (GradientEffectButton, GradientOptionsPanel), (ScrollEffectButton, ScrollOptionsPanel),
            (BounceEffectButton, BounceOptionsPanel), (SparkleEffectButton, SparkleOptionsPanel),
            (FlashEffectButton, FlashOptionsPanel), (GroupsEffectButton, GroupsOptionsPanel),
            (FadeEffectButton, FadeOptionsPanel),
        ];
    
        /// <summary>
        /// Stand-in for the step that encrypts a downloaded production folder's audio. It encrypts
        /// nothing and makes no key, so the approved-audio check still refuses unencrypted songs.
        /// Returns the number of files encrypted (always 0 here).
        /// </summary>
        private static class ProductionFolderAudio
        {
            public static int EncryptFolderInPlace(string folder) => 0;
        }
    }
}
