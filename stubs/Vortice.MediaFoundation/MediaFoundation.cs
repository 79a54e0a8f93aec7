/*
 * Stands in for the Vortice.MediaFoundation package (not on NuGet): the Media Foundation sink
 * writer types SimulatorVideoWriter uses. There is no Media Foundation behind it: MFStartup refuses
 * with NotSupportedException, so no file is ever written.
 */
namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    public static void MFStartup() =>
        throw new NotSupportedException("Media Foundation video writing is not available in this build.");

    public static void MFShutdown() { }

    public static IMFAttributes MFCreateAttributes(int initialSize) => new();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string url, object? byteStream, IMFAttributes? attributes) => new();

    public static IMFMediaType MFCreateMediaType() => new();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => new();

    public static IMFSample MFCreateSample() => new();
}

public class IMFAttributes : IDisposable
{
    public void Set<T>(Guid key, T value) { }

    public void Dispose() { }
}

public class IMFMediaType : IMFAttributes;

public class IMFMediaBuffer : IDisposable
{
    public int CurrentLength { get; set; }

    /// <summary>
    /// Lock always throws here; in the real library it maps the buffer's memory and gives back its
    /// pointer and lengths.
    /// </summary>
    public void Lock(out nint buffer, out int maxLength, out int currentLength) =>
        throw new NotSupportedException("Media Foundation is not available in this build.");

    public void Unlock() { }

    public void Dispose() { }
}

public class IMFSample : IDisposable
{
    public long SampleTime { get; set; }
    public long SampleDuration { get; set; }

    public void AddBuffer(IMFMediaBuffer buffer) { }

    public void Dispose() { }
}

public class IMFSinkWriter : IDisposable
{
    public int AddStream(IMFMediaType targetMediaType) => 0;

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters) { }

    public void BeginWriting() { }

    public void WriteSample(int streamIndex, IMFSample sample) { }

    public void Finalize() { }

    public void Dispose() { }
}

public enum VideoInterlaceMode
{
    Progressive = 2,
}

/// <summary>
/// Every key and format GUID in this class and in the classes below is Guid.Empty here, whereas the
/// real library's are distinct Media Foundation GUIDs, so here they all compare equal.
/// </summary>
public static class SinkWriterAttributeKeys
{
    public static Guid ReadwriteEnableHardwareTransforms => default;
}

public static class TranscodeAttributeKeys
{
    public static Guid TranscodeContainertype => default;
}

public static class TranscodeContainerTypeGuids
{
    public static Guid Mpeg4 => default;
}

public static class MediaTypeAttributeKeys
{
    public static Guid MajorType => default;
    public static Guid Subtype => default;
    public static Guid AvgBitrate => default;
    public static Guid InterlaceMode => default;
    public static Guid FrameSize => default;
    public static Guid FrameRate => default;
    public static Guid PixelAspectRatio => default;
    public static Guid AudioBitsPerSample => default;
    public static Guid AudioSamplesPerSecond => default;
    public static Guid AudioNumChannels => default;
    public static Guid AudioAvgBytesPerSecond => default;
    public static Guid AudioBlockAlignment => default;
    public static Guid AacPayloadType => default;
    public static Guid AacAudioProfileLevelIndication => default;
}

public static class MediaTypeGuids
{
    public static Guid Video => default;
    public static Guid Audio => default;
}

public static class VideoFormatGuids
{
    public static Guid H264 => default;
    public static Guid Rgb32 => default;
}

public static class AudioFormatGuids
{
    public static Guid Aac => default;
    public static Guid Pcm => default;
}
