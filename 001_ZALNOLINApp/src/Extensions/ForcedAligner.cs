/*
 * Finds when each lyric word starts in a stretch of 16 kHz mono audio. Align turns the words into
 * a token sequence. Emissions runs the ONNX model over the audio slice and converts its output to
 * per-frame log-probabilities. BestPath finds the highest-scoring monotonic placement of those
 * tokens across the frames. Align then turns each word's first-token frame into seconds and fills
 * in words that had no known letters from their neighbours.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;

namespace ZALNOLIN.App.Extensions;

/// <summary>
/// Forced alignment: a CTC model scores the audio, and the best monotonic path through it
/// places each given word. It cannot drop or edit a word, only move it in time.
/// One log-softmax row is 20 ms, and the decode is the standard CTC path search.
/// </summary>
internal sealed class ForcedAligner : IDisposable
{
    public const int SampleRate = 16000;
    /// <summary>
    /// Each emission row covers 20 ms of audio, so frame 25 lies 0.5 s into the slice.
    /// </summary>
    private const double FrameSeconds = 0.02;
    private const int Blank = 0;
    private const int WordBreak = 4; // <|> separates the words

    /// <summary>
    /// Maps upper-case letters and the apostrophe to the model's output classes; any character not
    /// listed is dropped from the token sequence.
    /// </summary>
    private static readonly Dictionary<char, int> Letters = new()
    {
        ['\''] = 27, ['A'] = 7, ['B'] = 24, ['C'] = 19, ['D'] = 14, ['E'] = 5, ['F'] = 20, ['G'] = 21,
        ['H'] = 11, ['I'] = 10, ['J'] = 29, ['K'] = 26, ['L'] = 15, ['M'] = 17, ['N'] = 9, ['O'] = 8,
        ['P'] = 23, ['Q'] = 30, ['R'] = 13, ['S'] = 12, ['T'] = 6, ['U'] = 16, ['V'] = 25, ['W'] = 18,
        ['X'] = 28, ['Y'] = 22, ['Z'] = 31,
    };

    private readonly InferenceSession _session;

    public ForcedAligner(string modelPath) => _session = new InferenceSession(modelPath);

    public void Dispose() => _session.Dispose();

    /// <summary>
    /// Start times for the given words within [from, to], or null when the range is shorter
    /// than half a second or longer than the searchable window, when no word has a usable
    /// letter, or when there are more tokens than emission frames.
    /// </summary>
    public double[] Align(float[] audio, double from, double to, IReadOnlyList<string> words)
    {
        const double MaxWindowSeconds = 40;

        // Converts seconds to sample indices and clips them to the buffer. From 1.0 to 1.3 gives
        // 4,800 samples, under the 8,000-sample minimum, so null is returned. More than 640,000
        // samples (40 s) is also refused.
        int start = Math.Max(0, (int)(from * SampleRate));
        int end = Math.Min(audio.Length, (int)(to * SampleRate));
        if (end - start < SampleRate / 2 || end - start > MaxWindowSeconds * SampleRate)
        {
            return null;
        }

        // The token sequence: words joined by <|>, each word's letters; any out-of-set
        // character (digits, accents) is skipped. Records which token opens each word.
        var tokens = new List<int>();
        // -1 marks a word that has not yet produced a token; it stays -1 when none of its
        // characters are in Letters.
        var wordStart = new int[words.Count];
        for (int w = 0; w < words.Count; w++)
        {
            wordStart[w] = -1;
            string text = words[w].ToUpperInvariant();
            for (int i = 0; i < text.Length; i++)
            {
                if (!Letters.TryGetValue(text[i], out int token))
                {
                    continue;
                }

                if (wordStart[w] < 0)
                {
                    // The separator goes only between words, never before the first token.
                    if (tokens.Count > 0)
                    {
                        tokens.Add(WordBreak);
                    }

                    wordStart[w] = tokens.Count;
                }

                tokens.Add(token);
            }
        }

        if (tokens.Count == 0)
        {
            return null;
        }

        float[,] emission = Emissions(audio, start, end - start);
        int frames = emission.GetLength(0);

        // CTC needs one frame per token at minimum; otherwise there is no monotonic path.
        if (tokens.Count > frames)
        {
            return null;
        }

        int[] path = BestPath(emission, tokens);
        var result = new double[words.Count];
        double offset = start / (double)SampleRate;
        for (int w = 0; w < words.Count; w++)
        {
            // A token at frame 25 in a slice starting at sample 16,000 gives 1.0 + 25 × 0.02 = 1.5
            // s.
            result[w] = wordStart[w] >= 0 ? offset + path[wordStart[w]] * FrameSeconds : double.NaN;
        }

        // Words with no usable letters take the midpoint of their aligned neighbours, or the
        // single neighbour there is, or the start of the range when there is none.
        for (int w = 0; w < result.Length; w++)
        {
            if (!double.IsNaN(result[w]))
            {
                continue;
            }

            int before = w - 1;
            while (before >= 0 && double.IsNaN(result[before]))
            {
                before--;
            }

            int after = w + 1;
            while (after < result.Length && double.IsNaN(result[after]))
            {
                after++;
            }

            // For example, a gap between words at 2.0 s and 3.0 s gets 2.5 s. The search skips
            // over other unaligned words on both sides.
            result[w] = before >= 0 && after < result.Length ? (result[before] + result[after]) / 2
                : before >= 0 ? result[before]
                : after < result.Length ? result[after]
                : from;
        }

        return result;
    }

    /// <summary>Zero-mean, unit-variance normalisation followed by a log-softmax computed in
    /// the log domain directly, so there is no underflow.</summary>
    private float[,] Emissions(float[] audio, int offset, int length)
    {
        var input = new DenseTensor<float>([1, length]);
        double mean = 0;
        for (int i = 0; i < length; i++) mean += audio[offset + i];
        mean /= length;
        double variance = 0;
        for (int i = 0; i < length; i++) variance += (audio[offset + i] - mean) * (audio[offset + i] - mean);
        // The 1e-7 term keeps the divisor above zero for silent audio.
        double deviation = Math.Sqrt(variance / length + 1e-7);
        for (int i = 0; i < length; i++) input[0, i] = (float)((audio[offset + i] - mean) / deviation);

        // The model takes one [1, samples] tensor named input_values and returns logits shaped [1,
        // frames, classes].
        using var outputs = _session.Run([NamedOnnxValue.CreateFromTensor("input_values", input)]);
        var logits = outputs[0].AsTensor<float>();
        int frames = logits.Dimensions[1], classes = logits.Dimensions[2];
        var result = new float[frames, classes];
        for (int t = 0; t < frames; t++)
        {
            // Subtracting the row maximum before Exp keeps the sum finite even for large logits.
            float max = float.MinValue;
            for (int c = 0; c < classes; c++) max = Math.Max(max, logits[0, t, c]);
            double sum = 0;
            for (int c = 0; c < classes; c++) sum += Math.Exp(logits[0, t, c] - max);
            float logSum = max + (float)Math.Log(sum);
            for (int c = 0; c < classes; c++) result[t, c] = logits[0, t, c] - logSum;
        }

        return result;
    }

    /// <summary>Viterbi alignment: either blank or the next token may be emitted at each
    /// frame, and the path is monotonic.
    /// Returns the frame at which each token is emitted.</summary>
    private static int[] BestPath(float[,] emission, List<int> tokens)
    {
        int frames = emission.GetLength(0), n = tokens.Count;
        // score[t, j] is the best log-probability of having emitted the first j tokens after t
        // frames. stay[t, j] records that frame t-1 emitted token j-1.
        var score = new float[frames + 1, n + 1];
        var stay = new bool[frames + 1, n + 1];
        for (int t = 0; t <= frames; t++)
        {
            for (int j = 0; j <= n; j++)
            {
                score[t, j] = float.NegativeInfinity;
            }
        }

        // Only the empty prefix is reachable before any frame; every other start stays at negative
        // infinity.
        score[0, 0] = 0;
        for (int t = 1; t <= frames; t++)
        {
            for (int j = 0; j <= n; j++)
            {
                // Blank on the previous frame keeps the same number of tokens emitted.
                // Preferred on ties.
                float fromBlank = score[t - 1, j] + emission[t - 1, Blank];
                // Each token occupies exactly one frame and every other frame is scored as blank,
                // so a letter held over several frames has all but one of them charged to blank.
                float fromToken = j > 0 ? score[t - 1, j - 1] + emission[t - 1, tokens[j - 1]] : float.NegativeInfinity;
                if (fromToken > fromBlank)
                {
                    score[t, j] = fromToken;
                    stay[t, j] = true;
                }
                else
                {
                    score[t, j] = fromBlank;
                }
            }
        }

        // Walk back from the last frame, recording the frame of each token's emission.
        var first = new int[n];
        int at = n;
        // Starts from all n tokens at the last frame. A false stay means that frame was blank, so
        // the count stays the same and the walk moves one frame back.
        for (int t = frames; t >= 1 && at > 0; t--)
        {
            if (stay[t, at])
            {
                first[at - 1] = t - 1;
                at--;
            }
        }

        return first;
    }
}
