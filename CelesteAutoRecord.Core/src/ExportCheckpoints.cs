/*
 * Caches export steps in a checkpoints folder under the scratch directory. Each step is keyed by a
 * SHA-256 hash of the JSON form of its inputs. Tool and Source pair a full path with a file stamp,
 * so a changed file gives a new key. Read returns null for a missing or unreadable checkpoint,
 * Save writes one, and CleanMedia removes encoded media but leaves the JSON checkpoints.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public sealed class ExportCheckpoints
{
    private readonly string root;
    public ExportCheckpoints(string scratch)
    {
        root = Path.Combine(scratch, "checkpoints");
        MediaExporter.EnsureOwned(scratch, Path.Combine(root, ".check"));
        Directory.CreateDirectory(root);
    }

    /// <summary>
    /// The same serialized value always gives the same 64-character hex key; a different property
    /// order gives a different key.
    /// </summary>
    public static string Key(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// A missing tool gives a null stamp instead of failing.
    /// </summary>
    public static object Tool(string path) => new { Path = Path.GetFullPath(path), File = File.Exists(path) ? MediaFileStamp.Read(path) : null };
    public static object Source(string path) => new { Path = Path.GetFullPath(path), File = MediaFileStamp.Read(path) };
    public string MediaPath(string key) => Path.Combine(root, "encoded_" + key + ".mkv");

    public T? Read<T>(string key) where T : class
    {
        var path = Path.Combine(root, key + ".json");
        MediaExporter.EnsureOwned(root, path);
        // I/O and JSON errors count as a cache miss; other exceptions propagate.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonFiles.Options); }
        catch (Exception exception) when (exception is IOException or JsonException) { return null; }
    }

    public void Save(string key, object value)
    {
        var path = Path.Combine(root, key + ".json");
        MediaExporter.EnsureOwned(root, path);
        MediaExporter.EnsureOwned(root, path + ".tmp");
        JsonFiles.Save(path, value);
    }

    public static void CleanMedia(string scratch)
    {
        var directory = Path.Combine(scratch, "checkpoints");
        if (!Directory.Exists(directory)) return;
        foreach (var file in Directory.EnumerateFiles(directory, "*.mkv"))
        {
            MediaExporter.EnsureOwned(scratch, file);
            File.Delete(file);
        }
    }
}

public sealed record BlackScanCheckpoint(List<VideoRange> Cuts);
public sealed record EncodedCheckpoint(MediaFileStamp File, MediaInfo Info, bool Verified = false)
{
    /// <summary>
    /// A cached encode counts only if its stamp and media info are present and plausible (finite,
    /// positive duration, finite first timestamp, positive size, non-negative audio count) and the
    /// stamp still matches the file at path.
    /// </summary>
    public bool Matches(string path) => File is not null && Info is not null && double.IsFinite(Info.VideoDuration) && Info.VideoDuration > 0 && double.IsFinite(Info.FirstPts) &&
        Info.Width > 0 && Info.Height > 0 && Info.AudioTracks >= 0 && File.Matches(path);
}
