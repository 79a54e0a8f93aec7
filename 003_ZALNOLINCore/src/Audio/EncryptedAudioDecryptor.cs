/*
 * Reads an encrypted audio file laid out as a 4-byte little-endian metadata length, then that many
 * bytes of JSON metadata holding the nonce and the original filename, then the AES-GCM ciphertext,
 * then a 16-byte tag at the very end. TryDecrypt checks each part's bounds and derives the key by
 * SHA-256 hashing a fixed passphrase. It decrypts into a new buffer and returns the MP3 bytes with
 * the stored name, or null when a check or the decryption fails.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZALNOLIN.Core.Audio;

/// <summary>
/// Plaintext result of decrypting a .mp3cre file: the original MP3 bytes plus the filename the
/// embedded metadata records it as.
/// </summary>
public sealed record DecryptedAudio(byte[] Mp3Bytes, string OriginalName);

/// <summary>
/// Decrypts a .mp3cre file (AES-GCM) and returns the plaintext MP3 bytes in memory; nothing is
/// written to disk.
/// </summary>
public static class AudioDecryptor
{
    // Shared passphrase; the AES key is its SHA-256 hash.
    private const string EncryptionKeyPassphrase = "YOUR-AUDIO-KEY-PASSPHRASE";
    /// <summary>
    /// With the camelCase policy, the JSON keys iv and originalName bind to the Iv and OriginalName
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
    private const int TagSizeBytes = 16;

    /// <summary>
    /// Iv arrives as a JSON array of integers, and each integer is cast to a byte when the nonce is
    /// built.
    /// </summary>
    private sealed class Metadata { public int[] Iv { get; set; } = null!; public string? OriginalName { get; set; } }

    /// <summary>
    /// Returns null for any input that isn't a well-formed, tag-valid .mp3cre -- covering both the
    /// file being unreadable/truncated/the wrong format AND, via AesGcm.Decrypt's own tag check,
    /// tampering with the ciphertext after it was written. Callers should just treat null as
    /// "can't play this file" rather than trying to distinguish the two cases.
    /// </summary>
    public static DecryptedAudio? TryDecrypt(byte[] fileBytes)
    {
        if (fileBytes.Length < 4) return null;
        uint metadataLength = BinaryPrimitives.ReadUInt32LittleEndian(fileBytes);
        if (metadataLength > 10_000 || metadataLength < 10) return null;   // limit it so a corrupted file doesn't chew up CPU/RAM or get over-read
        // For example, a metadata length of 200 requires at least 204 bytes in the file.
        if (fileBytes.Length < 4 + (long)metadataLength) return null;

        Metadata? metadata;
        try { metadata = JsonSerializer.Deserialize<Metadata>(Encoding.UTF8.GetString(fileBytes, 4, (int)metadataLength), JsonOptions); }
        catch (JsonException) { return null; }
        if (metadata?.Iv is not { Length: > 0 } || metadata.OriginalName is not { Length: > 0 }) return null;

        // For example, a 10,000-byte file with 200 bytes of metadata yields 10000 - 4 - 200 - 16 =
        // 9780 ciphertext bytes starting at offset 204, followed by the 16-byte tag.
        int cipherLength = fileBytes.Length - 4 - (int)metadataLength - TagSizeBytes;
        if (cipherLength <= 0) return null;   // empty ciphertext -- nothing to decrypt
        var cipherBytes = fileBytes.AsSpan(4 + (int)metadataLength, cipherLength);
        var tag = fileBytes.AsSpan(fileBytes.Length - TagSizeBytes, TagSizeBytes);

        byte[] nonce = metadata.Iv.Select(b => (byte)b).ToArray();
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(EncryptionKeyPassphrase));
        byte[] plainBytes = new byte[cipherLength];
        try
        {
            // The tag size given to the constructor has to match the length of the tag span passed
            // to Decrypt.
            using var aesGcm = new AesGcm(key, TagSizeBytes);
            aesGcm.Decrypt(nonce, cipherBytes, tag, plainBytes);
        }
        catch (Exception e) when (e is CryptographicException or ArgumentException) { return null; }   // wrong key/iv, tampered-with ciphertext, or both

        return new DecryptedAudio(plainBytes, metadata.OriginalName);
    }
}
