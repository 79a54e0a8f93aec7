/*
 * Handles three areas of the main window: the Groups colour slots, the chase sequence editor, and
 * the switch between local and server song lists. Groups colours live in five hex fields (a, b,
 * left, right, all), which drag-and-drop and edit-opening set, and RefreshGroupsVisuals redraws
 * from them. Chase state (_chaseSteps, _chaseStepSeconds, _chaseAssisted, _chaseAssistBuilt) is
 * changed by the handlers, and ApplyChaseMode then re-derives which panels show. The music tabs
 * follow the same pattern: click handlers set _musicSourceIsServer or _expandedServerSection and
 * then call ApplyMusicSourceTab or ApplyServerAccordionExpansion to make the panels match.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZALNOLIN.App.Dialogs;
using ZALNOLIN.App.Rendering;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Shared.Controls;
using Microsoft.Win32;
using Vortice.Mathematics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Velopack;

namespace ZALNOLIN.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// A drop on a locked slot, or a drop with no string payload, does nothing. Otherwise the
        /// dropped text is stored as the slot's hex unchanged, any armed slot is disarmed, and
        /// chips and preview are redrawn.
        /// </summary>
        private void DropGroupsSlot(string slot, DragEventArgs e)
        {
            if (IsGroupsSlotLocked(slot)) return;
            if (e.Data.GetData(DataFormats.StringFormat) is not string hex) return;
            SetGroupsSlotHex(slot, hex);
            _armedGroupsSlot = null;
            RefreshGroupsVisuals();
        }

        /// <summary>
        /// An unknown slot name returns null, the same value an empty slot gives. The slot names
        /// must stay in step with SetGroupsSlotHex and the chips' slot strings.
        /// </summary>
        private string? GetGroupsSlotHex(string slot) => slot switch
        {
            "a" => _groupsColorAHex,
            "b" => _groupsColorBHex,
            "left" => _groupsColorLeftHex,
            "right" => _groupsColorRightHex,
            "all" => _groupsColorAllHex,
            _ => null,
        };

        /// <summary>
        /// An unknown slot name is ignored without error, so a typo in a slot string leaves every
        /// colour unchanged.
        /// </summary>
        private void SetGroupsSlotHex(string slot, string hex)
        {
            switch (slot)
            {
                case "a": _groupsColorAHex = hex; break;
                case "b": _groupsColorBHex = hex; break;
                case "left": _groupsColorLeftHex = hex; break;
                case "right": _groupsColorRightHex = hex; break;
                case "all": _groupsColorAllHex = hex; break;
            }
        }

        /// <summary>
        /// Redraws all five chips, then previews the colours each target module would get. It does
        /// this by resolving an unsaved draft config against the active row's target labels. It
        /// also decides whether the Add button can be used.
        /// </summary>
        private void RefreshGroupsVisuals()
        {
            // These three flags only feed the Add button condition at the end of this method. Any
            // single filled slot is enough.
            var anyAllFilled = _groupsColorAllHex is not null;
            var anyHalfAFilled = _groupsColorAHex is not null || _groupsColorBHex is not null;
            var anyHalfLRFilled = _groupsColorLeftHex is not null || _groupsColorRightHex is not null;

            ApplyChipVisual(GroupsAChip, _groupsColorAHex, "a", IsGroupsSlotLocked("a"));
            ApplyChipVisual(GroupsBChip, _groupsColorBHex, "b", IsGroupsSlotLocked("b"));
            ApplyChipVisual(GroupsLeftChip, _groupsColorLeftHex, "left", IsGroupsSlotLocked("left"));
            ApplyChipVisual(GroupsRightChip, _groupsColorRightHex, "right", IsGroupsSlotLocked("right"));
            ApplyChipVisual(GroupsAllChip, _groupsColorAllHex, "all", IsGroupsSlotLocked("all"));

            // Only the modules the active row controls get a preview color.
            var targetLabels = LightingEffectsEditing.GetAllTargetModuleLabels(_activeFxRowLabel);
            // The draft exists only to feed ResolveGroupsColors and is never stored. Only the
            // colour slots matter here, so description and row are left unset.
            var draft = new LightingEffectsConfig
            {
                GroupsColorA = _groupsColorAHex,
                GroupsColorB = _groupsColorBHex,
                GroupsColorLeft = _groupsColorLeftHex,
                GroupsColorRight = _groupsColorRightHex,
                GroupsColorAll = _groupsColorAllHex,
            };
            var resolved = TimelineGridControl.ResolveGroupsColors(targetLabels, draft);

            var modules = GroupsPreviewModules;
            for (var i = 0; i < modules.Length; i++)
            {
                // Preview modules are paired with target labels by index. With 3 labels and 5
                // preview modules, modules 3 and 4 get the dark fallback, as does any label with
                // no resolved colour.
                var hex = i < targetLabels.Count ? resolved.GetValueOrDefault(targetLabels[i]) : null;
                modules[i].Background = hex is not null ? ToBrush(hex) : ToBrush("#FF1F1F1F");
            }

            // Add needs three things: the Groups panel is visible, at least one slot is filled,
            // and the grid has a lighting-effects selection.
            var range = _grid.GetLightingEffectsSelectionRange();
            AddGroupsButton.IsEnabled = GroupsOptionsPanel.Visibility == Visibility.Visible
                                        && (anyAllFilled || anyHalfAFilled || anyHalfLRFilled)
                                        && range is not null;
        }

        /// <summary>
        /// With no show open, only the show dialog opens and nothing is applied. The user has to
        /// press Add again afterwards.
        /// </summary>
        private void AddGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_show is null)
            {
                OpenShowDialog();
                return;
            }

            // The config takes a snapshot of the current slots and the active row. Null slots are
            // passed as null, so the grid receives exactly what the chips show.
            var config = new LightingEffectsConfig
            {
                Description = "Groups",
                FxRow = _activeFxRowLabel,
                GroupsColorA = _groupsColorAHex,
                GroupsColorB = _groupsColorBHex,
                GroupsColorLeft = _groupsColorLeftHex,
                GroupsColorRight = _groupsColorRightHex,
                GroupsColorAll = _groupsColorAllHex,
            };
            _grid.ApplyGroupsPattern(config);
        }

        /// <summary>
        /// The active row is set first so that module-button visibility and the range selection
        /// both use the edited cell's lane. A config with no FxRow falls back to "Lighting
        /// Effects".
        /// </summary>
        private void OpenGroupsPanelForEdit(int start, int end, LightingEffectsConfig existing)
        {
            // Opened from a cell in one lane, the edit is scoped to that
            // lane's own modules.
            _activeFxRowLabel = existing.FxRow ?? "Lighting Effects";
            UpdateModuleButtonVisibilityForActiveFxRow();
            _grid.SelectLightingEffectsRange(_activeFxRowLabel, start, end);
            // Every slot is overwritten, nulls included, so colours left over from a previous edit
            // are cleared.
            _groupsColorAHex = existing.GroupsColorA;
            _groupsColorBHex = existing.GroupsColorB;
            _groupsColorLeftHex = existing.GroupsColorLeft;
            _groupsColorRightHex = existing.GroupsColorRight;
            _groupsColorAllHex = existing.GroupsColorAll;
            _armedGroupsSlot = null;
            // Records the range being edited before the panel is activated.
            _lastGroupsConfiguredRange = (start, end);
            GroupsEffectButton.IsChecked = true;
            ActivateEffectPanel(GroupsEffectButton);
        }

        /// <summary>
        /// Changes only the highlighted chip. The new count is read at the next assisted build.
        /// </summary>
        private void ChaseAtOnce1Button_Click(object sender, RoutedEventArgs e)
        {
            _chaseAssistAtOnce = 1;
            UpdateChaseModeButtons();
        }

        private void ChaseAtOnce2Button_Click(object sender, RoutedEventArgs e)
        {
            _chaseAssistAtOnce = 2;
            UpdateChaseModeButtons();
        }

        private void ChaseManualButton_Click(object sender, RoutedEventArgs e)
        {
            _chaseAssisted = false;
            ApplyChaseMode();
        }

        /// <summary>
        /// Entering assisted mode also recomputes the step limit, because the selection may have
        /// changed while in manual mode.
        /// </summary>
        private void ChaseAssistedButton_Click(object sender, RoutedEventArgs e)
        {
            _chaseAssisted = true;
            ApplyChaseMode();
            UpdateChaseAssistLimits();
        }

        /// <summary>
        /// Re-derives the whole chase panel layout from _chaseAssisted and _chaseAssistBuilt.
        /// Assisted mode hides the speed grid because the build sets the speed. The step list shows
        /// in manual mode, or in assisted mode once a build exists.
        /// </summary>
        private void ApplyChaseMode()
        {
            if (!IsLoaded && ChaseManualButton is null) return;
            // The fixture chips are built lazily the first time, once only.
            if (!_chaseAssistChipsBuilt) BuildChaseAssistChips();
            UpdateChaseModeButtons();
            ChaseAssistedPanel.Visibility = _chaseAssisted ? Visibility.Visible : Visibility.Collapsed;
            ChaseSpeedGrid.Visibility = _chaseAssisted ? Visibility.Collapsed : Visibility.Visible;
            var showSteps = !_chaseAssisted || _chaseAssistBuilt;
            ChaseStepsPanel.Visibility = showSteps ? Visibility.Visible : Visibility.Collapsed;
            ChaseBuildHeading.Visibility = showSteps ? Visibility.Visible : Visibility.Collapsed;
            ChaseBuildHeading.Text = _chaseAssisted ? "Built Sequence" : "Build Sequence";
            // Before any assisted build there are no generated steps. Adding and previewing are
            // turned off instead of showing the manual steps.
            if (_chaseAssisted && !_chaseAssistBuilt)
            {
                AddChaseSequenceButton.Visibility = Visibility.Collapsed;
                ChasePreviewButton.IsEnabled = false;
            }
            else RefreshChaseStepRows();
        }

        private void UpdateChaseModeButtons()
        {
            // Returns when the named controls are not created yet, so handlers fired during XAML
            // load do nothing.
            if (ChaseManualButton is null) return;
            ChaseManualButton.Background = _chaseAssisted ? Brushes.Transparent : ChaseChipOn;
            ChaseAssistedButton.Background = _chaseAssisted ? ChaseChipOn : Brushes.Transparent;
            ChaseAtOnce1Button.Background = _chaseAssistAtOnce == 1 ? ChaseChipOn : Brushes.Transparent;
            ChaseAtOnce2Button.Background = _chaseAssistAtOnce == 2 ? ChaseChipOn : Brushes.Transparent;
        }

        /// <summary>
        /// The flag is set before the loop so that a second call never adds a duplicate chip set.
        /// </summary>
        private void BuildChaseAssistChips()
        {
            _chaseAssistChipsBuilt = true;
            foreach (var (label, fixture) in ChaseAssistFixtureChoices)
            {
                var chip = new Button
                {
                    Style = (Style)FindResource("BorderedIconButtonStyle"),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 6, 6),
                    Tag = fixture,
                    Content = new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 11 },
                };
                chip.Click += (_, _) =>
                {
                    // Toggles membership: Add returns false when the fixture is already picked,
                    // and then it is removed. The picked set keeps its contents across mode
                    // switches.
                    if (!_chaseAssistPicked.Add(fixture)) _chaseAssistPicked.Remove(fixture);
                    chip.Background = _chaseAssistPicked.Contains(fixture) ? ChaseChipOn : Brushes.Transparent;
                };
                ChaseAssistFixtures.Children.Add(chip);
            }
        }

        /// <summary>
        /// Caps the assisted step slider at what the selected chase range can hold. The range is
        /// inclusive, so start 10 and end 29 gives a length of 20. No selection counts as length 0.
        /// </summary>
        private void UpdateChaseAssistLimits()
        {
            if (!_chaseAssisted || ChaseAssistStepsSlider is null) return;
            var selectionLength = _grid.GetChaseSelectionRange() is { } range ? range.LastCol - range.FirstCol + 1 : 0;
            var max = AssistedChase.MaxSteps(selectionLength);
            var fits = max >= 3;
            // The maximum is kept at 3 or more so the slider always has a valid range. When only 3
            // fits, the slider is locked because 3 is its only value.
            ChaseAssistStepsSlider.Maximum = Math.Max(3, max);
            ChaseAssistStepsSlider.IsEnabled = fits && max > 3;
            ChaseAssistBuildButton.IsEnabled = fits;
            ChaseAssistLimitText.Text = fits
                ? $"Water changes before the chase loops (up to {max} for this selection)."
                : "Select at least 1.5 seconds: each step takes half a second at the least.";
            // Pulls the current value down when the new maximum is smaller, and keeps the label on
            // the whole-number value.
            if (ChaseAssistStepsSlider.Value > ChaseAssistStepsSlider.Maximum) ChaseAssistStepsSlider.Value = ChaseAssistStepsSlider.Maximum;
            ChaseAssistStepsText.Text = ((int)ChaseAssistStepsSlider.Value).ToString();
        }

        private void ChaseAssistStepsSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider can raise ValueChanged during XAML load, before the text block exists.
            if (ChaseAssistStepsText is null) return;
            ChaseAssistStepsText.Text = ((int)e.NewValue).ToString();
        }

        /// <summary>
        /// Builds an assisted chase from the music analysis of the selected range. It returns
        /// silently when there is no show, no audio path, no selection, or the show is read-only.
        /// Missing fixtures or missing audio get a status message.
        /// </summary>
        private async void ChaseAssistBuildButton_Click(object sender, RoutedEventArgs e)
        {
            if (_show is null || CurrentAudioPath is not { } path) return;
            if (_grid.GetChaseSelectionRange() is not (int start, int end)) return;
            var range = (start, end);
            if (BlockIfReadOnly()) return;
            if (_chaseAssistPicked.Count == 0)
            {
                ChaseAssistStatus.Text = "Pick at least one fixture.";
                return;
            }
            if (!File.Exists(path))
            {
                ChaseAssistStatus.Text = "The song's audio wasn't found, so the music can't be listened to.";
                return;
            }
            // The show is captured before the await so the analysis uses the show that was open
            // when Build was pressed.
            var showToBuild = _show;
            ChaseAssistBuildButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // The analysis is cut down to the selected columns before the step timing is
                // chosen.
                var analysis = (await GetIdeaAnalysisAsync(showToBuild, path)).Slice(range.start, range.end);
                var steps = (int)ChaseAssistStepsSlider.Value;
                // Fixtures are taken in ChaseAssistFixtureChoices order, not in the order they
                // were clicked.
                var fixtures = ChaseAssistFixtureChoices.Where(c => _chaseAssistPicked.Contains(c.Item2)).Select(c => c.Item2).ToList();
                var stepSeconds = AssistedChase.StepSecondsFor(analysis);
                // Column counts are divided by 10 to get seconds. A slow step that no longer fits
                // drops to 0.5 s. Example: 20 columns is 2.0 s, and 4 steps at 1.0 s is 4.0 s,
                // which is more than 2.0 s, so 0.5 s is used.
                if (stepSeconds > 0.75 && steps * stepSeconds > (range.end - range.start + 1) / 10.0)
                    stepSeconds = 0.5;
                // A new random seed on each call is why Build Again can give a different chase.
                var chase = AssistedChase.Build(analysis, fixtures, steps, Random.Shared.Next(1, 1000000), stepSeconds, _chaseAssistAtOnce);
                _chaseSteps.Clear();
                // The steps are cloned, so later edits in the step rows change the editor's list,
                // not the built chase object.
                _chaseSteps.AddRange(chase.Steps.Select(s => s.Clone()));
                _chaseStepSeconds = chase.StepSeconds;
                // Setting the speed slider raises its ValueChanged handler as well, which
                // refreshes the preview once the window is loaded.
                ChaseSpeedSlider.Value = _chaseStepSeconds;
                ChaseSpeedText.Text = $"{_chaseStepSeconds:0.0}s";
                _chaseAssistBuilt = true;
                ApplyChaseMode();
                ChaseAssistBuildText.Text = "Build Again";
                // Steps marked WithPrevious play together with the step before them, so they are
                // not counted as separate changes.
                var changes = chase.Steps.Count(s => !s.WithPrevious);
                ChaseAssistStatus.Text = $"{changes} steps, a change every {(chase.StepSeconds < 0.75 ? "half a second" : "second")} ({(chase.StepSeconds < 0.75 ? "fast" : "slow")} music). Preview it, or Build Again for a different one.";
            }
            catch (Exception ex)
            {
                // Any failure in the analysis or the build is shown in the status text. The
                // finally block still restores the cursor and the button.
                ChaseAssistStatus.Text = "Couldn't build the chase: " + ex.Message;
            }
            finally
            {
                Mouse.OverrideCursor = null;
                ChaseAssistBuildButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Applies the local or server tab. Recent songs (the Start screen's Recent page) show when
        /// the list has entries. The key prompt shows on the server tab without a saved key, unless
        /// the start view is built and showing tutorial or sandbox songs.
        /// </summary>
        private void ApplyMusicSourceTab()
        {
            LocalTabButton.Background = _musicSourceIsServer ? MusicSourceTabInactiveBrush : MusicSourceTabActiveBrush;
            ServerTabButton.Background = _musicSourceIsServer ? MusicSourceTabActiveBrush : MusicSourceTabInactiveBrush;
            var hasKey = !string.IsNullOrWhiteSpace(_appSettings.SongLibraryApiKey);
            RecentSongsHost.Visibility = RecentSongsListPanel.Children.Count > 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            MusicLibraryHost.Visibility = _musicSourceIsServer ? Visibility.Collapsed : Visibility.Visible;
            ApiKeyPromptHost.Visibility = _musicSourceIsServer
                                          && !hasKey
                                          && !(_startBuilt && (_startView == StartView.TutorialSongs || _startView == StartView.SandboxSongs))
                ? Visibility.Visible : Visibility.Collapsed;
            // Every server section needs a non-blank key. Needs Review, Archive and Testing Videos
            // also need their own access flag.
            MyMusicHost.Visibility = _musicSourceIsServer && hasKey ? Visibility.Visible : Visibility.Collapsed;
            CatalogHost.Visibility = _musicSourceIsServer && hasKey ? Visibility.Visible : Visibility.Collapsed;
            SharedSongsHost.Visibility = _musicSourceIsServer && hasKey ? Visibility.Visible : Visibility.Collapsed;
            NeedsReviewHost.Visibility = _musicSourceIsServer && hasKey && _needsReviewAccessGranted ? Visibility.Visible : Visibility.Collapsed;
            ArchiveHost.Visibility = _musicSourceIsServer && hasKey && _archiveAccessGranted ? Visibility.Visible : Visibility.Collapsed;
            TestingVideosHost.Visibility = _musicSourceIsServer && hasKey && _testingVideosAccessGranted ? Visibility.Visible : Visibility.Collapsed;
            ApplyServerAccordionExpansion();
            ApplyStartServerFilter();
        }

        /// <summary>
        /// Opens the one section that matches _expandedServerSection and collapses the others.
        /// Header and border brushes follow the same choice. If that section's host is hidden, no
        /// open section is visible.
        /// </summary>
        private void ApplyServerAccordionExpansion()
        {
            MyMusicBodyPanel.Visibility = _expandedServerSection == ServerAccordionSection.MyMusic
                ? Visibility.Visible : Visibility.Collapsed;
            CatalogBodyPanel.Visibility = _expandedServerSection == ServerAccordionSection.Catalog
                ? Visibility.Visible : Visibility.Collapsed;
            SharedSongsBodyPanel.Visibility = _expandedServerSection == ServerAccordionSection.SharedSongs
                ? Visibility.Visible : Visibility.Collapsed;
            NeedsReviewBodyPanel.Visibility = _expandedServerSection == ServerAccordionSection.NeedsReview
                ? Visibility.Visible : Visibility.Collapsed;
            ArchiveBodyPanel.Visibility = _expandedServerSection == ServerAccordionSection.Archive
                ? Visibility.Visible : Visibility.Collapsed;
            TestingVideosBodyPanel.Visibility = _expandedServerSection == ServerAccordionSection.TestingVideos
                ? Visibility.Visible : Visibility.Collapsed;
            MyMusicHeaderBorder.Background = _expandedServerSection == ServerAccordionSection.MyMusic
                ? ServerAccordionHeaderActiveBrush : ServerAccordionHeaderInactiveBrush;
            CatalogHeaderBorder.Background = _expandedServerSection == ServerAccordionSection.Catalog
                ? ServerAccordionHeaderActiveBrush : ServerAccordionHeaderInactiveBrush;
            SharedSongsHeaderBorder.Background = _expandedServerSection == ServerAccordionSection.SharedSongs
                ? ServerAccordionHeaderActiveBrush : ServerAccordionHeaderInactiveBrush;
            NeedsReviewHeaderBorder.Background = _expandedServerSection == ServerAccordionSection.NeedsReview
                ? ServerAccordionHeaderActiveBrush : ServerAccordionHeaderInactiveBrush;
            ArchiveHeaderBorder.Background = _expandedServerSection == ServerAccordionSection.Archive
                ? ServerAccordionHeaderActiveBrush : ServerAccordionHeaderInactiveBrush;
            TestingVideosHeaderBorder.Background = _expandedServerSection == ServerAccordionSection.TestingVideos
                ? ServerAccordionHeaderActiveBrush : ServerAccordionHeaderInactiveBrush;
            MyMusicHost.BorderBrush = _expandedServerSection == ServerAccordionSection.MyMusic
                ? ServerAccordionBorderActiveBrush : ServerAccordionBorderInactiveBrush;
            CatalogHost.BorderBrush = _expandedServerSection == ServerAccordionSection.Catalog
                ? ServerAccordionBorderActiveBrush : ServerAccordionBorderInactiveBrush;
            SharedSongsHost.BorderBrush = _expandedServerSection == ServerAccordionSection.SharedSongs
                ? ServerAccordionBorderActiveBrush : ServerAccordionBorderInactiveBrush;
            NeedsReviewHost.BorderBrush = _expandedServerSection == ServerAccordionSection.NeedsReview
                ? ServerAccordionBorderActiveBrush : ServerAccordionBorderInactiveBrush;
            ArchiveHost.BorderBrush = _expandedServerSection == ServerAccordionSection.Archive
                ? ServerAccordionBorderActiveBrush : ServerAccordionBorderInactiveBrush;
            TestingVideosHost.BorderBrush = _expandedServerSection == ServerAccordionSection.TestingVideos
                ? ServerAccordionBorderActiveBrush : ServerAccordionBorderInactiveBrush;
        }

        /// <summary>
        /// Clicking a header always opens that section. Clicking the section that is already open
        /// leaves it open and does not close it.
        /// </summary>
        private void MyMusicHeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _expandedServerSection = ServerAccordionSection.MyMusic;
            ApplyServerAccordionExpansion();
        }

        private void CatalogHeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _expandedServerSection = ServerAccordionSection.Catalog;
            ApplyServerAccordionExpansion();
        }

        private void SharedSongsHeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _expandedServerSection = ServerAccordionSection.SharedSongs;
            ApplyServerAccordionExpansion();
        }

        private void NeedsReviewHeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _expandedServerSection = ServerAccordionSection.NeedsReview;
            ApplyServerAccordionExpansion();
        }

        private void ArchiveHeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _expandedServerSection = ServerAccordionSection.Archive;
            ApplyServerAccordionExpansion();
        }

        private void TestingVideosHeaderBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _expandedServerSection = ServerAccordionSection.TestingVideos;
            ApplyServerAccordionExpansion();
        }

        private void LocalTabButton_Click(object sender, RoutedEventArgs e)
        {
            _musicSourceIsServer = false;
            ApplyMusicSourceTab();
        }

        private void ServerTabButton_Click(object sender, RoutedEventArgs e)
        {
            _musicSourceIsServer = true;
            // Each switch to the server tab opens My Music again, whatever section was open
            // before.
            _expandedServerSection = ServerAccordionSection.MyMusic;
            ApplyMusicSourceTab();
            RefreshServerCardsIfKeyConfigured();
        }

        /// <summary>
        /// Without a non-blank key nothing is fetched. The six list refreshes are started without
        /// being awaited, so they run side by side and this method returns at once.
        /// </summary>
        private void RefreshServerCardsIfKeyConfigured()
        {
            if (string.IsNullOrWhiteSpace(_appSettings.SongLibraryApiKey)) return;
            RefreshMyMusicListAsync();
            RefreshCatalogListAsync();
            RefreshSharedSongsListAsync();
            RefreshNeedsReviewListAsync();
            RefreshArchiveListAsync();
            RefreshTestingVideosListAsync();
        }

        /// <summary>
        /// The key is trimmed, and a blank entry does nothing. It is saved only when
        /// ConfirmFountainDirectorKeyAsync returns true. Only after saving are the prompt cleared
        /// and the key-dependent panels and lists refreshed.
        /// </summary>
        private async void SaveApiKeyButton_Click(object sender, RoutedEventArgs e)
        {
            var key = ApiKeyPromptTextBox.Text.Trim();
            if (key.Length == 0) return;
            if (!await ConfirmFountainDirectorKeyAsync(key)) return;
            _appSettings.SongLibraryApiKey = key;
            _appSettings.Save();
            ApiKeyPromptTextBox.Clear();
            ApplyMusicSourceTab();
            RefreshServerCardsIfKeyConfigured();
            RefreshAdvancedSweepsGrid();
            RefreshShowStatisticsAccessAsync();
            RefreshUserNameAsync();
        }

        private void RegisterApiKeyButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new RegistrationDialog(_appSettings, false) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            // The dialog is modal, so the outcome is known when ShowDialog returns. Cancelling
            // without sending a request does nothing.
            var registered = dialog.ShowDialog() == true;
            // A request was submitted but isn't approved yet: send the user
            // straight to the training videos.
            if (dialog.RequestSent && !registered)
            {
                ShowStartView(StartView.TrainingVideos);
                return;
            }
            if (!registered) return;
            // On success the same refreshes run as after saving a key, the user name included.
            ApplyMusicSourceTab();
            RefreshServerCardsIfKeyConfigured();
            RefreshAdvancedSweepsGrid();
            RefreshShowStatisticsAccessAsync();
            RefreshUserNameAsync();
        }

        /// <summary>
        /// Resets the chase editor to one default step: Add on the first chase target at level 0,
        /// at 1.0 s per step. The built flag is cleared first so ApplyChaseMode treats assisted
        /// mode as not built.
        /// </summary>
        private void ResetChaseDefaults()
        {
            _chaseAssistBuilt = false;
            ApplyChaseMode();
            _chaseSteps.Clear();
            _chaseSteps.Add(new ChaseStep { Action = "Add", Target = ChaseTargets[0].Token, Level = 0 });
            _chaseStepSeconds = 1.0;
            // Setting the slider raises ChaseSpeedSlider_ValueChanged, which also writes
            // _chaseStepSeconds and refreshes the preview once loaded.
            ChaseSpeedSlider.Value = 1.0;
            ChaseSpeedText.Text = "1.0s";
            RefreshChaseStepRows();
        }

        /// <summary>
        /// The clicked cell carries the chase bounds, and the config is stored on the chase's start
        /// cell. If either is missing, nothing happens.
        /// </summary>
        private void OpenChaseSequenceForEdit(string rowLabel, int col)
        {
            if (_show?.GetCell(rowLabel, col) is not { ChaseStart: int start, ChaseEnd: int end }) return;
            if (_show.GetCell(rowLabel, start)?.ChaseConfig is not { } config) return;
            _grid.SelectChaseRange(start, end);
            // Edit always opens in manual mode so the saved steps can be changed row by row.
            _chaseAssisted = false;
            _chaseAssistBuilt = false;
            ApplyChaseMode();
            _chaseSteps.Clear();
            // The steps are cloned so that editing does not change the saved config until it is
            // applied again.
            _chaseSteps.AddRange(config.Steps.Select(s => s.Clone()));
            _chaseStepSeconds = config.StepSeconds;
            ChaseSpeedSlider.Value = _chaseStepSeconds;
            ChaseSpeedText.Text = $"{_chaseStepSeconds:0.0}s";
            RefreshChaseStepRows();
            RefreshChaseCardVisibility();
        }

        private void ChaseSpeedSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Before the window loads, changes are ignored, including the slider's initial XAML
            // value, so _chaseStepSeconds keeps its own value.
            if (!IsLoaded) return;
            _chaseStepSeconds = e.NewValue;
            ChaseSpeedText.Text = $"{e.NewValue:0.0}s";
            RefreshChasePreview();
        }

    }
}
