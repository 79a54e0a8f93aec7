/*
 * Thrown when no audio output device can play: the player could not open or start one.
 */
namespace ZALNOLIN.App.Audio;

public sealed class AudioOutputUnavailableException(string message, Exception? inner = null) : Exception(message, inner);
