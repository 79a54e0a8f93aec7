/*
 * Plays one song file through NAudio. The file passes the audio load policy (encrypted songs are
 * decrypted in memory), then the MP3 bytes are decoded and sent to a WaveOut device. A playback
 * rate other than 1 changes the tempo and keeps the pitch, by shifting the pitch down and playing
 * the samples at rate times the sample rate.
 */
using System;
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZALNOLIN.App.Audio;

public sealed class AudioPlayer : IDisposable
{
    private readonly byte[] _mp3Bytes;
    private readonly Mp3FileReader _reader;
    private readonly SampleChannel _channel;
    private WaveOutEvent _output = new();

    public AudioPlayer(string path)
    {
        _mp3Bytes = AudioLoadPolicy.DecryptOrThrow(File.ReadAllBytes(path), Path.GetFileName(path),
            AudioLoadPolicy.IsUnencryptedBypassHeld()).Mp3Bytes;
        _reader = new Mp3FileReader(new MemoryStream(_mp3Bytes));
        _channel = new SampleChannel(_reader, true);
        _output.Init(_channel);
    }

    public TimeSpan Duration => _reader.TotalTime;

    public TimeSpan Position
    {
        get => _reader.CurrentTime;
        set => _reader.CurrentTime = value < TimeSpan.Zero ? TimeSpan.Zero : value > Duration ? Duration : value;
    }

    public bool IsPlaying => _output.PlaybackState == PlaybackState.Playing;

    public float Volume
    {
        get => _channel.Volume;
        set => _channel.Volume = value;
    }

    public double PlaybackRate { get; private set; } = 1.0;

    public void Play() => _output.Play();

    public void Pause() => _output.Pause();

    /// <summary>Rebuilds the output at the new rate, keeping the position and whether it was playing.</summary>
    public void SetPlaybackRate(double rate)
    {
        if (rate == PlaybackRate) return;
        bool playing = IsPlaying;
        _output.Dispose();
        PlaybackRate = rate;
        ISampleProvider source = _channel;
        if (rate != 1.0)
            source = new RateProvider(new SmbPitchShiftingSampleProvider(_channel) { PitchFactor = (float)(1 / rate) }, rate);
        _output = new WaveOutEvent();
        _output.Init(source);
        if (playing) _output.Play();
    }

    /// <summary>A separate reader over the same song, from its start, for a recording's sound track.</summary>
    public WaveStream OpenRecordingReader() => new Mp3FileReader(new MemoryStream(_mp3Bytes));

    public void Dispose()
    {
        _output.Dispose();
        _reader.Dispose();
    }

    /// <summary>Passes samples through unchanged but declares rate times the sample rate.</summary>
    private sealed class RateProvider(ISampleProvider source, double rate) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(
            (int)Math.Round(source.WaveFormat.SampleRate * rate), source.WaveFormat.Channels);

        public int Read(Span<float> buffer) => source.Read(buffer);
    }
}
