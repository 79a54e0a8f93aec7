/*
 * Splits a mono mix into fixed-size chunks, turns each chunk into a 4-channel spectrogram tensor,
 * runs the ONNX session, and rebuilds audio from the model's first output channel. Each chunk
 * overlaps the next by NFft samples. Only the centre Generated samples of each rebuilt chunk are
 * kept, and these tile the output end to end. Progress is reported after each chunk, and
 * cancellation is checked before each chunk.
 */
using System;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using MathNet.Numerics.IntegralTransforms;

namespace ZALNOLIN.App.Extensions;

/// <summary>
/// Separates the vocal from a mono mix with an MDX-NET style ONNX model. Each chunk goes in as a spectrogram,
/// and the model's spectrogram comes back out through an overlap-add inverse STFT.
/// </summary>
internal sealed class VocalSeparator : IDisposable
{
    public const int SampleRate = 44100;
    private const int NFft = 7680;
    private const int Hop = 1024;
    private const int DimF = 3072;
    private const int DimT = 256;
    private const int Bins = NFft / 2 + 1;
    /// <summary>
    /// Chunk is 1024 * 255 = 261120 samples (about 5.9 s at 44100 Hz); dropping Trim = 3840 from
    /// each end leaves Generated = 253440.
    /// </summary>
    private const int Chunk = Hop * (DimT - 1);
    private const int Trim = NFft / 2;
    private const int Generated = Chunk - 2 * Trim;
    private readonly InferenceSession _session;
    private static readonly float[] Window = BuildWindow();

    public VocalSeparator(string modelPath) => _session = new InferenceSession(modelPath);

    /// Vocals estimate for the mono mix.
    public float[] Separate(float[] mono, IProgress<double>? progress, System.Threading.CancellationToken cancel)
    {
        int n = mono.Length;
        // Pads up to a whole number of chunks. For n = 500000, 500000 % 253440 = 246560, so pad =
        // 6880 and chunkCount = 2. When n is already a multiple, pad is a full Generated.
        int pad = Generated - n % Generated;
        float[] padded = new float[Trim + n + pad + Trim];
        Array.Copy(mono, 0, padded, Trim, n);
        int chunkCount = (n + pad) / Generated;
        float[] output = new float[chunkCount * Generated];
        // One tensor is reused for every chunk; Stft overwrites all 4 * 3072 * 256 entries each
        // time, so no clearing is needed.
        var tensor = new DenseTensor<float>(new[] { 1, 4, DimF, DimT });
        var signal = new float[Chunk];

        for (int i = 0; i < chunkCount; i++)
        {
            cancel.ThrowIfCancellationRequested();
            // The last chunk ends exactly at padded's end: 253440 + 261120 = 514560 for the
            // example above.
            Array.Copy(padded, i * Generated, signal, 0, Chunk);
            Stft(signal, tensor.Buffer.Span);
            using var result = _session.Run(new[] { NamedOnnxValue.CreateFromTensor("input", tensor) });
            var restored = InverseStft(result[0].AsTensor<float>().ToArray());
            // restored index Trim lines up with padded index i * Generated + Trim, which is mono
            // sample i * Generated, so chunks join without overlap.
            Array.Copy(restored, Trim, output, i * Generated, Generated);
            progress?.Report((i + 1.0) / chunkCount);
        }

        // Drops the tail padding.
        return output.AsSpan(0, n).ToArray();
    }

    private static float[] BuildWindow()
    {
        var w = new float[NFft];
        // Periodic Hann window (divides by NFft, not NFft - 1), used for both analysis and
        // synthesis.
        for (int i = 0; i < NFft; i++) w[i] = (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * i / NFft));
        return w;
    }

    private static void Stft(float[] chunk, Span<float> tensor)
    {
        var padded = new float[Chunk + NFft];
        Array.Copy(chunk, 0, padded, Trim, Chunk);
        // Reflect padding that skips the edge sample: chunk[1..3840] is mirrored before the start,
        // and the mirror of the end is placed after it.
        for (int i = 0; i < Trim; i++)
        {
            padded[Trim - 1 - i] = chunk[i + 1];
            padded[Chunk + Trim + i] = chunk[Chunk - 2 - i];
        }

        var frame = new System.Numerics.Complex[NFft];
        int spectrumShift = DimF * DimT;
        for (int t = 0; t < DimT; t++)
        {
            for (int i = 0; i < NFft; i++)
                frame[i] = padded[t * Hop + i] * Window[i];
            Fourier.Forward(frame, FourierOptions.NoScaling);
            // Only the first 3072 of the 3841 FFT bins are kept; higher bins are dropped.
            for (int f = 0; f < DimF; f++)
            {
                float real = (float)frame[f].Real;
                float imag = (float)frame[f].Imaginary;
                int idx = f * DimT + t;
                tensor[idx] = real;
                tensor[spectrumShift + idx] = imag;
                // The mono spectrum is written twice, filling channels 2 and 3 with copies of
                // channels 0 and 1.
                tensor[2 * spectrumShift + idx] = real;
                tensor[3 * spectrumShift + idx] = imag;
            }
        }
    }

    private static float[] InverseStft(float[] output)
    {
        int channel = DimF * DimT;
        int length = Chunk + NFft;
        var signal = new float[length];
        var norm = new float[length];
        var frame = new System.Numerics.Complex[NFft];
        for (int t = 0; t < DimT; t++)
        {
            // Bins from DimF up to NFft - DimF must be zero, because the model only returns DimF
            // bins.
            Array.Clear(frame);
            for (int f = 0; f < DimF; f++)
            {
                int idx = f * DimT + t;
                var value = new System.Numerics.Complex(output[idx], output[channel + idx]);
                frame[f] = value;
                // Mirrors each bin as its conjugate so the inverse FFT is real; bin 0 has no
                // mirror.
                if (f > 0) frame[NFft - f] = System.Numerics.Complex.Conjugate(value);
            }
            Fourier.Inverse(frame, FourierOptions.NoScaling);
            for (int i = 0; i < NFft; i++)
            {
                float w = Window[i];
                signal[t * Hop + i] += (float)(frame[i].Real / NFft) * w;
                norm[t * Hop + i] += w * w;
            }
        }
        var trimmed = new float[Chunk];
        for (int i = 0; i < Chunk; i++)
        {
            float n = norm[Trim + i];
            // Divides by the summed squared window to undo the overlapping windows; near-zero sums
            // give silence instead of a blow-up.
            trimmed[i] = n > 1e-11f ? signal[Trim + i] / n : 0;
        }
        return trimmed;
    }

    public void Dispose() => _session.Dispose();
}
