/*
 * Records describing media files: a stamp identifying a file by length and last write time in UTC
 * ticks, probed media properties, and their cached and exported forms.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public sealed record MediaFileStamp(long Length, long LastWriteUtcTicks)
{
    public static MediaFileStamp Read(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) throw new FileNotFoundException("Recording source is missing.", path);
        return new MediaFileStamp(info.Length, info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// Returns false for a missing file instead of letting Read throw.
    /// </summary>
    public bool Matches(string path) => File.Exists(path) && this == Read(path);
}

public sealed record CachedMediaInfo(MediaFileStamp File, MediaInfo Info);

public sealed record CompletedExport(string Path, BlackCleanupResult Cleanup);

/// <summary>
/// FrameDuration defaults to one frame at 60 fps, about 0.0167 s.
/// </summary>
public sealed record MediaInfo(
    double FirstPts,
    double VideoDuration,
    int Width,
    int Height,
    int AudioTracks,
    double FrameDuration = 1.0 / 60,
    double? DecodeDuration = null);
