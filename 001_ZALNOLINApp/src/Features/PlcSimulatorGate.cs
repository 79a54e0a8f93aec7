/*
 * Enables the PLC simulator tools only when the SHA-256 of the given API key appears in a fixed
 * list of hex digests. The hashing matches AiChoreographyGate.HashText.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ZALNOLIN.App.Features;

/// <summary>
/// Admin gate for the PLC simulator UI. Like AiChoreographyGate, it keys on a SHA-256 of the
/// plaintext so no credential ever ships in the client or its files.
/// </summary>
public static class PlcSimulatorGate
{
    private static readonly string[] AllowedKeyHashes = [
        "b105c7bd52660c41ae4da2f076c6572c1c1d4241e48d5ae5bb448580b2ae03de",
    ];

    /// <summary>True when the signed-in tester's API key is on the allow-list.</summary>
    public static bool IsEnabledFor(string apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return false;
        }

        // The key is hashed untrimmed and with its case intact; only the hex comparison ignores
        // case.
        string hash = HashKey(apiKey);
        return AllowedKeyHashes.Any(h => string.Equals(h, hash, StringComparison.OrdinalIgnoreCase));
    }

    public static string HashKey(string apiKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey))).ToLowerInvariant();
}
