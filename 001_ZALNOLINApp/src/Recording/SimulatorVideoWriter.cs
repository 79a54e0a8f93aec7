/*
 * Encodes timestamped BGRA frames, plus an optional WaveStream's audio, into an MP4 on a
 * background thread that the constructor starts. Callers fill a buffer from RentBuffer and pass it
 * to AddFrame. The worker holds each frame until the next one arrives, writes it with the gap as
 * its duration, then writes audio up to that frame's time so the tracks interleave. Complete sets
 * the end time, closes the queue and joins the worker, which writes the last frame and the
 * remaining audio and then finalizes. Written or dropped buffers return to a shared pool, and a
 * worker failure is stored for Complete to rethrow.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NAudio.Wave;
using Vortice.MediaFoundation;
using IMFAttributes = Vortice.MediaFoundation.IMFAttributes;

namespace ZALNOLIN.App.Recording;

/// <summary>
/// Writes a simulator capture as an MP4 (H.264 video, AAC audio) through Media Foundation's sink writer via Vortice.
/// Hardware encoding is used whenever a GPU encoder exists.
///
/// Frames are plain top-down BGRA byte arrays. They cross to an encode thread through a small bounded queue. A frame
/// that can't be queued is dropped and counted, so a slow encoder never holds up the caller.
/// </summary>
public sealed class SimulatorVideoWriter : IDisposable {
    // How many frames may wait for the encoder before new ones are dropped
    private const int MaxQueuedFrames = 6;
    /// <summary>
    /// Media Foundation times are in 100-nanosecond units.
    /// </summary>
    private const long HundredNanosPerSecond = 10_000_000;

    private readonly int _width, _height, _fps;
    private readonly string _path;
    /// <summary>
    /// The bound makes TryAdd in AddFrame fail instead of block once the worker falls behind.
    /// </summary>
    private readonly BlockingCollection<(byte[] Pixels, long Time)> _queue = new(MaxQueuedFrames);
    /// <summary>
    /// Pool of frame-sized arrays, refilled with dropped frames and with frames once they are
    /// encoded.
    /// </summary>
    private readonly ConcurrentBag<byte[]> _spare = [];
    private readonly Thread _worker;
    private readonly WaveStream? _audio;
    private Exception? _failure;
    /// <summary>
    /// _audioBytesWritten is the audio position in bytes; the loop limit and each sample's time are
    /// derived from it.
    /// </summary>
    private long _framesWritten, _framesDropped, _endTime, _audioBytesWritten;
    private bool _audioDone;

    public int FramesWritten => (int)Interlocked.Read(ref _framesWritten);
    public int FramesDropped => (int)Interlocked.Read(ref _framesDropped);
    public Exception? Failure => _failure;
    public string Path => _path;

    /// <summary>A bitrate that keeps small flat-colour simulator pictures crisp without bloating the file.</summary>
    public static int BitrateFor(int width, int height, int fps) => (int)Math.Clamp(width * (long)height * fps * 0.18, 4_000_000, 40_000_000);

    public SimulatorVideoWriter(string path, int width, int height, int fps, WaveStream? audio = null) {
        _audio = audio;
        if (width < 16 || height < 16 || width % 2 != 0 || height % 2 != 0) {
            throw new ArgumentException("The picture size must be even and at least 16 pixels each way.");
        }
        _path = path;
        _width = width; _height = height; _fps = fps;
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        // Frames can be added right after construction because the worker starts at once; as a
        // background thread, it won't keep the process alive.
        _worker = new Thread(Work) { IsBackground = true, Name = "ZALNOLIN video writer" };
        _worker.Start();
    }

    /// <summary>A frame-sized buffer to fill and pass to AddFrame.</summary>
    public byte[] RentBuffer() => _spare.TryTake(out var buffer) ? buffer : new byte[_width * _height * 4];

    /// <summary>
    /// Ownership of pixels passes to the writer either way: a queued array is recycled after
    /// encoding and a rejected one goes straight to the pool, so the caller must not reuse it.
    /// Returns false and counts a drop when the queue is full or a failure has already happened.
    /// </summary>
    public bool AddFrame(byte[] pixels, long time100ns) {
        if (_failure is not null || !_queue.TryAdd((pixels, time100ns))) {
            Interlocked.Increment(ref _framesDropped);
            _spare.Add(pixels);
            return false;
        }
        return true;
    }

    /// <summary>Ends the stream at the given time, waits for the worker to finish and throws if encoding or writing failed.</summary>
    public void Complete(long endTime100ns) {
        // This must be stored before CompleteAdding, because the worker reads it only after the
        // queue closes.
        _endTime = endTime100ns;
        _queue.CompleteAdding();
        _worker.Join();
        if (_failure is not null) throw new IOException("The video could not be saved: " + _failure.Message, _failure);
    }

    private void Work() {
        IMFSinkWriter? writer = null;
        try {
            // Audio that isn't 16-bit PCM, mono or stereo, at 44.1 or 48 kHz is resampled to 44.1 kHz 16-bit stereo,
            // a format Media Foundation's AAC encoder accepts
            IWaveProvider? audio = null;
            // For example, 16-bit stereo at 48 kHz passes through unchanged, while 24-bit,
            // floating-point or 22.05 kHz audio is resampled.
            if (_audio is not null) {
                audio = _audio;
                var source = _audio.WaveFormat;
                if (source.Encoding != WaveFormatEncoding.Pcm || source.BitsPerSample != 16
                    || source.Channels is < 1 or > 2 || source.SampleRate is not (44100 or 48000)) {
                    audio = new MediaFoundationResampler(_audio, new WaveFormat(44100, 16, 2)) { ResamplerQuality = 60 };
                }
            }
            // If startup throws, the finally block below, with its MFShutdown, is never entered.
            MediaFactory.MFStartup();
            try {
                using IMFAttributes writerAttributes = MediaFactory.MFCreateAttributes(2);
                writerAttributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1u);
                writerAttributes.Set(TranscodeAttributeKeys.TranscodeContainertype, TranscodeContainerTypeGuids.Mpeg4);
                writer = MediaFactory.MFCreateSinkWriterFromURL(_path, null, writerAttributes);

                // Two 32-bit values are packed into one 64-bit attribute, high half first: width
                // over height, fps over 1, and a 1:1 pixel aspect.
                ulong frameSize = (ulong)_width << 32 | (uint)_height;
                ulong frameRate = (ulong)_fps << 32 | 1;
                const ulong square = 1UL << 32 | 1;
                // Video is added first and so is stream 0, which WriteFrame writes to; audio added
                // later is stream 1.
                using (var output = MediaFactory.MFCreateMediaType()) {
                    output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                    output.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.H264);
                    output.Set(MediaTypeAttributeKeys.AvgBitrate, (uint)BitrateFor(_width, _height, _fps));
                    output.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                    output.Set(MediaTypeAttributeKeys.FrameSize, frameSize);
                    output.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
                    output.Set(MediaTypeAttributeKeys.PixelAspectRatio, square);
                    writer.AddStream(output);
                }
                using (var input = MediaFactory.MFCreateMediaType()) {
                    input.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                    input.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);
                    input.Set(MediaTypeAttributeKeys.InterlaceMode, (uint)VideoInterlaceMode.Progressive);
                    input.Set(MediaTypeAttributeKeys.FrameSize, frameSize);
                    input.Set(MediaTypeAttributeKeys.FrameRate, frameRate);
                    input.Set(MediaTypeAttributeKeys.PixelAspectRatio, square);
                    writer.SetInputMediaType(0, input, null);
                }
                if (audio is not null) {
                    // Rate and channels come from the provider after any resampling, so the output
                    // and input types agree.
                    var pcm = audio.WaveFormat;
                    using (var output = MediaFactory.MFCreateMediaType()) {
                        output.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                        output.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Aac);
                        output.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                        output.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)pcm.SampleRate);
                        output.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)pcm.Channels);
                        // 24000 B/s = 192 kbit/s
                        output.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, 24_000u);
                        output.Set(MediaTypeAttributeKeys.AudioBlockAlignment, 1u);
                        output.Set(MediaTypeAttributeKeys.AacPayloadType, 0u);
                        output.Set(MediaTypeAttributeKeys.AacAudioProfileLevelIndication, 0x29u);
                        writer.AddStream(output);
                    }
                    using var stereoInput = MediaFactory.MFCreateMediaType();
                    stereoInput.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
                    stereoInput.Set(MediaTypeAttributeKeys.Subtype, AudioFormatGuids.Pcm);
                    stereoInput.Set(MediaTypeAttributeKeys.AudioBitsPerSample, 16u);
                    stereoInput.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, (uint)pcm.SampleRate);
                    stereoInput.Set(MediaTypeAttributeKeys.AudioNumChannels, (uint)pcm.Channels);
                    stereoInput.Set(MediaTypeAttributeKeys.AudioBlockAlignment, (uint)pcm.BlockAlign);
                    stereoInput.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, (uint)pcm.AverageBytesPerSecond);
                    writer.SetInputMediaType(1, stereoInput, null);
                }
                writer.BeginWriting();

                // One flip buffer is reused for every frame because only this thread writes.
                var scratch = new byte[_width * 4 * _height];
                (byte[] Pixels, long Time) previous = default;
                bool havePrevious = false;
                // Each frame is written once the next frame's time gives it a duration
                foreach (var frame in _queue.GetConsumingEnumerable()) {
                    if (havePrevious) {
                        // The gap to the next frame becomes this frame's duration, at least 1 so
                        // equal or backwards timestamps stay positive; frames at 0 and 333,333
                        // give the first a duration of 333,333.
                        WriteFrame(writer, previous.Pixels, scratch, previous.Time, Math.Max(1, frame.Time - previous.Time));
                        _spare.Add(previous.Pixels);
                        // Audio is written only up to the frame's start, after the frame itself.
                        WriteAudioUpTo(writer, audio, previous.Time);
                    }
                    previous = frame; havePrevious = true;
                }
                // At 30 fps, the closing frame lasts at least 333,333, which is what it gets when
                // Dispose completes with end time 0.
                if (havePrevious) {
                    // The closing frame holds until the stream's end time rather than vanishing early
                    WriteFrame(writer, previous.Pixels, scratch, previous.Time, Math.Max(HundredNanosPerSecond / _fps, _endTime - previous.Time));
                    _spare.Add(previous.Pixels);
                }
                WriteAudioUpTo(writer, audio, _endTime);
                writer.Finalize();
            } finally {
                writer?.Dispose();
                (audio as MediaFoundationResampler)?.Dispose();
                MediaFactory.MFShutdown();
            }
        } catch (Exception exception) {
            // The stored failure makes AddFrame reject further frames.
            _failure = exception;
            // Frames still queued are discarded
            while (_queue.TryTake(out _)) { }
        }
    }

    /// <summary>Encodes audio samples up to <paramref name="timeLimit100ns"/> so the interleaved audio track stays in step with video time.</summary>
    private void WriteAudioUpTo(IMFSinkWriter writer, IWaveProvider? audio, long timeLimit100ns) {
        if (audio is null || _audioDone) return;
        var format = audio.WaveFormat;
        // A tenth of a second of audio per buffer
        int chunkBytes = format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign;
        var chunk = new byte[chunkBytes];
        // The last chunk may run up to a tenth of a second past the limit; 176,400 bytes at
        // 176,400 B/s is 10,000,000, one second.
        while ((long)(_audioBytesWritten * (double)HundredNanosPerSecond / format.AverageBytesPerSecond) < timeLimit100ns) {
            int read = audio.Read(chunk.AsSpan(0, chunkBytes));
            // A zero read ends audio for good, while a short read is still written with its own
            // shorter duration.
            if (read <= 0) { _audioDone = true; break; }
            using var buffer = MediaFactory.MFCreateMemoryBuffer(read);
            buffer.Lock(out nint pointer, out _, out _);
            Marshal.Copy(chunk, 0, pointer, read);
            buffer.Unlock();
            buffer.CurrentLength = read;
            using var sample = MediaFactory.MFCreateSample();
            sample.AddBuffer(buffer);
            // Deriving time from the bytes already written makes consecutive chunks abut.
            sample.SampleTime = (long)(_audioBytesWritten * (double)HundredNanosPerSecond / format.AverageBytesPerSecond);
            sample.SampleDuration = (long)(read * (double)HundredNanosPerSecond / format.AverageBytesPerSecond);
            writer.WriteSample(1, sample);
            _audioBytesWritten += read;
        }
    }

    private void WriteFrame(IMFSinkWriter writer, byte[] topDown, byte[] flipped, long time, long duration) {
        // Rows are copied bottom-up into the scratch buffer, which is then copied into the sample's own buffer
        int rowBytes = _width * 4;
        // Input row y goes to row height−1−y, so the row order is reversed before the frame
        // reaches the writer.
        for (int y = 0; y < _height; y++) Buffer.BlockCopy(topDown, y * rowBytes, flipped, (_height - 1 - y) * rowBytes, rowBytes);
        using var buffer = MediaFactory.MFCreateMemoryBuffer(flipped.Length);
        buffer.Lock(out nint pointer, out _, out _);
        Marshal.Copy(flipped, 0, pointer, flipped.Length);
        buffer.Unlock();
        buffer.CurrentLength = flipped.Length;
        using var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buffer);
        sample.SampleTime = time;
        sample.SampleDuration = duration;
        writer.WriteSample(0, sample);
        Interlocked.Increment(ref _framesWritten);
    }

    /// <summary>
    /// If Complete was never called, it is called with end time 0. The audio stream given to the
    /// constructor is disposed here.
    /// </summary>
    public void Dispose() {
        if (!_queue.IsAddingCompleted) {
            // A failure here was already recorded in Failure
            try { Complete(0); } catch { }
        }
        _queue.Dispose();
        _audio?.Dispose();
    }
}
