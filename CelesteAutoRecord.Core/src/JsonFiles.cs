/*
 * Reads and writes the recorder's JSON files with PascalCase keys. Save writes a temporary file
 * beside the target and moves it over, so a reader never sees a half-written file.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CelesteAutoRecord.Core;

public static class JsonFiles
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() },
    };

    public static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Options));
        File.Move(temporary, path, true);
    }

    public static RunManifest ReadManifest(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<RunManifest>(File.ReadAllText(path), Options)
                ?? throw new InvalidDataException("Empty recording manifest: " + path);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException($"Unreadable recording manifest {path}: {exception.Message}", exception);
        }
    }
}
