/*
 * Seals a show document held as a JSON object and checks that seal: Compute hashes the document
 * minus its seal member, and IsValid recomputes that hash and compares it with a seal the caller
 * passes in.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZALNOLIN.Core.Persistence;

/// <summary>The JSON-document seal: the document's "seal" member is an HMAC-SHA256
/// over the document's own compact serialization, keyed by a fixed key. It detects
/// a tampered document; a missing seal reads as an empty string.</summary>
internal static class ShowSeal
{
    public const string PropertyName = "seal";
    public const string Broken = "broken";

    private static readonly byte[] Key = SHA256.HashData(
        Encoding.UTF8.GetBytes("ZALNOLIN-" + "fountain-" + "originality-" + "seal-" + "2026-11"));

    /// <summary>HMAC-SHA256 over the document's compact serialization with "seal"
    /// removed — computed on a detached copy, so the caller's document is never
    /// changed. Hex.</summary>
    public static string Compute(JsonObject document)
    {
        // The hash covers the compact text in its current member order, so merely reordering
        // members also breaks a seal.
        var detached = JsonNode.Parse(document.ToJsonString())!.AsObject();
        detached.Remove(PropertyName);
        return Convert.ToHexString(HMACSHA256.HashData(
            Key, Encoding.UTF8.GetBytes(detached.ToJsonString())));
    }

    /// <summary>
    /// An empty seal fails at once; Convert.ToHexString yields uppercase digits, so a lowercase
    /// seal with the same digits does not match.
    /// </summary>
    public static bool IsValid(JsonObject document, string seal)
        => seal.Length > 0 && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(seal), Encoding.UTF8.GetBytes(Compute(document)));
}
