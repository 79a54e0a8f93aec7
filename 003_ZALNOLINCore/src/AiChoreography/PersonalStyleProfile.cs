/*
 * Stores one style measurement per song and keep/remove/edit feedback counts in a
 * JSON-serializable profile, then turns them into adjustments of a ChoreographyStyle. Add and
 * MarkChecked feed songs in, with caps that evict the entry with the oldest timestamp. Merge folds
 * in another device's profile, where a newer timestamp wins per song, per checked entry and per
 * device's feedback. Apply first blends recency-weighted averages into the style by Weight, then
 * scales water, wave, fx and block settings by feedback multipliers summed over this device and
 * the others. Describe reports Weight as a percentage.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>
/// Adaptive personal style. Every completed show is measured and stored locally; once
/// there is a handful, the idea generator is steered from the pro blend a growing
/// fraction of the way toward your measured habits — and your keep / remove / edit
/// feedback nudges specific chains up or down. Everything stays on the computer
/// (optionally shared between your own machines).
/// </summary>
public sealed class PersonalStyleProfile
{
    /// <summary>
    /// Caps on stored songs and checked entries; past them the entry with the smallest timestamp is
    /// removed, one at a time, in Add, MarkChecked and Merge.
    /// </summary>
    public const int MaxSongs = 40;
    public const int MaxChecked = 500;

    // baselines the measured profile pulls the style toward (== their own values, so a
    // profile of exactly this lands back on the blend)
    const double BaseFixtures = 2.81, BaseChanges = 91, BaseHelix = 0.148, BaseDoves = 0.094,
        BasePeacock = 0.112, BaseWave2 = 4, BaseChorus = 2, BaseSweepSpeed = 4.4;
    /// <summary>
    /// One baseline share per palette slot; AvgPalette and Apply index exactly 10 entries.
    /// </summary>
    static readonly double[] BasePalette = [0.14, 0.1, 0.08, 0.12, 0.1, 0.17, 0.08, 0.06, 0.05, 0.1];

    public int Version { get; set; } = 1;
    public Dictionary<string, StyleMeasurement> Songs { get; set; } = new();
    public Dictionary<string, FeedbackCount> Feedback { get; set; } = new();
    /// <summary>
    /// Merge on another profile passes this as this device's feedback stamp, and a relayed copy is
    /// replaced only by a strictly newer stamp.
    /// </summary>
    public DateTime FeedbackUtc { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>
    /// Feedback counts taken from other devices, keyed by their DeviceId, each with the stamp it
    /// arrived with.
    /// </summary>
    public Dictionary<string, DeviceFeedback> OtherDevices { get; set; } = new();
    public Dictionary<string, DateTime> Checked { get; set; } = new();

    /// <summary>
    /// Weight grows with this: 2 songs or fewer give 0, 3 songs give 1/13 · 0.7 ≈ 0.054, and 15 or
    /// more reach the 0.7 cap.
    /// </summary>
    [JsonIgnore] public int SongCount => Songs.Count;

    // how strongly the profile steers the ideas — it needs a handful of songs before
    // it outweighs the default blend. Up to 70%, never pure.
    [JsonIgnore]
    public double Weight => Math.Clamp((SongCount - 2) / 13.0, 0, 1) * 0.7;

    /// <summary>
    /// A measurement for the same song replaces the earlier one; eviction takes the smallest Utc,
    /// which can be the one just added if it is older than all the others.
    /// </summary>
    public void Add(StyleMeasurement m)
    {
        Songs[m.Song] = m;
        while (Songs.Count > MaxSongs)
            Songs.Remove(Songs.OrderBy(s => s.Value.Utc).First().Key);
    }

    public void EnsureDevice()
    {
        // An existing id is kept so that other profiles can recognise this device; "N" gives 32
        // hex digits without dashes.
        if (string.IsNullOrEmpty(DeviceId)) DeviceId = Guid.NewGuid().ToString("N");
    }

    /// <summary>Songs already examined (measured or rejected as non-original) are
    /// skipped on the next pass so the scan backfills instead of repeating.</summary>
    public bool NeedsAnalysis(string song) => !Songs.ContainsKey(song) && !Checked.ContainsKey(song);
    /// <summary>
    /// A later mark overwrites an earlier one for the same song whatever its time, unlike Merge,
    /// which keeps the newer stamp.
    /// </summary>
    public void MarkChecked(string song, DateTime utc)
    {
        Checked[song] = utc;
        while (Checked.Count > MaxChecked)
            Checked.Remove(Checked.OrderBy(c => c.Value).First().Key);
    }

    /// <summary>Fold another device's profile in (newest wins per song), so the share
    /// folder can feed one shared profile. True when anything changed.</summary>
    public bool Merge(PersonalStyleProfile remote)
    {
        // DeviceId must be set so that TakeDevice can skip this device's own feedback when the
        // remote relays it back.
        EnsureDevice();
        var changed = false;
        foreach (var (song, m) in remote.Songs)
        {
            // Only a strictly newer Utc replaces; on equal stamps the local measurement is kept.
            if (!Songs.TryGetValue(song, out var cur) || m.Utc > cur.Utc)
            {
                Songs[song] = m;
                changed = true;
            }
        }
        // Trimming happens after the whole remote set is folded in, so the 40 newest of the union
        // survive.
        while (Songs.Count > MaxSongs)
            Songs.Remove(Songs.OrderBy(s => s.Value.Utc).First().Key);
        foreach (var (song, utc) in remote.Checked)
        {
            if (!Checked.TryGetValue(song, out var cur) || utc > cur)
            {
                Checked[song] = utc;
                changed = true;
            }
        }
        while (Checked.Count > MaxChecked)
            Checked.Remove(Checked.OrderBy(c => c.Value).First().Key);
        void TakeDevice(string id, DateTime utc, Dictionary<string, FeedbackCount> counts)
        {
            // Unnamed devices, this device and empty count sets are skipped, so an older nonempty
            // copy is never wiped by an empty one.
            if (id == "" || id == DeviceId || counts.Count == 0) return;
            if (OtherDevices.TryGetValue(id, out var cur) && cur.Utc >= utc) return;
            // Counts are rebuilt field by field instead of sharing the remote's dictionary.
            OtherDevices[id] = new DeviceFeedback
            {
                Utc = utc,
                Counts = counts.ToDictionary(c => c.Key,
                    c => new FeedbackCount { Kept = c.Value.Kept, Removed = c.Value.Removed, Modified = c.Value.Modified }),
            };
            changed = true;
        }
        // The remote's own feedback goes first, then its relayed copies, so a third device's
        // counts can pass along through the remote.
        TakeDevice(remote.DeviceId, remote.FeedbackUtc, remote.Feedback);
        foreach (var (id, fd) in remote.OtherDevices)
            TakeDevice(id, fd.Utc, fd.Counts);
        return changed;
    }

    // recency-weighted average: newest songs count most
    double? Avg(Func<StyleMeasurement, double?> pick)
    {
        double v = 0, w = 0;
        var i = 0;
        foreach (var s in Songs.Values.OrderByDescending(s => s.Utc))
        {
            // Weights run 1, 0.93, 0.8649 … by newest-first rank, and a song whose value is null
            // still uses up its rank. Example: values 10 then 20 give (10 + 20 · 0.93) / 1.93 ≈
            // 14.82.
            var wI = Math.Pow(0.93, i++);
            if (pick(s) is { } x) { v += x * wI; w += wI; }
        }
        // Null when no song has the value, so Mix then leaves the base setting untouched.
        return w > 0 ? v / w : null;
    }

    double[]? AvgPalette()
    {
        // Unlike Avg, songs without a 10-slot palette are dropped before ranking, so they use up
        // no weight.
        var n = Songs.Values.OrderByDescending(s => s.Utc)
            .Where(s => s.Palette is { Length: 10 }).ToList();
        if (n.Count == 0) return null;
        var acc = new double[10];
        double w = 0;
        var i = 0;
        foreach (var s in n)
        {
            var wI = Math.Pow(0.93, i++);
            for (var x = 0; x < 10; x++) acc[x] += s.Palette![x] * wI;
            w += wI;
        }
        // w is positive here because the list is nonempty.
        for (var x = 0; x < 10; x++) acc[x] /= w;
        return acc;
    }

    /// <summary>How strongly the user's keep/remove/edit feedback steers a category —
    /// a smoothed ratio between 0.35 and 1.6, neutral 1.0 with no feedback. An edited
    /// chain counts as half a removal.</summary>
    public double FeedbackMultiplier(string category)
    {
        double pos = 0, neg = 0;
        void Add(Dictionary<string, FeedbackCount> counts)
        {
            if (!counts.TryGetValue(category, out var fc)) return;
            pos += fc.Kept;
            neg += fc.Removed + 0.5 * fc.Modified;
        }
        Add(Feedback);
        // Other devices' counts are summed with the local ones before the ratio is taken.
        foreach (var other in OtherDevices.Values) Add(other.Counts);
        if (pos == 0 && neg == 0) return 1;
        // The +2 and +4 pull small samples toward 0.5. Example: 3 kept, 1 removed and 2 modified
        // give neg 2, raw 5/9 and a multiplier ≈ 1.11; many removals fall toward 0 and clamp at
        // 0.35.
        var raw = (pos + 2) / (pos + neg + 4);
        return Math.Clamp(2 * raw, 0.35, 1.6);
    }

    /// <summary>
    /// Example: base 1.0, learned 1.5 and weight 0.35 give 1.175.
    /// </summary>
    static double Mix(double baseValue, double? learned, double weight) =>
        learned is { } v ? baseValue * (1 - weight) + v * weight : baseValue;

    public ChoreographyStyle Apply(ChoreographyStyle b)
    {
        var w = Weight;
        // With two songs or fewer Weight is 0 and this block is skipped, but the feedback step
        // below still runs.
        if (w > 0)
        {
            var fx = Avg(m => m.MeanFixtures);
            var ch = Avg(m => m.WaterChangesPerMin);
            var he = Avg(m => m.HelixShare);
            var dv = Avg(m => m.DovesShare);
            var pc = Avg(m => m.PeacockShare);
            var wv = Avg(m => m.WavesPerMin);
            var pu = Avg(m => m.PulsateShare);
            var cm = Avg(m => m.MomentsPerMin);
            var as_ = Avg(m => m.AllSameShare);
            var fm = Avg(m => m.FxPerMoment);
            var wv2 = Avg(m => m.Wave2PerMin);
            var cr = Avg(m => m.ChorusPerMin);
            var sweep = Avg(m => m.SweepSpeedMean);
            var pal = AvgPalette();
            // Ratio fields divide the average by a baseline, so an average equal to it yields 1.
            // PhraseMul is learned only above 1 change per minute and is inverse: 120 gives
            // (91/120)^0.8 ≈ 0.80. PaletteMul blends from 1, not from b.PaletteMul.
            b = b with
            {
                CountMul = Mix(b.CountMul, fx is { } v1 ? Math.Clamp(v1 / BaseFixtures, 0.6, 1.5) : null, w),
                PhraseMul = Mix(b.PhraseMul, ch is > 1 ? Math.Clamp(Math.Pow(BaseChanges / ch.Value, 0.8), 0.5, 1.8) : null, w),
                WavesPerMinute = Mix(b.WavesPerMinute, wv is { } v4 ? Math.Clamp(v4, 1, 30) : null, w),
                PulsateShare = Mix(b.PulsateShare, pu is { } v5 ? Math.Clamp(v5, 0.1, 0.9) : null, w),
                ColorMomentsPerMinute = Mix(b.ColorMomentsPerMinute, cm is { } v6 ? Math.Clamp(v6, 4, 16) : null, w),
                AllSameColorShare = Mix(b.AllSameColorShare, as_ is { } v7 ? Math.Clamp(v7, 0.05, 0.7) : null, w),
                FxShare = Mix(b.FxShare, fm is { } v8 ? Math.Clamp(v8, 0, 0.6) : null, w),
                HelixBoost = Mix(b.HelixBoost, he is { } v9 ? Math.Clamp(v9 / BaseHelix, 0.3, 2) : null, w),
                DovesBoost = Mix(b.DovesBoost, dv is { } v10 ? Math.Clamp(v10 / BaseDoves, 0.3, 2) : null, w),
                PeacockBoost = Mix(b.PeacockBoost, pc is { } v11 ? Math.Clamp(v11 / BasePeacock, 0.3, 2) : null, w),
                Wave2Mul = Mix(b.Wave2Mul, wv2 is { } v12 ? Math.Clamp(v12 / 4, 0.25, 2) : null, w),
                ChorusMul = Mix(b.ChorusMul, cr is { } v13 ? Math.Clamp(v13 / 2, 0.25, 2) : null, w),
                SweepSpeedBias = Mix(b.SweepSpeedBias, sweep is { } v14 ? Math.Clamp((v14 - BaseSweepSpeed) / 2, -1, 1) : null, w),
                PaletteMul = pal == null ? b.PaletteMul
                    : Enumerable.Range(0, 10).Select(i => 1 * (1 - w) + Math.Clamp(pal[i] / BasePalette[i], 0.3, 2.5) * w).ToArray(),
            };
        }

        // One multiplier per water unit from the "water:" category plus the unit id; it replaces
        // whatever UnitMul b had.
        var um = new Dictionary<string, double>();
        foreach (var id in WaterPlanner.UnitIds)
            um[id] = FeedbackMultiplier("water:" + id);

        // These multiply on top of the learned blend. "blocks" scales both Wave2Mul and ChorusMul,
        // and only FxShare is clamped again, to at most 0.7.
        b = b with
        {
            UnitMul = um,
            WavesPerMinute = b.WavesPerMinute * FeedbackMultiplier("wave"),
            FxShare = Math.Clamp(b.FxShare * FeedbackMultiplier("fx"), 0, 0.7),
            Wave2Mul = b.Wave2Mul * FeedbackMultiplier("blocks"),
            ChorusMul = b.ChorusMul * FeedbackMultiplier("blocks"),
        };
        return b;
    }

    public string Describe()
    {
        // Any local or relayed feedback counts as learning even with no songs measured.
        if (SongCount == 0 && Feedback.Count == 0 && OtherDevices.Count == 0)
            return "Not learning yet: your songs and edits are measured when you save.";
        // 3 songs round to 5% and 15 or more give 70%, so the 0% message appears only with two
        // songs or fewer.
        var pct = (int)Math.Round(Weight * 100);
        return pct == 0
            ? $"Learning your style: {SongCount} song(s) measured so far (it starts to steer the ideas from the 3rd)."
            : $"Using your style: {SongCount} songs measured, steering the ideas about {pct}% of the way from the blend toward you.";
    }
}
