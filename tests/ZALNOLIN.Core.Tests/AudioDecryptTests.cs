/*
 * The Core half of opening an encrypted song, as AudioLoadPolicy does: AudioDecryptor.TryDecrypt on
 * a .mp3cre built here (length-prefixed JSON metadata, AES-GCM ciphertext, 16-byte tag) with the
 * passphrase the decryptor holds; a truncated file gives null.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;
using ZALNOLIN.Core.Audio;

namespace ZALNOLIN.Core.Tests;

public class AudioDecryptTests
{
    static byte[] Mp3Cre(byte[] mp3, string name)
    {
        var iv = RandomNumberGenerator.GetBytes(12);
        var key = SHA256.HashData(Encoding.UTF8.GetBytes("YOUR-AUDIO-KEY-PASSPHRASE"));
        var cipher = new byte[mp3.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16)) aes.Encrypt(iv, mp3, cipher, tag);
        var meta = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { iv = iv.Select(b => (int)b), originalName = name }));
        return [.. BitConverter.GetBytes((uint)meta.Length), .. meta, .. cipher, .. tag];
    }

    [Fact]
    public void Encrypted_song_decrypts_to_its_mp3_bytes_and_name()
    {
        var mp3 = Encoding.ASCII.GetBytes("ID3\u0003\0\0\0\0\0\0 fake mp3 frames");
        var audio = AudioDecryptor.TryDecrypt(Mp3Cre(mp3, "song.mp3"));

        Assert.NotNull(audio);
        Assert.Equal(mp3, audio.Mp3Bytes);
        Assert.Equal("song.mp3", audio.OriginalName);
    }

    [Fact]
    public void Truncated_or_tampered_file_gives_null()
    {
        var file = Mp3Cre(new byte[64], "song.mp3");
        Assert.Null(AudioDecryptor.TryDecrypt(file[..^20]));
        file[^1] ^= 1;
        Assert.Null(AudioDecryptor.TryDecrypt(file));

        // An iv of the wrong length is refused like a wrong one.
        var meta = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { iv = new int[8], originalName = "song.mp3" }));
        Assert.Null(AudioDecryptor.TryDecrypt([.. BitConverter.GetBytes((uint)meta.Length), .. meta, .. new byte[80]]));
    }
}
