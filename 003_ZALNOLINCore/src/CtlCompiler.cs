    /*
     * Compiles a show grid into text lines, each a time key followed by space-separated commands,
     * with one group of commands per grid column. Compile clears the shared lighting state,
     * validates the advanced-sweep and wave blocks and pre-encodes them by column, then walks the
     * columns in ascending order through GenerateColumnCommandsForCtl. That method gathers the
     * reset, wave, water, sweep, lighting and pre-encoded commands for one column. Lighting runs
     * in two passes: gradients that start in the column, then plain colours, each filtered against
     * the last command sent per module. Because that state carries from column to column, columns
     * must be processed in order within one Compile call.
     */
    using System.Text.RegularExpressions;
    using ZALNOLIN.Core.AdvancedSweeps;
    using ZALNOLIN.Core.Model;
    using ZALNOLIN.Core.Wave2;

    namespace ZALNOLIN.Core;

    public sealed partial class CtlCompiler
    {
	    private readonly Show _show;
	    private readonly string _appVersion;
	    /// <summary>
	    /// Last lighting command emitted per module or row label, kept across columns so that
	    /// unchanged colours are not sent again; a missing entry means nothing has been lit for
	    /// that key yet.
	    /// </summary>
	    private readonly Dictionary<string, string> _ctlLightingState = new();
	    /// <summary>
	    /// Module numbers whose whole-module light has already been switched off so that its side
	    /// lights can be shown; the off command is then not repeated until ForgetModuleSides clears
	    /// the entry.
	    /// </summary>
	    private readonly HashSet<int> _modulesOffForSides = new();
	    /// <summary>
	    /// Group 1 captures the module number, so "Module 3" yields 3; ModuleChildPattern does the
	    /// same for "Module 3 - Left Side".
	    /// </summary>
	    private static readonly Regex ModuleParentPattern = new(@"^Module (\d+)$", RegexOptions.Compiled);
	    private static readonly Regex ModuleChildPattern = new(@"^Module (\d+) - (Left|Right) Side$", RegexOptions.Compiled);

	    public SweepCalibration AdvancedSweepsCalibration { get; set; } = SweepCalibration.Assumed;
	    public List<string> Warnings { get; } = new();
	    private SortedDictionary<int, List<CtlToken>> _advancedSweepsTokens = new();
	    private SortedDictionary<int, List<CtlToken>> _wave2Tokens = new();

	    public CtlCompiler(Show show, string appVersion)
	    {
	        _show = show;
	        _appVersion = appVersion;
	    }

	    public string Compile()
	    {
	        // Resetting all per-run state here lets the same instance compile again without
	        // carrying lighting history or tokens over from a previous run.
	        _ctlLightingState.Clear();
	        _modulesOffForSides.Clear();
	        Warnings.Clear();
	        _advancedSweepsTokens = new SortedDictionary<int, List<CtlToken>>();
	        _wave2Tokens = new SortedDictionary<int, List<CtlToken>>();
	        var aws = _show.AdvancedSweeps;
	        // Validation happens before any output is built, so an invalid block aborts the whole
	        // compile with an exception and no partial text is returned.
	        if (aws?.Blocks is { Count: > 0 } blocks)
	        {
	            var check = AdvancedSweepsExport.Check(_show, AdvancedSweepsCalibration);
	            if (!check.IsValid)
	                throw new AdvancedSweepsExportException(check.Errors);
	            Warnings.AddRange(check.Warnings);
	            _advancedSweepsTokens = AdvancedSweepsCtlEncoder.Encode(aws.Blocks);
	        }

	        var wave2 = _show.Wave2;
	        if (wave2?.Blocks is { Count: > 0 } wave2blocks)
	        {
	            var check = Wave2Export.Check(_show);
	            if (!check.IsValid)
	                throw new Wave2ExportException(check.Errors);
	            Warnings.AddRange(check.Warnings);
	            _wave2Tokens = Wave2CtlEncoder.Encode(wave2.Blocks);
	        }
	        var orderedTimes = new List<string>();
	        var commandsByTime = new Dictionary<string, List<string>>();

	        // Several columns can map to the same time key; their commands are appended to the
	        // first column's list, and each time appears once, in the order it was first seen.
	        for (int col = 0; col < _show.TotalCols; col++)
	        {
	            var commands = GenerateColumnCommandsForCtl(col);
	            // Columns that produce no commands get no output line at all.
	            if (commands.Count == 0)
	                continue;

	            var timeKey = Timing.ColumnToTime(col);
	            if (commandsByTime.TryGetValue(timeKey, out var existing))
	            {
	                existing.AddRange(commands);
	            }
	            else
	            {
	                commandsByTime[timeKey] = commands;
	                orderedTimes.Add(timeKey);
	            }
	        }

	        var sb = new System.Text.StringBuilder();
	        // Every line, including this header, ends with a bare '\n'.
	        sb.Append("Created by SYTAVAN Animated Choreographer v").Append(_appVersion).Append('\n');
	        foreach (var time in orderedTimes)
	        {
	            // Each line is the time, a space, then the column's commands joined by single
	            // spaces, e.g. "T 099-000 255-000 ..." for a time key T.
	            sb.Append(time).Append(' ').Append(string.Join(' ', commandsByTime[time])).Append('\n');
	        }

	        return sb.ToString();
	    }

	    /// <summary>
	    /// Command order within a column is fixed: reset pair, wave, water levels, generated
	    /// sweeps, raw speed sweep text, lighting, then advanced-sweep and wave tokens pre-encoded
	    /// for this column.
	    /// </summary>
	    private List<string> GenerateColumnCommandsForCtl(int col)
	    {
	        var commands = new List<string>();

	        // Column 0 always gets the reset pair, whatever its "Reset Fountain" cell holds; later
	        // columns emit the pair only when that cell is flagged.
	        if (col == 0)
	        {
	            commands.Add("099-000");
	            commands.Add("255-000");
	        }
	        else
	        {
	            var resetCell = _show.GetCell("Reset Fountain", col);
	            if (resetCell is { Reset: true })
	            {
	                commands.Add("099-000");
	                commands.Add("255-000");
	            }
	        }

	        var waveCell = _show.GetCell("Wave", col);
	        // A cell that marks a wave start and carries a config is generated from that config;
	        // otherwise any raw WaveCtl text on the cell is split on spaces and passed through
	        // unchanged.
	        if (waveCell is { WaveStartMarker: true, WaveConfig: { } config })
	        {
	            commands.AddRange(GenerateWaveCommands(config, col));
	        }
	        else if (!string.IsNullOrWhiteSpace(waveCell?.WaveCtl))
	        {
	            commands.AddRange(waveCell.WaveCtl.Split(' ', StringSplitOptions.RemoveEmptyEntries));
	        }

	        foreach (var label in RowLayout.Labels)
	        {
	            // Only rows listed in the water command table take part; water 0 gives the row's
	            // Off command, levels 1 to 5 index Levels, so level 3 picks Levels[2], and any
	            // other value emits nothing.
	            if (!CtlTables.WaterFwcCommands.TryGetValue(label, out var fwc))
	                continue;

	            var cellWater = _show.GetCell(label, col)?.Water;
	            if (cellWater is null)
	                continue;

	            if (cellWater == 0)
	            {
	                commands.Add(fwc.Off);
	            }
	            else if (cellWater is >= 1 and <= 5)
	            {
	                commands.Add(fwc.Levels[cellWater.Value - 1]);
	            }
	        }

	        commands.AddRange(GenerateSweepsCommand(col));

	        var speedCell = _show.GetCell("Speed", col);
	        if (!string.IsNullOrWhiteSpace(speedCell?.SweepCtl))
	        {
	            commands.AddRange(speedCell.SweepCtl.Split(' ', StringSplitOptions.RemoveEmptyEntries));
	        }

	        commands.AddRange(GenerateLightingCommandsForCtl(col));

	        if (_advancedSweepsTokens.TryGetValue(col, out var aws))
	            commands.AddRange(aws.Select(token => token.ToString()));
	        if (_wave2Tokens.TryGetValue(col, out var wave2))
	            commands.AddRange(wave2.Select(token => token.ToString()));

	        return commands;
	    }

	    private static string? NullIfEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

	    /// <summary>
	    /// The legacy sweep command for a column where the Speed, Direction or Distance row is set;
	    /// a row not set here carries forward from earlier columns, else speed 4, T and S.
	    /// </summary>
	    private List<string> GenerateSweepsCommand(int col)
	    {
	        var commands = new List<string>();
	        int? speed = _show.GetCell("Speed", col)?.SweepSpeed;
	        string? direction = NullIfEmpty(_show.GetCell("Direction", col)?.SweepDirection);
	        string? distance = NullIfEmpty(_show.GetCell("Distance", col)?.SweepDistance);
	        if (speed is null && direction is null && distance is null)
	            return commands;

	        speed ??= _show.LastSweepSpeedAtOrBefore(col) ?? 4;
	        direction ??= NullIfEmpty(_show.LastSweepDirectionAtOrBefore(col)) ?? "T";
	        distance ??= NullIfEmpty(_show.LastSweepDistanceAtOrBefore(col)) ?? "S";
	        if (CtlTables.SweepsCommands.TryGetValue(direction, out var table)
	            && CtlTables.SpeedNames.TryGetValue(speed.Value.ToString(), out var name)
	            && table.TryGetValue(name, out var cmd))
	            commands.Add(distance == "L" ? cmd.L : cmd.S);
	        return commands;
	    }

	    /// <summary>
	    /// Builds the optional timer command, one pulsate command per action with a positive
	    /// Pulsate, then the module commands for Action1 followed by Action2.
	    /// </summary>
	    private static List<string> GenerateWaveCommands(WaveConfig config, int col)
	    {
	        var commands = new List<string>();

	        if (config.Timer > 0)
	        {
	            bool a1Off = config.Action1.Direction == "none";
	            bool a2Off = config.Action2.Direction == "none";
	            // The timer command is emitted only when at least one action has a direction other
	            // than "none".
	            if (!a1Off || !a2Off)
	            {
	                bool hasWave = config.Action1.Action == "wave" || config.Action2.Action == "wave";
	                // Timer seconds are scaled by 100 and get another 100 when either action is a
	                // wave; e.g. Timer 1.5 gives 150, then 250 with a wave, emitted as "090-250".
	                var timerVal = (int)Math.Round(config.Timer * 100);
	                if (hasWave) timerVal += 100;
	                commands.Add($"090-{timerVal:D3}");
	            }
	        }

	        if (config.Action1.Pulsate > 0)
	        {
	            // Pulsate is scaled by 100 and padded to three digits, so 0.25 becomes "089-025".
	            commands.Add($"089-{(int)Math.Round(config.Action1.Pulsate * 100):D3}");
	        }
	        if (config.Action2.Pulsate > 0)
	        {
	            commands.Add($"089-{(int)Math.Round(config.Action2.Pulsate * 100):D3}");
	        }

	        ProcessWaveAction(config.Action1, config, col, commands);
	        ProcessWaveAction(config.Action2, config, col, commands);

	        return commands;
	    }

	    /// <summary>
	    /// Appends commands for the individually listed module IDs first, then for the group key;
	    /// an action with neither target adds nothing.
	    /// </summary>
	    private static void ProcessWaveAction(WaveAction action, WaveConfig config, int col, List<string> commands)
	    {
	        if (action.Individual.Count == 0 && string.IsNullOrEmpty(action.Group))
	            return;

	        bool fireworksActive = action.Pulsate > 0;
	        bool isAllOff = action.Action == "all-off";
	        bool isStartCol = col == config.StartCol;

	        // An all-off action fires only in the config's start column, so it is not repeated in
	        // later columns of the same wave.
	        if (isAllOff && !isStartCol)
	            return;

	        foreach (var id in action.Individual)
	        {
	            var cmd = GenerateModuleCommand(id.ToString(), action.Action, action.Direction, fireworksActive);
	            if (cmd is not null)
	                commands.Add(cmd);
	        }

	        if (!string.IsNullOrEmpty(action.Group))
	        {
	            var cmd = GenerateModuleCommand(action.Group, action.Action, action.Direction, fireworksActive);
	            if (cmd is not null)
	                commands.Add(cmd);
	        }
	    }

	    /// <summary>
	    /// Returns null when the module key is not in the wave chart or the composed action key has
	    /// no value, so callers simply skip that module.
	    /// </summary>
	    private static string? GenerateModuleCommand(string moduleKey, string actionType, string? direction, bool fireworksActive)
	    {
	        if (!CtlTables.WaveChart.TryGetValue(moduleKey, out var entry))
	            return null;

	        string actionVal;
	        if (actionType == "all-on")
	        {
	            actionVal = entry.AllOn;
	        }
	        else if (actionType == "all-off")
	        {
	            actionVal = entry.AllOff;
	        }
	        else
	        {
	            // The lookup key is the action name plus a direction suffix; "wave" with "rtl"
	            // becomes "wave-rtl", and any direction other than "ltr", "rtl" or "none" maps to
	            // "-both".
	            var actionKey = actionType ?? "";
	            if (!string.IsNullOrEmpty(direction) && direction != "none")
	            {
	                actionKey += direction switch
	                {
	                    "ltr" => "-ltr",
	                    "rtl" => "-rtl",
	                    _ => "-both",
	                };
	            }

	            if (!CtlTables.WaveActionValues.TryGetValue(actionKey, out actionVal!))
	                return null;

	            // Fireworks raise the looked-up value by 2 and re-pad it, so a table value of 040
	            // becomes 042; all-on and all-off values are never shifted.
	            if (fireworksActive)
	                actionVal = (int.Parse(actionVal) + 2).ToString("D3");
	        }

	        return $"{entry.Command}-{actionVal}";
	    }

	    /// <summary>
	    /// Returns the lighting commands for one column and updates the shared per-module state as
	    /// they are emitted, so the same colour is not resent in later columns.
	    /// </summary>
	    private List<string> GenerateLightingCommandsForCtl(int col)
	    {
	        const string OffHex = "000000";

	        var orderedCommands = new List<string>();

	        // Column 0 forces each of modules 1 to 7 to black, using codes 017 to 023 (16 plus the
	        // module number), and records those commands so that later columns compare against a
	        // known state.
	        if (col == 0)
	        {
	            for (var moduleNum = 1; moduleNum <= 7; moduleNum++)
	            {
	                var command = $"{16 + moduleNum:D3}-000000";
	                orderedCommands.Add(command);
	                _ctlLightingState[$"Module {moduleNum}"] = command;
	            }

	            return orderedCommands;
	        }

	        // Rows whose lighting is settled by a gradient starting in this column; plain commands
	        // for them are dropped in the second pass.
	        var gradientOwned = new HashSet<string>();
	        foreach (var rowLabel in RowLayout.Labels)
	        {
	            var cell = _show.GetCell(rowLabel, col);
	            if (cell is not { GradientStart: true })
	                continue;

	            var gradientData = cell.GradientData;
	            if (gradientData is not { Count: > 0 })
	                continue;

	            var startColor = gradientData.StartColor;
	            var endColor = gradientData.EndColor;
	            if (string.IsNullOrEmpty(startColor) || string.IsNullOrEmpty(endColor))
	                continue;

	            // The light code comes from the general lighting map, falling back to the
	            // side-light map; a row also needs a gradient timer code, otherwise its gradient
	            // is skipped.
	            var lightCode = CtlTables.LightingCodeMap.TryGetValue(rowLabel, out var lc)
	                ? lc
	                : CtlTables.ModuleChildCodes.TryGetValue(rowLabel, out var mc) ? mc : null;
	            string? gradientCode;
	            if (lightCode is null || !CtlTables.GradientTimerMap.TryGetValue(rowLabel, out gradientCode))
	                continue;

	            var hexStart = startColor.TrimStart('#').ToUpperInvariant();
	            var hexEnd = endColor.TrimStart('#').ToUpperInvariant();

	            var childSideMatch = ModuleChildPattern.Match(rowLabel);
	            // A side gradient first turns the whole-module light off, while a whole-module
	            // gradient clears the remembered side state so that sides are re-sent later.
	            if (childSideMatch.Success)
	            {
	                TurnModuleOffBeforeSides(int.Parse(childSideMatch.Groups[1].Value), orderedCommands);
	            }
	            else if (ModuleParentPattern.Match(rowLabel) is { Success: true } parentMatch)
	            {
	                ForgetModuleSides(int.Parse(parentMatch.Groups[1].Value));
	            }

	            // A gradient is sent as start colour, timer code with the span length padded to
	            // three digits, then end colour; a 12-column gradient yields "...-012" between the
	            // two colours.
	            orderedCommands.Add($"{lightCode}-{hexStart}");
	            orderedCommands.Add($"{gradientCode}-{gradientData.Count:D3}");
	            orderedCommands.Add($"{lightCode}-{hexEnd}");

	            // Recording the end colour as the current state keeps a later plain command with
	            // that colour from being sent again.
	            _ctlLightingState[rowLabel] = $"{lightCode}-{hexEnd}";
	            gradientOwned.Add(rowLabel);

	            var parentMatch2 = ModuleParentPattern.Match(rowLabel);
	            // A whole-module gradient also claims both of its side rows for this column, so no
	            // side command competes with it.
	            if (parentMatch2.Success)
	            {
	                var moduleNum = parentMatch2.Groups[1].Value;
	                gradientOwned.Add($"Module {moduleNum} - Left Side");
	                gradientOwned.Add($"Module {moduleNum} - Right Side");
	            }
	        }

	        foreach (var cmd in GenerateLightingCommands(col))
	        {
	            if (gradientOwned.Contains(cmd.Module))
	                continue;

	            if (cmd.RowLabel is { } moduleRowLabel)
	            {
	                // During the columns after a gradient's start the row is still fading, so
	                // plain commands for it, or for a side whose module is fading, are held back.
	                if (IsInsideUnspentGradientSpan(moduleRowLabel, col))
	                    continue;

	                var childSideMatch = ModuleChildPattern.Match(cmd.Module);
	                if (childSideMatch.Success && IsInsideUnspentGradientSpan("Module " + childSideMatch.Groups[1].Value, col))
	                    continue;
	            }

	            var previousCommand = _ctlLightingState.GetValueOrDefault(cmd.Module);
	            // An unchanged command is skipped, except when the whole-module light was switched
	            // off for its sides: that off command did not update the parent's recorded state,
	            // so the parent colour must be repainted even though it matches.
	            if (previousCommand == cmd.Command && !IsRepaintOfSwitchedOffModule(cmd, col))
	                continue;

	            var isBlack = cmd.Command.EndsWith("-" + OffHex);
	            var hadActiveLights = previousCommand is not null;
	            // Black is sent only to modules that have a recorded state; a module never lit
	            // gets no off command.
	            if (isBlack && !hadActiveLights)
	                continue;

	            var childMatch = ModuleChildPattern.Match(cmd.Module);
	            if (childMatch.Success)
	            {
	                TurnModuleOffBeforeSides(int.Parse(childMatch.Groups[1].Value), orderedCommands);
	            }
	            else if (ModuleParentPattern.Match(cmd.Module) is { Success: true } parentMatchCmd)
	            {
	                ForgetModuleSides(int.Parse(parentMatchCmd.Groups[1].Value));
	            }

	            orderedCommands.Add(cmd.Command);
	            _ctlLightingState[cmd.Module] = cmd.Command;
	        }

	        return orderedCommands;
	    }

	    /// <summary>
	    /// Emits the whole-module off command at most once per module until ForgetModuleSides runs,
	    /// and only when the module is currently recorded as lit with a known light code.
	    /// </summary>
	    private void TurnModuleOffBeforeSides(int module, List<string> commands)
	    {
	        var moduleLabel = $"Module {module}";
	        if (_modulesOffForSides.Contains(module))
	            return;

	        var currentState = _ctlLightingState.GetValueOrDefault(moduleLabel);
	        if (currentState is null || currentState.EndsWith("-000000"))
	            return;

	        if (!CtlTables.ModuleLightMap.TryGetValue(moduleLabel, out var lightCode))
	            return;

	        commands.Add($"{lightCode}-000000");
	        _modulesOffForSides.Add(module);
	    }

	    /// <summary>
	    /// Called when the whole module is lit again, so the next side-light use switches it off
	    /// anew and side colours are not treated as already sent.
	    /// </summary>
	    private void ForgetModuleSides(int module)
	    {
	        _modulesOffForSides.Remove(module);
	        _ctlLightingState.Remove($"Module {module} - Left Side");
	        _ctlLightingState.Remove($"Module {module} - Right Side");
	    }

	    /// <summary>
	    /// True only for a whole-module command whose module was switched off for its sides and
	    /// whose own cell in this column has a colour or starts a gradient.
	    /// </summary>
	    private bool IsRepaintOfSwitchedOffModule(LightCommand parentCommand, int col)
	    {
	        if (ModuleParentPattern.Match(parentCommand.Module) is not { Success: true } parentMatch)
	            return false;

	        if (!_modulesOffForSides.Contains(int.Parse(parentMatch.Groups[1].Value)))
	            return false;

	        var parentCell = _show.GetCell(parentCommand.Module, col);
	        return parentCell?.Color is not null || parentCell?.GradientStart == true;
	    }

	    /// <summary>
	    /// A gradient starting at column 10 with Count 4 covers columns 11, 12 and 13; the start
	    /// column itself is excluded because the gradient commands are emitted there.
	    /// </summary>
	    private bool IsInsideUnspentGradientSpan(string rowLabel, int col)
	    {
	        if (!_show.Grid.TryGetValue(rowLabel, out var rowData))
	            return false;

	        foreach (var (startCol, cellData) in rowData)
	        {
	            var length = cellData.GradientData?.Count ?? 0;
	            if (length > 0 && col > startCol && col < startCol + length)
	                return true;
	        }

	        return false;
	    }

	    /// <summary>
	    /// Resolves the wanted colour for every light in a column and returns them in a fixed
	    /// order: whole modules, module sides, the mount and back-row lights, then individual
	    /// peacock lights.
	    /// </summary>
	    private List<LightCommand> GenerateLightingCommands(int col)
	    {
	        var moduleParents = new Dictionary<string, LightCommand>();
	        var moduleParentOrder = new List<string>();
	        var moduleChildren = new Dictionary<string, LightCommand>();
	        var moduleChildOrder = new List<string>();
	        var greenChildren = new Dictionary<string, LightCommand>();
	        var greenChildOrder = new List<string>();
	        var peacockChildren = new Dictionary<string, LightCommand>();
	        var peacockChildOrder = new List<string>();

	        for (var moduleNum = 1; moduleNum <= 7; moduleNum++)
	        {
	            var label = $"Module {moduleNum}";
	            if (!CtlTables.ModuleLightMap.TryGetValue(label, out var lightCode))
	                continue;

	            var resolved = LightingResolution.ResolveModule(_show, moduleNum, col);
	            // A whole-module command is produced only when no side light is active for that
	            // module and a parent colour was resolved.
	            if (!resolved.ChildActive && resolved.ParentHex is { } parentHex)
	            {
	                var key = moduleNum.ToString();
	                moduleParents[key] = new LightCommand($"{lightCode}-{parentHex}", parentHex.ToString(), label, label);
	                moduleParentOrder.Add(key);
	            }
	        }

	        var peacock = LightingResolution.ResolvePeacock(_show, col);
	        // Peacock lights are sent either as one combined command or as one command per
	        // individual light, never both.
	        if (!peacock.Individual)
	        {
	            if (peacock.CompactHex is { } compactHex)
	            {
	                moduleParents["PeacockLightsParent"] = new LightCommand($"027-{compactHex}", compactHex.ToString(), "Peacock Lights", "Peacock Lights");
	                moduleParentOrder.Add("PeacockLightsParent");
	            }
	        }
	        else
	        {
	            foreach (var child in LightingResolution.PeacockLightLabels)
	            {
	                if (!CtlTables.PeacockChildCodes.TryGetValue(child, out var code))
	                    continue;

	                if (peacock.LightHex[child] is { } hex)
	                {
	                    peacockChildren[child] = new LightCommand($"{code}-{hex}", hex.ToString(), "Peacock " + child, child);
	                    peacockChildOrder.Add(child);
	                }
	            }
	        }

	        foreach (var label in new[] { "Spout/Helix Left", "Spout/Helix Right", "Dove Left", "Dove Right", "Back Row" })
	        {
	            if (!CtlTables.LightingCodeMap.TryGetValue(label, out var code))
	                continue;

	            var mountParent = label switch
	            {
	                "Spout/Helix Left" or "Spout/Helix Right" => "Spout/Helix",
	                "Dove Left" or "Dove Right" => "Dove",
	                _ => null,
	            };

	            var state = LightingResolution.ResolveGreenChild(_show, label, mountParent, col);
	            // These lights always produce a command, defaulting to black; black for a
	            // never-lit light is later dropped by the history check.
	            var hex = state.Item1 ?? "000000";

	            greenChildren[label] = new LightCommand($"{code}-{hex}", hex, label, label);
	            greenChildOrder.Add(label);
	        }

	        for (var moduleNum = 1; moduleNum <= 7; moduleNum++)
	        {
	            // Side lights are considered only for modules without a whole-module command in
	            // this column.
	            if (moduleParents.ContainsKey(moduleNum.ToString()))
	                continue;

	            foreach (var rowLabel in new[] { $"Module {moduleNum} - Left Side", $"Module {moduleNum} - Right Side" })
	            {
	                if (!CtlTables.ModuleChildCodes.TryGetValue(rowLabel, out var code))
	                    continue;

	                var cell = _show.GetCell(rowLabel, col);
	                var hex = NormalizeHex(cell?.Color);
	                // Side colours that are missing, not six hex digits after trimming '#', or
	                // black are left out.
	                if (hex is not null && hex != "000000")
	                {
	                    moduleChildren[rowLabel] = new LightCommand($"{code}-{hex}", hex, rowLabel, rowLabel);
	                    moduleChildOrder.Add(rowLabel);
	                }
	            }
	        }

	        var orderedCommands = new List<LightCommand>();
	        foreach (var key in moduleParentOrder)
	            orderedCommands.Add(moduleParents[key]);

	        foreach (var key in moduleChildOrder)
	            orderedCommands.Add(moduleChildren[key]);

	        foreach (var key in greenChildOrder)
	            orderedCommands.Add(greenChildren[key]);

	        foreach (var key in peacockChildOrder)
	            orderedCommands.Add(peacockChildren[key]);

	        return orderedCommands;
	    }

	    private static string? NormalizeHex(string? color)
	    {
	        if (string.IsNullOrEmpty(color))
	            return null;
	        // "#ff8800" normalizes to "FF8800"; anything that is not six characters after trimming
	        // returns null.
	        var trimmed = color.TrimStart('#').ToUpperInvariant();
	        return trimmed.Length == 6 ? trimmed : null;
	    }

	    /// <summary>
	    /// Module is the key into the lighting state; RowLabel is the grid row used for the
	    /// gradient-span checks.
	    /// </summary>
	    private sealed record LightCommand(string Command, string Hex, string? Module, string? RowLabel);
    }

    /// <summary>
    /// Levels is indexed by water level minus one, so levels 1 to 5 use entries 0 to 4.
    /// </summary>
    public sealed record WaterCommandSet(string Off, string[] Levels);
