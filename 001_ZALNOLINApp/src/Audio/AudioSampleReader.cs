/*
 * Reads a song file's first channel as float samples, for analysis (beats, flashes, music
 * features). The file passes the audio load policy first, as for playback.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ZALNOLIN.App.Audio;

public static class AudioSampleReader
{
    /// <summary>Every sample of channel 0 and the sample rate.</summary>
    public static (float[] Samples, int SampleRate) ReadChannel0(string path, bool allowUnencryptedBypass)
    {
        var mp3 = AudioLoadPolicy.DecryptOrThrow(File.ReadAllBytes(path), Path.GetFileName(path),
            allowUnencryptedBypass).Mp3Bytes;
        using var reader = new Mp3FileReader(new MemoryStream(mp3));
        var channel = new SampleChannel(reader, false);
        int channels = channel.WaveFormat.Channels;
        var buffer = new float[channel.WaveFormat.SampleRate * channels];
        var samples = new List<float>();
        int read;
        while ((read = channel.Read(buffer.AsSpan())) > 0)
            for (int i = 0; i < read; i += channels)
                samples.Add(buffer[i]);
        return (samples.ToArray(), channel.WaveFormat.SampleRate);
    }
}
