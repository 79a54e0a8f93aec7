/*
 * Paints the static layer of the timeline grid for the rows and columns in view, in ordered
 * passes, and returns how many data cells it filled. The first pass fills each row's cells. Sweeps
 * rows go to their own painter. Lighting rows use gradient spans and parent or child colour
 * resolution, which share one peacock-state dictionary. Water and sweep rows use forward scanners
 * for held values, and other rows pick a colour by priority. Later passes add Spout/Helix blocked
 * spans, the area below the rows, grid lines, sweeps and Wave 2.0 overlays, and finally the
 * headers, which cover anything drawn beneath them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZALNOLIN.Core;
using ZALNOLIN.Core.Editing;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.App.Rendering;

public sealed partial class TimelineGridControl : FrameworkElement
{
	/// <summary>
	/// Returns the count of cells filled in the first pass only; column 0 hatching, blocked spans,
	/// grid lines, overlays and headers add nothing to it.
	/// </summary>
	private int DrawStaticContent(DrawingContext dc, double width, double height)
	{
		int drawn = 0;
		// Paints the whole area with the empty-cell brush first, so any cell that later draws
		// nothing shows the empty colour.
		dc.DrawRectangle(EmptyCellBrush, null, new Rect(0, 0, width, height));

		double rowH = Viewport.RowHeight;
		double headerW = Viewport.HeaderWidth;
		double pxPerCol = Viewport.PixelsPerColumn;
		// Floor keeps a partly scrolled-off column in view, e.g. ScrollColumn 3.6 gives firstCol
		// 3. Ceiling on the right edge does the same, e.g. 42.2 gives 43, which is then clamped to
		// the show's last column.
		int firstCol = Math.Max(0, (int)Math.Floor(Viewport.ScrollColumn));
		int lastCol = (int)Math.Ceiling(Viewport.XToColumn(width));
		if (Show is { } sh)
			lastCol = Math.Min(lastCol, sh.TotalCols - 1);
		int firstRow = 0;
		// Rows always start at 0 here. With height 500 and rowH 24, lastRow is min(count-1, 20),
		// so the partly visible row 20 is included; with no visible rows lastRow is -1 and every
		// row loop is skipped.
		int lastRow = Math.Min(_visibleRows.Count - 1, (int)(height / rowH));

		if (Show is { } show)
		{
			// One dictionary per draw call, handed to every parent and child lighting lookup
			// across all rows of this pass.
			var peacockStates = new Dictionary<int, LightingResolution.PeacockState>();
			for (int r = firstRow; r <= lastRow; r++)
			{
				DisplayRow row = _visibleRows[r];
				if (row.Kind == DisplayRowKind.GroupHeader)
					continue;
				// A sweeps row is drawn whole by the painter and counts as a single drawn cell,
				// whatever its contents.
				if (AdvancedSweepsView.IsSweepsRow(row.Label))
				{
					string? groupKey = row.GroupKey;
					bool sweepCollapsed = groupKey != null && _collapsedGroups.Contains(groupKey);
					AdvancedSweepsWpfPainter.DrawRow(
						dc,
						_sweepsView,
						row.Label,
						sweepCollapsed,
						r * rowH,
						rowH,
						headerW,
						pxPerCol,
						Viewport.ScrollColumn,
						firstCol,
						lastCol,
						VisualTreeHelper.GetDpi(this).PixelsPerDip);
					drawn++;
					continue;
				}

				// rowCells stays null when the grid has no entry for the label, so later lookups
				// on it use null-conditional access.
				show.Grid.TryGetValue(row.Label, out var rowCells);

				// Collects, per lighting row, the columns flagged as gradient starts together with
				// their gradient data; rows without any keep the list null and skip the span
				// lookup.
				List<(int FirstCol, GradientData Data)>? gradientSpans = null;
				if (IsLightingRow(row.Label) && rowCells != null)
				{
					foreach (var kv in rowCells)
					{
						var c = kv.Value;
						if (c is not null && c.GradientStart && c.GradientData is { Count: > 0 } g)
							(gradientSpans ??= []).Add((kv.Key, g));
					}
				}

				// These scanners are only assigned for the row kinds whose branch reads them, so
				// the null-forgiving defaults are never dereferenced on other rows.
				HoldForwardScanner<int> waterScan = null!;
				HashSet<int> shortSegCols = null!;
				if (IsWaterRow(row.Label))
				{
					// The selector reports whether a cell has a water level and which; a held
					// level above 0 at or before a column paints the hold brush for empty cells.
					waterScan = new(rowCells, static c => (c.Water.HasValue, c.Water.GetValueOrDefault()), 0);
					// Columns in short water segments get the yellow variants of the water and
					// hold brushes.
					shortSegCols = WaterSegments.GetShortSegmentColumns(rowCells, show.TotalCols - 1);
				}

				HoldForwardScanner<int> sweepScan = null!;
				if (row.Label == SweepParentLabel)
				{
					// The sweep parent row takes its held state from the Speed row's SweepSpeed
					// values, not from its own cells; speedCells may be null when there is no
					// Speed row.
					show.Grid.TryGetValue("Speed", out var speedCells);
					sweepScan = new(speedCells, static c => (c.SweepSpeed.HasValue, c.SweepSpeed.GetValueOrDefault()), 0);
				}

				double y = r * rowH;
				for (int c = firstCol; c <= lastCol; c++)
				{
					// Column 0 is always hatched, in every data row, never shows cell data and is
					// not counted.
					if (c == 0)
					{
						double hx = Viewport.ColumnToX(c);
						double hw = Math.Max(1, pxPerCol);
						dc.DrawRectangle(HatchBrush, null, new Rect(hx, y, hw, rowH - 1));
						continue;
					}
					// Cells inside the dragged range of an in-scope row are drawn shifted by the
					// drag delta as a live preview.
					bool dragPreview = _rearrangeDragActive
						&& _rearrangeDragDeltaCols != 0
						&& c >= _rearrangeDragFromCol
						&& c <= _rearrangeDragToCol
						&& RearrangeEditing.InScope(row.Label, _rearrangeScope);
					// A shifted cell landing past the last column is not drawn, e.g. TotalCols
					// 100, delta 5, c 96 gives 101 > 99.
					if (dragPreview && c + _rearrangeDragDeltaCols > show.TotalCols - 1)
						continue;

					CellData? cell = null;
					rowCells?.TryGetValue(c, out cell);
					// The preview offset is delta times column width, e.g. delta -2 at 12 px per
					// column moves the cell 24 px left.
					double x = Viewport.ColumnToX(c) + (dragPreview ? _rearrangeDragDeltaCols * pxPerCol : 0);
					double w = Math.Max(1, pxPerCol);
					// Height rowH-1 leaves the bottom pixel for the horizontal grid line.
					var rect = new Rect(x, y, w, rowH - 1);

					if (row.Label == "Rearrange")
					{
						// Always painted.
						dc.DrawRectangle(RearrangeYellow, null, rect);
						drawn++;
						continue;
					}

					if (row.Label == SelectionRowLabel)
					{
						dc.DrawRectangle(ChildGray, null, rect);
						drawn++;
						continue;
					}

					// Colour runs linearly across the span, t = (c - start) / (Count - 1). A span
					// starting at 10 with Count 5 gives t 0.5 at column 12; Count 1 gives t 0. If
					// no brush is cached the cell stays empty, and continue skips every other
					// branch either way.
					if (gradientSpans is not null && FindGradientSpanAt(gradientSpans, c) is (var spanStart, var gData))
					{
						double gt = gData.Count > 1
							? (double)(c - spanStart) / (gData.Count - 1)
							: 0.0;
						string gColor = ZALNOLIN.Core.ColorMath.Lerp(gData.StartColor, gData.EndColor, gt);
						if (TryGetCachedBrush(gColor, out var gBrush))
						{
							dc.DrawRectangle(gBrush, null, rect);
							drawn++;
						}
						continue;
					}

					if (LightingGroups.VisualFlowThroughParents.Contains(row.Label))
					{
						// The resolution starts from the last reset at or before the column,
						// clamped to at least 1. With no such reset (onStart below 1) an
						// unresolved cell stays empty instead of black.
						int onStart = show.LastResetColumnAtOrBefore(c);
						var (isLightsOn, computed) = LightingResolution.ResolveParentCellDisplay(
							show,
							row.Label,
							c,
							Math.Max(1, onStart),
							peacockStates);
						if (isLightsOn)
						{
							dc.DrawRectangle(LightsGreen, null, rect);
							if (w > 10)
							{
								FormattedText ft = GetCachedText("A", BoldTypeface, 11, WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
						else if (computed is { } bgColor)
						{
							string parentHex = bgColor;
							if (TryGetCachedBrush(parentHex, out var brush))
							{
								dc.DrawRectangle(brush, null, rect);
								drawn++;
							}
							else if (onStart >= 1)
							{
								dc.DrawRectangle(Brushes.Black, null, rect);
								drawn++;
							}
						}
						else if (onStart >= 1)
						{
							dc.DrawRectangle(Brushes.Black, null, rect);
							drawn++;
						}
					}
					else if (LightingGroups.ChildToFlowThroughParent.TryGetValue(row.Label, out var parentLabel))
					{
						// Child rows resolve against their flow-through parent the same way. They
						// fall back to black only when a reset at or after column 1 precedes the
						// cell.
						int last = show.LastResetColumnAtOrBefore(c);
						string? childColor = LightingResolution.ResolveChildCellDisplay(
							show,
							row.Label,
							parentLabel,
							c,
							Math.Max(1, last),
							peacockStates);
						if (childColor is not null && TryGetCachedBrush(childColor, out var brush))
						{
							dc.DrawRectangle(brush, null, rect);
							drawn++;
						}
						else if (last >= 1)
						{
							dc.DrawRectangle(Brushes.Black, null, rect);
							drawn++;
						}
					}
					else if (IsWaterRow(row.Label))
					{
						var highlight = shortSegCols?.Contains(c) == true;
						// The glyph shows 0 to 4 as digits and any other value as 5, and only when
						// the cell is wider than 10 px.
						if (cell?.Water is { } v)
						{
							dc.DrawRectangle(highlight ? WaterShortSegmentYellow : WaterBlue, null, rect);
							if (w > 10)
							{
								FormattedText ft = GetCachedText(v switch { 0 => "0", 1 => "1", 2 => "2", 3 => "3", 4 => "4", _ => "5" },
									BoldTypeface, 11, highlight ? BlackText : WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
						else if (waterScan.TryGetValueAtOrBefore(c, out int held) && held > 0)
						{
							dc.DrawRectangle(highlight ? WaterShortSegmentHoldBrush : WaterHoldBrush, null, rect);
							drawn++;
						}
					}
					else if (row.Label == SweepParentLabel)
					{
						if (sweepScan.TryGetValueAtOrBefore(c, out int sHeld) && sHeld > 0)
						{
							dc.DrawRectangle(SweepActiveOrange, null, rect);
							drawn++;
						}
					}
					else if (row.Label == "Reset Fountain")
					{
						if (cell?.Reset == true)
						{
							dc.DrawRectangle(ResetRed, null, rect);
							if (w > 10)
							{
								FormattedText ft = GetCachedText("X", BoldTypeface, 12, WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
					}
					else if (cell is not null)
					{
						// Priority: W on → WI tokens → FX on → chase on.
						if (cell.WaveStart.HasValue)
						{
							dc.DrawRectangle(WaterBlue, null, rect);
							if (cell.WaveStartMarker && w > 10)
							{
								FormattedText ft = GetCachedText("W", BoldTypeface, 12, WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
						else if (WaveIndividualValves.ContainsToken(cell.WaveCtl))
						{
							dc.DrawRectangle(WaveIndividualGreen, null, rect);
							if (w > 10)
							{
								FormattedText ft = GetCachedText("I", BoldTypeface, 12, WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
						else if (cell.LightingEffectsStart.HasValue)
						{
							dc.DrawRectangle(LightsGreen, null, rect);
							// The effect glyph needs more than 18 px. The first configured effect
							// in the listed order wins, and the plain "FX" fallback uses a smaller
							// 12 pt size.
							if (cell.LightingEffectsStartMarker && w > 18)
							{
								// Glyph marker: ✦ sparkle, ↔ bounce, ⇉ scroll, ⚡ flash, ▦ groups, ▥ gradient
								var cfg = cell.LightingEffectsConfig;
								string fxGlyph =
									cfg?.SparkleModules is not null ? "✦" :
									cfg?.BounceModules is not null ? "↔" :
									cfg?.ScrollModules is not null ? "⇉" :
									cfg?.FlashEffect is not null ? "⚡" :
									cfg is not null && IsGroupsConfigured(cfg) ? "▦" :
									cfg is not null && IsGradientConfigured(cfg) ? "▥" :
									"FX";
								FormattedText ft = GetCachedText(fxGlyph, BoldTypeface,
									fxGlyph == "FX" ? 12 : 14, WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
						else if (cell.ChaseStart.HasValue)
						{
							dc.DrawRectangle(ChaseTeal, null, rect);
							if (cell.ChaseStartMarker && w > 18)
							{
								FormattedText ft = GetCachedText("≡", BoldTypeface, 14, WhiteText);
								dc.DrawText(ft, new Point(x + (w - ft.Width) / 2, y + (rowH - ft.Height) / 2));
							}
							drawn++;
						}
						else if (CellBrush(cell) is { } brush)
						{
							dc.DrawRectangle(brush, null, rect);
							drawn++;
						}
					}
				}
			}
		}

		// Second pass: a Spout cell is shaded as blocked wherever Helix holds a positive water
		// level, and vice versa. It paints over the first pass, follows the same drag offset and
		// is not counted.
		if (Show is { } showSpoutHelix)
		{
			for (int r = firstRow; r <= lastRow; r++)
			{
				DisplayRow row = _visibleRows[r];
				if (row.Label is not ("Spout" or "Helix"))
					continue;
				showSpoutHelix.Grid.TryGetValue(row.Label == "Spout" ? "Helix" : "Spout", out var otherCells);
				HoldForwardScanner<int> otherWater = new(otherCells, static c => (c.Water.HasValue, c.Water.GetValueOrDefault()), 0);
				double y = r * rowH;
				for (int c = firstCol; c <= lastCol; c++)
				{
					if (otherWater.TryGetValueAtOrBefore(c, out int held) && held > 0)
					{
						bool dragPreview = _rearrangeDragActive
							&& _rearrangeDragDeltaCols != 0
							&& c >= _rearrangeDragFromCol
							&& c <= _rearrangeDragToCol
							&& RearrangeEditing.InScope(row.Label, _rearrangeScope);
						if (dragPreview && c + _rearrangeDragDeltaCols > showSpoutHelix.TotalCols - 1)
							continue;
						double x = Viewport.ColumnToX(c) + (dragPreview ? _rearrangeDragDeltaCols * pxPerCol : 0);
						double w = Math.Max(1, pxPerCol);
						dc.DrawRectangle(SpoutHelixBlockedBrush, null, new Rect(x, y, w, rowH - 1));
					}
				}
			}
		}

		// Everything below the last drawn row, which may itself be partial, gets the below-content
		// brush.
		double belowTop = (lastRow + 1) * rowH;
		if (belowTop < height)
			dc.DrawRectangle(BelowContentBrush, null, new Rect(0, belowTop, width, height - belowTop));

		// Going to lastRow+1 closes the bottom edge of the last row; horizontal lines start at the
		// header edge so the header column stays clean.
		for (int r = firstRow; r <= (lastRow + 1); r++)
		{
			double yLine = r * rowH;
			dc.DrawLine(GridPen, new Point(headerW, yLine), new Point(width, yLine));
		}
		for (int c = firstCol; c <= lastCol + 1; c++)
		{
			double xLine = Viewport.ColumnToX(c);
			// Vertical lines left of the header are skipped, and all of them stop at the bottom of
			// the drawn rows.
			if (xLine < headerW) continue;
			dc.DrawLine(GridPen, new Point(xLine, firstRow * rowH), new Point(xLine, belowTop));
		}

		// Third pass: sweeps lane blocks, valve traces and legends are drawn after the grid lines
		// so they sit on top of them; none are counted.
		for (int r = firstRow; r <= lastRow; r++)
		{
			DisplayRow row = _visibleRows[r];
			if (row.Kind == DisplayRowKind.GroupHeader)
				continue;
			if (AdvancedSweepsView.IsLaneRow(row.Label, out _))
			{
				AdvancedSweepsWpfPainter.DrawLaneBlocks(
					dc,
					_sweepsView,
					row.Label,
					r * rowH,
					rowH,
					headerW,
					pxPerCol,
					Viewport.ScrollColumn,
					firstCol,
					lastCol,
					VisualTreeHelper.GetDpi(this).PixelsPerDip);
			}
			else if (AdvancedSweepsView.IsValveRow(row.Label, out _, out _))
			{
				AdvancedSweepsWpfPainter.DrawValveTrace(
					dc,
					_sweepsView,
					row.Label,
					r * rowH,
					rowH,
					headerW,
					pxPerCol,
					Viewport.ScrollColumn,
					firstCol,
					lastCol);
			}
			else if (AdvancedSweepsView.IsLegendRow(row.Label))
			{
				AdvancedSweepsWpfPainter.DrawLegend(
					dc,
					row.Label,
					r * rowH,
					rowH,
					headerW,
					pxPerCol,
					Viewport.ScrollColumn,
					lastCol,
					VisualTreeHelper.GetDpi(this).PixelsPerDip);
			}
		}

		// Wave 2.0 drawing runs only when enabled: the header whose group key is "Wave 2.0 layers"
		// gets the wave row and each layer row gets its blocks.
		if (_wave2Enabled)
		{
			for (int r = firstRow; r <= lastRow; r++)
			{
				DisplayRow row = _visibleRows[r];
				if (row.Kind == DisplayRowKind.GroupHeader && row.GroupKey == "Wave 2.0 layers")
				{
					Wave2WpfPainter.DrawWaveRow(
						dc, _wave2Layers,
						r * rowH, rowH, headerW, pxPerCol,
						Viewport.ScrollColumn, firstCol, lastCol);
				}

				if (row.Kind != DisplayRowKind.GroupHeader && Wave2View.IsLayerRow(row.Label))
				{
					Wave2WpfPainter.DrawLayerBlocks(
						dc,
						_wave2Layers,
						row.Label,
						r * rowH,
						rowH,
						headerW,
						pxPerCol,
						Viewport.ScrollColumn,
						firstCol,
						lastCol,
						VisualTreeHelper.GetDpi(this).PixelsPerDip);
				}
			}
		}

		// Caret texts are built once and kept in fields for later frames.
		FormattedText caretOpen = _caretExpanded ??= BuildText("▼", HeaderTypeface, 9, WhiteText);
		FormattedText caretClosed = _caretCollapsed ??= BuildText("▶", HeaderTypeface, 9, WhiteText);

		for (int r = firstRow; r <= lastRow; r++)
		{
			DisplayRow row = _visibleRows[r];
			double y = r * rowH;

			if (row.Kind == DisplayRowKind.GroupHeader && row.GroupKey is null)
			{
				var headerBrush = row.HeaderStyle switch
				{
					RowHeaderStyle.WaterBlue => WaterBlue,
					RowHeaderStyle.LightsGreen => LightsGreen,
					RowHeaderStyle.Yellow => CoachBand,
					_ => FunctionsBandPurple,
				};
				// Group headers without a group key span the full width, covering any cells drawn on that row, so
				// their vertical grid lines and column 0 hatching are redrawn inside the band.
				dc.DrawRectangle(headerBrush, null, new Rect(0, y, width, rowH - 1));

				for (int c = firstCol; c <= lastCol + 1; c++)
				{
					double xLine = Viewport.ColumnToX(c);
					if (xLine >= headerW)
						dc.DrawLine(GridPen, new Point(xLine, y), new Point(xLine, y + rowH));
				}

				// The hatch is only redrawn when column 0 is in view and its left edge is not
				// under the header column.
				if (firstCol == 0)
				{
					double col0x = Viewport.ColumnToX(0);
					if (col0x >= headerW)
					{
						dc.DrawRectangle(HatchBrush, null, new Rect(col0x, y, Math.Max(1, pxPerCol), rowH - 1));
					}
				}

				// Each visible column with a note gets a centred pencil. Columns whose right edge
				// ends left of the header edge are skipped.
				if (row.Label == NotesRowLabel && ShowNotes)
				{
					Show? noteShow = Show;
					if (noteShow != null)
					{
						FormattedText pencil = GetCachedText("✏", BoldTypeface, 12, WhiteText);
						for (int col = firstCol; col <= lastCol; col++)
						{
							if (!noteShow.Notes.ContainsKey(col))
								continue;
							double cx = Viewport.ColumnToX(col);
							if (cx + pxPerCol < headerW)
								continue;
							DrawCached(dc, pencil, cx + (Math.Max(1, pxPerCol) - pencil.Width) / 2, y, rowH);
						}
					}
				}

				// The Coach header draws a star at each coach note column in view and its label at
				// x 8 with no caret. Every other group header gets a caret at 6, chosen from the
				// collapsed-sections set, and its label at 18.
				if (row.Label == "Coach")
				{
					CoachData? coach = Show?.Coach;
					if (coach != null)
					{
						FormattedText star = GetCachedText("✦", BoldTypeface, 12, WhiteText);
						foreach (CoachNote n in coach.Notes)
						{
							if (n.Col < firstCol || n.Col > lastCol)
								continue;
							double cx = Viewport.ColumnToX(n.Col);
							if (cx + pxPerCol < headerW)
								continue;
							DrawCached(dc, star, cx + (Math.Max(1, pxPerCol) - star.Width) / 2, y, rowH);
						}
					}

					DrawCached(dc, GetCachedText("Coach", BoldTypeface, 11, WhiteText),
						8, y, rowH);
				}
				else
				{
					bool sectionCollapsed = _collapsedSections.Contains(row.Label);
					DrawCached(dc, sectionCollapsed ? caretClosed : caretOpen,
						6, y, rowH);
					DrawCached(dc, GetCachedText(row.Label, BoldTypeface, 11, WhiteText),
						18, y, rowH);
				}
			}
			else
			{
				// Each header style maps to a background brush and a label colour readable on it.
				var (bgBrush, labelColor) = row.HeaderStyle switch
				{
					RowHeaderStyle.WaterBlue => (WaterBlue, WhiteText),
					RowHeaderStyle.LightsGreen => (LightsGreen, WhiteText),
					RowHeaderStyle.ChildGray => (ChildGray, BlackText),
					RowHeaderStyle.Yellow => (RearrangeYellow, BlackText),
					_ => (FunctionsRowPurple, WhiteText),
				};
				// Valve and legend continuation rows extend one pixel up over the row gap so they
				// join the band above. Valve water rows are inset: with rowH 24 the band runs from
				// y+2 for 19 px.
				Rect headerBand =
					AdvancedSweepsView.IsValveContinuationRow(row.Label) || AdvancedSweepsView.IsLegendContinuationRow(row.Label)
						? new Rect(0, y - 1.0, headerW, rowH)
						: AdvancedSweepsView.IsValveWaterRow(row.Label)
							? new Rect(0, y + 3.0 - 1.0, headerW, rowH - 5.0)
							: new Rect(0, y, headerW, rowH - 1);
				dc.DrawRectangle(bgBrush, null, headerBand);
				// Each indent level adds 14 px, e.g. level 2 puts the label at x 34.
				double labelX = 6.0 +
					(row.IndentLevel * 14.0);
				if (row.Kind == DisplayRowKind.GroupHeader)
				{
					FormattedText caret = _collapsedGroups.Contains(row.GroupKey!) ? caretClosed : caretOpen;
					if (AdvancedSweepsView.IsHeaderRow(row.Label) || row.GroupKey is "Wave 2.0 layers")
					{
						DrawCached(dc, caret, headerW - 8.0 - caret.Width, y, rowH);
					}
					else
					{
						DrawCached(dc, caret, labelX, y, rowH);
						labelX += 12.0;
					}
				}
				// Labels are bold for every row except group children.
				bool bold = row.Kind != DisplayRowKind.GroupChild;
				string label = GridLayout.HeaderText(row, Show?.UsesCyclone == true);
				DrawCached(dc, GetCachedText(label, bold ? BoldTypeface : HeaderTypeface, 11, labelColor), labelX, y, rowH);

				// The Rearrange row's header also gets a white rounded Done badge, with its label
				// centred on the rect from GetRearrangeDoneBadgeRect.
				if (row.Label == "Rearrange")
				{
					Rect badge = GetRearrangeDoneBadgeRect(y, rowH);
					dc.DrawRoundedRectangle(Brushes.White, null, badge, 4, 4);
					FormattedText badgeLabel = GetCachedText("Done", BoldTypeface, 10, BlackText);
					dc.DrawText(badgeLabel, new Point(
						badge.X + (badge.Width - badgeLabel.Width) / 2,
						badge.Y + (badge.Height - badgeLabel.Height) / 2));
				}
			}
		}
		return drawn;
	}
}
