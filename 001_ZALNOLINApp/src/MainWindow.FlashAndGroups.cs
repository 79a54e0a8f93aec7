/*
 * Drives the Flash and Groups effect panels of the main window. The Flash mode string in
 * _flashEffect decides which sub-controls are shown, whether a preview can run and which fields
 * the added effect records. Timer modes preview through a DispatcherTimer that paints the module
 * buttons step by step from a strobe toggle, a ramp colour list or per-module fire sequences.
 * Audio modes analyse the selected column range, where each column is 0.1 s, then play it while a
 * 50 ms timer paints the buttons from the playback position. Groups keeps five colour slots that
 * lock one another, and clicks arm or clear them while drops assign them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Model;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Rendering;

namespace ZALNOLIN.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// The colour chip is hidden for EQ and Fire, speed is shown for timed modes, and
        /// sensitivity and Play Audio are shown for the audio-driven modes.
        /// </summary>
        private void UpdateFlashSubControlVisibility()
        {
            var strobe = _flashEffect == "Strobe";
            var soundStrobe = _flashEffect == "SoundStrobe";
            var eq = _flashEffect == "EQ";
            var fire = _flashEffect == "Fire";
            var ramp = _flashEffect == "QuickRamp" || _flashEffect == "Pulsate";

            FlashColorPanel.Visibility = (eq || fire) ? Visibility.Collapsed : Visibility.Visible;
            FlashEqStylePanel.Visibility = eq ? Visibility.Visible : Visibility.Collapsed;
            FlashSpeedRow.Visibility = (strobe || ramp || fire) ? Visibility.Visible : Visibility.Collapsed;
            UpdateFlashSpeedSliderRangeForMode();
            FlashSensitivityRow.Visibility = (soundStrobe || eq) ? Visibility.Visible : Visibility.Collapsed;
            FlashPlayAudioButton.Visibility = (eq || soundStrobe) ? Visibility.Visible : Visibility.Collapsed;

            // EQ disables module picking and unchecks every module, because the EQ audio preview
            // paints all module buttons in order rather than only the checked ones.
            FlashModulesPanel.IsEnabled = !eq;
            if (eq)
                foreach (var button in FlashModuleButtons)
                    button.IsChecked = false;
        }

        private void FlashEqStyleCombo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // SelectionChanged can fire while XAML is still initialising, before the other
            // controls and fields are ready.
            if (!IsLoaded) return;
            if (FlashEqStyleCombo.SelectedItem is not ComboBoxItem item || item.Content is not string value) return;

            _flashEqStyle = value;
            // Any running audio preview is stopped, so a new style is heard only after Play Audio
            // is pressed again.
            StopFlashAudioPreview();
            UpdateFlashPreviewAnimation();
        }

        /// <summary>
        /// A click on a chip that already holds a colour clears the colour and disarms the chip. A
        /// click on an empty chip toggles the armed state, which RefreshFlashColorChip shows as a
        /// yellow border.
        /// </summary>
        private void FlashColorChip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_flashColorHex != null)
            {
                _flashColorHex = null;
                _armedFlashColor = false;
                RefreshFlashColorChip();
                UpdateFlashPreviewAnimation();
                return;
            }

            _armedFlashColor = !_armedFlashColor;
            RefreshFlashColorChip();
        }

        private void FlashColorChip_Drop(object sender, DragEventArgs e)
        {
            // Only string drag data is accepted as a colour hex, and anything else is ignored. A
            // drop sets the colour and disarms the chip.
            if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;

            _flashColorHex = hex;
            _armedFlashColor = false;
            RefreshFlashColorChip();
            UpdateFlashPreviewAnimation();
        }

        private void RefreshFlashColorChip()
        {
            FlashColorChip.Background = _flashColorHex != null ? ToBrush(_flashColorHex) : Brushes.Transparent;
            FlashColorChip.BorderBrush = _armedFlashColor ? Brushes.Yellow : Brushes.White;
        }

        private void FlashSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is taken as seconds, so 1.5 shows "1.5s" and 2.0 shows "2s". The
            // null check covers ValueChanged firing during initialisation, before the text block
            // exists.
            _flashSpeedSeconds = e.NewValue;
            if (FlashSpeedText != null)
                FlashSpeedText.Text = $"{e.NewValue:0.#}s";
            // The rebuild is debounced so that dragging the slider does not restart the preview at
            // every value. The helper returns the timer, and that timer is stored back for the
            // next call.
            _flashPreviewDebounceTimer = DebounceEffectPreviewUpdate(_flashPreviewDebounceTimer, UpdateFlashPreviewAnimation);
        }

        private void FlashSensitivitySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The cast truncates, so 6.7 becomes 6. The field is updated even before load so that
            // the initial slider value is kept.
            _flashSensitivity = (int)e.NewValue;
            if (FlashSensitivityText != null)
                FlashSensitivityText.Text = _flashSensitivity.ToString();
            if (!IsLoaded) return;
            _flashPreviewDebounceTimer = DebounceEffectPreviewUpdate(_flashPreviewDebounceTimer, UpdateFlashPreviewAnimation);
        }

        private void UpdateFlashPreviewAnimation()
        {
            // Module ids come from the checked pickers, in picker order.
            var pickedModules = FlashModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.ModuleId).ToList();
            var selectionRange = _grid.GetLightingEffectsSelectionRange();

            // canPreview holds each mode's minimum needs for adding the effect. EQ needs only an
            // audio file because it uses every module.
            var canPreview = _flashEffect switch
            {
                "Strobe" or "QuickRamp" or "Pulsate" => _flashColorHex != null && _flashSpeedSeconds > 0 && pickedModules.Count > 0,
                "SoundStrobe" => _flashColorHex != null && pickedModules.Count > 0 && CurrentAudioPath != null,
                "EQ" => CurrentAudioPath != null,
                "Fire" => _flashSpeedSeconds > 0 && pickedModules.Count > 0,
                _ => false,
            };

            // Add is enabled only when the panel is open, the mode's needs are met and the grid
            // has a lighting-effects selection.
            AddFlashButton.IsEnabled = FlashOptionsPanel.Visibility == Visibility.Visible && canPreview && selectionRange != null;

            // Only the timed modes preview here. SoundStrobe and EQ preview through the Play Audio
            // button instead.
            var shouldPreview = (_flashEffect == "Strobe" || _flashEffect == "QuickRamp" || _flashEffect == "Pulsate" || _flashEffect == "Fire")
                && FlashOptionsPanel.Visibility == Visibility.Visible && _flashSpeedSeconds > 0
                && (_flashColorHex != null || _flashEffect == "Fire")
                && pickedModules.Count > 0 && selectionRange != null;

            if (!shouldPreview)
            {
                // Nulling the colour maps as well as stopping the timer keeps a later stray tick
                // from repainting ramp or fire colours.
                _flashPreviewTimer?.Stop();
                _flashRampColors = null;
                _flashFireColors = null;
                foreach (var button in FlashModuleButtons) button.ClearValue(Control.BackgroundProperty);
                return;
            }

            // Backgrounds are cleared first because a tick paints only the checked modules, so a
            // module unchecked since the last preview would otherwise keep a stale colour.
            foreach (var button in FlashModuleButtons) button.ClearValue(Control.BackgroundProperty);

            // The timer is created once and its Tick handler is attached once, so repeated calls
            // do not stack handlers.
            if (_flashPreviewTimer == null)
            {
                _flashPreviewTimer = new DispatcherTimer(DispatcherPriority.Render);
                _flashPreviewTimer.Tick += (_, _) => TickFlashPreview();
            }

            _flashPreviewTimer.Stop();
            // The step index is reset so every new configuration starts its pattern from the first
            // step, which for Strobe is "on".
            _flashPatternStepIndex = 0;
            if (_flashEffect == "Strobe")
            {
                _flashRampColors = null;
                _flashFireColors = null;
                // Each tick toggles on or off, so a full strobe cycle takes twice the speed. For
                // example, 0.5 s gives 0.5 s on and then 0.5 s off.
                _flashPreviewTimer.Interval = TimeSpan.FromSeconds(_flashSpeedSeconds);
            }
            else if (_flashEffect == "QuickRamp" || _flashEffect == "Pulsate")
            {
                // The speed is measured in 0.1 s steps, with a minimum of 1, then multiplied by 4
                // with a floor of 40. For example, 2.0 s gives 20 and then 80 colours, while 0.5 s
                // gives 5, then 20, raised to 40. At one colour per 100 ms tick, 80 colours take 8
                // s to loop.
                var stepSeconds = Math.Max(1, (int)Math.Round(_flashSpeedSeconds / 0.1));
                var steps = Math.Max(40, stepSeconds * 4);
                _flashRampColors = TimelineGridControl.BuildFlashRampColorMap(_flashColorHex!, _flashSpeedSeconds, steps, _flashEffect == "Pulsate");
                _flashFireColors = null;
                _flashPreviewTimer.Interval = TimeSpan.FromSeconds(0.1);
            }
            else
            {
                _flashRampColors = null;
                // Fire builds a colour sequence for each module id from the speed and RecordFps,
                // and shows one entry per 100 ms tick.
                _flashFireColors = TimelineGridControl.BuildFlashFireColorMap(pickedModules, _flashSpeedSeconds, RecordFps);
                _flashPreviewTimer.Interval = TimeSpan.FromSeconds(0.1);
            }
            _flashPreviewTimer.Start();

            // An immediate tick shows the first frame without waiting one interval.
            TickFlashPreview();
        }

        /// <summary>
        /// The ramp map takes precedence, then the fire map. Without either map, the strobe toggle
        /// runs. The modulo on the step index makes every sequence loop.
        /// </summary>
        private void TickFlashPreview()
        {
            var picked = FlashModulePickers.Where(m => m.Button.IsChecked == true).ToList();

            if (_flashRampColors != null)
            {
                var hex = _flashRampColors[_flashPatternStepIndex % _flashRampColors.Length];
                foreach (var (button, _) in picked) button.Background = ToBrush(hex);
                _flashPatternStepIndex++;
                return;
            }

            if (_flashFireColors != null)
            {
                // Modules that have no fire sequence keep whatever background they already had.
                foreach (var (button, moduleId) in picked)
                    if (_flashFireColors.TryGetValue(moduleId, out var colors))
                        button.Background = ToBrush(colors[_flashPatternStepIndex % colors.Length]);
                _flashPatternStepIndex++;
                return;
            }

            // Even steps paint the colour and odd steps clear it.
            var onOff = _flashPatternStepIndex % 2 == 0;
            foreach (var (button, _) in picked)
            {
                if (onOff && _flashColorHex != null) button.Background = ToBrush(_flashColorHex);
                else button.ClearValue(Control.BackgroundProperty);
            }

            _flashPatternStepIndex++;
        }

        private void FlashPlayAudioButton_Click(object sender, RoutedEventArgs e)
        {
            // The button works as a toggle: while a preview player exists, a click only stops it.
            if (_flashAudioPlayer != null)
            {
                StopFlashAudioPreview();
                return;
            }

            var path = CurrentAudioPath;
            if (path == null || !File.Exists(path)) return;

            // A preview needs a lighting-effects selection, and SoundStrobe also needs at least
            // one checked module.
            if (_grid.GetLightingEffectsSelectionRange() is not ({ } firstCol, { } lastCol)) return;

            var pickedModules = FlashModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.ModuleId).ToList();
            if (_flashEffect == "SoundStrobe" && pickedModules.Count == 0) return;

            float[] wave;
            int rate;
            // If the audio cannot be read, the click does nothing and no preview state is touched.
            try { (wave, rate) = AudioSampleReader.ReadChannel0(path, AudioLoadPolicy.IsUnencryptedBypassHeld()); }
            catch { return; }

            // Columns are 0.1 s each, and the end is exclusive of the next column. For example,
            // columns 20 to 29 give 2.0 s to 3.0 s.
            var startT = firstCol / 10.0;
            var endT = (lastCol + 1) / 10.0;

            // Analysis runs once before playback. The tick compares beat times with the time since
            // the range start, and it indexes the EQ levels by column offset from firstCol.
            if (_flashEffect == "SoundStrobe")
                _flashSoundStrobeBeats = FlashAnalyzer.DetectBeatsInRange(wave, rate, startT, endT, _flashSensitivity);
            else
                _flashEqPreviewLevels = FlashAnalyzer.AnalyzeEqLevels(wave, rate, startT, endT, _flashSensitivity);

            // A playing main player is toggled off so the two players do not overlap.
            if (_audioPlayer is { IsPlaying: true }) TogglePlayback(false);

            try
            {
                _flashAudioPlayer = new AudioPlayer(path) { Position = TimeSpan.FromSeconds(startT) };
                _flashAudioPlayer.Play();
            }
            catch { _flashAudioPlayer?.Dispose(); _flashAudioPlayer = null; return; }

            // The range is kept so the tick still follows the range that was played, even if the
            // grid selection changes meanwhile.
            _flashPreviewRangeFirstCol = firstCol;
            _flashPreviewRangeLastCol = lastCol;
            FlashPlayAudioButtonText.Text = "Stop";
            foreach (var button in FlashModuleButtons) button.ClearValue(Control.BackgroundProperty);

            // The 50 ms timer is created once, and its handler is attached once.
            if (_flashAudioPreviewTimer == null)
            {
                _flashAudioPreviewTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(50) };
                _flashAudioPreviewTimer.Tick += TickFlashAudioPreview;
            }
            _flashAudioPreviewTimer.Start();
        }

        private void TickFlashAudioPreview(object? sender, EventArgs e)
        {
            var player = _flashAudioPlayer;
            if (player == null) { StopFlashAudioPreview(); return; }

            var currentSeconds = player.Position.TotalSeconds;
            var startT = _flashPreviewRangeFirstCol / 10.0;
            var endT = (_flashPreviewRangeLastCol + 1) / 10.0;
            // The preview ends when the player is gone, has stopped by itself, or reaches the end
            // of the range.
            if (!player.IsPlaying || currentSeconds >= endT)
            {
                StopFlashAudioPreview();
                return;
            }

            if (_flashEffect == "SoundStrobe")
            {
                var buttonsPicked = FlashModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.Button).ToList();
                var relative = currentSeconds - startT;
                // A beat lights the modules for 0.15 s. For example, with a beat at 1.2 s, a
                // relative time of 1.3 s is lit and 1.36 s is not.
                var flashActive = _flashSoundStrobeBeats?.Any(t => relative >= t && relative < t + 0.15) == true;
                foreach (var button in buttonsPicked)
                {
                    if (flashActive && _flashColorHex != null) button.Background = ToBrush(_flashColorHex);
                    else button.ClearValue(Control.BackgroundProperty);
                }
            }
            else
            {
                if (_flashEqPreviewLevels == null) return;
                // The current column minus the first column gives the level index. For example, at
                // 2.57 s with firstCol 20, the index is 25 − 20 = 5. An index outside the range
                // leaves the buttons unchanged for that tick.
                var timeIndex = (int)(currentSeconds * 10.0) - _flashPreviewRangeFirstCol;
                if (timeIndex < 0 || timeIndex >= _flashEqPreviewLevels.Count) return;

                // All module buttons are used, checked or not. "Right" reverses their order so the
                // bar fills from the other end.
                var pickedButtons = FlashModulePickers.Select(m => m.Button)
                    .ToList();
                if (_flashDirection == "Right") pickedButtons.Reverse();
                var positionColors = FlashAnalyzer.GetPositionColors(pickedButtons.Count);

                var level = _flashEqPreviewLevels[timeIndex];
                var solid = _flashEqStyle == "Solid";
                // Solid rounds the level to whole lit buttons. Fade floors it and blends the next
                // button from black by the fraction, but only above 0.05. For example, 0.5 × 7
                // buttons gives raw 3.5: Solid lights 4 buttons, while Fade lights 3 and mixes the
                // 4th at 50%.
                var raw = level * pickedButtons.Count;
                var threshold = solid ? (int)Math.Round(raw) : (int)Math.Floor(raw);
                var remainder = solid ? 0.0 : (raw - threshold);

                for (var i = 0; i < pickedButtons.Count; i++)
                {
                    if (i < threshold) pickedButtons[i].Background = ToBrush(positionColors[i]);
                    else if (!solid && i == threshold && remainder > 0.05) pickedButtons[i].Background = ToBrush(ColorMath.Lerp("#000000", positionColors[i], remainder));
                    else pickedButtons[i].ClearValue(Control.BackgroundProperty);
                }
            }
        }

        /// <summary>
        /// This also works when no preview is running, because the null-conditional calls skip a
        /// missing timer or player. It resets the button text and drops the analysis results.
        /// </summary>
        private void StopFlashAudioPreview()
        {
            _flashAudioPreviewTimer?.Stop();
            _flashAudioPlayer?.Dispose();
            _flashAudioPlayer = null;
            _flashEqPreviewLevels = null;
            _flashSoundStrobeBeats = null;
            if (FlashPlayAudioButtonText != null) FlashPlayAudioButtonText.Text = "Play Audio";
            foreach (var button in FlashModuleButtons) button.ClearValue(Control.BackgroundProperty);
        }

        private void AddFlashButton_Click(object sender, RoutedEventArgs e)
        {
            // With no show open, the show dialog is opened instead of adding anything.
            if (_show == null) { OpenShowDialog(); return; }
            if (BlockIfReadOnly()) return;

            var modules = FlashModulePickers.Where(m => m.Button.IsChecked == true).Select(m => m.ModuleId).ToList();

            // Only the fields that the chosen mode uses are filled, and the rest stay null.
            // FlashModules holds one flag per picker in picker order, while the modules list
            // passes only the checked ids.
            var config = new LightingEffectsConfig
            {
                Description = "Flash",
                FxRow = _activeFxRowLabel,
                FlashModules = FlashModulePickers.Select(m => m.Button.IsChecked == true).ToArray(),
                FlashEffect = _flashEffect,
                FlashDirection = _flashEffect == "EQ" ? _flashDirection : null,
                FlashColor = _flashEffect == "EQ" || _flashEffect == "Fire" ? null : _flashColorHex,
                FlashSpeedSeconds = (_flashEffect == "Strobe" || _flashEffect == "QuickRamp" || _flashEffect == "Pulsate" || _flashEffect == "Fire") ? _flashSpeedSeconds : null,
                FlashSensitivity = _flashEffect == "SoundStrobe" || _flashEffect == "EQ" ? _flashSensitivity : null,
                FlashEqStyle = _flashEffect == "EQ" ? _flashEqStyle : null,
            };

            _grid.ApplyFlashPattern(config, modules);
        }

        private void FlashEffectButton_Click(object sender, RoutedEventArgs e)
        {
            var currentRange = _grid.GetLightingEffectsSelectionRange();
            if (FlashEffectButton.IsChecked == true)
            {
                // When the button is checked, it takes the selection's row label, or keeps the
                // previous one if there is none. Defaults are reset only for a new range that is
                // blank, so going back to the same range or to a range with effects keeps the
                // current settings.
                _activeFxRowLabel = _grid.GetLightingEffectsSelectionRowLabel() ?? _activeFxRowLabel;
                UpdateModuleButtonVisibilityForActiveFxRow();
                if (currentRange != _lastFlashConfiguredRange && IsLightingEffectsRangeBlank(currentRange))
                    ResetFlashDefaults();
            }
            // The range is recorded whether the button is checked or unchecked.
            _lastFlashConfiguredRange = currentRange;
            ActivateEffectPanel(FlashEffectButton);
        }

        /// <summary>
        /// Speed 0 stops timed previews and disables Add for the speed modes until a speed is
        /// chosen. Sensitivity goes back to 6 and the EQ style to Fade.
        /// </summary>
        private void ResetFlashDefaults()
        {
            foreach (var button in FlashModuleButtons) button.IsChecked = false;
            _flashColorHex = null;
            _armedFlashColor = false;
            RefreshFlashColorChip();
            _flashEffect = "Strobe";
            _flashDirection = "Left";
            FlashEffectCombo.SelectedIndex = 1;
            UpdateFlashSubControlVisibility();
            StopFlashAudioPreview();
            _flashSpeedSeconds = 0;
            FlashSpeedSlider.Value = 0;
            FlashSpeedText.Text = "0s";
            _flashSensitivity = 6;
            FlashSensitivitySlider.Value = 6;
            FlashSensitivityText.Text = "6";
            _flashEqStyle = "Fade";
            FlashEqStyleCombo.SelectedIndex = 0;
        }

        /// <summary>
        /// The property returns a new array of the seven preview borders on each access.
        /// </summary>
        private Border[] GroupsPreviewModules =>
        [
            GroupsPreviewModule1, GroupsPreviewModule2, GroupsPreviewModule3,
            GroupsPreviewModule4, GroupsPreviewModule5, GroupsPreviewModule6,
            GroupsPreviewModule7,
        ];

        /// <summary>
        /// This follows the same row-label and blank-range reset rules as FlashEffectButton_Click,
        /// but for the Groups settings.
        /// </summary>
        private void GroupsEffectButton_Click(object sender, RoutedEventArgs e)
        {
            var currentRange = _grid.GetLightingEffectsSelectionRange();
            if (GroupsEffectButton.IsChecked == true)
            {
                _activeFxRowLabel = _grid.GetLightingEffectsSelectionRowLabel() ?? _activeFxRowLabel;
                UpdateModuleButtonVisibilityForActiveFxRow();
                if (currentRange != _lastGroupsConfiguredRange && IsLightingEffectsRangeBlank(currentRange))
                    ResetGroupsDefaults();
            }
            _lastGroupsConfiguredRange = currentRange;
            ActivateEffectPanel(GroupsEffectButton);
        }

        private void ResetGroupsDefaults()
        {
            // Every slot is cleared, and so is the armed slot, before the chips and preview are
            // redrawn.
            _groupsColorAHex = null;
            _groupsColorBHex = null;
            _groupsColorLeftHex = null;
            _groupsColorRightHex = null;
            _groupsColorAllHex = null;
            _armedGroupsSlot = null;
            RefreshGroupsVisuals();
        }

        // Mutual exclusion: picking a parent slot locks its children (and vice versa)
        // until the parent slot is cleared. Clicking an already-set slot clears it.
        private bool IsGroupsSlotLocked(string slot)
        {
            // A or B is locked by All or by either side slot. Left or Right is locked by All or by
            // A or B. All is locked by any of the other four. An unknown key is never locked. For
            // example, once Left is set, A, B and All are locked while Right stays free.
            var parentSet = _groupsColorAllHex != null;
            var childrenSet = _groupsColorAHex != null || _groupsColorBHex != null;
            var sideSet = _groupsColorLeftHex != null || _groupsColorRightHex != null;
            return slot switch
            {
                "a" or "b" => parentSet || sideSet,
                "left" or "right" => parentSet || childrenSet,
                "all" => childrenSet || sideSet,
                _ => false,
            };
        }

        /// <summary>
        /// Each chip passes its slot key, and these keys match those checked in IsGroupsSlotLocked.
        /// </summary>
        private void GroupsAChip_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ArmOrClearGroupsSlot("a");
        private void GroupsBChip_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ArmOrClearGroupsSlot("b");
        private void GroupsLeftChip_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ArmOrClearGroupsSlot("left");
        private void GroupsRightChip_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ArmOrClearGroupsSlot("right");
        private void GroupsAllChip_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => ArmOrClearGroupsSlot("all");

        private void ArmOrClearGroupsSlot(string slot)
        {
            // A click on a locked slot changes nothing, not even the armed state.
            if (IsGroupsSlotLocked(slot)) return;

            if (GetGroupsSlotHex(slot) != null)
            {
                SetGroupsSlotHex(slot, null);
                _armedGroupsSlot = null;
                RefreshGroupsVisuals();
                return;
            }

            // Arming a different slot moves the arm there, and clicking the armed slot again
            // disarms it.
            _armedGroupsSlot = _armedGroupsSlot == slot ? null : slot;
            RefreshGroupsVisuals();
        }

        // Assigns a color to exactly the targeted slot, unless that slot is locked.
        private void AssignGroupsSlot(string slot, string hex)
        {
            // Disarming happens even when the target is locked, and the visuals are refreshed in
            // both cases.
            _armedGroupsSlot = null;
            if (IsGroupsSlotLocked(slot)) { RefreshGroupsVisuals(); return; }

            SetGroupsSlotHex(slot, hex);
            RefreshGroupsVisuals();
        }

        /// <summary>
        /// Each drop handler passes its chip's slot key on to DropGroupsSlot.
        /// </summary>
        private void GroupsAChip_Drop(object sender, DragEventArgs e) => DropGroupsSlot("a", e);
        private void GroupsBChip_Drop(object sender, DragEventArgs e) => DropGroupsSlot("b", e);
        private void GroupsLeftChip_Drop(object sender, DragEventArgs e) => DropGroupsSlot("left", e);
        private void GroupsRightChip_Drop(object sender, DragEventArgs e) => DropGroupsSlot("right", e);
        private void GroupsAllChip_Drop(object sender, DragEventArgs e) => DropGroupsSlot("all", e);
    }
}
