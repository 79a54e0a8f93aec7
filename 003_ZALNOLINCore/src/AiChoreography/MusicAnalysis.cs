/*
 * Turns an audio sample buffer into per-column features (one column is 0.1 s) and answers position
 * queries on them for chart building. Analyze cuts the samples into overlapping 2048-sample
 * Hann-windowed frames, runs an FFT on each, and adds band magnitudes, RMS amplitude and positive
 * spectral flux into the column the frame centre falls in. The column sums are averaged,
 * gap-filled and normalized. Frame-level flux then drives TrackBeats, the column features drive
 * FindSections and FindHits, and all results go into an init-only MusicAnalysis. Its query methods
 * read those arrays, and Slice builds a shifted copy of one part.
 */
namespace ZALNOLIN.Core.AiChoreography;

/// <summary>曲を構成する一区間（列単位、1 列 = 0.1 秒）。境界は novelty 検出で決まる。</summary>
public sealed record MusicSection(
    int StartCol, int EndCol, SectionKind Kind,
    double Energy,   // 平均エネルギー 0-1（相対）
    double Slope,    // 冒頭→末尾のエネルギー傾き（正=盛り上がる, 負=落ちる）
    int Level)       // 盛り上がり段階（0=最も静か … 3=最も盛り上がる）
{
    /// <summary>
    /// EndCol is exclusive, so a section from 10 to 40 covers 30 columns, or 3 seconds.
    /// </summary>
    public int Length => EndCol - StartCol;
}

/// <summary>楽曲音声から抽出した、列（0.1 秒）単位の時系列データ。</summary>
public sealed class MusicAnalysis
{
    /// <summary>
    /// Every per-column array built by Analyze or Slice has exactly this length, and MeanEnergy and
    /// NoteDrive clamp their ranges to it.
    /// </summary>
    public int Cols { get; init; }

    /// <summary>曲の一部を切り出したものなら true。</summary>
    public bool IsPartial { get; init; }

    /// <summary>first..last の列を切り出し、0 列起点にずらした新インスタンスを返す。</summary>
    public MusicAnalysis Slice(int first, int last)
    {
        // Both ends are clamped into the existing columns; with Cols = 100, Slice(-5, 200) becomes
        // 0..99 and n = 100, and with Cols = 0 the result still has one column.
        first = Math.Clamp(first, 0, Math.Max(0, Cols - 1));
        last = Math.Clamp(last, first, Math.Max(first, Cols - 1));
        int n = last - first + 1;
        static double[] cut(double[] a, int first, int n)
        {
            var r = new double[n];
            // Reads past the end of the source array give 0, so the slice always has n entries.
            for (int i = 0; i < n; i++) r[i] = first + i < a.Length ? a[first + i] : 0;
            return r;
        }
        // Both ends are inclusive; kept columns are shifted so that first becomes 0.
        static int[] cutArr(int[] a, int first, int last) => a.Where(c => c >= first && c <= last).Select(c => c - first).ToArray();

        // 切り出しで生まれた短い（< 30 列＝3 秒）区間は隣の区間に境界ごと吸収する。
        var sections = new List<MusicSection>();
        foreach (var s in Sections)
        {
            // Clips each section to the half-open window first..last+1; a section 50..120 sliced
            // with first = 80, last = 99 becomes 80..100, then 0..20 after the shift.
            int sIdx = Math.Max(s.StartCol, first), eIdx = Math.Min(s.EndCol, last + 1);
            if (eIdx - sIdx < 1) continue;
            sections.Add(s with { StartCol = sIdx - first, EndCol = eIdx - first });
        }
        // A short section gives its columns to the next section, or to the previous one when it is
        // last. The neighbour keeps its own Kind, Energy, Slope and Level. Merging stops once one
        // section remains, even if that section is short.
        for (int i = 0; i < sections.Count && sections.Count > 1; i++)
        {
            if (sections[i].Length >= 30) continue;
            if (i + 1 < sections.Count)
            {
                sections[i + 1] = sections[i + 1] with { StartCol = sections[i].StartCol };
                sections.RemoveAt(i);
            }
            else
            {
                sections[i - 1] = sections[i - 1] with { EndCol = sections[i].EndCol };
                sections.RemoveAt(i);
            }
            // Rescans from the start after each merge, because the merged list may expose a new
            // short section earlier on; lengths 25, 60, 10 become 85, 10 and then 95.
            i = -1;
        }
        // A window that touches no section gets one Verse section, with slope 0 and level 1, whose
        // energy is the window's mean.
        if (sections.Count == 0) sections.Add(new MusicSection(0, n, SectionKind.Verse, MeanEnergy(first, last + 1), 0, 1));
        else
        {
            // 区間は 0..n を隙間なく覆う。
            sections[0] = sections[0] with { StartCol = 0 };
            sections[sections.Count - 1] = sections[sections.Count - 1] with { EndCol = n };
        }

        // Beat, downbeat and hit columns stay in ascending order after filtering and shifting,
        // which SnapToBeat's binary search relies on.
        return new MusicAnalysis
        {
            Cols = n,
            IsPartial = true,
            Energy = cut(Energy, first, n),
            Level = cut(Level, first, n),
            Bass = cut(Bass, first, n),
            Mid = cut(Mid, first, n),
            High = cut(High, first, n),
            Onset = cut(Onset, first, n),
            Bpm = Bpm,   // テンポは譜面位置に依らないので、区間に関係なくそのまま
            BeatCols = cutArr(BeatCols, first, last),
            DownbeatCols = cutArr(DownbeatCols, first, last),
            Sections = sections,
            HitCols = cutArr(HitCols, first, last),
        };
    }

    /// <summary>BPM（分析不能なら0）。</summary>
    public double Bpm { get; init; }
    /// <summary>1 拍が何列か（BPM 不明なら 5）。</summary>
    public double BeatCols_Period
        => Bpm > 0 ? 600.0 / Bpm : 5;

    /// <summary>列 col を含む区間。見つからなければ最後の区間。</summary>
    public MusicSection SectionAt(int col)
    {
        // Linear scan over half-open ranges, so a column on a boundary belongs to the later
        // section.
        foreach (var s in Sections)
            if (col >= s.StartCol && col < s.EndCol) return s;
        // With no sections, a neutral Verse covering every column is built; any other column
        // outside all sections, negative ones included, maps to the last section.
        if (Sections.Count <= 0) return new MusicSection(0, Cols, SectionKind.Verse, 0.5, 0, 1);
        return Sections[Sections.Count - 1];
    }

    /// <summary>列 from..to-1 の平均エネルギー（範囲が空なら 0.5）。</summary>
    public double MeanEnergy(int from, int to)
    {
        // Reads Energy[i] for every i below Cols, so Energy must hold at least Cols values.
        from = Math.Clamp(from, 0, Cols);
        to = Math.Clamp(to, 0, Cols);
        // An empty or reversed range gives the neutral 0.5, not 0.
        if (to <= from) return 0.5;
        double sum = 0;
        for (int i = from; i < to; i++) sum += Energy[i];
        return sum / (to - from);
    }

    /// <summary>列 from..to-1 のアタック強度の平均から求めるノートの勢い（0-0.8）。</summary>
    public double NoteDrive(int from, int to)
    {
        from = Math.Clamp(from, 0, Cols);
        to = Math.Clamp(to, 0, Cols);
        if (to <= from || Onset.Length == 0) return 0;
        double sum = 0;
        int count = 0;
        // Also stops at the end of Onset, so columns past its end are left out of the average.
        for (int i = from; i < Math.Min(to, Onset.Length); i++)
        {
            sum += Onset[i];
            count++;
        }
        // The mean is scaled by 1.15 and capped: a mean of 0.5 gives 0.575, and any mean of about
        // 0.7 or more gives 0.8.
        return count == 0 ? 0 : Math.Clamp(sum / count * 1.15, 0, 0.8);
    }

    /// <summary>tolerance 列以内に拍があればその列に寄せる。</summary>
    public int SnapToBeat(int col, int tolerance = 2)
    {
        // BeatCols must be ascending for Array.BinarySearch; a column that is already a beat is
        // returned as is.
        if (BeatCols.Length == 0) return col;
        int idx = Array.BinarySearch(BeatCols, col);
        if (idx >= 0) return col;
        // The complement of the result is the insertion point, so only the beats at idx-1 and idx
        // can be nearest.
        idx = ~idx;
        int best = col;
        // Starting one past tolerance keeps beats farther than tolerance from ever being picked.
        // With beats [10, 15] and tolerance 2, col 13 snaps to 15, col 12 snaps to 10, and a tie
        // goes to the earlier beat.
        int bestDist = tolerance + 1;
        for (int i = idx - 1; i <= idx; i++)
        {
            if (i < 0 || i >= BeatCols.Length) continue;
            int dist = Math.Abs(BeatCols[i] - col);
            if (dist < bestDist) { bestDist = dist; best = BeatCols[i]; }
        }
        return best;
    }

    /// <summary>col 以降 maxAhead 列以内の次のダウンビート。無ければ拍に寄せた col。</summary>
    public int NextDownbeat(int col, int maxAhead = 20)
    {
        // Assumes DownbeatCols is ascending, so the first entry at or after col is the nearest one
        // ahead.
        foreach (int c in DownbeatCols)
        {
            if (c < col) continue;
            // A downbeat more than maxAhead columns away (20 columns is 2 s) is ignored, and col
            // is snapped to a nearby beat instead.
            return c - col > maxAhead ? SnapToBeat(col) : c;
        }
        return SnapToBeat(col);
    }

    /// <summary>列ごとの相対エネルギー（順位で 0-1 に正規化）。</summary>
    public double[] Energy { get; init; } = Array.Empty<double>();
    /// <summary>目立つアタックのある列。</summary>
    public int[] HitCols { get; init; } = Array.Empty<int>();

    /// <summary>
    /// Amplitude RMS smoothed over 3 columns and divided by its 98th-percentile value; unlike
    /// Energy it keeps relative loudness rather than rank.
    /// </summary>
    public double[] Level { get; init; } = Array.Empty<double>();
    /// <summary>列 c の低域（20–150 Hz）エネルギー。</summary>
    public double[] Bass { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Log magnitude summed over the band above the bass range and up to about 2 kHz, smoothed over
    /// 3 columns and scaled to 0-1.
    /// </summary>
    public double[] Mid { get; init; } = Array.Empty<double>();
    /// <summary>
    /// Log magnitude from about 2 kHz up to about 9 kHz, scaled the same way as Mid.
    /// </summary>
    public double[] High { get; init; } = Array.Empty<double>();
    /// <summary>列 c のアタック強度。0-1。</summary>
    public double[] Onset { get; init; } = Array.Empty<double>();
    /// <summary>拍の列番号。</summary>
    public int[] BeatCols { get; init; } = Array.Empty<int>();
    /// <summary>小節の頭（ダウンビート）の列番号。</summary>
    public int[] DownbeatCols { get; init; } = Array.Empty<int>();
    /// <summary>曲の区間。</summary>
    public IReadOnlyList<MusicSection> Sections { get; init; } = Array.Empty<MusicSection>();
}

/// <summary>音声ファイルから <see cref="MusicAnalysis"/> を抽出する。</summary>
public static class MusicAnalyzer
{
    /// <summary>
    /// Must be a power of two for Fft. At 44.1 kHz a frame spans about 46 ms, and the 512 hop gives
    /// about 86 frames a second, so 8 or 9 frames fall in each column.
    /// </summary>
    const int FftSize = 2048;
    const int Hop = 512;

    /// <summary>
    /// totalCols sets the output length whatever the audio length; frames past it are dropped, and
    /// columns past the audio copy the last value.
    /// </summary>
    public static MusicAnalysis Analyze(float[] samples, int sampleRate, int totalCols)
    {
        if (totalCols < 1) totalCols = 1;
        // Counts only whole frames: 10 s at 44.1 kHz is 441000 samples, giving (441000 - 2048) /
        // 512 + 1 = 858 frames.
        int nFrames = samples.Length >= FftSize ? (samples.Length - FftSize) / Hop + 1 : 0;
        double frameRate = sampleRate / (double)Hop;

        var sumE = new double[totalCols];
        var sumL = new double[totalCols];
        var sumM = new double[totalCols];
        var sumH = new double[totalCols];
        var maxO = new double[totalCols];
        var cnt = new int[totalCols];
        // Both frame arrays hold at least one element even when there are no frames.
        var onsetRaw = new double[Math.Max(nFrames, 1)];
        var lowFlux = new double[Math.Max(nFrames, 1)];   // 低音側のフラックス

        if (nFrames > 0)
        {
            var win = new double[FftSize];
            // Hann window, which tapers frame edges to reduce spectral leakage.
            for (int i = 0; i < FftSize; i++)
                win[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (FftSize - 1));

            double hzPerBin = sampleRate / (double)FftSize;
            // At 44.1 kHz a bin is about 21.5 Hz, giving loBin 1, midHi 6, highLo 92 and hzUp 418.
            int loBin = Math.Max(1, (int)(20 / hzPerBin));           // サブソニックの除外
            int midHi = (int)(150.0 / hzPerBin);                     // 低域の上端
            int highLo = (int)(2000.0 / hzPerBin);                   // 中域の上端

            int hzUp = Math.Min(FftSize / 2 - 1, (int)(9000.0 / hzPerBin));
            var re = new double[FftSize];
            var im = new double[FftSize];
            var mag = new double[FftSize / 2];
            var prevMag = new double[FftSize / 2];
            for (int f = 0; f < nFrames; f++)
            {
                int start = f * Hop;
                double sum2 = 0;
                for (int i = 0; i < FftSize; i++)
                {
                    double v = samples[start + i];
                    re[i] = v * win[i];
                    im[i] = 0;
                    sum2 += v * v;
                }
                Fft(re, im);

                double a = 0, m = 0, h = 0, lowAmp = 0, high_amp = 0;
                for (int k = 1; k < FftSize / 2; k++)
                {
                    double r = re[k], i = im[k];
                    // Magnitude is scaled and log-compressed so loud bins don't swamp the sums;
                    // |X| = 2048 gives ln(401), about 6.0.
                    double A = Math.Log(1 + 100 * Math.Sqrt(r * r + i * i) / FftSize * 4);
                    mag[k] = A;
                    // Only rising magnitudes count as flux. Since prevMag starts at zero, the
                    // first frame's flux is its whole spectrum. Bins up to midHi + 2 (about 172 Hz
                    // at 44.1 kHz) also feed the low flux.
                    if (k >= loBin && k <= hzUp)
                    {
                        double d = A - prevMag[k];
                        if (d > 0)
                        {
                            high_amp += d;
                            if (k <= midHi + 2)   // 150 Hz まで: バスドラ相当
                                lowAmp += d;
                        }
                    }
                    if (k >= loBin && k <= midHi) a += A;
                    else if (k > midHi && k <= highLo) m += A;
                    else if (k > highLo && k <= hzUp) h += A;
                }
                // The spectrum is kept for the next frame's flux difference.
                Array.Copy(mag, prevMag, FftSize / 2);
                onsetRaw[f] = high_amp;
                lowFlux[f] = lowAmp;

                // Each frame goes to the column of its centre time; at 44.1 kHz frame 0 is centred
                // at 1024 samples, about 0.023 s, which is column 0.
                int col = (int)((start + FftSize / 2) / (double)sampleRate * 10);
                if (col >= 0 && col < totalCols)
                {
                    // sumE takes the low band, sumL the mid band, sumM the high band and sumH the
                    // RMS; this mapping sets what Bass, Mid, High and Energy hold below.
                    sumE[col] += a;
                    sumL[col] += m;
                    sumM[col] += h;
                    sumH[col] += Math.Sqrt(sum2 / FftSize);   // フレーム単純振幅の RMS
                    cnt[col]++;
                    // The onset column keeps the strongest flux of its frames, not their mean.
                    if (high_amp > maxO[col]) maxO[col] = high_amp;
                }
            }

            // Averaging must come before FillGaps, which uses cnt to tell filled columns from
            // empty ones; leading empty columns stay 0.
            for (int c = 0; c < totalCols; c++)
                if (cnt[c] > 0) { sumE[c] /= cnt[c]; sumL[c] /= cnt[c]; sumM[c] /= cnt[c]; sumH[c] /= cnt[c]; }

            // フレームの無い列は直前の値で埋める
            FillGaps(sumE, cnt);
            FillGaps(sumL, cnt);
            FillGaps(sumM, cnt);
            FillGaps(sumH, cnt);
        }

        // Energy is the RMS smoothed over about 1 s (11 columns) and ranked, so it is evenly
        // spread over 0-1 whatever the song's loudness.
        var energy = RankNormalize(Smooth(sumH, 10));
        var onset = Normalize(maxO, 0.98);
        var bass = Normalize(Smooth(sumE, 3), 0.98);
        var mid = Normalize(Smooth(sumL, 3), 0.98);
        var high = Normalize(Smooth(sumM, 3), 0.98);

        // 拍追跡 → ダウンビート
        double bpm;
        int[] beatCols, downbeatCols;
        // With 200 frames or fewer (about 2.4 s at 44.1 kHz) there is too little flux to
        // autocorrelate, so tempo is 0 and both beat lists stay empty.
        if (nFrames <= 200)   // 数秒以下
        {
            bpm = 0;
            downbeatCols = Array.Empty<int>();
            beatCols = Array.Empty<int>();
        }
        else
        {
            (bpm, beatCols, downbeatCols) = TrackBeats(onsetRaw, lowFlux, frameRate, totalCols);
        }

        // Both use the column-level results above, so they must run after normalization.
        var sections = FindSections(energy, bass, mid, high, totalCols);
        var hits = FindHits(onset, energy, totalCols);

        return new MusicAnalysis
        {
            Cols = totalCols,
            Level = Normalize(Smooth(sumH, 2), 0.98),
            Energy = energy,
            Bass = bass,
            Mid = mid,
            High = high,
            Onset = onset,
            Bpm = bpm,
            BeatCols = beatCols,
            DownbeatCols = downbeatCols,
            Sections = sections,
            HitCols = hits,
        };
    }

    /// <summary>オンセット包絡から BPM・拍の列・ダウンビートの列を求める。</summary>
    private static (double bpm, int[] beats, int[] downbeats) TrackBeats(
        double[] env, double[] lowEnv, double frameRate, int totalCols)
    {
        // env has one value per frame, not per column.
        int n = env.Length;
        // 定常成分を引く: 約 1 秒の移動平均
        var flux = new double[n];
        // halfWin is half a second of frames (43 at 44.1 kHz), so the local mean spans about 1 s
        // and only peaks above it survive.
        int halfWin = (int)(frameRate * 0.5);
        double hint = 0;
        var prefix = new double[n + 1];
        for (int i = 0; i < n; i++) prefix[i + 1] = prefix[i] + env[i];
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - halfWin), hi = Math.Min(n, i + halfWin + 1);
            hint = (prefix[hi] - prefix[lo]) / (hi - lo);
            flux[i] = Math.Max(0, env[i] - hint);
        }

        // 自己相関で BPM（70〜180）を決める。112 BPM 付近を優先する。
        int minLag = (int)(frameRate * 60.0 / 180.0);
        // At about 86 frames a second, lags run from 28 (about 185 BPM) to 73 (about 71 BPM).
        int maxLag = (int)(frameRate * 60.0 / 70.0);
        double best = double.MinValue;
        int bestLag = 0;
        var score = new double[maxLag + 2];
        for (int lag = minLag; lag <= maxLag; lag++)
        {
            double sum = 0;
            for (int i = lag; i < n; i++) sum += flux[i] * flux[i - lag];
            sum /= (n - lag);
            double bpmCand = frameRate * 60.0 / lag;
            // Log-normal weight centred on 112 BPM with width 0.45 scales the score by 0.55 to 1;
            // a lag at about 71 BPM is scaled by about 0.82.
            double wgt = Math.Exp(-0.5 * Math.Pow(Math.Log(bpmCand / 112.0) / 0.45, 2.0));
            score[lag] = sum * (0.55 + 0.45 * wgt);
            if (score[lag] > best) { best = score[lag]; bestLag = lag; }
        }
        // No positive correlation means no pulse was found; tempo 0 with empty lists matches the
        // short-audio case.
        if (bestLag == 0 || best <= 0)
            return (0, Array.Empty<int>(), Array.Empty<int>());

        // 放物線補間で周期を細かく求める
        double P = bestLag;
        if (bestLag > minLag && bestLag < maxLag)
        {
            double s0 = score[bestLag - 1], s1 = score[bestLag], s2 = score[bestLag + 1];
            double den = s0 - 2 * s1 + s2;
            // Fits a parabola through the three scores around the peak; with scores 0.8, 1.0, 0.9
            // the vertex is 1/6 lag past bestLag, towards the larger neighbour.
            if (Math.Abs(den) > 1e-12) P = bestLag + 0.5 * (s0 - s2) / den;
        }
        double bpm = frameRate * 60.0 / P;
        // Rounded period bounds the integer phase search.
        int m = (int)Math.Round(P);

        // 位相を決める
        int phase = 0;
        double phaseBest = -1;
        for (int ph = 0; ph < m; ph++)
        {
            double s = 0;
            // Steps by the fractional period and truncates each position, so long songs don't
            // drift the way an integer step would.
            for (double x = ph; x < n; x += P) s += flux[(int)x];
            if (s > phaseBest) { phaseBest = s; phase = ph; }
        }

        // 拍を追跡
        var beatFrames = new List<double>();
        double cur = phase, shiftAcc = 0;
        // The search window is ±15% of the period, for example ±6 frames when P is 43.
        int win = Math.Max(1, (int)(P * 0.15));
        while (cur < n)
        {
            // The accumulated shift carries to all later beats, so the grid follows gradual tempo
            // drift.
            int center = (int)Math.Round(cur + shiftAcc);
            int pos = center;
            double v = -1;
            for (int d = -win; d <= win; d++)
            {
                int c2 = center + d;
                if (c2 >= 0 && c2 < n && flux[c2] > v) { v = flux[c2]; pos = c2; }
            }
            // 十分強いピークのときだけ、ずれの 30% を追従する
            double avg = phaseBest / Math.Max(1, n / P);
            // avg is the mean flux per beat at the chosen phase; weaker peaks leave the grid
            // unmoved. A peak 5 frames late moves the grid 1.5 frames.
            if (v > avg * 0.6)
                shiftAcc += (pos - center) * 0.3;
            // The beat is recorded at the shifted position, while cur itself keeps advancing by
            // exactly P.
            beatFrames.Add(cur + shiftAcc);
            cur += P;
        }

        // 拍を列に変換（同じ列・逆行は捨てる）
        var beats = new List<int>();
        foreach (double bf in beatFrames)
        {
            // Frames become 0.1 s columns; at 120 BPM beats land about 5 columns apart.
            int col = (int)Math.Round(bf / frameRate * 10);
            if (col < 0 || col >= totalCols) continue;
            // Keeps the column list strictly ascending for SnapToBeat's binary search.
            if (beats.Count > 0 && col <= beats[^1]) continue;
            beats.Add(col);
        }

        // ダウンビート: 4 拍ごとの位相のうち、低域フラックスの平均が最も大きいもの
        int bestPhase = 0;
        double bestScore = -1;
        // Tries each of the four positions in a 4-beat bar and picks the one whose beats carry the
        // most low-frequency flux on average.
        for (int ph = 0; ph < 4; ph++)
        {
            double s = 0;
            int cnt = 0;
            for (int i = ph; i < beatFrames.Count; i += 4)
            {
                // Rounded beat frames are clamped into range before indexing the low flux.
                int f = (int)Math.Clamp(Math.Round(beatFrames[i]), 0, n - 1);
                s += lowEnv[f];
                cnt++;
            }
            if (cnt > 0) s /= cnt;
            if (s > bestScore) { bestScore = s; bestPhase = ph; }
        }
        var downbeats = new List<int>();
        // Downbeats are every fourth entry of the column list, starting at the chosen phase.
        for (int i = bestPhase; i < beats.Count; i += 4) downbeats.Add(beats[i]);

        // BPM is reported to one decimal place.
        return (Math.Round(bpm, 1), beats.ToArray(), downbeats.ToArray());
    }

    /// <summary>エネルギーと各帯域の変化点（novelty）で曲を区間に分ける。</summary>
    private static List<MusicSection> FindSections(double[] energy, double[] bass, double[] mid, double[] high, int n)
    {
        var sections = new List<MusicSection>();
        // Under 160 columns there is no room for the two 50-column comparison windows plus
        // margins, so one section covers the whole song.
        if (n < 160)   // 16 秒未満
        {
            sections.Add(MakeSection(0, n, energy, SectionKind.Verse, 1));
            return Relabel(sections, energy);
        }

        // 各特徴を平滑化して標準化
        var smoothed = new[] { Smooth(energy, 10), Smooth(bass, 10), Smooth(mid, 10), Smooth(high, 10) };
        // Scaling to zero mean and unit variance gives each feature the same weight in the novelty
        // distance.
        foreach (var sw in smoothed) ZScore(sw);

        int w = 50;   // 前後 5 秒を比べる
        var novelty = new double[n];
        // The first and last 50 columns keep novelty 0, and those zeros still count in the mean
        // and spread used for the threshold.
        for (int a = w; a < n - w; a++)
        {
            double sum = 0;
            foreach (var sw in smoothed)
            {
                double ls = 0, rs = 0;
                // Left window is a-50..a-1 and right window is a..a+49, so a boundary at a starts
                // the new section.
                for (int k = 1; k <= w; k++) { ls += sw[a - k]; rs += sw[a + k - 1]; }
                double gap = (rs - ls) / w;
                sum += gap * gap;
            }
            // Euclidean distance between the 5-second means before and after a, over all four
            // features.
            novelty[a] = Math.Sqrt(sum);
        }
        // 平均 + 0.7σ を超える極大を境界候補にする
        double mean = novelty.Average();
        double sd = Math.Sqrt(novelty.Average(v => (v - mean) * (v - mean)));
        // Only peaks more than 0.7 standard deviations above the mean novelty qualify.
        double threshold = mean + 0.7 * sd;

        var bounds = new List<int>();
        for (int a = w; a < n - w; a++)
        {
            if (novelty[a] < threshold) continue;
            bool isMax = true;
            // A candidate must not be beaten within ±40 columns (4 s); equal values don't
            // disqualify, and the 80-column gap keeps only the first of them.
            for (int k = -40; k <= 40 && isMax; k++)
            {
                int j = a + k;
                if (j >= 0 && j < n && novelty[j] > novelty[a]) isMax = false;
            }
            if (!isMax) continue;
            // 境界は 8 秒以上離す
            if (bounds.Count > 0 && a - bounds[^1] < 80) continue;
            bounds.Add(a);
        }

        // 端から 4 秒以内の境界は捨てる
        bounds.RemoveAll(b => b < 40 || b > n - 40);

        // 境界で区間に分ける
        var pts = new List<int> { 0 };
        pts.AddRange(bounds);
        pts.Add(n);

        // Consecutive points give half-open sections that cover 0..n with no gaps; kind and level
        // are placeholders until Relabel.
        for (int a = 0; a + 1 < pts.Count; a++)
            sections.Add(MakeSection(pts[a], pts[a + 1], energy, SectionKind.Verse, 1));

        return Relabel(sections, energy);
    }

    /// <summary>
    /// Slope is the mean of the last quarter minus the mean of the first quarter: 100 columns whose
    /// quarters average 0.3 and 0.6 give a slope of 0.3.
    /// </summary>
    private static MusicSection MakeSection(int a, int b, double[] energy, SectionKind kind, int level)
    {
        double e = 0;
        for (int i = a; i < b; i++) e += energy[i];
        e /= Math.Max(1, b - a);
        // 先頭と末尾 1/4 の差で傾きを出す
        int edge = Math.Max(1, (b - a) / 4);
        double head = 0, tail = 0;
        // Edge is at least 1, so a one-column section compares that column with itself and gets
        // slope 0.
        for (int i = 0; i < edge; i++) { head += energy[a + i]; tail += energy[b - 1 - i]; }
        return new MusicSection(a, b, kind, e, (tail - head) / edge, level);
    }

    /// <summary>区間のエネルギー順位と傾きから、段階と種類（イントロ・ビルド・サビ…）を付け直す。</summary>
    private static List<MusicSection> Relabel(List<MusicSection> raw, double[] energy)
    {
        var sorted = raw.Select(s => s.Energy).OrderBy(v => v).ToList();
        // Percentile is the index of the first sorted value at or above v, so tied sections share
        // the lower rank.
        double Pct(double v) => sorted.Count > 1 ? (double)sorted.FindIndex(x => x >= v - 1e-12) / (sorted.Count - 1) : 0.5;

        var rel = new List<MusicSection>();
        for (int i = 0; i < raw.Count; i++)
        {
            var s = raw[i];
            double pct = Pct(s.Energy);
            // With five sections the percentiles are 0, 0.25, 0.5, 0.75 and 1, giving levels 0, 1,
            // 2, 2 and 3.
            int lvl = pct >= 0.8 ? 3 : pct >= 0.5 ? 2 : pct >= 0.25 ? 1 : 0;
            // One section can't be ranked, so its level comes from absolute energy, and it is
            // never labelled 0.
            if (raw.Count == 1) lvl = s.Energy > 0.6 ? 3 : s.Energy > 0.4 ? 2 : 1;

            double prevE = i > 0 ? raw[i - 1].Energy : s.Energy;
            SectionKind kind;
            // Rules are tried in order, so position rules (Intro, Outro) take priority over shape
            // (Build, Breakdown) and level (Chorus, Verse).
            if (i == 0 && lvl <= 1 && raw.Count > 1) kind = SectionKind.Intro;
            else if (i == raw.Count - 1 && raw.Count > 1 && (lvl <= 1 || s.Slope < -0.15)) kind = SectionKind.Outro;
            else if (s.Slope > 0.18 && lvl < 3) kind = SectionKind.Build;
            else if (i > 0 && prevE - s.Energy > 0.20 && lvl <= 1) kind = SectionKind.Breakdown;
            else if (lvl >= 2) kind = SectionKind.Chorus;
            else kind = SectionKind.Verse;

            rel.Add(s with { Kind = kind, Level = lvl });
        }
        return rel;
    }

    /// <summary>アタック強度の上位 4% に入る極大の列を返す。2 秒以内に並ぶものは最も強い 1 つに絞る。</summary>
    private static int[] FindHits(double[] onset, double[] energy, int n)
    {
        var hits = new List<int>();
        // Under 4 s there are too few columns for a useful percentile.
        if (n < 40) return Array.Empty<int>();

        var sorted = onset.OrderBy(v => v).ToArray();
        // Threshold is the value 96% of the way up the sorted onsets; with 1000 columns that is
        // index 960.
        double thresh = sorted[(int)(sorted.Length * 0.96)];
        for (int i = 1; i < n - 1; i++)
        {
            if (onset[i] < thresh) continue;
            // A column counts as a peak when it is at least as strong as both neighbours, so flat
            // tops count too.
            if (onset[i] < onset[i - 1] || onset[i] < onset[i + 1]) continue;
            // A stronger peak within 2 s replaces the last hit, and later peaks then measure their
            // 2 s from it, so a dense run keeps only its strongest.
            if (hits.Count > 0 && i - hits[^1] < 20)
            {
                if (onset[i] > onset[hits[^1]]) hits[^1] = i;
            }
            else hits.Add(i);
        }
        return hits.ToArray();
    }

    /// <summary>移動平均。</summary>
    private static double[] Smooth(double[] x, int win)
    {
        int n = x.Length;
        var output = new double[n];
        var prefix = new double[n + 1];
        for (int i = 0; i < n; i++) prefix[i + 1] = prefix[i] + x[i];
        // A centred window of 2*(win/2)+1 values, so 10 gives 11 columns and both 2 and 3 give 3;
        // the window shrinks at the edges.
        int half = win / 2;
        for (int i = 0; i < n; i++)
        {
            int lo = Math.Max(0, i - half), hi = Math.Min(n, i + half + 1);
            output[i] = (prefix[hi] - prefix[lo]) / (hi - lo);
        }
        return output;
    }

    /// <summary>値の順位で 0-1 に写す。</summary>
    private static double[] RankNormalize(double[] x)
    {
        int n = x.Length;
        // OrderBy is stable, so equal values get ranks in index order; [3, 1, 2] maps to [1, 0,
        // 0.5].
        var order = Enumerable.Range(0, n).OrderBy(i => x[i]).ToArray();
        var output = new double[n];
        for (int i = 0; i < n; i++) output[order[i]] = n > 1 ? (double)i / (n - 1) : 0.5;
        return output;
    }

    /// <summary>分位点の値で割り、1 で頭打ちにする。</summary>
    private static double[] Normalize(double[] x, double quantile)
    {
        if (x.Length == 0) return x;
        var sorted = x.OrderBy(v => v).ToArray();
        // With 100 values and quantile 0.98 the divisor is index 98, the second largest, so the
        // top value or two clip at 1.
        double top = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * quantile))];
        // A silent or near-zero input gives all zeros instead of dividing by almost nothing.
        if (top <= 1e-12) return new double[x.Length];
        return x.Select(v => Math.Min(1.0, v / top)).ToArray();
    }

    /// <summary>平均 0・分散 1 に標準化する。</summary>
    private static void ZScore(double[] x)
    {
        double mean = x.Average();
        double sd = Math.Sqrt(x.Average(v => (v - mean) * (v - mean)));
        // A constant feature becomes all zeros rather than dividing by zero.
        if (sd < 1e-9) sd = 1;
        for (int i = 0; i < x.Length; i++) x[i] = (x[i] - mean) / sd;
    }

    /// <summary>値の無い列を直前の値で埋める。</summary>
    private static void FillGaps(double[] x, int[] cnt)
    {
        // Columns before the first filled one become 0.
        double last = 0;
        for (int i = 0; i < x.Length; i++)
        {
            if (cnt[i] > 0) last = x[i];
            else x[i] = last;
        }
    }

    /// <summary>基数 2 の in-place FFT。</summary>
    private static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        // Bit-reversal permutation: j is i with its bits reversed; each pair is swapped only once,
        // when i < j. The length must be a power of two.
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
            j |= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            // The negative angle gives the forward transform, with no 1/n scaling.
            double ang = -2 * Math.PI / len;
            double wlr = Math.Cos(ang), wli = Math.Sin(ang);
            for (int i = 0; i < n; i += len)
            {
                double wr = 1, wi = 0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double vr = re[b] * wr - im[b] * wi;
                    double vi = re[b] * wi + im[b] * wr;
                    re[b] = re[a] - vr; im[b] = im[a] - vi;
                    re[a] += vr; im[a] += vi;
                    // The twiddle factor is advanced by complex multiplication instead of calling
                    // Cos and Sin for every k.
                    double nr = wr * wlr - wi * wli;
                    wi = wr * wli + wi * wlr;
                    wr = nr;
                }
            }
        }
    }
}
