/*
 * Stores a personal style profile as compact JSON in one file per account, named from a hash of
 * the API key. Parse and Load never throw on bad input: Parse returns null, while Load returns a
 * fresh profile for a missing, empty or unreadable file. Save writes to a temporary file first,
 * then moves it over the target.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZALNOLIN.Core.AiChoreography;

/// <summary>Stores a personal style profile as JSON, one file per account.</summary>
public static class PersonalStyleStore
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string PathFor(string folder, string apiKey)
    {
        // The file id is the first 12 hex digits of the SHA-256 of the key, lower-cased; a blank
        // key maps to "default".
        string id = string.IsNullOrWhiteSpace(apiKey)
            ? "default"
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)))
                .Substring(0, 12).ToLowerInvariant();
        return Path.Combine(folder, "personal-style-" + id + ".json");
    }

    public static string Serialize(PersonalStyleProfile profile)
        => JsonSerializer.Serialize(profile, Options);

    public static PersonalStyleProfile? Parse(string json)
    {
        try
        {
            return string.IsNullOrWhiteSpace(json)
                ? null
                : JsonSerializer.Deserialize<PersonalStyleProfile>(json, Options);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static PersonalStyleProfile Load(string path)
    {
        try
        {
            // A missing file, or JSON that deserialises to null, also gives a new profile.
            if (File.Exists(path))
                return JsonSerializer.Deserialize<PersonalStyleProfile>(File.ReadAllText(path), Options)
                       ?? new PersonalStyleProfile();
        }
        catch (Exception)
        {
        }
        return new PersonalStyleProfile();
    }

    public static void Save(string path, PersonalStyleProfile profile)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a .tmp file and then moving it means a failed write leaves the existing
        // profile file untouched.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, Serialize(profile));
        File.Move(tmp, path, true);
    }
}
