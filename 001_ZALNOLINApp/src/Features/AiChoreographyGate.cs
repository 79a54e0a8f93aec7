/*
 * Decides whether the AI choreography feature is enabled by hashing the caller's API key or
 * sign-in email with SHA-256 and looking for the result in fixed lists of lowercase hex digests. A
 * matching key is enough on its own; otherwise the email is checked. FdRelayGate is a separate
 * check that only compares a role name.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace ZALNOLIN.App.Features;

/// <summary>
/// Experimental-phase gate keyed by the SHA-256 of a credential. The plaintext credential is
/// never present in the client or in its distributed files. A credential can be revoked (or
/// replaced) by shipping a new hash and dropping the old one. This is obfuscation and friction
/// rather than impenetrable DRM, which cannot be achieved in a .NET client.
/// </summary>
public static class AiChoreographyGate
{
    private static readonly string[] AllowedKeyHashes =
    [
        "b105c7bd52660c41ae4da2f076c6572c1c1d4241e48d5ae5bb448580b2ae03de",
    ];

    // Testers identified by their sign-in email. Only the email's hash ships.
    private static readonly string[] AllowedEmailHashes =
    [
        "61e1a875ea408206ca5651e49e5b26b8a489ce05ba90da3d209814a35075642d",
        "894a09a5a6240feeabd3ddd07564ded10a5385836371b826a5b0fd67f691bc65",
        "096e1d2cec4e2ec87c32784083213f0f640641fdc409bad438321c3eba2c317f",
        "d6e603c126b62e79af5679cda380674def7af9c8b7416fdbbb7e60c09c9e154e",
    ];

    public static bool IsEnabledFor(string apiKey, string email)
    {
        // The key is hashed exactly as given, so surrounding spaces or a change of case produce a
        // different hash.
        if (!string.IsNullOrWhiteSpace(apiKey) &&
            Array.Exists(AllowedKeyHashes, h => h.Equals(HashText(apiKey), StringComparison.OrdinalIgnoreCase)))
            return true;

        // The email is trimmed and lower-cased before hashing, so differences in case or
        // surrounding spaces do not matter.
        return !string.IsNullOrWhiteSpace(email) &&
               Array.Exists(AllowedEmailHashes, h => h.Equals(HashText(email.Trim().ToLowerInvariant()), StringComparison.OrdinalIgnoreCase));
    }

    public static string HashText(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
/// <summary>Admin-only gate for the FD relay client.</summary>
public static class FdRelayGate
{
    /// <summary>
    /// Trims and ignores case, so " Admin " passes, and a null role yields false.
    /// </summary>
    public static bool IsAvailableFor(string role) =>
        string.Equals(role?.Trim(), "admin", StringComparison.OrdinalIgnoreCase);
}
