/*
 * Translates legacy fountain control text into a Show by walking the parser's tokens in order;
 * each token has a column, an address and a data value. Timer (089) and pulsate (090) tokens set
 * values that WAVE groups later in the list use. Fade addresses pair with a colour token on the
 * same column, and WAVE group addresses are gathered per column. Everything else goes through
 * Dispatch to a decoder that writes cells on named rows. A shared consumed-index set stops tokens
 * absorbed by a fade or WAVE batch from being dispatched again. Counters and review items go into
 * the result, and Import copies the review items into column notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.Legacy;

public static class CtlImporter
{
    /// <summary>
    /// Maps each ring address to the rows its A and B bits write. Addresses 2 and 3 both land on
    /// the Ring 3 rows, which is why WriteRingLevel watches for clashes there. Address 7 uses
    /// Bazookas as its A row and Spout as its B row.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string RowA, string RowB)> RingAddresses = new Dictionary<int, (string, string)>
    {
        [1] = ("Ring 1 -> A", "Ring 1 -> B"),
        [2] = ("Ring 3 -> A", "Ring 3 -> B"),
        [3] = ("Ring 3 -> A", "Ring 3 -> B"),
        [4] = ("Ring 4 -> A", "Ring 4 -> B"),
        [5] = ("Ring 5 -> A", "Ring 5 -> B"),
        [6] = ("Sweeps -> A", "Sweeps -> B"),
        [7] = ("Bazookas", "Spout"),
        [8] = ("Candelabra -> A", "Candelabra -> B"),
    };

    /// <summary>
    /// Rows written by the 048 broadcast. Bazookas, Spout and Candelabra are not in this list, so a
    /// broadcast never changes them.
    /// </summary>
    private static readonly (string RowA, string RowB)[] BroadcastAllRings =
    {
        ("Ring 1 -> A", "Ring 1 -> B"),
        ("Ring 3 -> A", "Ring 3 -> B"),
        ("Ring 4 -> A", "Ring 4 -> B"),
        ("Ring 5 -> A", "Ring 5 -> B"),
        ("Sweeps -> A", "Sweeps -> B"),
    };

    private static readonly IReadOnlyDictionary<int, string> DirectWaterAddresses = new Dictionary<int, string>
    {
        [10] = "Peacock",
        [11] = "Helix",
        [13] = "Doves",
    };

    /// <summary>
    /// Address to single colour row. Many addresses share the one Back Row row, so two of them on
    /// the same column overwrite each other, and the later token wins.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> DirectLightAddresses = new Dictionary<int, string>
    {
        [17] = "Module 1",
        [18] = "Module 2",
        [19] = "Module 3",
        [20] = "Module 4",
        [21] = "Module 5",
        [22] = "Module 6",
        [23] = "Module 7",
        [504] = "Back Row",
        [505] = "Back Row",
        [509] = "Back Row",
        [510] = "Back Row",
        [514] = "Back Row",
        [515] = "Back Row",
        [519] = "Back Row",
        [520] = "Back Row",
        [524] = "Back Row",
        [525] = "Back Row",
        [529] = "Back Row",
        [530] = "Back Row",
        [534] = "Back Row",
        [535] = "Back Row",
        [536] = "Light 1",
        [537] = "Light 2",
        [538] = "Light 3",
        [539] = "Light 4",
        [540] = "Light 5",
        [541] = "Light 6",
        [542] = "Spout/Helix Left",
        [543] = "Spout/Helix Right",
        [544] = "Dove Left",
        [545] = "Dove Right",
    };

    /// <summary>
    /// Addresses in this set are dropped by Dispatch without a counter or review note.
    /// </summary>
    private static readonly HashSet<int> UnusedFixtureAddresses = new()
    {
        501, 502, 503,
        506, 507, 508,
        511, 512, 513,
        516, 517, 518,
        521, 522, 523,
        526, 527, 528,
        531, 532, 533,
    };

    /// <summary>
    /// One address paints the same colour on several rows. Addresses 51 and 52 list identical rows.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string[]> FanOutModuleAddresses = new Dictionary<int, string[]>
    {
        [49] = new[] { "Module 1", "Module 3", "Module 5", "Module 7" },
        [50] = new[] { "Module 2", "Module 4", "Module 6" },
        [51] = new[] { "Module 1", "Module 2", "Module 3", "Module 4", "Module 5", "Module 6", "Module 7" },
        [52] = new[] { "Module 1", "Module 2", "Module 3", "Module 4", "Module 5", "Module 6", "Module 7" },
    };

    /// <summary>
    /// Same fan-out idea for the Light rows. Addresses 26 and 41 list identical rows.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string[]> FanOutPeacockAddresses = new Dictionary<int, string[]>
    {
        [25] = new[] { "Light 1", "Light 3", "Light 5" },
        [26] = new[] { "Light 2", "Light 4", "Light 6" },
        [41] = new[] { "Light 2", "Light 4", "Light 6" },
        [27] = new[] { "Light 1", "Light 2", "Light 3", "Light 4", "Light 5", "Light 6" },
    };

    /// <summary>
    /// Fade address to the rows it fades. DecodeFade pairs a fade with a colour token only when
    /// that token's row array matches this one element by element in the same order. For example,
    /// 149 pairs with colour address 49, and 127 pairs with 27.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string[]> FadeTargets = new Dictionary<int, string[]>
    {
        [117] = new[] { "Module 1" }, [118] = new[] { "Module 2" }, [119] = new[] { "Module 3" },
        [120] = new[] { "Module 4" }, [121] = new[] { "Module 5" }, [122] = new[] { "Module 6" }, [123] = new[] { "Module 7" },
        [127] = new[] { "Light 1", "Light 2", "Light 3", "Light 4", "Light 5", "Light 6" },
        [149] = new[] { "Module 1", "Module 3", "Module 5", "Module 7" },
        [150] = new[] { "Module 2", "Module 4", "Module 6" },
        [157] = new[] { "Back Row" },
        [601] = new[] { "Module 1" }, [602] = new[] { "Module 2" }, [603] = new[] { "Module 3" },
        [606] = new[] { "Module 6" }, [607] = new[] { "Module 7" },
        [604] = new[] { "Back Row" }, [605] = new[] { "Back Row" },
        [609] = new[] { "Back Row" }, [610] = new[] { "Back Row" },
        [614] = new[] { "Back Row" }, [615] = new[] { "Back Row" },
        [619] = new[] { "Back Row" }, [620] = new[] { "Back Row" },
        [624] = new[] { "Back Row" }, [625] = new[] { "Back Row" },
        [629] = new[] { "Back Row" }, [630] = new[] { "Back Row" },
        [634] = new[] { "Back Row" }, [635] = new[] { "Back Row" },
        [636] = new[] { "Light 1" }, [637] = new[] { "Light 2" }, [638] = new[] { "Light 3" },
        [639] = new[] { "Light 4" }, [640] = new[] { "Light 5" }, [641] = new[] { "Light 6" },
        [642] = new[] { "Spout/Helix Left" }, [643] = new[] { "Spout/Helix Right" },
        [644] = new[] { "Dove Left" }, [645] = new[] { "Dove Right" },
    };

    /// <summary>
    /// Fade addresses in this set get a review note instead of a fade.
    /// </summary>
    private static readonly HashSet<int> UnsupportedFadeAddresses = new() { 155, 156, 401, 402, 403, 404, 405, 406, 407, 409, 410, 411, 412, 413, 414, 415 };

    /// <summary>
    /// Reverse lookup from a WAVE chart command number to its chart label. Each Command string is
    /// parsed as an int when the class is first used.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> WaveGroupByAddress = CtlTables.WaveChart.ToDictionary(kv => int.Parse(kv.Value.Command), kv => kv.Key);
    /// <summary>
    /// Data value to (action, direction). Each table key is split at its last dash, so a key of the
    /// form "action-direction" becomes its two halves.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, (string Action, string? Direction)> WaveActionByValue = CtlTables.WaveActionValues.ToDictionary(kv => int.Parse(kv.Value),
        kv =>
        {
            var dash = kv.Key.LastIndexOf('-');
            return (kv.Key[..dash], (string?)kv.Key[(dash + 1)..]);
        });

    /// <summary>
    /// Pairs swapped by the 080 command. Unlike the broadcast list, this one includes the
    /// Candelabra rows.
    /// </summary>
    private static readonly (string RowA, string RowB)[] SwapAbRings =
    {
        ("Ring 1 -> A", "Ring 1 -> B"),
        ("Ring 3 -> A", "Ring 3 -> B"),
        ("Ring 4 -> A", "Ring 4 -> B"),
        ("Ring 5 -> A", "Ring 5 -> B"),
        ("Sweeps -> A", "Sweeps -> B"),
        ("Candelabra -> A", "Candelabra -> B"),
    };

    /// <summary>
    /// Fades are measured in columns, so one column stands for a tenth of a second.
    /// </summary>
    private const int MaxFadeColumns = 999; // Table L's documented maximum fade duration (99.9 seconds)

    /// <summary>
    /// Addresses in this range are kept as raw text on the Wave row rather than decoded.
    /// </summary>
    private static bool IsWaveSystemAddress(int address) => address is >= 700 and <= 749;
    /// <summary>
    /// Token addresses DecodeWaveGroupBatch gathers into one Wave Builder cue per column.
    /// </summary>
    private static bool IsWaveGroupAddress(int address) => address is (>= 217 and <= 223) or (>= 249 and <= 255);
    private static bool IsSilentlyIgnored(int address) => address is 87 or 88 or 91;

    public static CtlImportResult Import(string ctlText)
    {
        var show = new Show();
        var result = new CtlImportResult { Show = show };
        // Parse the whole text first; DecodeFade and DecodeWaveGroupBatch need to look ahead at
        // later tokens.
        var tokens = CtlLegacyParser.Parse(ctlText).ToList();
        // Tracks the highest column any command reaches, including the span of fades and wave
        // cues, and sets TotalCols.
        var maxUsedColumn = 0;
        // Indices of tokens already absorbed by a fade (its colour token) or a WAVE batch; the
        // main loop skips these.
        var consumedIndices = new HashSet<int>();
        // Set by a 089 token and held until the next one, so it only affects WAVE groups later in
        // the token order. For example, data 2500 gives 2.5 s.
        var fireworkPulsateSeconds = 0d;
        // Set by a 090 token in hundredths. For example, data 150 gives 1.5 s.
        var timerSeconds = 0d;

        for (var i = 0; i < tokens.Count; i++)
        {
            if (consumedIndices.Contains(i))
            {
                continue;
            }

            var token = tokens[i];
            maxUsedColumn = Math.Max(maxUsedColumn, token.Column);

            if (token.Address == 89)
            {
                fireworkPulsateSeconds = token.Data / 1000d;
                continue;
            }

            if (token.Address == 90)
            {
                timerSeconds = token.Data / 100d;
                continue;
            }

            // Fades are handled before Dispatch because they need the token list to find their
            // colour partner.
            if (FadeTargets.TryGetValue(token.Address, out var fadeRows))
            {
                DecodeFade(show, result, tokens, i, fadeRows, consumedIndices);
                // Extends the show to cover the fade span, using the same clamp as DecodeFade. For
                // example, a fade at column 40 with data 20 reaches column 59.
                maxUsedColumn = Math.Max(maxUsedColumn, token.Column + Math.Min(Math.Max(1, token.Data), MaxFadeColumns) - 1);
                continue;
            }

            // WAVE group tokens are handled before Dispatch because the whole column's group
            // tokens become one cue.
            if (IsWaveGroupAddress(token.Address))
            {
                var endColumn = DecodeWaveGroupBatch(show, result, tokens, i, timerSeconds, fireworkPulsateSeconds, consumedIndices);
                maxUsedColumn = Math.Max(maxUsedColumn, endColumn);
                continue;
            }

            Dispatch(show, result, token.Column, token.Address, token.Data);
        }

        // One past the highest used column.
        show.TotalCols = maxUsedColumn + 1;
        // Only the first review item for a column becomes that column's note, and an existing note
        // is never overwritten. Every item's column is still added to ManualNoteColumns.
        foreach (var item in result.ReviewItems)
        {
            if (!show.Notes.ContainsKey(item.Column))
            {
                show.Notes[item.Column] = item.Message;
            }

            show.ManualNoteColumns.Add(item.Column);
        }

        return result;
    }

    /// <summary>
    /// Routes one token to its decoder. The first matching test wins, so address 24 goes to
    /// DecodeBackRow, not to the colour tables. Anything that matches nothing becomes a review
    /// item.
    /// </summary>
    private static void Dispatch(Show show, CtlImportResult result, int col, int address, int data)
    {
        if (address == 99) // Manual Reset (Sys &H176)
        {
            show.GetOrCreateCell("Reset Fountain", col).Reset = true;
            return;
        }

        if (RingAddresses.TryGetValue(address, out var ring))
        {
            DecodeRing(show, result, col, address, ring.RowA, ring.RowB, data);
            return;
        }

        if (address == 48) // Broadcast argument (Sys &H183)
        {
            DecodeBroadcastAll(show, result, col, data);
            return;
        }

        if (address == 9) // Curtain & Wave Water Control (Sys &H168)
        {
            DecodeCurtainWave(show, result, col, data);
            return;
        }

        if (address == 24) // Back Curtain — interior + perimeter (Sys &H171)
        {
            DecodeBackRow(show, result, col, data);
            return;
        }

        if (address == 80) // Pump A/B Swap (Sys &H199)
        {
            DecodeSwapAB(show, result, col, data);
            return;
        }

        if (address is 33 or 34) // Sweep Speed (Sys &H184 / &H185)
        {
            DecodeSweepSpeed(show, result, col, address == 33 ? "T" : "O", data);
            return;
        }

        if (UnsupportedFadeAddresses.Contains(address))
        {
            // Stores the raw "address-data" text as the item's token alongside the message, a
            // pattern the other review items here follow.
            result.ReviewItems.Add(new CtlReviewItem(col, $"{address:D3}-{data:D3}: legacy LED Fade command — not converted, no modern target row for this fixture", $"{address:D3}-{data:D3}"));
            return;
        }

        if (UnusedFixtureAddresses.Contains(address))
        {
            return;
        }

        if (DirectWaterAddresses.TryGetValue(address, out var directWaterRow))
        {
            // Only levels 0–5 are accepted; anything else is reported and leaves the cell
            // untouched.
            var level = DecodeDirectWaterLevel(data);
            if (level is null)
            {
                result.ReviewItems.Add(new CtlReviewItem(col, $"{address:D3}-{data:D3}: unrecognized water level — ignored", $"{address:D3}-{data:D3}"));
                return;
            }

            show.GetOrCreateCell(directWaterRow, col).Water = level;
            return;
        }

        if (DirectLightAddresses.TryGetValue(address, out var directLightRow))
        {
            WriteTableKColor(show, result, col, address, data, directLightRow);
            return;
        }

        // Each row is decoded separately, so an unrecognised colour adds one review item per row.
        if (FanOutModuleAddresses.TryGetValue(address, out var moduleRows))
        {
            foreach (var row in moduleRows)
            {
                WriteTableKColor(show, result, col, address, data, row);
            }

            return;
        }

        if (FanOutPeacockAddresses.TryGetValue(address, out var peacockRows))
        {
            foreach (var row in peacockRows)
            {
                WriteTableKColor(show, result, col, address, data, row);
            }

            return;
        }

        if (address == 54) // Voice of the Fountain
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"054-{data:D3}: \"Voice of the Fountain\" cataloged preset — ZALNOLIN has no formation library, command ignored", $"054-{data:D3}"));
            return;
        }

        // These three addresses add to a named counter instead of creating a per-column note.
        if (address is 69 or 85 or 86) // Light-1 Sweep Timer (&H177, obsolete)
        {
            result.Increment($"Obsolete address {address:D3} (no replacement) ignored");
            return;
        }

        if (IsSilentlyIgnored(address))
        {
            return;
        }

        if (IsWaveSystemAddress(address))
        {
            AppendWaveCtl(show, col, $"{address:D3}-{data:D3}");
            return;
        }

        // Sweep-to-limit commands are kept as raw text on the Speed row and also flagged for
        // review.
        if (address is >= 35 and <= 47) // Sweep-to-limit "set start/end point" system
        {
            AppendSweepCtl(show, col, $"{address:D3}-{data:D3}");
            result.ReviewItems.Add(new CtlReviewItem(col, $"{address:D3}-{data:D3}: unrecognized Sweep-to-Limit command — kept raw, not shown in grid/simulator", $"{address:D3}-{data:D3}"));
            return;
        }

        result.ReviewItems.Add(new CtlReviewItem(col, $"{address:D3}-{data:D3}: unrecognized command — ignored", $"{address:D3}-{data:D3}"));
    }

    /// <summary>
    /// Decodes the packed ring value into bypass, A, B and level. A bypass flag is only counted;
    /// decoding still continues. With neither side selected, a level of 0 is dropped silently and
    /// any other level is reported. Level 6 is reported here because only the broadcast treats it
    /// as a formation. Otherwise the level goes to each selected side's row.
    /// </summary>
    private static void DecodeRing(Show show, CtlImportResult result, int col, int address, string rowA, string rowB, int data)
    {
        var bits = LegacyCtlTables.RingBits.Decode(data);
        var token = $"{address:D3}-{data:D3}";

        if (bits.Bypass)
        {
            result.Increment("Bypass valve command (A/B connect, obsolete since 2014) ignored");
        }

        if (!bits.A && !bits.B)
        {
            if (bits.Level != 0)
            {
                result.ReviewItems.Add(new CtlReviewItem(col, $"{token}: water level {bits.Level} with no A/B side selected — ignored", token));
            }

            return;
        }

        if (bits.Level == 6)
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"{token}: Wedding Cake water level (6) not supported on this fixture — command ignored", token));
            return;
        }

        if (bits.Level > 6)
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"{token}: unrecognized water level {bits.Level} — command ignored", token));
            return;
        }

        if (bits.A)
        {
            WriteRingLevel(show, result, rowA, col, bits.Level, token);
        }

        if (bits.B)
        {
            WriteRingLevel(show, result, rowB, col, bits.Level, token);
        }
    }

    /// <summary>
    /// Addresses 2 and 3 both write the Ring 3 rows, so a second write on the same column with a
    /// different level is reported. The later write still replaces the earlier one; equal levels
    /// produce no note.
    /// </summary>
    private static void WriteRingLevel(Show show, CtlImportResult result, string row, int col, int level, string token)
    {
        if (row is "Ring 3 -> A" or "Ring 3 -> B" && show.GetCell(row, col)?.Water is { } existing && existing != level)
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"Ring 2 (now Ring 3) collided with a real Ring 3 command here — kept level {level} from {token} (last one wins)"));
        }

        show.GetOrCreateCell(row, col).Water = level;
    }

    private static void DecodeBroadcastAll(Show show, CtlImportResult result, int col, int data)
    {
        // Local helper that closes over show and col so the formation lines below stay short.
        void SetLevel(string row, int level) => show.GetOrCreateCell(row, col).Water = level;
        var bits = LegacyCtlTables.RingBits.Decode(data);
        var token = $"048-{data:D3}";

        if (bits.Bypass)
        {
            result.Increment("Bypass valve command (048, obsolete since 2014) ignored");
        }

        if (!bits.A && !bits.B)
        {
            if (bits.Level != 0)
            {
                result.ReviewItems.Add(new CtlReviewItem(col, $"{token}: level {bits.Level} with no A/B side selected — ignored", token));
            }

            return;
        }

        // Level 6 = Wedding Cake: outside water goes manual, interior rings use formation levels — no "Ring 2" step.
        if (bits.Level == 6)
        {
            // The Wedding Cake formation sets fixed levels per ring rather than one shared level:
            // 1, 3, 4, 5 and 5 on the selected side or sides.
            if (bits.A) { SetLevel("Ring 1 -> A", 1); SetLevel("Ring 3 -> A", 3); SetLevel("Ring 4 -> A", 4); SetLevel("Ring 5 -> A", 5); SetLevel("Sweeps -> A", 5); }
            if (bits.B) { SetLevel("Ring 1 -> B", 1); SetLevel("Ring 3 -> B", 3); SetLevel("Ring 4 -> B", 4); SetLevel("Ring 5 -> B", 5); SetLevel("Sweeps -> B", 5); }
            result.ReviewItems.Add(new CtlReviewItem(col, token + ": Wedding Cake formation (level 6) — Ring 2 step skipped, no Ring 2 row exists (superseded by Ring 3, already set to 3)", token));
            return;
        }

        if (bits.Level > 6)
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"{token}: unrecognized water level {bits.Level} — command ignored", token));
            return;
        }

        // For levels 0–5, every broadcast ring on each selected side gets the same level.
        foreach (var (rowA, rowB) in BroadcastAllRings)
        {
            if (bits.A)
            {
                show.GetOrCreateCell(rowA, col).Water = bits.Level;
            }

            if (bits.B)
            {
                show.GetOrCreateCell(rowB, col).Water = bits.Level;
            }
        }
    }

    /// <summary>
    /// Splits the data into a level (low four bits) and flags at 16 (select), 32 (front) and 64
    /// (back). The back flag counts only when front is also set. For example, 113 gives level 1
    /// with all three flags: it counts the bypass, then appends "255-001" to the Wave row. A bare 5
    /// has no flags and is reported.
    /// </summary>
    private static void DecodeCurtainWave(Show show, CtlImportResult result, int col, int data)
    {
        var level = data & 15;
        var selectBit = (data & 16) != 0;
        var front = (data & 32) != 0;
        var back = front && (data & 64) != 0;

        if (back && front)
        {
            result.Increment("Peacock ON / Back Curtain OFF bypass (009, obsolete since 2015) ignored");
        }
        else if (front)
        {
            result.Increment("WAVE water main valve (009, no modern equivalent) ignored");
        }

        // With the select bit set, only whether the level is nonzero matters; it becomes 255-001
        // or 255-000 on the Wave row.
        if (selectBit)
        {
            AppendWaveCtl(show, col, level > 0 ? "255-001" : "255-000");
            return;
        }

        if (!front && !back && level > 0)
        {
            var token = $"009-{data:D3}";
            result.ReviewItems.Add(new CtlReviewItem(col, token + ": water level with no Front-Curtain/WAVE selector bit — ignored", token));
        }
    }

    /// <summary>
    /// Bit 16 selects green (colour 6) and bit 32 selects yellow (colour 4), with yellow taking
    /// priority. For example, 48 sets both, adds to the defaulted-to-Yellow counter and writes
    /// colour 4. Zero writes colour 0.
    /// </summary>
    private static void DecodeBackRow(Show show, CtlImportResult result, int col, int data)
    {
        var green = (data & 16) != 0;
        var yellow = (data & 32) != 0;

        if (!green && !yellow)
        {
            show.GetOrCreateCell("Back Row", col).Color = LegacyCtlTables.DecodeTableKColor(0);
            return;
        }

        if (green && yellow)
        {
            result.Increment("Back Row: Green+Yellow both set (024-048) — defaulted to Yellow");
        }
        else
        {
            result.Increment("Back Curtain converted to Back Row color");
        }

        var ledNumber = yellow ? 4 : 6;
        show.GetOrCreateCell("Back Row", col).Color = LegacyCtlTables.DecodeTableKColor(ledNumber)!;
    }

    /// <summary>
    /// For each pair, reads the last water level of each side from the Show for this column and
    /// writes them crosswise. A side with no earlier level becomes 0. For example, A at 3 with B
    /// never set gives A 0 and B 3. Pairs with neither side set are left alone. The data value only
    /// appears in the review text.
    /// </summary>
    private static void DecodeSwapAB(Show show, CtlImportResult result, int col, int data)
    {
        foreach (var (rowA, rowB) in SwapAbRings)
        {
            var keptA = show.LastWaterLevelAtOrBefore(rowA, col);
            var keptB = show.LastWaterLevelAtOrBefore(rowB, col);
            if (keptA is null && keptB is null)
            {
                continue;
            }

            show.GetOrCreateCell(rowA, col).Water = keptB ?? 0;
            show.GetOrCreateCell(rowB, col).Water = keptA ?? 0;
        }

        var token = $"080-{data:D3}";
        result.ReviewItems.Add(new CtlReviewItem(col, token + ": A/B water swap applied (untested against real hardware — verify this looks right)", token));
    }

    /// <summary>
    /// Value 8 (pause) and 0 both stop the sweep, and only the pause adds a review note. Other
    /// values are matched first against the last three digits of the sweep table's short and long
    /// commands for the direction. Only if none match is the older 16-per-speed packing tried.
    /// </summary>
    private static void DecodeSweepSpeed(Show show, CtlImportResult result, int col, string direction, int data)
    {
        if (data == 8)
        {
            show.GetOrCreateCell("Speed", col).SweepSpeed = 0;
            show.GetOrCreateCell("Direction", col).SweepDirection = direction;
            var token = $"{(direction == "T" ? "033" : "034")}-{data:D3}";
            result.ReviewItems.Add(new CtlReviewItem(col, token + ": Sweep Pause has no equivalent in ZALNOLIN — treated as Stop", token));
            return;
        }

        if (data == 0)
        {
            show.GetOrCreateCell("Speed", col).SweepSpeed = 0;
            show.GetOrCreateCell("Direction", col).SweepDirection = direction;
            return;
        }

        if (CtlTables.SweepsCommands.TryGetValue(direction, out var sweep))
        {
            foreach (var (speedIndexText, speedName) in CtlTables.SpeedNames)
            {
                if (speedName == "Stop" || !sweep.TryGetValue(speedName, out var cmd))
                {
                    continue;
                }

                // Compares three-digit text, so data 7 matches a command ending in "007".
                var shortValue = cmd.S[^3..];
                var longValue = cmd.L[^3..];
                if (data.ToString("D3") == shortValue)
                {
                    WriteSweep(show, col, int.Parse(speedIndexText), direction, "S");
                    return;
                }

                if (data.ToString("D3") == longValue)
                {
                    WriteSweep(show, col, int.Parse(speedIndexText), direction, "L");
                    return;
                }
            }
        }

        // Legacy packing is speed × 16 + distance code. For example, 34 is 2 × 16 + 2, meaning
        // speed 2, long; 49 is speed 3, short. Codes 0 and 1 both mean short, and speeds outside
        // 1–7 are reported.
        var distanceValue = data % 16;
        var speedIndex = (data - distanceValue) / 16;
        if (speedIndex is >= 1 and <= 7 && distanceValue is 0 or 1 or 2)
        {
            var distance = distanceValue == 2 ? "L" : "S";
            WriteSweep(show, col, speedIndex, direction, distance);
            result.Increment("Legacy Sweep Speed (Table D1, pre-2014 format) decoded");
            return;
        }

        var unknownToken = $"{(direction == "T" ? "033" : "034")}-{data:D3}";
        result.ReviewItems.Add(new CtlReviewItem(col, unknownToken + ": unrecognized Sweep Speed command — ignored", unknownToken));
    }

    /// <summary>
    /// A sweep always sets speed, direction and distance together on their three rows, all at the
    /// same column.
    /// </summary>
    private static void WriteSweep(Show show, int col, int speedIndex, string direction, string distance)
    {
        show.GetOrCreateCell("Speed", col).SweepSpeed = speedIndex;
        show.GetOrCreateCell("Direction", col).SweepDirection = direction;
        show.GetOrCreateCell("Distance", col).SweepDistance = distance;
    }

    /// <summary>
    /// The duration is the data value in columns, at least 1 and at most MaxFadeColumns. The colour
    /// partner must come after the fade on the same column; the scan stops at the first token with
    /// a different column, so it relies on same-column tokens being next to each other. A colour
    /// token before the fade has already been dispatched and cannot pair.
    /// </summary>
    private static void DecodeFade(Show show, CtlImportResult result, List<LegacyCtlToken> tokens, int index, string[] rows, HashSet<int> consumed)
    {
        var fadeToken = tokens[index];
        var durationColumns = Math.Max(1, fadeToken.Data);
        if (durationColumns > MaxFadeColumns)
        {
            var fadeText = $"{fadeToken.Address:D3}-{fadeToken.Data:D3}";
            result.ReviewItems.Add(new CtlReviewItem(fadeToken.Column, $"{fadeText}: fade duration exceeds Table L's documented max (99.9s / {MaxFadeColumns} columns) — clamped", fadeText));
            durationColumns = MaxFadeColumns;
        }

        var colorTokenIndex = -1;
        (string[] Rows, string Color)? colorInfo = null;
        for (var j = index + 1; j < tokens.Count && tokens[j].Column == fadeToken.Column; j++)
        {
            if (consumed.Contains(j))
            {
                continue;
            }

            var info = TryDecodeColorToken(tokens[j].Address, tokens[j].Data);
            // A token that decodes to a colour for different rows is passed over, and the search
            // carries on.
            if (info is not null && info.Value.Rows.SequenceEqual(rows))
            {
                colorInfo = info;
                colorTokenIndex = j;
                break;
            }
        }

        if (colorInfo is null)
        {
            var fadeText = $"{fadeToken.Address:D3}-{fadeToken.Data:D3}";
            result.ReviewItems.Add(new CtlReviewItem(fadeToken.Column, $"{fadeText}: LED Fade command with no matching color command on the same line — ignored", fadeText));
            return;
        }

        // Marking the partner consumed stops the main loop from also painting the target colour at
        // the fade's first column.
        consumed.Add(colorTokenIndex);
        var endColumn = fadeToken.Column + durationColumns - 1;
        foreach (var row in rows)
        {
            // The start colour is whatever BackwardScanColor returns for this row at the fade
            // column, or black if it returns nothing.
            var fromHex = show.BackwardScanColor(row, fadeToken.Column, 0) ?? "#000000";
            for (var column = fadeToken.Column; column <= endColumn; column++)
            {
                // t runs from 0 at the first column to 1 at the last. For example, over 11
                // columns, the sixth column gets 5/10 = 0.5. A one-column fade jumps straight to
                // the target.
                var t = durationColumns > 1 ? (double)(column - fadeToken.Column) / (durationColumns - 1) : 1d;
                show.GetOrCreateCell(row, column).Color = ColorMath.Lerp(fromHex, colorInfo.Value.Color, t);
            }
        }

        result.Increment("Legacy LED Fade (Table L) converted to a color transition");
    }

    /// <summary>
    /// Gathers every WAVE group token on this column, starting from index, and marks each consumed
    /// even when it cannot be decoded. Returns the last column of the cue, or 0 when nothing
    /// decoded, which leaves Import's maximum unchanged.
    /// </summary>
    private static int DecodeWaveGroupBatch(Show show, CtlImportResult result, List<LegacyCtlToken> tokens, int index, double timerSeconds, double fireworkSeconds, HashSet<int> consumed)
    {
        var col = tokens[index].Column;
        var actions = new List<WaveAction>();
        // C+D+G+I+O+Q+S all write different individual modules in the same Sys &H18A-&H1EA slot (one per WaveHeader case) — e.g. the
        // show's single "all modules on" opener. Collapsing each to "all" would conflate them all into one indistinguishable Wave
        // builder cell, so merge them into a single multi-module action instead.
        for (var j = index; j < tokens.Count && tokens[j].Column == col; j++)
        {
            if (!IsWaveGroupAddress(tokens[j].Address))
            {
                continue;
            }

            consumed.Add(j);
            var action = DecodeWaveAction(tokens[j].Address, tokens[j].Data, fireworkSeconds);
            if (action is not null)
            {
                actions.Add(action);
            }
            else
            {
                result.ReviewItems.Add(new CtlReviewItem(col, $"{tokens[j].Address:D3}-{tokens[j].Data:D3}: unrecognized WAVE group command — ignored", $"{tokens[j].Address:D3}-{tokens[j].Data:D3}"));
            }
        }

        if (actions.Count == 0)
        {
            return 0;
        }

        // Module-number actions become one merged action and come first, followed by group
        // actions, so the merged one always fills Action1 when present.
        var individualActions = actions.Where(a => a.Individual.Count > 0).ToList();
        var groupActions = actions.Where(a => a.Individual.Count == 0).ToList();
        var merged = new List<WaveAction>();
        if (individualActions.Count > 0)
        {
            merged.Add(MergeIndividualModuleActions(individualActions));
        }

        merged.AddRange(groupActions);
        // Only two actions fit the config. For example, one merged action plus three group actions
        // drops two.
        var dropped = Math.Max(0, merged.Count - 2);
        var config = new WaveConfig
        {
            Action1 = merged[0],
            Action2 = merged.Count > 1 ? merged[1] : new WaveAction(),
            Timer = timerSeconds,
            StartCol = col,
        };

        var firework = config.Action1.Action == "wave" || config.Action2.Action == "wave";
        // One column per tenth of timerSeconds, at least 1, plus 10 more if either action is
        // "wave". For example, 2.5 s gives 25 columns, or 35 with a wave action; from column 100
        // that ends at 134.
        var durationColumns = Math.Max(1, (int)Math.Round(timerSeconds * 10)) + (firework ? 10 : 0);
        var endColumn = col + durationColumns - 1;
        // Every cell in the span knows the cue's start and end, but only the first carries the
        // marker and the config.
        for (var column = col; column <= endColumn; column++)
        {
            var cell = show.GetOrCreateCell("Wave", column);
            cell.WaveStart = col;
            cell.WaveEnd = endColumn;
            cell.WaveStartMarker = column == col;
            cell.WaveConfig = column == col ? config : null;
        }

        if (dropped > 0)
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"{dropped} additional simultaneous WAVE choreography command(s) here exceed ZALNOLIN's 2-action Wave model — not shown (kept the first 2)"));
        }

        result.Increment("Legacy WAVE group command converted to a Wave Builder cue");
        return endColumn;
    }

    /// <summary>Combines several per-module ("all on/off") WAVE actions sharing one Wave group slot into a single action whose
    /// Individual list names every module involved — see <see cref="WaveAction.Individual"/>.</summary>
    private static WaveAction MergeIndividualModuleActions(List<WaveAction> individualActions)
    {
        // Action, direction and pulsate come from the first action that is not "all-off", or from
        // the first action if all are off. Module lists are concatenated in order, so duplicates
        // are kept.
        var firstConcreteAction = individualActions.FirstOrDefault(a => a.Action != "all-off") ?? individualActions[0];
        var merged = new WaveAction
        {
            Action = firstConcreteAction.Action,
            Direction = firstConcreteAction.Direction,
            Pulsate = firstConcreteAction.Pulsate,
        };
        foreach (var action in individualActions)
        {
            merged.Individual.AddRange(action.Individual);
        }

        return merged;
    }

    /// <summary>
    /// The chart label comes from the address. A numeric label means a single module; any other
    /// label names a group. Data is checked in order: all-on, all-off, those two plus 2
    /// (pulsating), an exact action value, then an action value plus 2 (pulsating). For example, if
    /// AllOn parsed to 1, data 3 would be a pulsating all-on. Chart values take precedence over the
    /// action table when both match.
    /// </summary>
    private static WaveAction? DecodeWaveAction(int address, int data, double fireworkSeconds)
    {
        if (!WaveGroupByAddress.TryGetValue(address, out var chartLabel))
        {
            return null;
        }

        if (!CtlTables.WaveChart.TryGetValue(chartLabel, out var entry))
        {
            return null;
        }

        var action = new WaveAction();
        if (int.TryParse(chartLabel, out var moduleNumber))
        {
            action.Individual = new List<int> { moduleNumber };
        }
        else
        {
            action.Group = chartLabel;
        }

        var allOnValue = int.Parse(entry.AllOn);
        var allOffValue = int.Parse(entry.AllOff);

        if (data == allOnValue)
        {
            action.Action = "all-on";
            return action;
        }

        if (data == allOffValue)
        {
            action.Action = "all-off";
            return action;
        }

        if (data == allOnValue + 2)
        {
            action.Action = "all-on";
            action.Pulsate = fireworkSeconds;
            return action;
        }

        if (data == allOffValue + 2)
        {
            action.Action = "all-off";
            action.Pulsate = fireworkSeconds;
            return action;
        }

        if (WaveActionByValue.TryGetValue(data, out var matched))
        {
            action.Action = matched.Action;
            action.Direction = matched.Direction;
            return action;
        }

        if (WaveActionByValue.TryGetValue(data - 2, out var matchedMinusTwo))
        {
            action.Action = matchedMinusTwo.Action;
            action.Direction = matchedMinusTwo.Direction;
            action.Pulsate = fireworkSeconds;
            return action;
        }

        return null;
    }

    /// <summary>
    /// Mirrors the colour decoding Dispatch uses, without writing anything, so DecodeFade can
    /// compare the rows a token would paint. It returns null for an undecodable colour or an
    /// address that is not a colour address.
    /// </summary>
    private static (string[] Rows, string Color)? TryDecodeColorToken(int address, int data)
    {
        if (address is 24)
        {
            var green = (data & 16) != 0;
            var yellow = (data & 32) != 0;
            // Same bit rules as DecodeBackRow: yellow before green, neither gives 0.
            var color = LegacyCtlTables.DecodeTableKColor(yellow ? 4 : green ? 6 : 0);
            return color is null ? null : (new[] { "Back Row" }, color);
        }

        if (DirectLightAddresses.TryGetValue(address, out var row))
        {
            var color = LegacyCtlTables.DecodeTableKColor(data);
            return color is null ? null : (new[] { row }, color);
        }

        if (FanOutModuleAddresses.TryGetValue(address, out var moduleRows))
        {
            var color = LegacyCtlTables.DecodeTableKColor(data);
            return color is null ? null : (moduleRows, color);
        }

        if (FanOutPeacockAddresses.TryGetValue(address, out var peacockRows))
        {
            var color = LegacyCtlTables.DecodeTableKColor(data);
            return color is null ? null : (peacockRows, color);
        }

        return null;
    }

    private static int? DecodeDirectWaterLevel(int data) => data is >= 0 and <= 5 ? data : null;

    /// <summary>
    /// An unrecognised colour is reported and leaves the cell's existing colour in place.
    /// </summary>
    private static void WriteTableKColor(Show show, CtlImportResult result, int col, int address, int data, string row)
    {
        var color = LegacyCtlTables.DecodeTableKColor(data);
        if (color is null)
        {
            result.ReviewItems.Add(new CtlReviewItem(col, $"{address:D3}-{data:D3}: unrecognized color — ignored", $"{address:D3}-{data:D3}"));
            return;
        }

        show.GetOrCreateCell(row, col).Color = color;
    }

    /// <summary>
    /// Raw WAVE text builds up on the Wave row, separated by spaces. For example, "720-001" then
    /// "731-002" gives "720-001 731-002".
    /// </summary>
    private static void AppendWaveCtl(Show show, int col, string token)
    {
        var cell = show.GetOrCreateCell("Wave", col);
        cell.WaveCtl = string.IsNullOrEmpty(cell.WaveCtl) ? token : cell.WaveCtl + " " + token;
    }

    /// <summary>
    /// Raw sweep-to-limit text builds up the same way, but on the Speed row's SweepCtl.
    /// </summary>
    private static void AppendSweepCtl(Show show, int col, string token)
    {
        var cell = show.GetOrCreateCell("Speed", col);
        cell.SweepCtl = string.IsNullOrEmpty(cell.SweepCtl) ? token : cell.SweepCtl + " " + token;
    }
}
