/*
 * Part of the main editor window that ties three side features to the open show. First, it keeps
 * per-second notes on editing performance, saves them from time to time and sends them in a
 * scheduled report. Second, it runs a relay session that feeds a compiled copy of the choreography
 * and the song clock to an external renderer. Playback drives the relay through FdRelayTick, while
 * a 250 ms timer runs FdRelayIdleCheck to notice pauses, end idle sessions and sync the PLC
 * simulator toggle. A selection preview takes over the relay clock through _fdRelayPreviewing,
 * which both paths respect. Third, Idea Assist analyzes the audio, previews generated choreography
 * for a column range and applies it as one Undo step, while the Ownership measure drives the
 * indicator bar and gates submitting or sharing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.App.Audio;
using ZALNOLIN.App.Persistence;
using ZALNOLIN.Core;
using ZALNOLIN.Core.AiChoreography;
using ZALNOLIN.Core.FountainRelay;
using ZALNOLIN.Core.Model;
using ZALNOLIN.Core.Persistence;
using ZALNOLIN.Core.Wave2;

namespace ZALNOLIN.App;

public partial class MainWindow : Window
{
	/// <summary>The one-second tick: the editing notes and the CPU panel take the process's CPU % and the memory in use.</summary>
	private void RecordSystemSecond()
	{
		var cpuPercent = Diagnostics.SystemStats.SampleProcessCpuPercent();
		var memory = Diagnostics.SystemStats.SampleMemory();
		RecordEditingSecond(cpuPercent, memory?.UsedGb);
		CpuPercentText.Text = $"CPU {cpuPercent:0}%";
		RamUsageText.Text = $"RAM {memory?.UsedGb:0.0} / {memory?.TotalGb:0.0} GB";
	}

	private void RecordEditingSecond(double? cpuPercent, double? ramUsedGb)
	{
		// The frame counter is read and cleared in one step, so every call starts a fresh
		// one-second window even when the sample is then skipped.
		var had = _simFramesSinceSample > 0;
		_simFramesSinceSample = 0;
		// Skipped when no frames rendered, no song is open, the window is minimized or the tuner
		// reports no frame rate yet.
		if (!had || _show == null || WindowState == WindowState.Minimized || _simQualityTuner.Fps <= 0)
		{
			return;
		}
		// One answer a second: only seconds that actually rendered frames count, so sitting
		// still never records a fabricated full-speed second.
		_editingPerf.Add(_simQualityTuner.Fps, _simRenderer.ActiveParticleCount, _simRenderer.Quality.ToString(), SimulatorQualityMode.Normalize(_simQualityMode), cpuPercent, ramUsedGb);
		// The notes are written to disk once this count of recorded seconds reaches RecordFps,
		// rather than on every second.
		if (++_editingPerfSecondsSinceSave >= RecordFps)
		{
			SaveEditingPerformance();
		}
	}

	private void SaveEditingPerformance()
	{
		// The counter is cleared even when there is nothing to save, so an empty tracker does not
		// retry on every following second.
		_editingPerfSecondsSinceSave = 0;
		if (_editingPerf.HasData)
		{
			_editingPerf.Save(EditingPerformancePath);
		}
	}

	/// <summary>
	/// When a report is due, and only after startup has settled, sends this editor's measured
	/// playback performance to the server: the device's specs plus how editing actually
	/// went on it, folded into a summary. On success clears the notes so the next report
	/// measures fresh instead of re-sending a frozen sample forever. Gives up quietly:
	/// this is diagnostics, and a user on a bad connection just misses a report.
	/// </summary>
	private async Task ReportCpuIfDueAsync()
	{
		try
		{
			var key = _appSettings.SongLibraryApiKey;
			// Without an API key there is no one to report to, so the method ends before any delay
			// or sampling.
			if (string.IsNullOrWhiteSpace(key)
				|| !Core.UsageReport.CpuReportSchedule.IsDue(_appSettings.LastCpuReportDate, DateTime.Now, _appSettings.LastCpuReportBuild, 3537))
			{
				return;
			}

			// The eight-second wait keeps the sampling and the network call away from the busy
			// moments right after startup.
			await Task.Delay(TimeSpan.FromSeconds(8));

			var memory = Diagnostics.SystemStats.SampleMemory();
			var report = Core.UsageReport.CpuReport.From(Diagnostics.SystemStats.ProcessorDescription, Environment.ProcessorCount, memory?.Item2, Diagnostics.SystemStats.WindowsDescription, 3537, _editingPerf.Summarize());
			using var client = new Core.SongLibrary.SongLibraryClient(key);
			await client.ReportCpuAsync(report, CancellationToken.None);
			// The date and build are stored only after the call returned, so a failed send leaves
			// the report still due on the next run.
			_appSettings.LastCpuReportDate = Core.UsageReport.CpuReportSchedule.Today(DateTime.Now);
			_appSettings.LastCpuReportBuild = 3537;
			_appSettings.Save();
			// The next report should be today's own performance, not yesterday's again.
			_editingPerf.Reset();
			// The emptied notes are written back at once, so a restart before the next autosave
			// does not reload the already reported sample.
			_editingPerf.Save(EditingPerformancePath);
		}
		catch (Exception ex)
		{
			_ = ex; // diagnostics only: missing a day's report never bothers the editor
		}
	}

	/// <summary>
	/// The relay is on only when the user setting is set and the role gate allows it; every relay
	/// path below checks this first.
	/// </summary>
	private bool FdRelayEnabled => _appSettings.FdRelayEnabled && Features.FdRelayGate.IsAvailableFor(_userRole);
	/// <summary>
	/// The PLC simulator also needs the relay itself to be enabled, so switching the relay off
	/// withdraws the simulator too.
	/// </summary>
	private bool FdPlcSimulatorWanted => FdRelayEnabled && _appSettings.FdPlcSimulatorEnabled
		&& Features.PlcSimulatorGate.IsEnabledFor(_appSettings.SongLibraryApiKey);

	/// <summary>
	/// Keeps the relay's simulated-PLC broadcast in step with the toggle, the key and the
	/// relay itself. Runs every quarter second from <see cref="FdRelayIdleCheck"/>.
	/// </summary>
	private void UpdateFdPlcSimulator()
	{
		var want = FdPlcSimulatorWanted;
		// _fdPlcSimulatorSent holds the last state sent, so the relay only gets a message when the
		// wanted state changes, not every quarter second.
		if (want == _fdPlcSimulatorSent)
		{
			return;
		}
		if (want)
		{
			// Turning the simulator on may be the first relay use, so the session is created here
			// if needed; turning it off never creates one.
			_fdRelay ??= CreateFdRelay();
			_fdRelay.PlcSimulator(true);
		}
		else
		{
			_fdRelay?.PlcSimulator(false);
		}
		_fdPlcSimulatorSent = want;
	}

	/// <summary>
	/// Starts the relay idle check.
	/// </summary>
	private void InitFdRelay()
	{
		// The 250 ms interval is shorter than the 400 ms silence that FdRelayIdleCheck treats as a
		// pause, so a pause is caught within about a quarter second.
		_fdRelayTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
		_fdRelayTimer.Tick += (_, _) => FdRelayIdleCheck();
		_fdRelayTimer.Start();
		Closed += (_, _) => ShutdownFdRelay();
	}

	/// <summary>
	/// While the song plays: sends the song clock, rounded to the millisecond, at most once
	/// per clock interval. The renderer carries on from there on its own.
	/// </summary>
	private void FdRelayTick(double seconds)
	{
		// Once the relay is disabled, the first playback tick tears down any session left over.
		if (!FdRelayEnabled)
		{
			if (_fdRelay != null)
			{
				ShutdownFdRelay();
				// The window is still open, so the idle check resumes for a later re-enable.
				_fdRelayTimer?.Start();
			}
			return;
		}
		if (_fdRelayPreviewing)
		{
			return; // the selection preview owns the relay's clock for now
		}
		var now = DateTime.UtcNow;
		// The last tick time and position are what FdRelayIdleCheck uses to detect a pause and to
		// report where playback stopped.
		_fdRelayLastTick = now;
		_fdRelayLastSeconds = seconds;
		if (!_fdRelayPlaying)
		{
			// First tick of a playback (or a resume). An idle relay starts a session here -
			// launching the renderer - so song changes needed no prepare step of their own.
			_fdRelayPlaying = true;
			// Setting the last clock time to MinValue makes the interval check below pass at once,
			// so the first tick of a playback always sends the position.
			_fdRelayLastClock = DateTime.MinValue;
			EnsureFdRelayLoaded();
		}
		if (now - _fdRelayLastClock >= FdRelayClockInterval)
		{
			_fdRelayLastClock = now;
			// Seconds become whole milliseconds, for example 12.3456 s becomes 12346 ms.
			_fdRelay?.Clock((long)Math.Round(seconds * 1000), playing: true, paused: false);
		}
	}

	/// <summary>
	/// Tells the running relay that playback has paused at its last position, and stops the
	/// relay's session once it has sat idle long enough.
	/// </summary>
	private void FdRelayIdleCheck()
	{
		UpdateFdPlcSimulator();
		if (_fdRelay == null || _fdRelayPreviewing)
		{
			return;
		}
		var now = DateTime.UtcNow;
		// No playback tick for more than 400 ms means playback paused; the relay is sent the last
		// known position marked as stopped.
		if (_fdRelayPlaying && now - _fdRelayLastTick > TimeSpan.FromMilliseconds(400))
		{
			_fdRelayPlaying = false;
			// The pause time starts the idle countdown that the next branch compares with
			// FdRelayIdleStop.
			_fdRelayPausedSince = now;
			_fdRelay.Clock((long)Math.Round(_fdRelayLastSeconds * 1000), playing: false, paused: true);
		}
		else if (!_fdRelayPlaying && _fdRelay.LastLoadedCtl != null && now - _fdRelayPausedSince > FdRelayIdleStop)
		{
			// Stopped playback ends the relay's session. The next play re-prepares.
			_fdRelay.Stop();
		}
	}

	/// <summary>
	/// Loads the selection's compiled choreography into the relay and sets its clock at the
	/// selection start, so box cues at that moment are up before the first preview pass
	/// reaches them. Each call reloads whatever the relay was asked to play.
	/// </summary>
	private void FdRelayPreviewStart(IReadOnlyList<Wave2Block> blocks, double startSeconds)
	{
		if (!FdRelayEnabled || _show == null)
		{
			return;
		}
		string ctl;
		var wave2 = _show.Wave2;
		// The show's own Wave2 data is swapped for just the selection's blocks so the compiler
		// sees only the preview.
		try
		{
			_show.Wave2 = new Wave2Data { Blocks = blocks.ToList() };
			ctl = new CtlCompiler(_show, "4.0.3537").Compile();
		}
		catch (Exception ex)
		{
			// Only the first line of the exception message goes into the status.
			SetFdRelayStatus("ZALNOLIN Relay: " + ex.Message.Split('\n')[0]);
			return;
		}
		finally
		{
			// The original Wave2 data is put back in finally, so a failed compile never leaves the
			// show holding the preview blocks.
			_show.Wave2 = wave2;
		}
		_fdRelay ??= CreateFdRelay();
		// From here on, FdRelayTick and FdRelayIdleCheck leave the relay alone until
		// FdRelayPreviewStop clears this flag.
		_fdRelayPreviewing = true;
		_fdRelay.Load(ctl);
		_fdRelay.Clock((long)Math.Round(startSeconds * 1000), playing: true, paused: false);
	}

	private void FdRelayPreviewTick(double seconds)
	{
		if (_fdRelayPreviewing)
		{
			_fdRelay?.Clock((long)Math.Round(seconds * 1000), playing: true, paused: false);
		}
	}

	/// <summary>
	/// The preview is over: the relay stops, and the song resumes on the next playback tick.
	/// </summary>
	private void FdRelayPreviewStop()
	{
		if (!_fdRelayPreviewing)
		{
			return;
		}
		_fdRelayPreviewing = false;
		// Clearing _fdRelayPlaying makes the next playback tick take the first-tick path again,
		// which reloads the song through EnsureFdRelayLoaded.
		_fdRelayPlaying = false;
		_fdRelay?.Stop();
	}

	/// <summary>
	/// Compiles the open song and loads it into the relay, unless that exact choreography
	/// is already loaded.
	/// </summary>
	private void EnsureFdRelayLoaded()
	{
		if (_show == null)
		{
			return;
		}
		string ctl;
		try
		{
			// The show is compiled on every call; the string comparison below is what avoids
			// sending an unchanged choreography again.
			ctl = new CtlCompiler(_show, "4.0.3537").Compile();
		}
		catch (Exception ex)
		{
			SetFdRelayStatus("ZALNOLIN Relay: " + ex.Message.Split('\n')[0]);
			return;
		}
		_fdRelay ??= CreateFdRelay();
		if (ctl == _fdRelay.LastLoadedCtl)
		{
			return;
		}
		_fdRelay.Load(ctl);
	}

	private FdRelaySession CreateFdRelay()
	{
		var relay = new FdRelaySession();
		// The status update is posted to the window's dispatcher, so the tooltip is set through
		// the UI thread's queue.
		relay.StatusChanged += status => Dispatcher.BeginInvoke(() =>
		{
			// The status pill is reserved for device faults: the normal send status stays off screen.
			SetFdRelayStatus(status == "Sending to Fountain Director" ? "" : "ZALNOLIN Relay: " + status);
		});
		return relay;
	}

	private void SetFdRelayStatus(string text)
	{
		_fdRelayStatus = text;
		StatusValueText.ToolTip = string.IsNullOrEmpty(text) ? null : text;
		_ = text.Length;
	}

	/// <summary>
	/// Closes the relay when the editor exits, so the renderer can go back to sleep.
	/// </summary>
	private void ShutdownFdRelay()
	{
		// The idle-check timer is stopped first, so it cannot tick against a session that is being
		// disposed.
		_fdRelayTimer?.Stop();
		if (_fdRelay == null)
		{
			return;
		}
		try
		{
			// The simulator is switched off only if it was switched on, and the sent flag is
			// cleared either way so a later session starts from off.
			if (_fdPlcSimulatorSent)
			{
				_fdRelay.PlcSimulator(false);
			}
			_fdPlcSimulatorSent = false;
			_fdRelay.Stop();
			// Disposal gets at most 1.5 seconds, and any failure is swallowed, so closing the
			// window cannot hang or throw here.
			_fdRelay.DisposeAsync().AsTask().Wait(TimeSpan.FromMilliseconds(1500));
		}
		catch
		{
		}
		// The fields are cleared even when teardown failed, so the next use creates a new session.
		_fdRelay = null;
		_fdRelayPlaying = false;
	}

	private bool AiFeaturesAllowed => Features.AiChoreographyGate.IsEnabledFor(_appSettings.SongLibraryApiKey, _userEmail);

	private void ApplyAiButtonAccess()
	{
		// The button is collapsed, not just disabled, when the gate refuses the key and email.
		AiDockButton.Visibility = AiFeaturesAllowed ? Visibility.Visible : Visibility.Collapsed;
	}

	private void DesignIntelligenceDockButton_Click(object sender, RoutedEventArgs e)
	{
		DesignIntelligencePopup.IsOpen = true;
	}

	private void DesignIntelligenceCoach_Click(object sender, RoutedEventArgs e)
	{
		// Each menu choice closes the popup before opening its tool, so the popup does not stay
		// over the tool it opened.
		DesignIntelligencePopup.IsOpen = false;
		CoachDockButton_Click(sender, e);
	}

	private void DesignIntelligenceBuilder_Click(object sender, RoutedEventArgs e)
	{
		DesignIntelligencePopup.IsOpen = false;
		StageDockButton_Click(sender, e);
	}

	private void DesignIntelligenceIdeas_Click(object sender, RoutedEventArgs e)
	{
		DesignIntelligencePopup.IsOpen = false;
		IdeaDockButton_Click(sender, e);
	}

	/// <summary>
	/// Debounces the indicator refresh: it re-measures the way through the song, and a single
	/// brush stroke fires dozens of cell edits - measuring (and repainting the bar) per cell
	/// would redo the whole-song measurement until the mouse button comes up.
	/// </summary>
	private void ScheduleIdeaAssistIndicatorRefresh()
	{
		if (_show == null)
		{
			return;
		}
		_ideaIndicatorTimer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		// Removing before adding keeps exactly one subscription, however often this is called.
		_ideaIndicatorTimer.Tick -= IdeaIndicatorTimer_Tick;
		_ideaIndicatorTimer.Tick += IdeaIndicatorTimer_Tick;
		// Stop then Start restarts the 500 ms countdown, so the refresh runs once, half a second
		// after the last edit in a burst.
		_ideaIndicatorTimer.Stop();
		_ideaIndicatorTimer.Start();
	}

	private void IdeaIndicatorTimer_Tick(object sender, EventArgs e)
	{
		// The timer is stopped on its first tick, so each burst of edits gives exactly one
		// refresh.
		_ideaIndicatorTimer?.Stop();
		RefreshIdeaAssistIndicator();
	}

	/// <summary>
	/// Reflects the open song's Idea Assist share in the Design Intelligence menu. The
	/// bar parts are sized against the fixed track width: the width of the track is whatever the
	/// toolbar decides to leave over and drifts fractionally from pass to pass, which
	/// makes the fill flicker at the resolution of one pixel.
	/// </summary>
	private void RefreshIdeaAssistIndicator()
	{
		if (_show == null)
		{
			IdeaAssistIndicator.Visibility = Visibility.Collapsed;
			return;
		}
		var report = IdeaAssistTracker.Measure(_show);
		// The fill is rounded to a whole pixel of the fixed bar width; for example a Fill of 0.37
		// leaves "63% left".
		OriginalityFill.Width = Math.Round(report.Fill * OriginalityBarWidth);
		OriginalityFill.Background = new SolidColorBrush(report.OverLimit ? Color.FromRgb(239, 68, 68) : Color.FromRgb(52, 211, 153));
		var left = (int)Math.Round((1 - report.Fill) * 100);
		// For example a NonUserShare of 0.5 gives 0.5 / 0.4 - 1 = 0.25, shown as "25% over"; the
		// floor of 1 keeps an over-limit song from reading "0% over".
		var overBy = Math.Max(1, (int)Math.Round((report.NonUserShare / 0.4 - 1) * 100));
		OriginalityLeftText.Text = report.OverLimit ? $"{overBy}% over" : $"{left}% left";
		OriginalityLeftText.Foreground = new SolidColorBrush(report.OverLimit ? Color.FromRgb(239, 68, 68) : Color.FromRgb(100, 116, 139));
		IdeaAssistIndicator.ToolTip = report.OverLimit
			? $"Ownership: you are {overBy}% over. Too much of the choreography in this song was created by ZALNOLIN. Make changes to make it your own vision. Every edit increases your ownership. A song in the red can't be submitted or shared."
			: $"Ownership: you have {left}% left. You are in the green, so enough of this song is your own vision. The fuller the bar, the closer it is to too much being created by ZALNOLIN. Every edit you make increases your ownership.";
		IdeaAssistIndicator.Visibility = Visibility.Visible;
	}

	private void IdeaAssistIndicator_Click(object sender, MouseButtonEventArgs e)
	{
		if (_show == null)
		{
			return;
		}
		// Write a broken seal back first so the refresh measures from a sound baseline.
		if (_show.SealBroken)
		{
			var path = _currentShowPath;
			// Only an existing saved file that isn't a .recovery copy is repaired, and the flag is
			// cleared only when the repair reports success.
			if (path != null && File.Exists(path) && !Path.GetExtension(path).Equals(".recovery", StringComparison.OrdinalIgnoreCase)
				&& ShowFileArtist.RepairSealAfterArtistWrite(path))
			{
				_show.SealBroken = false;
			}
		}
		RefreshIdeaAssistIndicator(); // a manual refresh, e.g. after a broken legacy baseline is repaired
	}

	private static string Clock(int col)
	{
		var centisecond = col / 10;
		// The column is divided by 10, then split into minutes and seconds, with the second padded
		// to two digits.
		return $"{centisecond / 60}:{centisecond % 60:D2}";
	}

	/// <summary>
	/// The lightbulb opens the Idea Assist options window, then hands its choices to the review
	/// window: the dialog plans preview builds and Use commits through the existing apply path.
	/// </summary>
	private async void IdeaDockButton_Click(object sender, RoutedEventArgs e)
	{
		if (_ideaAssistRunning)
		{
			return;
		}
		if (_show == null || _history == null || CurrentAudioPath == null)
		{
			MessageBox.Show(this, "Open a song first, then click and drag across the part of the timeline you want ideas for, and click the lightbulb.", "Idea Assist", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		if (BlockIfReadOnly())
		{
			return;
		}
		if (_audioPlayer is { IsPlaying: true })
		{
			// Playback is paused before the options dialog so the song isn't running under the
			// review.
			TogglePlayback(false);
		}
		var range = _grid.GetSelectedColumnRange();
		// This only checks that the drag has some width; the length rules live in
		// IdeaAssistRunner.CheckSelection in RunIdeaAssistAsync. Without a drag the grid's idea
		// picker starts, and its IdeaRangeChosen runs OnIdeaRangeChosen.
		if (range is not { } selection || selection.Item2 <= selection.Item1)
		{
			_grid.BeginIdeaRange();
			return;
		}
		await RunIdeaAssistAsync(selection.Item1, selection.Item2);
	}

	/// <summary>
	/// The timeline's idea picker calls this directly: the wand button, or a click with
	/// several ideas standing. The highlight holds exactly as long as this takes.
	/// </summary>
	private async void OnIdeaRangeChosen(int first, int last)
	{
		try
		{
			await RunIdeaAssistAsync(first, last);
		}
		finally
		{
			// The highlight is cleared in finally, so it goes away even when the run returns early
			// or throws.
			_grid.ClearIdeaHighlight();
		}
	}

	/// <summary>
	/// The per-song analysis takes a moment, so the answer is cached for the open song
	/// (by audio file, its write time and the column count) and shared with the review window.
	/// </summary>
	private async Task<MusicAnalysis> GetIdeaAnalysisAsync(Show show, string audioPath)
	{
		// The same gate audio loading uses: in bypass the analysis reads the files raw
		// instead of through decryption.
		var bypass = AudioLoadPolicy.IsUnencryptedBypassHeld();
		var cols = show.TotalCols;
		var stamp = File.GetLastWriteTimeUtc(audioPath).Ticks;
		// Only one analysis is cached; a different audio file, a newer write time or a changed
		// column count replaces it.
		if (_ideaAnalysis is { } cached
			&& cached.Item1 == audioPath && cached.Item2 == stamp && cached.Item3 == cols)
		{
			return cached.Item4;
		}
		// Decoding and analysis run on the thread pool so the window stays responsive while the
		// wait cursor shows.
		var analysis = await Task.Run(() =>
		{
			var (samples, rate) = AudioSampleReader.ReadChannel0(audioPath, bypass);
			return MusicAnalyzer.Analyze(samples, rate, cols);
		});
		_ideaAnalysis = (audioPath, stamp, cols, analysis);
		return analysis;
	}

	private async Task RunIdeaAssistAsync(int first, int last)
	{
		if (_ideaAssistRunning || _ideaView is { Visibility: Visibility.Visible })
		{
			return; // don't stack a second review over the one in progress
		}
		if (_show == null || _history == null || CurrentAudioPath is not { } audioPath)
		{
			return;
		}
		// The selection is checked with int.MaxValue as the last argument, so only the start, end
		// and song length decide a refusal here.
		if (IdeaAssistRunner.CheckSelection(first, last, _show.TotalCols, int.MaxValue) is { } blocked)
		{
			MessageBox.Show(this, blocked, "Idea Assist", MessageBoxButton.OK, MessageBoxImage.Information);
			return;
		}
		if (!File.Exists(audioPath))
		{
			MessageBox.Show(this, "Idea Assist needs the song's audio, which wasn't found.", "Idea Assist", MessageBoxButton.OK, MessageBoxImage.Warning);
			return;
		}
		// The show is captured here, so later steps can tell whether another song was opened while
		// the dialog or analysis ran.
		var show = _show;
		_ideaAssistRunning = true;
		// The flag and the disabled menu item stop a second run from starting while this one
		// awaits; finally restores both.
		DesignIntelligenceIdeasItem.IsEnabled = false;
		try
		{
			var dialog = new Dialogs.IdeaAssistDialog { Owner = this };
			if (dialog.ShowDialog() != true)
			{
				return;
			}
			// Any mode other than Replace is handed to the review as a rework.
			var rework = dialog.Mode != Dialogs.IdeaAssistMode.Replace;
			Mouse.OverrideCursor = Cursors.Wait;
			MusicAnalysis analysis;
			try
			{
				analysis = await GetIdeaAnalysisAsync(show, audioPath);
			}
			finally
			{
				Mouse.OverrideCursor = null;
			}
			if (_show != show || _history == null)
			{
				return; // the song changed while the analysis ran: nothing to apply to
			}
			// The review view is created once and kept; its three handlers are wired only at
			// creation, so reopening never subscribes them twice.
			if (_ideaView == null)
			{
				_ideaView = new Dialogs.IdeaView { Visibility = Visibility.Collapsed };
				System.Windows.Controls.Grid.SetColumnSpan(_ideaView, 3);
				GridSimulatorSplit.Children.Add(_ideaView);
				_ideaView.VariationRequested += IdeaVariationRequested;
				_ideaView.UseRequested += IdeaUseRequested;
				_ideaView.CloseRequested += CloseIdeaView;
			}
			// The range and analysis are stored for the Use and variation handlers, which read
			// them instead of taking parameters.
			_ideaRange = (first, last);
			_ideaViewAnalysis = analysis;
			_ideaView.Open(first, last, rework, _waveform.Peaks, audioPath, IdeaAssistPaletteColors(),
				IdeaAssistTracker.Measure(show));
			_ideaView.ConfigurePreview(audioPath, first, last, _chorusCutoffs, _simCalibrationSettings);
			_ideaView.Visibility = Visibility.Visible;
		}
		catch (Exception exception)
		{
			MessageBox.Show(this, "Idea Assist failed: " + exception.Message, "Idea Assist", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally
		{
			_ideaAssistRunning = false;
			DesignIntelligenceIdeasItem.IsEnabled = true;
		}
	}

	private void CloseIdeaView()
	{
		// Bumping the ticket makes any build still running fail the ticket check in
		// IdeaVariationRequested, so its result is dropped.
		_ideaTicket++; // a build still running belongs to the closed review
		_ideaView?.StopAudio();
		if (_ideaView != null)
		{
			_ideaView.Visibility = Visibility.Collapsed;
		}
		_ideaRange = null;
		_ideaViewAnalysis = null;
	}

	private async void IdeaVariationRequested(Dialogs.IdeaVariation variation)
	{
		if (_ideaView is not { } view || _ideaViewAnalysis is not { } analysis || _show is not { } show || _history is null)
		{
			return;
		}
		// Each request takes a new ticket; only the newest request may show its result.
		var ticket = ++_ideaTicket;
		try
		{
			// The existing choreography, personal style and cyclone flag are read on the UI thread
			// before the background planning starts.
			var existing = ExistingChoreography.Capture(show);
			var personal = GetPersonalStyle();
			var cyclone = show.UsesCyclone;
			view.ShowPreviewStatus("Thinking up ideas...");
			var built = await Task.Run(() =>
			{
				var segments = IdeaAssistRunner.PlanPieces(analysis, existing, variation.Pieces(analysis), variation.Creativity, personal, cyclone, show);
				return IdeaAssistRunner.TryOutSegments(show, segments);
			});
			if (ticket != _ideaTicket || _show != show)
			{
				return; // stale build: the variation or the song changed meanwhile
			}
			view.ShowPreviewBuild(built.Item1, built.Item2, built.Item3);
		}
		catch (Exception exception)
		{
			// A failure is shown only if no newer request or close has happened since, so an old
			// error never covers a newer preview.
			if (ticket == _ideaTicket)
			{
				view.ShowPreviewFailure("Couldn't build a preview: " + exception.Message);
			}
		}
	}

	private async void IdeaUseRequested(Dialogs.IdeaVariation variation)
	{
		// _ideaApplying stops a second Use click from applying the plan twice while the first is
		// still planning.
		if (_ideaApplying || _ideaRange is not { } range || _ideaViewAnalysis is not { } analysis || _show is not { } show || _history is null)
		{
			return;
		}
		_ideaApplying = true;
		try
		{
			var existing = ExistingChoreography.Capture(show);
			var personal = GetPersonalStyle();
			var cyclone = show.UsesCyclone;
			var plan = await Task.Run(() =>
				IdeaAssistRunner.PlanPieces(analysis, existing, variation.Pieces(analysis), variation.Creativity, personal, cyclone, show));
			if (_show != show || _history is null)
			{
				return; // the song changed while the plan ran: don't stamp it onto another song
			}
			// One apply, one Undo step - the preview was thrown away, the plan is rebuilt here.
			IdeaAssistRunner.ApplySegments(show, plan).RecordTo(_history, $"Idea Assist • {Clock(range.Item1)} to {Clock(range.Item2 + 1)}", "ai");
			RefreshAdvancedSweepsGrid();
			OnEditActivity();
			CloseIdeaView();
			_grid.InvalidateVisual();
			_nativePlaybackGrid.InvalidateStaticBuffer();
			// The measure taken after applying decides whether the over-limit message is shown
			// below.
			var tracking = IdeaAssistTracker.Measure(show);
			RefreshIdeaAssistIndicator();
			if (tracking.OverLimit)
			{
				MessageBox.Show(this, "Too much of the choreography in this song has now been created by ZALNOLIN. You can keep going and save it any time, but a song in the red on the Ownership bar can't be submitted or shared. Make changes to make it your own vision: edit it, move things around, add your own cues. Every edit increases your ownership.", "Idea Assist", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}
		catch (Exception exception)
		{
			MessageBox.Show(this, "Idea Assist failed: " + exception.Message, "Idea Assist", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
		finally
		{
			_ideaApplying = false;
		}
	}

	/// <summary>
	/// The app's full palette: the default swatches plus the stored custom swatches that
	/// aren't full gradients.
	/// </summary>
	private static List<(string Name, string Hex)> IdeaAssistPaletteColors()
	{
		var colors = new List<(string Name, string Hex)>();
		foreach (var (name, hex) in Dialogs.CurrentColorPanel.DefaultSwatches)
		{
			AddIdeaAssistColor(colors, name, hex);
		}
		var stored = PaletteSettings.Load();
		foreach (var swatch in stored.CustomSwatches)
		{
			// Only custom swatches missing a gradient start or end are offered; their hex also
			// serves as the name, and a null hex is passed as an empty string.
			if (swatch != null && (swatch.GradientStart == null || swatch.GradientEnd == null))
			{
				AddIdeaAssistColor(colors, swatch.Hex, swatch.Hex ?? "");
			}
		}
		return colors;
	}

	/// <summary>
	/// The gate everything posts through - before any network call, so nothing over the
	/// ownership limit is ever uploaded. True means it was blocked; anything unmeasurable
	/// passes through so the post itself still says why it failed.
	/// </summary>
	private bool BlockIfTooMuchIdeaAssist(string showPath, string songName, string action = "submitted")
	{
		IdeaAssistReport saved;
		try
		{
			// The saved file is measured, not the open song, because the file is what gets posted;
			// if it can't be loaded or measured, the post is let through.
			saved = IdeaAssistTracker.Measure(ShowFileReader.Load(showPath));
		}
		catch
		{
			return false;
		}
		if (!saved.OverLimit)
		{
			return false;
		}
		// The open song may already be back in the green while the saved file isn't:
		// then only a save is missing.
		var openSongIsGreen = _show is not null && !IdeaAssistTracker.Measure(_show).OverLimit;
		// "shared" gives the verb "share"; any other action gives "submit".
		var verb = action == "shared" ? "share" : "submit";
		var message = openSongIsGreen
			? $"The saved version of \"{songName}\" is still in the red on the Ownership bar. Your changes since you last saved bring it into the green: save the song, then {verb} it."
			: $"Too much of the choreography in \"{songName}\" was created by ZALNOLIN, so it can't be {action} yet.\n\n" +
				"Make changes to make it your own vision: edit what ZALNOLIN made, move things around and add your own cues. Every edit increases your ownership. When the Ownership bar is green, save and try again. You can save this song as it is at any time.";
		MessageBox.Show(this, message, "Make It Your Own", MessageBoxButton.OK, MessageBoxImage.Information);
		return true;
	}

	private bool TryHandleOwnershipKeys(KeyEventArgs e)
	{
		// The shortcuts need exactly Ctrl+Shift; any other modifier, Alt included, lets the key
		// pass on.
		if (e.Key is not (Key.F3 or Key.F4) || Keyboard.Modifiers != (ModifierKeys.Control | ModifierKeys.Shift))
		{
			return false;
		}
		// The key is marked handled before acting, so F3 or F4 with Ctrl+Shift never reaches other
		// handlers.
		e.Handled = true;
		if (e.Key == Key.F3)
		{
			ToggleOwnershipBands();
		}
		else
		{
			ResetOwnership();
		}
		return true;
	}

	/// <summary>
	/// Bands mode: shades the grid's ranges that count toward the Ownership limit. The same
	/// shortcut switches the shading off again.
	/// </summary>
	private void ToggleOwnershipBands()
	{
		if (_show is null)
		{
			return;
		}
		if (_ownershipBandsShown)
		{
			_ownershipBandsShown = false;
			_grid.SetOwnershipBands(null);
			return;
		}
		var ranges = IdeaAssistTracker.CountingRanges(_show);
		// With no counting ranges the bands stay off, so the next press tries again instead of
		// switching off.
		_ownershipBandsShown = ranges.Count > 0;
		_grid.SetOwnershipBands(ranges.Count > 0 ? ranges : null);
		if (ranges.Count == 0)
		{
			MessageBox.Show(this, "Nothing in this song counts toward Ownership.", "Ownership", MessageBoxButton.OK, MessageBoxImage.Information);
		}
	}
}
