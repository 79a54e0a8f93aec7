/*
 * Facts about the computer's default audio output, for the Bluetooth latency warning.
 */
using NAudio.CoreAudioApi;

namespace ZALNOLIN.App.Audio;

internal static class AudioOutputInfo
{
    /// <summary>
    /// True when the default playback device hangs off a Bluetooth enumerator (its topology's
    /// first connector leads to a BTHENUM/BTHHFENUM device); false when none or unknown.
    /// </summary>
    public static bool IsDefaultOutputBluetooth()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return false;
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var connector = device.DeviceTopology.GetConnector(0);
            return connector.IsConnected && connector.ConnectedToDeviceId.Contains("BTH", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
