/*
 * Decides whether loaded song bytes may be used: encrypted songs are decrypted, and unencrypted
 * ones pass through only when the caller allows it.
 */
using System.Windows.Input;
using ZALNOLIN.Core.Audio;

namespace ZALNOLIN.App.Audio;

internal static class AudioLoadPolicy
{
    /// <summary>
    /// True only while a Windows key and a Shift key are both held at the moment of the call.
    /// </summary>
    public static bool IsUnencryptedBypassHeld() =>
    (Keyboard.IsKeyDown(System.Windows.Input.Key.LWin) || Keyboard.IsKeyDown(System.Windows.Input.Key.RWin)) &&
    (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftShift) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightShift));

    public static DecryptedAudio DecryptOrThrow(
        byte[] fileBytes, string originalName, bool allowUnencryptedBypass) =>
        AudioDecryptor.TryDecrypt(fileBytes) ??
        (allowUnencryptedBypass
            ? new DecryptedAudio(fileBytes, originalName)
            : throw new UnauthorizedAudioException(
                "Only approved songs can be loaded. This song does not have the required DRM encryption."));
}

/// <summary>Thrown when a song may not be loaded because it is not an approved (encrypted) song.</summary>
public sealed class UnauthorizedAudioException(string message) : Exception(message);
