/*
 * Builds a fountain colour show as timed light events on named rows (seven "Module N" rows, their
 * left and right side rows, and accent rows), plus a list of effect blocks. Plan schedules colour
 * moments from scene changes and downbeats, writes each moment as a staggered colour change or an
 * effect, then adds accents, split-side painting, any missing required effect kinds and a closing
 * fade. Enhance loads an existing show, derives moments from it, staggers hits, fills dark gaps,
 * adds effects to long held colours and adds missing accents. Every stage writes into the shared
 * _rows dictionary and reads colours back through _moments. Neither dictionary nor list is ever
 * cleared, so a second Plan or Enhance call builds on the first one's events. Finalize turns _rows
 * into the output.
 */
using ZALNOLIN.Core.Model;

namespace ZALNOLIN.Core.AiChoreography;

internal sealed class LightPlanner
{
    private readonly MusicAnalysis _a;
    /// <summary>
    /// Share of all columns that WriteAdvanced may spend on split-side painting. Any value above
    /// zero switches that stage on, and the value also raises the chance that each moment is
    /// painted.
    /// </summary>
    private readonly double _advancedShare;
    /// <summary>
    /// Threshold for WriteAdvanced's mode choice. When a roll is at or above this value, the moment
    /// gets a sweep across a module range; otherwise it gets mirrored left/right pairs. A higher
    /// value therefore gives more pairs.
    /// </summary>
    private readonly double _advancedMix;
    /// <summary>
    /// Multiplies both the target number of colour moments and the chance that a moment becomes an
    /// effect.
    /// </summary>
    private readonly double _intensity;
    private readonly Random _rng;
    private readonly ChoreographyStyle _s;
    /// <summary>
    /// Events per row name, unsorted and possibly several per column. Finalize later keeps one
    /// event per column and clips the fades.
    /// </summary>
    private readonly Dictionary<string, List<LightEvent>> _rows = new();
    /// <summary>
    /// Each colour moment's start column and its two hues. WriteMoment inserts in column order and
    /// SeedMoments appends to it. MomentAt and WriteAdvanced read it in list order.
    /// </summary>
    private readonly List<(int Col, Hue Primary, Hue Secondary)> _moments = [];
    /// <summary>
    /// Primary hue of the previous moment. NextHue is told to skip it, so two consecutive moments
    /// never open on the same hue.
    /// </summary>
    private Hue? _prevPrimary;
    /// <summary>
    /// Set at the start of Plan or Enhance. When false, TryFx, EnsureFxKinds and HoldFx place
    /// nothing.
    /// </summary>
    private bool _fxEnabled;
    /// <summary>
    /// Starts as the shared built-in Palette array. The constructor replaces it only when custom
    /// colours yield at least one hue.
    /// </summary>
    private readonly Hue[] _hues = Palette;
    /// <summary>
    /// Effect kinds placed so far. EnsureFxKinds skips these kinds, and in explicit mode TryFx
    /// quadruples the weight of the kinds not yet used.
    /// </summary>
    private readonly HashSet<FxKind> _used = [];
    /// <summary>
    /// True only with a non-empty custom hue list. It turns off everything that relies on Palette's
    /// layout: PaletteMul, white at the last index, the fixed cool indices and the rainbow modulus
    /// that skips white.
    /// </summary>
    private readonly bool _custom;
    private readonly LightFxKinds _fxKinds;
    /// <summary>
    /// True only when the caller asked for explicit kinds and actually named at least one.
    /// </summary>
    private readonly bool _fxExplicit;
    private readonly bool _advanced;


    public LightPlanner(MusicAnalysis a, ChoreographyStyle s, double intensity, Random rng,
        IReadOnlyList<string>? colors = null, bool complementary = false,
        LightFxKinds fxKinds = LightFxKinds.None, bool fxExplicit = false,
        double advancedShare = 0, double advancedMix = 0.5)
    {
        _advancedMix = advancedMix;
        _advancedShare = advancedShare;
        _advanced = advancedShare > 0;
        _a = a;
        _s = s;
        _intensity = intensity;
        _rng = rng;
        _fxKinds = fxKinds;
        _fxExplicit = fxExplicit && fxKinds != LightFxKinds.None;
        // An empty colour list, or one whose entries are all rejected by BuildHues, leaves the
        // built-in palette in place.
        if (colors is { Count: > 0 })
        {
            var built = BuildHues(colors, complementary);
            if (built.Length > 0) { _hues = built; _custom = true; }
        }
    }

    /// <summary>
    /// Turns colour strings into hues with equal weight 1. Entries are upper-cased first, so case
    /// variants count as duplicates. Unparsable, black and repeated colours are dropped. A colour
    /// counts as white when its saturation is below 0.15 and its value is above 0.85.
    /// </summary>
    private static Hue[] BuildHues(IReadOnlyList<string> colors, bool complementary)
    {
        var list = new List<Hue>();
        void AddHue(string hex)
        {
            hex = hex.ToUpperInvariant();
            if (!LightColor.TryParse(hex, out _, out _, out _) || LightColor.IsBlack(hex) || list.Any(x => x.Hex == hex)) return;
            var (h, s, v) = LightColor.Hsv(hex);
            list.Add(new Hue(hex, h, 1, s < 0.15 && v > 0.85));
        }
        foreach (var c in colors) AddHue(c);
        // Complements rotate the hue by 180° at the same saturation and value. They go through
        // AddHue, so a complement that is already listed, or that is black, is not added.
        if (complementary)
        {
            // Iterates over a snapshot because AddHue appends to list during the loop.
            foreach (var x in list.ToList())
            {
                if (x.IsWhite) continue;
                var (h, s, v) = LightColor.Hsv(x.Hex);
                LightColor.FromHsv((h + 180) % 360, s, v, out var r, out var g, out var b);
                AddHue($"#{r:X2}{g:X2}{b:X2}");
            }
        }
        // One saturated colour leaves the show one-note: add a tinted partner rather than a second extreme.
        if (list.Count == 1 && !list[0].IsWhite)
        {
            LightColor.TryParse(list[0].Hex, out var r, out var g, out var b);
            var t = 0.55;
            // Blends each channel 55% of the way toward 255. For example, #FF0000 gives r=255,
            // g=b=0+255*0.55=140.25, rounded to 140 (8C), so the partner is #FF8C8C.
            AddHue($"#{(int)Math.Round(r + (255 - r) * t):X2}{(int)Math.Round(g + (255 - g) * t):X2}{(int)Math.Round(b + (255 - b) * t):X2}");
        }
        return [.. list];
    }

    /// <summary>
    /// With custom colours, this is the first hue flagged white, or null when there is none. With
    /// the built-in palette, it is always the last Palette entry, which is the one flagged white.
    /// </summary>
    private Hue? WhiteHue => _custom ? _hues.FirstOrDefault(x => x.IsWhite) : Palette[^1];

    /// <summary>
    /// Uses the white hue when there is one, otherwise the brightest hue by luminance. _hues is
    /// never empty, so First() always finds an entry.
    /// </summary>
    private string FlashHex => WhiteHue?.Hex ?? _hues.OrderByDescending(x => LightColor.Luminance(x.Hex)).First().Hex;
    /// <summary>
    /// With the built-in palette, picks one of the entries at indices 4 to 6 (180°, 240° and 270°).
    /// With custom colours, picks a non-white hue between 150° and 300°, falling back to any
    /// non-white hue, then to the first hue.
    /// </summary>
    private Hue CoolHue()
    {
        if (!_custom) return Palette[4 + _rng.Next(0, 3)];
        var cool = _hues.Where(x => !x.IsWhite && x.Degrees >= 150 && x.Degrees <= 300).ToList();
        var pool = cool.Count > 0 ? cool : _hues.Where(x => !x.IsWhite).ToList();
        return pool.Count == 0 ? _hues[0] : pool[_rng.Next(pool.Count)];
    }

    public int MomentCount => _moments.Count;

    /// <summary>
    /// Columns kept clear at the end of the track. Full analyses use the given width; partial ones
    /// reserve only 4 columns.
    /// </summary>
    private int EndGap(int whole) => _a.IsPartial ? 4 : whole;

    /// <summary>Create a colour show from nothing.</summary>
    public List<LightEvent> Plan(IReadOnlyList<SceneChange> scenes, IReadOnlyList<WaterSpan> spans, bool includeAccents, bool includeFx = true)
    {
        var n = _a.Cols;
        _fxEnabled = includeFx;
        var moments = BuildMomentList(scenes);
        // Each moment lasts until the next moment's column. The last one runs until n -
        // EndGap(30), which bounds how long an effect may become.
        for (var i = 0; i < moments.Count; i++) WriteMoment(moments[i], i + 1 < moments.Count ? moments[i + 1].Col : n - EndGap(30));
        if (includeAccents) WriteAccents(spans);
        if (_advanced) WriteAdvanced();
        // Plan passes no outside ranges, so only the blocks already in Fx count as busy.
        EnsureFxKinds([]);
        // The closing fade is written only for full analyses, not partial ones.
        if (!_a.IsPartial) FadeOut(n);
        return Finalize();
    }

    /// <summary>
    /// The target count is ColorMomentsPerMinute * n / 600 * intensity, treating 600 columns as a
    /// minute; this matches the step/10 speed seconds used elsewhere. With 12 per minute, n=1800
    /// and intensity 1, the target is 36.
    /// </summary>
    private List<SceneChange> BuildMomentList(IReadOnlyList<SceneChange> scenes)
    {
        var n = _a.Cols;
        var list = scenes.ToList();
        // Top up sparse scenes with the track's own downbeats so the look follows the music.
        var targetEarly = _s.ColorMomentsPerMinute * (n / 600d) * _intensity;
        // Downbeats are tried in random order and only between column 10 and the end gap. Each is
        // accepted with probability 0.35 + 0.6 * its 20-column mean energy, and only when no scene
        // lies within 20 columns of it.
        if (list.Count < targetEarly)
            foreach (var c in _a.DownbeatCols.Where(c => c > 10 && c < n - EndGap(40)).OrderBy(_ => _rng.NextDouble()).ToList())
                if (list.Count >= targetEarly) break;
                else
                {
                    var sec = _a.SectionAt(c);
                    var eS = _a.MeanEnergy(c, c + 20);
                    if (_rng.NextDouble() <= .35 + eS * .6 && !list.Any(s => Math.Abs(s.Col - c) < 20))
                        list.Add(new(c, SceneKind.Normal, eS, sec));
                }

        list = list.OrderBy(s => s.Col).ToList();
        // Cap the density: drop the most crowded scene that is not an anchor until the count fits.
        var target = targetEarly;
        // Trimming starts above 112% of the target. With the example target of 36, the cap is
        // 40.32, so a list of 45 is cut to 40.
        var cap = target * 1.12;
        while (list.Count > cap)
        {
            var worst = -1; var gap = int.MaxValue;
            // Starts at index 1, so the first scene is never removed. The scene removed is the one
            // closest to its predecessor.
            for (var i = 1; i < list.Count; i++)
            {
                // Intro, Impact and Finale scenes are anchors and are never removed. If only
                // anchors remain, the loop stops even above the cap.
                if (list[i].Kind is SceneKind.Intro or SceneKind.Impact or SceneKind.Finale) continue;
                var g = list[i].Col - list[i - 1].Col;
                if (g < gap) { gap = g; worst = i; }
            }
            if (worst < 0) break;
            list.RemoveAt(worst);
        }
        // Final spacing pass: a Normal scene closer than 18 columns to the previously kept scene
        // is dropped. Scenes of every other kind are always kept.
        var kept = new List<SceneChange>();
        foreach (var s in list)
            if (kept.Count <= 0 || s.Col - kept[^1].Col >= 18 || s.Kind != SceneKind.Normal)
                kept.Add(s);
        return kept;
    }

    // ---- One colour moment ----
    private void WriteMoment(SceneChange m, int nextCol)
    {
        // Quiet moments come from quiet scene kinds or from intro and breakdown sections. Quiet
        // and Build moments get double lags and longer fades; Impact and Finale get short lags.
        var sec = m.Section;
        var quiet = m.Kind is SceneKind.Intro or SceneKind.Soften || sec.Kind is SectionKind.Intro or SectionKind.Breakdown;
        var building = m.Kind == SceneKind.Build;
        var big = m.Kind is SceneKind.Impact or SceneKind.Finale;

        var primary = NextHue(_prevPrimary, null);
        // The all-same share is raised by 20% for quiet moments and capped at 0.9.
        var allSame = _rng.NextDouble() < Math.Clamp(_s.AllSameColorShare * (quiet ? 1.2 : 1), 0, .9);
        // Rainbow is only rolled when all-same was not chosen. Dividing by the remaining share
        // makes the overall rainbow rate come close to RainbowShare; the divisor is floored at
        // 0.1.
        var rainbow = !allSame && _rng.NextDouble() < _s.RainbowShare / Math.Max(.1, 1 - _s.AllSameColorShare);
        // The secondary hue is drawn with the primary as both the previous and the avoided hue, so
        // it always differs from the primary.
        var secondary = allSame ? primary : NextHue(primary, primary);
        _prevPrimary = primary;
        // The moment is recorded before any effect is tried, so effects, accents and WriteAdvanced
        // see the same colours.
        var insertAt = _moments.FindIndex(x => x.Col > m.Col);
        _moments.Insert(insertAt < 0 ? _moments.Count : insertAt, (m.Col, primary, secondary));
        // When TryFx places an effect, that effect replaces the plain colour change entirely.
        if (primary != Dark
            && TryFx(m, nextCol, primary, secondary, quiet, 1)) return;

        var cast = PickFormation(allSame);
        var groups = Groups(cast);
        // PickLag caps Impact and Finale at 2 columns, then doubles the lag for quiet or building
        // moments.
        var lag = PickLag(quiet || building, big);
        var fade = 0;
        // Fade chances are 85% for Build, 75% for quiet moments, 35% above 0.7 energy and 55%
        // otherwise. Lengths are 12–30, 8–24 and 3–7 columns respectively, since Random.Next
        // excludes its upper bound.
        var chance = quiet ? 0.75 : m.Energy > .7 ? .35 : .55;
        if (building) chance = .85;
        if (_rng.NextDouble() < chance) fade = building ? _rng.Next(12, 31) : quiet ? _rng.Next(8, 25) : _rng.Next(3, 8);
        var pattern = _rng.Next(4);

        for (var gi = 0; gi < groups.Length; gi++)
        {
            // Group gi starts gi*lag columns after the moment. With CenterOut and lag 2, module 4
            // starts at the moment column, modules 3 and 5 at +2, 2 and 6 at +4, and 1 and 7 at
            // +6.
            var col = m.Col + gi * lag;
            foreach (var mod in groups[gi])
            {
                // In rainbow mode, modules step two palette places per unit of distance from
                // module 4. The modulus leaves out the final white entry of the built-in palette.
                // For example, with the built-in palette, primary at index 1 and module 1, the
                // index is 1+6=7, and 7 mod 9 is 7.
                var hex = Scale((rainbow
                    ? _hues[Math.Max(0, Array.IndexOf(_hues, primary) + Math.Abs(mod - 4) * 2) % Math.Max(1, _hues.Length - (_custom ? 0 : 1))]
                    : allSame ? primary : Assign(mod, pattern, primary, secondary)).Hex, 1);
                var row = "Module " + mod;
                // Only Impact scenes flash: the flash colour first, then the module colour two
                // columns later with a 5–9 column fade. Finale scenes take the plain path.
                if (big && m.Kind == SceneKind.Impact)
                {
                    Add(row, col, FlashHex, 0);
                    Add(row, col + 2, hex, _rng.Next(5, 10));
                }
                else Add(row, col, hex, fade);
            }
        }
    }

    /// <summary>A colour scaled down by the given factor.</summary>
    private static string Scale(string hex, double f)
    {
        // A factor of about 1 returns the string untouched, so only scaling needs the "#RRGGBB"
        // form.
        if (f >= .999) return hex;
        // Each channel is multiplied and truncated. For example, #FF8000 at 0.7 gives 178 (B2), 89
        // (59) and 0, so the result is #B25900.
        var (r, g, b) = (Convert.ToInt32(hex[1..3], 16), Convert.ToInt32(hex[3..5], 16), Convert.ToInt32(hex[5..7], 16));
        return $"#{(int)(r * f):X2}{(int)(g * f):X2}{(int)(b * f):X2}";
    }


    /// <summary>
    /// Splits modules 1–7 between hue a and hue b. Pattern 0 gives a to odd modules. Pattern 1
    /// gives b to the outer modules 1 and 7. Pattern 2 gives a to modules 3–5. Any other pattern
    /// gives a to modules 1, 4 and 7.
    /// </summary>
    private static Hue Assign(int mod, int pattern, Hue a, Hue b) => pattern switch
    {
        0 => mod % 2 == 1 ? a : b,
        1 => Math.Abs(mod - 4) >= 3 ? b : a,
        2 => mod is >= 3 and <= 5 ? a : b,
        _ => mod % 3 == 1 ? a : b
    };

    /// <summary>
    /// AllAtOnce comes up 45% of the time for all-same moments and 38% otherwise. The rest splits
    /// 42% OddThenEven, 10% EvenThenOdd, 30% CenterOut and 18% SidesIn. LeftToRight and RightToLeft
    /// are not returned here.
    /// </summary>
    private Formation PickFormation(bool allSame)
    {
        var r = _rng.NextDouble();
        if (allSame && r < .45) return Formation.AllAtOnce;
        if (!allSame && r < .38) return Formation.AllAtOnce;
        var r2 = _rng.NextDouble();
        return r2 < .42
            ? Formation.OddThenEven
            : r2 < .52
                ? Formation.EvenThenOdd
                : r2 < .82
                    ? Formation.CenterOut
                    : Formation.SidesIn;
    }

    /// <summary>
    /// Modules are numbered 1–7. Each inner array fires together, and later arrays start one lag
    /// step later.
    /// </summary>
    private static int[][] Groups(Formation f) => f switch
    {
        Formation.AllAtOnce => [[1, 2, 3, 4, 5, 6, 7]],
        Formation.LeftToRight => [[1], [2], [3], [4], [5], [6], [7]],
        Formation.RightToLeft => [[7], [6], [5], [4], [3], [2], [1]],
        Formation.OddThenEven => [[1, 3, 5, 7], [2, 4, 6]],
        Formation.EvenThenOdd => [[2, 4, 6], [1, 3, 5, 7]],
        Formation.CenterOut => [[4], [3, 5], [2, 6], [1, 7]],
        _ => [[1, 7], [2, 6], [3, 5], [4]],
    };

    private enum Formation { AllAtOnce, LeftToRight, RightToLeft, OddThenEven, EvenThenOdd, CenterOut, SidesIn }

    /// <summary>
    /// Base lag probabilities are 1 column at 54%, 2 at 20%, 3 at 10%, 4 at 8%, and 5–6 at 8%.
    /// </summary>
    private int PickLag(bool slow, bool big)
    {
        var r = _rng.NextDouble();
        var lag = r < .54
            ? 1
            : r < .74
                ? 2
                : r < .84
                    ? 3
                    : r < .92
                        ? 4
                        : _rng.Next(5, 7);
        // The cap for big moments is applied before doubling, so a big and slow moment can still
        // reach a lag of 4.
        if (big) lag = Math.Min(lag, 2);
        if (!slow) return lag;
        return lag * 2;
    }

    /// <summary>
    /// Roulette choice over _hues that excludes prev and avoid. Hue is a record, so the comparison
    /// is by value.
    /// </summary>
    private Hue NextHue(Hue? prev, Hue? avoid)
    {
        var total = 0d;
        var weights = new double[_hues.Length];
        for (var i = 0; i < _hues.Length; i++)
        {
            var hue = _hues[i];
            if (hue == prev || hue == avoid) continue;
            var step = 1d;
            if (prev is { IsWhite: false } && !hue.IsWhite)
            {
                var d = Math.Abs(hue.Degrees - prev.Degrees);
                if (d > 180) d = 360 - d;
                // For two coloured hues, the circular hue distance picks a multiplier after the
                // ×200 scaling: under 30° gives 1.6, under 90° gives 0.94, under 150° gives 1.14,
                // and beyond that 0.94. For example, prev at 0° and a candidate at 38° gives 0.94,
                // so the candidate's weight is 0.1×0.94 = 0.094.
                step = d < 30 ? .008 : d < 90 ? .0047 : d < 150 ? .0057 : .0047;
                step *= 200;
            }
            // White never follows white. With no previous hue, every candidate keeps a step of 1.
            if (prev is { IsWhite: true } && hue.IsWhite) step = 0;
            // PaletteMul applies only to the built-in palette and only when it has exactly one
            // entry per Palette slot.
            var mul = !_custom && _s.PaletteMul is { Length: 10 } pm ? pm[i] : 1;
            weights[i] = hue.Weight * step * mul;
            total += weights[i];
        }
        // When every weight is zero, returns the first hue that is neither avoided nor the
        // previous one, then falls back to prev, then to the first hue.
        if (total <= 0) return _hues.FirstOrDefault(x => x != avoid && x != prev) ?? prev ?? _hues[0];
        // The pick is the first index where the running subtraction reaches zero. Hues with zero
        // weight are passed over, even on an exact hit.
        var roll = _rng.NextDouble() * total;
        for (var i = 0; i < _hues.Length; i++)
        {
            roll -= weights[i];
            if (roll <= 0 && weights[i] > 0) return _hues[i];
        }
        return _hues[0];
    }

    // ---- Provider sequencer conventions ----
    private enum FxKind { Bounce, Scroll, Sparkle, Strobe, Eq, Gradient }
    /// <summary>
    /// With explicit kinds, only the four flagged kinds can pass, and Strobe and Eq never do.
    /// Without explicit kinds, everything except Gradient passes, and Eq passes only on the
    /// built-in palette.
    /// </summary>
    private bool FxAllowed(FxKind k)
    {
        if (_fxKinds != LightFxKinds.None) return k switch
        {
            FxKind.Gradient => _fxKinds.HasFlag(LightFxKinds.Gradient),
            FxKind.Scroll => _fxKinds.HasFlag(LightFxKinds.Scroll),
            FxKind.Bounce => _fxKinds.HasFlag(LightFxKinds.Bounce),
            FxKind.Sparkle => _fxKinds.HasFlag(LightFxKinds.Sparkle),
            _ => false,
        };
        return k != FxKind.Gradient && (k != FxKind.Eq || !_custom);
    }

    private bool TryFx(SceneChange m, int nextCol, Hue primary, Hue secondary, bool soft, double dim, bool force = false, FxKind? only = null)
    {
        // Intro, Impact and Finale scenes never take an effect, even when forced.
        if (!_fxEnabled || m.Kind is SceneKind.Intro or SceneKind.Impact or SceneKind.Finale) return false;
        // In explicit mode, the chance is at least 75%. A forced call skips this roll.
        var share = _fxExplicit ? Math.Max(_s.FxShare * _intensity, .75) : _s.FxShare * _intensity;
        if (!force && _rng.NextDouble() > share) return false;
        var first = m.Col;
        // An effect ends at least 2 columns before the next moment. It lasts at most 121 columns
        // and stays out of the end gap. It needs at least 28 columns.
        var last = Math.Min(Math.Min(nextCol - 2, first + 120), _a.Cols - EndGap(30));
        if (last - first + 1 < 28) return false;
        var energy = m.Energy;
        var kinds = new List<(FxKind Kind, double Weight)>();
        if (m.Kind == SceneKind.Build)
        {
            kinds.Add((FxKind.Scroll, 3));
            kinds.Add((FxKind.Bounce, 3));
            kinds.Add((FxKind.Gradient, 2));
        }
        else if (soft)
        {
            kinds.Add((FxKind.Sparkle, 4));
            kinds.Add((FxKind.Scroll, 1));
            kinds.Add((FxKind.Bounce, 1));
            kinds.Add((FxKind.Gradient, 3));
        }
        else
        {
            kinds.Add((FxKind.Bounce, 3));
            kinds.Add((FxKind.Scroll, 3));
            kinds.Add((FxKind.Sparkle, 1));
            kinds.Add((FxKind.Gradient, 2));
            if (energy > .55)
            {
                kinds.Add((FxKind.Eq, 2));
                kinds.Add((FxKind.Strobe, 1));
            }
        }
        // Kinds that are not allowed are removed. If none are left, the four base kinds that are
        // allowed are added back with weight 1, which only matters for explicit kind sets.
        kinds.RemoveAll(t => !FxAllowed(t.Kind));
        if (kinds.Count == 0)
            foreach (var k in new[] { FxKind.Gradient, FxKind.Scroll, FxKind.Bounce, FxKind.Sparkle })
                if (FxAllowed(k)) kinds.Add((k, 1));
        if (kinds.Count == 0) return false;
        // A requested single kind replaces the candidate list. This happens only after the allowed
        // check, so the request cannot bring in a kind when nothing was allowed.
        if (only is { } single) kinds = [(single, 1)];
        else if (_fxExplicit)
            for (var i = 0; i < kinds.Count; i++)
                if (!_used.Contains(kinds[i].Kind)) kinds[i] = (kinds[i].Kind, kinds[i].Weight * 4);

        var roll = _rng.NextDouble() * kinds.Sum(t => t.Weight);
        var kind = kinds[0].Kind;
        foreach (var (k, w) in kinds)
        {
            roll -= w;
            if (roll <= 0) { kind = k; break; }
        }
        // Eq is cut to at most 101 columns and Strobe to 17–31 columns. Either must still keep 14
        // columns.
        if (kind == FxKind.Eq) last = Math.Min(last, first + 100);
        if (kind == FxKind.Strobe) last = Math.Min(last, first + _rng.Next(16, 31));
        if (last - first + 1 < 14) return false;

        // The beat period in columns, never below 3. It sets the step length for Bounce and
        // Scroll.
        var period = Math.Max(3d, _a.BeatCols_Period);
        var hues = new List<Hue> { primary };
        // A second hue is always included and always differs from the primary. A third is added
        // 40% of the time.
        var second = secondary == Dark || secondary == primary ? NextHue(primary, primary) : secondary;
        hues.Add(second);
        if (_rng.NextDouble() < .4) hues.Add(NextHue(second, primary));
        // Distinct removes repeats after scaling. Scroll and Gradient need at least two colours to
        // move, so one is added when needed.
        var colors = hues.Select(h => Scale(h.Hex, dim)).Distinct().ToList();
        if (colors.Count < 2 && (kind is FxKind.Scroll or FxKind.Gradient)) colors.Add(Scale(NextHue(primary, primary).Hex, dim));

        var asKeys = false;
        var len = last - first + 1;
        // Holds one colour per module and column while the effect is computed; index 0 is Module
        // 1. A null cell writes nothing.
        var grid = new string?[7][];
        for (var i = 0; i < 7; i++) grid[i] = new string?[len];
        var cfg = new LightingEffectsConfig { FxRow = LightingEffectsRow, Description = "AI " + kind };
        var all = Enumerable.Repeat(true, 7).ToArray();

        switch (kind)
        {
            case FxKind.Bounce:
            {
                // The step is half the beat period above 0.6 energy, otherwise the full period,
                // clamped to 2–8 columns. SpeedSeconds is step/10.
                var step = Math.Clamp((int)Math.Round(period / (energy > .6 ? 2 : 1)), 2, 8);
                var dir = _rng.NextDouble() < .5 ? "PingPong" : _rng.NextDouble() < .5 ? "Left" : "Right";
                var order = new List<(int Module, string Hex)>();
                // Builds passes of seven modules, each pass in the next colour, until the sequence
                // covers len. For example, step 4 and len 40 need 10 entries, so there are two
                // passes (14 entries). Right reverses every pass; PingPong reverses the odd
                // passes.
                for (var pass = 0; order.Count * step < len; pass++)
                {
                    var reverse = dir == "Right" || dir == "PingPong" && pass % 2 == 1;
                    for (var i = 0; i < 7; i++) order.Add((reverse ? 6 - i : i, colors[pass % colors.Count]));
                }
                // Entry i lights its module from i*step to the end. Later passes repaint modules
                // lit by earlier passes.
                for (var i = 0; i < order.Count; i++)
                {
                    var start = i * step;
                    if (start >= len) break;
                    for (var c = start; c < len; c++) grid[order[i].Module][c] = order[i].Hex;
                }
                cfg.BounceModules = all;
                cfg.BounceColors = colors.ToList();
                cfg.BounceDirection = dir;
                cfg.BouncePingPongStartLeft = true;
                cfg.BounceSpeedSeconds = step / 10d;
                cfg.BounceFillType = "Flow";
                break;
            }
            case FxKind.Scroll:
            {
                // Width is 1–2 modules per colour. Direction is 40% Left, 30% Right and 30%
                // CenterOut, where modules are placed by their distance from module 4.
                var step = Math.Clamp((int)Math.Round(period / (energy > .7 ? 2 : 1)), 2, 8);
                var width = _rng.Next(1, 3);
                var dir = _rng.NextDouble() < .4 ? "Left" : _rng.NextDouble() < .5 ? "Right" : "CenterOut";
                if (colors.Count < 2) colors.Add(Scale(NextHue(primary, primary).Hex, dim));
                var cycle = colors.Count * width;
                for (var c = 0; c < len; c++)
                {
                    var shift = c / step;
                    for (var mod = 0; mod < 7; mod++)
                    {
                        var pos = dir switch
                        {
                            "Left" => mod,
                            "Right" => 6 - mod,
                            _ => Math.Abs(mod - 3),
                        };
                        // The double modulo keeps the index non-negative as shift grows. With two
                        // colours and width 2, the cycle is 4: positions 0–1 get colour 0,
                        // positions 2–3 get colour 1, and every step columns the pattern moves one
                        // place.
                        var idx = ((pos - shift) % cycle + cycle) % cycle;
                        grid[mod][c] = colors[idx / width];
                    }
                }
                cfg.ScrollModules = all;
                cfg.ScrollColors = colors.ToList();
                cfg.ScrollDirection = dir;
                cfg.ScrollFillType = "Solid";
                cfg.ScrollCycleMode = "Loop";
                cfg.ScrollSpeedSeconds = step / 10d;
                cfg.ScrollWidth = width;
                break;
            }
            case FxKind.Sparkle:
            {
                // Background is the primary at 70%, or a fixed colour when the primary is white.
                // There are 1–3 glints: the flash colour, then the second colour, then the first.
                var step = _rng.Next(2, 6);
                var background = Scale(primary.IsWhite ? "#0000FF" : primary.Hex, .7);
                var glintCount = _rng.Next(1, 4);
                var glints = new List<string> { FlashHex };
                if (glintCount > 1) glints.Add(colors[Math.Min(1, colors.Count - 1)]);
                if (glintCount > 2) glints.Add(colors[0]);
                for (var block = 0; block * step < len; block++)
                {
                    // Every block of step columns gets a new shuffle. The modules that rank first
                    // in it show the glints, and the rest show the background.
                    var shuffle = Enumerable.Range(0, 7).OrderBy(_ => _rng.Next()).ToArray();
                    for (var c = block * step; c < Math.Min(len, (block + 1) * step); c++)
                        for (var mod = 0; mod < 7; mod++)
                        {
                            var rank = Array.IndexOf(shuffle, mod);
                            grid[mod][c] = rank < glints.Count ? glints[rank] : background;
                        }
                }
                cfg.SparkleModules = all;
                cfg.SparkleBackground = background;
                cfg.SparkleSpeedSeconds = step / 10d;
                cfg.SparkleMode = "Random";
                cfg.SparkleGlint1 = glints[0];
                if (glints.Count > 1) cfg.SparkleGlint2 = glints[1];
                if (glints.Count > 2) cfg.SparkleGlint3 = glints[2];
                break;
            }
            case FxKind.Strobe:
            {
                const int step = 2;
                var flash = FlashHex;
                // Alternates every 2 columns between on and its counterpart. On is the flash
                // colour 60% of the time, with the first colour as counterpart; otherwise on is
                // the first colour and the flash colour is the counterpart.
                var on = _rng.NextDouble() < .6 ? flash : colors[0];
                for (var c = 0; c < len; c++)
                    for (var mod = 0; mod < 7; mod++)
                        grid[mod][c] = c / step % 2 == 0 ? on : on == flash ? colors[0] : flash;
                cfg.FlashModules = all;
                cfg.FlashEffect = "Strobe";
                cfg.FlashColor = on;
                cfg.FlashSpeedSeconds = step / 10d;
                break;
            }
            case FxKind.Gradient:
            {
                // Keys the gradient directly as fading events, so the grid stays empty and no
                // block is recorded. For example, len 60 with 3 colours gives span 20 and fade 18.
                // Module 4 gets keys at first+10 and first+30; module 1, offset 6, gets them at
                // first+16 and first+36.
                var span = Math.Max(8, len / colors.Count);
                var fade = Math.Clamp(span - 2, 6, 40);
                for (var mod = 0; mod < 7; mod++)
                {
                    var offset = Math.Abs(mod - 3) * 2;
                    var row = "Module " + (mod + 1);
                    Add(row, first, colors[0], 0);
                    for (var i = 1; i < colors.Count; i++)
                    {
                        var col = first + i * span - span / 2 + offset;
                        // Keys that would fall within 4 columns of the effect's end are skipped.
                        if (col < last - 4) Add(row, col, colors[i], fade);
                    }
                }
                asKeys = true;
                break;
            }
            default:
            {
                var level = 0d;
                for (var c = 0; c < len; c++)
                {
                    var v = _a.Level.Length > first + c ? _a.Level[first + c] : 0d;
                    // Follows the level with a rise to target and a fall of at most 0.7 per
                    // column. For example, v=0.5 gives 0.354×1.25×7 ≈ 3.09, so 3 modules light
                    // from module 1. If the next v is 0, the level is 2.39 and 2 modules stay lit.
                    level = Math.Max(Math.Min(1, Math.Pow(v, 1.5) * 1.25) * 7, level - .7);
                    var lit = (int)Math.Round(level);
                    for (var mod = 0; mod < 7; mod++) grid[mod][c] = mod < lit ? EqColors[mod] : colors[0];
                }
                cfg.FlashModules = all;
                cfg.FlashEffect = "EQ";
                cfg.FlashDirection = "Left";
                cfg.FlashEqStyle = "Solid";
                cfg.FlashSensitivity = 5;
                break;
            }
        }

        // Converts each grid row into events only where its colour changes, which keeps the output
        // small.
        for (var mod = 0; mod < 7; mod++)
        {
            string? prev = null;
            for (var c = 0; c < len; c++)
            {
                var hex = grid[mod][c];
                if (hex == null || hex == prev) continue;
                Add("Module " + (mod + 1), first + c, hex, 0);
                prev = hex;
            }
        }
        // Every module returns to the first colour one column after the effect, marking where it
        // ends.
        for (var mod = 1; mod <= 7; mod++) Add("Module " + mod, last + 1, colors[0], 0);
        // Bounce, Scroll, Sparkle, Strobe and Eq also record a block with their settings. A
        // gradient exists only as keyed events.
        if (!asKeys) Fx.Add(new FxBlock(first, last, cfg));
        _used.Add(kind);
        return true;
    }

    /// <summary>
    /// Runs only in explicit mode. It tries to place each allowed base kind that has not been used
    /// yet, in the order Gradient, Sparkle, Scroll, Bounce.
    /// </summary>
    private void EnsureFxKinds(IReadOnlyList<(int From, int To)> taken)
    {
        if (!_fxEnabled || !_fxExplicit) return;
        var n = _a.Cols;
        var own = new List<(int From, int To)>();
        foreach (var kind in new[] { FxKind.Gradient, FxKind.Sparkle, FxKind.Scroll, FxKind.Bounce })
        {
            if (!FxAllowed(kind) || _used.Contains(kind)) continue;
            // The busy ranges are the caller's ranges plus every recorded block and every window
            // placed for earlier kinds in this loop.
            var busy = taken.Select(t => (From: t.From, To: t.To))
                .Concat(Fx.Select(f => (From: f.FirstCol, To: f.LastCol))).Concat(own).ToList();
            var placed = false;
            foreach (var len in new[] { 70, 50, 34 })
            {
                const int from = 4;
                var to = n - EndGap(40) - len;
                if (to < from) continue;
                // Candidate starts are every 5 columns, keeping a 2-column margin from busy
                // ranges. They are ranked by the higher of mean energy and note drive, and the
                // best 8 are tried at each length: 70, then 50, then 34.
                var candidates = Enumerable.Range(0, (to - from) / 5 + 1)
                    .Select(i => from + i * 5)
                    .Where(c => !busy.Any(b => c <= b.To + 2 && c + len >= b.From - 2))
                    .Select(c => (Col: c, Drive: Math.Max(_a.MeanEnergy(c, c + len), _a.NoteDrive(c, c + len))))
                    .OrderByDescending(w => w.Drive)
                    .Take(8)
                    .ToList();
                foreach (var (col, drive) in candidates)
                {
                    var first = _a.SnapToBeat(col, 2);
                    var last = first + len - 1;
                    // Module events inside the window, including split-side rows, are taken out
                    // before the effect is written, so they do not mix with it.
                    var removed = new List<(List<LightEvent> Row, LightEvent Event)>();
                    foreach (var row in _rows.Where(r => r.Key.StartsWith("Module ", StringComparison.Ordinal)))
                    {
                        foreach (var e in row.Value.Where(e => e.Col >= first && e.Col <= last + 1)) removed.Add((row.Value, e));
                        row.Value.RemoveAll(e => e.Col >= first && e.Col <= last + 1);
                    }
                    var (_, primary, secondary) = MomentAt(first);
                    var scene = new SceneChange(first, SceneKind.Normal, drive, _a.SectionAt(first));
                    // A forced call restricted to this kind. Passing last+2 as the next column
                    // makes TryFx end at last, unless the end gap cuts it shorter.
                    if (TryFx(scene, last + 2, primary, secondary, false, 1, true, kind))
                    {
                        own.Add((first, last + 1));
                        placed = true;
                        break;
                    }
                    // The effect failed, so the removed events are put back.
                    foreach (var (row, e) in removed) row.Add(e);
                }
                if (placed) break;
            }
        }
    }

    /// <summary>
    /// The order matters. Moments must exist before blackout fills and accents read them. HoldFx
    /// runs before EnsureFxKinds so that its blocks count as busy.
    /// </summary>
    public List<LightEvent> Enhance(IReadOnlyList<LightEvent> existing, IReadOnlyList<(int, int)> existingFx, IReadOnlyList<WaterSpan> spans, bool includeAccents, bool includeFx, EnhanceReport report)
    {
        _fxEnabled = includeFx;
        foreach (var e in existing)
        {
            if (!_rows.TryGetValue(e.Row, out var list)) _rows[e.Row] = list = [];
            list.Add(e);
        }
        report.KeptLights = existing.Count;
        // Counts events whose colour, or fade-from colour, Finalize's Safe(…, 0.9) pass will
        // change.
        report.Brightened = existing.Count(e => LightColor.Safe(e.Hex, .9) != e.Hex || e.FromHex != null && LightColor.Safe(e.FromHex, .9) != e.FromHex);
        SeedMoments();
        StaggerSimultaneous(report);
        FillBlackouts(report);
        HoldFx(existingFx, report);
        EnsureFxKinds(existingFx);
        if (includeAccents) WriteAccents(spans, true, report);
        if (_advanced) WriteAdvanced();
        return Finalize();
    }

    /// <summary>
    /// Maps a colour onto the hue list. Colours with saturation below 0.25 become white when a
    /// white hue exists. Otherwise the result is the non-white hue at the smallest circular
    /// distance.
    /// </summary>
    private Hue NearestHue(string hex)
    {
        var (h, s, _) = LightColor.Hsv(hex);
        if (s < .25 && WhiteHue is { } white) return white;
        var best = _hues.FirstOrDefault(x => !x.IsWhite) ?? _hues[0];
        var bestDist = 999d;
        foreach (var x in _hues)
        {
            if (x.IsWhite) continue;
            var d = Math.Abs(x.Degrees - h);
            if (d > 180) d = 360 - d;
            if (d < bestDist) { bestDist = d; best = x; }
        }
        return best;
    }

    /// <summary>
    /// Groups module events (split sides included) into clusters where each gap is at most 12
    /// columns. For example, events at 100, 108, 115 and 140 form 100–115 and 140. Each cluster
    /// with a lit event becomes a moment at its first event's column.
    /// </summary>
    private void SeedMoments()
    {
        var events = _rows.Where(k => k.Key.StartsWith("Module ")).SelectMany(k => k.Value).OrderBy(e => e.Col).ToList();
        var i = 0;
        while (i < events.Count)
        {
            var j = i;
            while (j + 1 < events.Count && events[j + 1].Col - events[j].Col <= 12) j++;
            var lit = events.Skip(i).Take(j - i + 1).Where(e => !LightColor.IsBlack(e.Hex)).ToList();
            if (lit.Count > 0)
            {
                var primary = NearestHue(lit[0].Hex);
                var secondary = lit.Select(e => NearestHue(e.Hex)).FirstOrDefault(h => h != primary) ?? primary;
                // The secondary is the first mapped hue in the cluster that differs from the
                // primary, or the primary itself when none does.
                _moments.Add((events[i].Col, primary, secondary));
            }
            i = j + 1;
        }
    }

    private void StaggerSimultaneous(EnhanceReport report)
    {
        var byCol = new Dictionary<int, List<(string Row, LightEvent Event)>>();
        foreach (var (row, events) in _rows)
        {
            // Only plain module rows are used here; split-side rows contain a hyphen.
            if (!row.StartsWith("Module ") || row.Contains('-')) continue;
            foreach (var e in events)
            {
                if (!byCol.TryGetValue(e.Col, out var list)) byCol[e.Col] = list = [];
                list.Add((row, e));
            }
        }
        foreach (var (col, hits) in byCol.OrderBy(k => k.Key))
        {
            if (hits.Count < 5) continue;
            var top = hits.GroupBy(x => x.Event.Hex).OrderByDescending(g => g.Count()).First();
            // A column qualifies when at least five modules share one non-black colour. Even then,
            // 40% of these columns are left unchanged.
            if (top.Count() < 5 || LightColor.IsBlack(top.Key) || _rng.NextDouble() > .6) continue;
            // AllAtOnce is replaced with a random staggered formation, so there is always a chase.
            var formation = PickFormation(true);
            if (formation == Formation.AllAtOnce)
                formation = new[] { Formation.OddThenEven, Formation.EvenThenOdd, Formation.CenterOut, Formation.SidesIn }[_rng.Next(4)];
            var groups = Groups(formation);
            var lag = PickLag(false, false);
            var moved = false;
            // Group 0 stays on the original column, and the modules in later groups are moved.
            for (var gi = 1; gi < groups.Length; gi++)
            {
                foreach (var mod in groups[gi])
                {
                    var row = "Module " + mod;
                    var hit = hits.FirstOrDefault(x => x.Row == row);
                    // A missing module gives a default tuple with a null event, so it is skipped
                    // like a module in a different colour.
                    if (hit.Event is null || hit.Event.Hex != top.Key) continue;
                    var list = _rows[row];
                    var idx = list.IndexOf(hit.Event);
                    if (idx < 0) continue;
                    var next = list.Where(e => e.Col > col).Select(e => e.Col).DefaultIfEmpty(int.MaxValue).Min();
                    var at = col + gi * lag;
                    // A moved hit stays at least 2 columns before that module's next event, and it
                    // is moved only if it still lands after the original column. For example, a
                    // hit at col 200 with gi 3 and lag 1 wants 203, but a next event at 203 pulls
                    // it back to 201.
                    if (next != int.MaxValue && at >= next - 1) at = next - 2;
                    if (at > col)
                    {
                        list[idx] = hit.Event with { Col = at };
                        moved = true;
                    }
                }
            }
            // Counts columns, not moved events.
            if (moved) report.Chases++;
        }
    }

    /// <summary>
    /// Marks each column where any plain module shows a non-black colour. Each event holds until
    /// the next event in its row, and fades are ignored.
    /// </summary>
    private bool[] LitState()
    {
        var n = _a.Cols;
        var lit = new bool[n];
        for (var m = 1; m <= 7; m++)
        {
            if (!_rows.TryGetValue("Module " + m, out var events)) continue;
            var sorted = events.OrderBy(e => e.Col).ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                if (LightColor.IsBlack(sorted[i].Hex)) continue;
                var end = i + 1 < sorted.Count ? sorted[i + 1].Col : n;
                for (var c = Math.Max(0, sorted[i].Col); c < Math.Min(n, end); c++) lit[c] = true;
            }
        }
        return lit;
    }

    /// <summary>
    /// Returns the colour in force at col, checking modules from the centre outward. A module whose
    /// latest event is black is passed over; the result is null when every module is dark.
    /// </summary>
    private string? HexAt(int col)
    {
        foreach (var row in new[] { "Module 4", "Module 3", "Module 5", "Module 2", "Module 6", "Module 1", "Module 7" })
        {
            if (!_rows.TryGetValue(row, out var events)) continue;
            var last = events.Where(x => x.Col <= col).OrderBy(x => x.Col).LastOrDefault();
            if (last != null && !LightColor.IsBlack(last.Hex)) return last.Hex;
        }
        return null;
    }

    private void FillBlackouts(EnhanceReport report)
    {
        var n = _a.Cols;
        // Tracks shorter than 200 columns, or 100 for partial analyses, are left unchanged.
        if (n < (_a.IsPartial ? 100 : 200)) return;
        var lit = LitState();
        var c = 20;
        var filled = 0;
        // Scans from column 20 and fills at most six gaps. The lit map is not rebuilt after a
        // fill, but the scan moves past each gap.
        while (c < n - EndGap(60) && filled < 6)
        {
            if (lit[c]) { c++; continue; }
            var e = c;
            while (e < n && !lit[e]) e++;
            // A dark run needs at least 40 columns and must end before the last 20 columns of a
            // full track, or the last 4 columns, plus 4, of a partial one.
            if (e - c >= 40 && e < n - Math.Min(20, EndGap(20)) + (_a.IsPartial ? 4 : 0))
            {
                var sec = _a.SectionAt(c);
                // Runs in sections below level 1 are filled only when they reach 60 columns.
                if (sec.Level >= 1 || e - c >= 60)
                {
                    // The moment starts 2 columns into the gap and runs to the gap's end. It may
                    // itself become an effect.
                    WriteMoment(new SceneChange(c + 2, SceneKind.Normal, _a.MeanEnergy(c, e), sec), e);
                    report.BlackoutsFilled++;
                    filled++;
                }
            }
            c = e + 1;
        }
    }

    private void HoldFx(IReadOnlyList<(int, int)> existingFx, EnhanceReport report)
    {
        if (!_fxEnabled) return;
        var n = _a.Cols;
        // Windows are the stretches between consecutive distinct module-event columns, with the
        // track start and the track end as outer edges.
        var cols = _rows.Where(k => k.Key.StartsWith("Module ")).SelectMany(k => k.Value).Select(e => e.Col).Distinct().OrderBy(c => c).ToList();
        var edges = new List<int> { 0 };
        edges.AddRange(cols);
        edges.Add(n);
        var busy = new List<(int, int)>(existingFx);
        for (var i = 0; i + 1 < edges.Count; i++)
        {
            // The window starts 8 columns after an event (never before column 20) and ends 2
            // columns before the next event or at the end gap. It must span at least 80 columns
            // and must not overlap a busy range. For example, events at 300 and 420 give a window
            // of 308–418.
            var from = Math.Max(20, edges[i] + 8);
            var to = Math.Min(edges[i + 1] - 2, n - EndGap(60));
            if (to - from < 80 || busy.Any(f => f.Item1 <= to && f.Item2 >= from)) continue;
            var hex = HexAt(from);
            // The window needs a lit colour at its start. The chance is FxShare×1.8×intensity,
            // capped at 0.9.
            if (hex == null || _rng.NextDouble() > Math.Min(.9, _s.FxShare * 1.8 * _intensity)) continue;
            var sec = _a.SectionAt(from);
            var primary = NearestHue(hex);
            var secondary = NextHue(primary, primary);
            var before = Fx.Count;
            // Forced, so TryFx skips its own share roll. Only a new block counts, so a gradient
            // placed here adds nothing to the report or the busy list.
            if (TryFx(new SceneChange(from, SceneKind.Normal, _a.MeanEnergy(from, to), sec), to + 2, primary, secondary, sec.Level <= 1, 1, true) && Fx.Count > before)
            {
                report.HoldFx++;
                busy.Add((Fx[^1].FirstCol, Fx[^1].LastCol));
            }
        }
    }

    private void WriteAccents(IReadOnlyList<WaterSpan> spans, bool onlyMissing = false, EnhanceReport? report = null)
    {
        // A row counts as covered when it has a non-black event within 5 columns of the span.
        bool Has(string[] rows, int from, int to) =>
            rows.Any(r => _rows.TryGetValue(r, out var list) && list.Any(p => p.Col >= from - 5 && p.Col <= to + 5 && !LightColor.IsBlack(p.Hex)));

        foreach (var span in spans)
        {
            // In fill-in mode, spans whose unit has no accent rows, or whose rows are already
            // covered, are skipped.
            if (onlyMissing)
            {
                var rows = span.Unit is "Hx" or "Sp"
                    ? new[] { "Spout/Helix Left", "Spout/Helix Right" }
                    : span.Unit == "Dv"
                        ? new[] { "Dove Left", "Dove Right" }
                        : span.Unit == "Pk"
                            ? new[] { "Peacock Lights" }
                            : Array.Empty<string>();
                if (rows.Length == 0 || Has(rows, span.From, span.To)) continue;
                if (report != null) report.AccentsAdded++;
            }
            var moment = MomentAt(span.From);
            if (span.Unit is "Hx" or "Sp")
            {
                // Spouts get white 30% of the time when a white hue exists. Otherwise they take
                // the moment's secondary hue, or its primary when the secondary is white or dark.
                // They switch to black at the span end.
                var hue = _rng.NextDouble() < .3 && WhiteHue is { } white
                    ? white
                    : !moment.Secondary.IsWhite && moment.Secondary != Dark ? moment.Secondary : moment.Primary;
                Add("Spout/Helix Left", span.From, hue.Hex, 0);
                Add("Spout/Helix Right", span.From, hue.Hex, 0);
                Add("Spout/Helix Left", span.To, "#000000", 0);
                Add("Spout/Helix Right", span.To, "#000000", 0);
            }
            else if (span.Unit == "Dv")
            {
                // Doves are white half the time when a white hue exists, and a cool hue otherwise.
                var hue = _rng.NextDouble() < .5 && WhiteHue is { } white ? white : CoolHue();
                Add("Dove Left", span.From, hue.Hex, 0);
                Add("Dove Right", span.From, hue.Hex, 0);
                Add("Dove Left", span.To, "#000000", 0);
                Add("Dove Right", span.To, "#000000", 0);
            }
            else if (span.Unit == "Pk")
            {
                // Peacock lights take a hue that differs from the moment's primary.
                var hue = NextHue(moment.Primary, moment.Primary);
                Add("Peacock Lights", span.From, hue.Hex, 0);
                Add("Peacock Lights", span.To, "#000000", 0);
            }
        }
    }

    /// <summary>
    /// Paints split-side rows over moment windows in random order until the spent columns reach
    /// _advancedShare × n. Each painted window removes the plain module events underneath it and
    /// restores the held colour at the window's end.
    /// </summary>
    private void WriteAdvanced()
    {
        var n = _a.Cols;
        (int From, int To)[] ranges = [(1, 3), (3, 5), (5, 7), (1, 7)];
        var touched = new HashSet<int>();

        // A window is skipped when any split-side event lies within 5 columns of it.
        bool Busy(int from, int to) => Enumerable.Range(1, 7).Any(m =>
            new[] { "Module " + m + " - Left Side", "Module " + m + " - Right Side" }
                .Any(r => _rows.TryGetValue(r, out var list) && list.Any(e => e.Col >= from - 5 && e.Col <= to + 5)));

        // Writes a fade of the whole window length that starts and ends on the same colour, and
        // marks the module for Restore.
        void Paint(int module, bool left, int from, int len, string hex)
        {
            touched.Add(module);
            Add($"Module {module} - {(left ? "Left" : "Right")} Side", from, hex, len, hex);
        }

        void Restore(int from, int end)
        {
            foreach (var m in touched)
            {
                if (!_rows.TryGetValue("Module " + m, out var list)) continue;
                // Takes the colour in force at the window end before removing anything, so an
                // event inside the window can become the restored colour.
                var held = list.OrderBy(e => e.Col).ToList().LastOrDefault(e => e.Col < end);
                list.RemoveAll(e => e.Col >= from && e.Col < end);
                // Earlier fades that run into the window are cut to end where it starts, and cuts
                // shorter than 2 columns become 0. For example, a fade of 20 at column 90 with the
                // window at 100 becomes 10.
                for (var i = 0; i < list.Count; i++)
                    if (list[i].Col < from && list[i].FadeCols >= 2 && list[i].Col + list[i].FadeCols > from)
                        list[i] = list[i] with { FadeCols = from - list[i].Col < 2 ? 0 : from - list[i].Col };
                if (held != null && !list.Any(e => e.Col == end))
                    list.Add(new LightEvent("Module " + m, end, held.Hex, 0, null));
            }
            touched.Clear();
        }

        var order = Enumerable.Range(0, _moments.Count).OrderBy(_ => _rng.Next()).ToList();
        var budget = _advancedShare * n;
        var spent = 0d;
        foreach (var i in order)
        {
            if (spent >= budget) return;
            var (col, primary, secondary) = _moments[i];
            // A window runs from 2 columns after the moment to the next moment by list index, or
            // to the end gap, and lasts at most 120 columns. It needs at least 20 columns and
            // passes a chance of 0.7 + share, capped at 0.95.
            var end = Math.Min(i + 1 < _moments.Count ? _moments[i + 1].Col : n - EndGap(30), col + 120);
            var from = col + 2;
            var len = end - from;
            if (len < 20 || Busy(from, end) || _rng.NextDouble() > Math.Min(.95, .7 + _advancedShare)) continue;
            // Picks two different non-white hues where possible. A replaces a white primary with
            // the secondary, and b is drawn anew when it matches a or is white.
            var a = primary.IsWhite && !secondary.IsWhite ? secondary : primary;
            var b = secondary.Hex == a.Hex || secondary.IsWhite ? NextHue(a, a) : secondary;
            spent += len;
            if (_rng.NextDouble() >= _advancedMix)
            {
                var (lo, hi) = ranges[_rng.Next(ranges.Length)];
                // Sweep mode blends from a to b across the left and right sides of a module range.
                // With range (3, 5), the six sides run from module 3 left at t=0 to module 5 right
                // at t=1, in steps of 0.2.
                var count = (hi - lo + 1) * 2;
                for (var k = 0; k < count; k++)
                    Paint(lo + k / 2, k % 2 == 0, from, len, ColorMath.Lerp(a.Hex, b.Hex, count == 1 ? 0 : (double)k / (count - 1)));
            }
            else
            {
                // Pair mode gives modules 1–4 random side pairs. Modules 7, 6 and 5 mirror modules
                // 1, 2 and 3 with the sides swapped, so the fountain reads symmetrically.
                var pairs = new Dictionary<int, (string Left, string Right)>();
                for (var m = 1; m <= 4; m++)
                {
                    var x = _hues[_rng.Next(_hues.Length)];
                    var y = NextHue(x, x);
                    pairs[m] = (x.Hex, y.Hex);
                    if (m < 4) pairs[8 - m] = (y.Hex, x.Hex);
                }
                foreach (var (module, (left, right)) in pairs)
                {
                    Paint(module, true, from, len, left);
                    Paint(module, false, from, len, right);
                }
            }
            Restore(from, end);
        }
    }

    /// <summary>
    /// Returns the last moment, in list order, whose column is not after col. Before the first
    /// moment it returns the first moment. With no moments it falls back to the hues at index 5 (or
    /// the last index) and index 0.
    /// </summary>
    private (int Col, Hue Primary, Hue Secondary) MomentAt(int col)
    {
        var found = _moments.Count > 0 ? _moments[0] : (0, _hues[Math.Min(5, _hues.Length - 1)], _hues[0]);
        foreach (var m in _moments)
        {
            if (m.Col > col) break;
            found = m;
        }
        return found;
    }

    /// <summary>
    /// Fades every module to black over 18 columns starting 26 columns from the end. Modules 1 and
    /// 7 start first and module 4 starts 3 columns later, so the last fade ends 5 columns before
    /// the end.
    /// </summary>
    private void FadeOut(int n)
    {
        var start = n - 26;
        if (start < 20) return;
        for (var m = 1; m <= 7; m++)
            Add("Module " + m, start + (m <= 4 ? m - 1 : 7 - m), "#000000", 18);
    }

    private void Add(string row, int col, string hex, int fade, string? fromHex = null)
    {
        // Events at column 0 or in the final column are dropped, which also drops the fade-out of
        // very short tracks.
        if (col < 1 || col >= _a.Cols - 1) return;
        if (!_rows.TryGetValue(row, out var list)) _rows[row] = list = [];
        list.Add(new LightEvent(row, col, hex, fade, fromHex));
    }

    /// <summary>
    /// Produces one event per row and column, sorted by column within each row, with fades clipped
    /// to the next event and colours passed through Safe.
    /// </summary>
    private List<LightEvent> Finalize()
    {
        var result = new List<LightEvent>();
        foreach (var (_, events) in _rows)
        {
            // The sort puts black events first and stable ordering keeps insertion order, so
            // Last() picks the latest non-black event when the column has one, and otherwise the
            // latest black one.
            var sorted = events
                .GroupBy(e => e.Col)
                .Select(g => g.OrderBy(e => e.Hex != "#000000" ? 1 : 0).Last())
                .OrderBy(e => e.Col)
                .ToList();
            for (var i = 0; i < sorted.Count; i++)
            {
                var e = sorted[i];
                var fade = e.FadeCols;
                // A fade never runs past the row's next event. For example, a fade of 18 at column
                // 100 with the next event at 110 becomes 10; with the next event at 101 it becomes
                // 1, which drops to 0.
                if (fade >= 2)
                {
                    var room = (i + 1 < sorted.Count ? sorted[i + 1].Col : _a.Cols) - e.Col;
                    fade = Math.Min(fade, room);
                    if (fade < 2) fade = 0;
                }
                result.Add(e with
                {
                    Hex = LightColor.Safe(e.Hex, .9),
                    FromHex = e.FromHex == null ? null : LightColor.Safe(e.FromHex, .9),
                    FadeCols = fade
                });
            }
        }
        return result;
    }

    /// <summary>
    /// Each entry gives a colour, its hue angle and a base weight for NextHue; the weights add up
    /// to 1. The last entry is the only one flagged white, which WhiteHue and the rainbow modulus
    /// depend on.
    /// </summary>
    private static readonly Hue[] Palette =
    [
        new("#FF0000", 0, .14),
        new ("#FFA500", 38, .1),
        new ("#FFE500", 54, .08),
        new("#00FF00", 120, .12),
        new("#00FFFF", 180, .1),
        new("#0000FF", 240, .17),
        new ("#8B00FF", 270, .08),
        new ("#FF00FF", 300, .06),
        new("#FF3080", 335, .05),
        new("#FFFFFF", 0, .1, true)
    ];

    /// <summary>
    /// Black with zero weight. It is never in _hues and is used only for comparisons.
    /// </summary>
    private static readonly Hue Dark = new("#000000", 0, 0);
    private const string LightingEffectsRow = "Lighting Effects";

    public int FxCount => Fx.Count;
    /// <summary>
    /// Effect blocks in the order they were placed. HoldFx reads the newest one through Fx[^1].
    /// </summary>
    public List<FxBlock> Fx { get; } = [];

    /// <summary>
    /// One colour per lit level, indexed from Module 1 upward.
    /// </summary>
    private static readonly string[] EqColors = ["#0000FF", "#00A0FF", "#00FF80", "#80FF00", "#FFE500", "#FFA500", "#FF0000"];

    /// <summary>
    /// Degrees drives hue distances and Weight is the base chance in NextHue. Record equality
    /// compares all four values.
    /// </summary>
    private sealed record Hue(string Hex, double Degrees, double Weight, bool IsWhite = false);
}
