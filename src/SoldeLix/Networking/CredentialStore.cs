/*
 * Stores string values by key in one JSON file. Every operation reads the whole file, and Save and
 * Delete also write it back, under one lock, so calls from different threads of this process
 * cannot interleave a read-modify-write.
 */
using System.IO;
using System.Text.Json;

namespace SoldeLix.Networking;

/// <summary>Keeps the signed-in user's values (the auth token) in a small file under local app data.</summary>
public static class CredentialStore
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renbeza", "credentials.json");

    public static string? Load(string key)
    {
        lock (Gate)
            return ReadAll().GetValueOrDefault(key);
    }

    public static void Save(string key, string value)
    {
        lock (Gate)
        {
            var values = ReadAll();
            values[key] = value;
            WriteAll(values);
        }
    }

    public static void Delete(string key)
    {
        lock (Gate)
        {
            var values = ReadAll();
            // The file is rewritten only when the key existed, so deleting an absent key leaves
            // the disk untouched.
            if (values.Remove(key))
                WriteAll(values);
        }
    }

    /// <summary>
    /// A missing file, or a file holding JSON null, reads as an empty map.
    /// </summary>
    private static Dictionary<string, string> ReadAll() =>
        File.Exists(FilePath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new()
            : new();

    private static void WriteAll(Dictionary<string, string> values)
    {
        // Creates the folder first so the first Save works on a fresh machine.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
    }
}
