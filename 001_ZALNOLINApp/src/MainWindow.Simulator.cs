/*
 * Declares a private record nested in the main window that describes one simulator element through
 * getter and setter delegates rather than stored values, so each read reflects the element's
 * current state at call time.
 */
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Wave2;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Library;
using ZALNOLIN.Core.SongLibrary;
using ZALNOLIN.Core.Library;
using ZALNOLIN.Core.AdvancedSweeps;
using ZALNOLIN.Core.SongLibrary;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Whisper.net;
using Vortice.Direct3D11;
using Vortice.DXGI;
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

using System.Windows.Shapes;
using System.Windows.Threading;
using ZALNOLIN.App.Audio;
using Path = System.IO.Path;

namespace ZALNOLIN.App
{
    public partial class MainWindow
    {
        /// <summary>One extra calibration value of a simulator element: its getter, setter, default and range.</summary>
        private sealed record SimExtraParam(string Label, Func<float> Get, Action<float> Set, float Default, float Min, float Max);

        /// <summary>
        /// Only the scale getter and setter are required. The position, height and animate pairs,
        /// the baseline getter and the extra parameters are nullable, so callers must null-check
        /// before invoking them. Baseline adjustment has no setter here. The position and toggle
        /// defaults are fixed values, not delegates.
        /// </summary>
        private sealed record SimElementDescriptor(
            string Name,
            bool IsGroup,
            Func<float> GetScale,
            Action<float> SetScale,
            Func<float>? GetPosition,
            Action<float>? SetPosition,
            Func<float>? GetHeightPx,
            Action<float>? SetHeightPx,
            IReadOnlyList<SimExtraParam>? ExtraParams,
            Func<float>? GetBaselineYAdjust,
            float PositionDefault,
            Func<bool>? GetAnimate,
            Action<bool>? SetAnimate,
            string ToggleLabel,
            bool ToggleDefault)
        {
            /// <summary>Puts the scale back to 1 and each extra parameter back to its default.</summary>
            public Action? Reset => () =>
            {
                SetScale(1f);
                foreach (var p in ExtraParams ?? []) p.Set(p.Default);
            };

            /// <summary>Puts the position back to PositionDefault; null when the element has no position.</summary>
            public Action? ResetPosition => SetPosition is null ? null : () => SetPosition(PositionDefault);
        }
    }
}
