/*
 * Holds the recorder's user settings and the saved records of a run. Load reads the settings from
 * a JSON file, or uses defaults when the file is absent. It then points the default ffmpeg and
 * ffprobe names at bundled copies when they exist, stores the bundled directory, and calls
 * Validate, which throws ArgumentException at the first out-of-range setting. RunManifest
 * describes one run, its maps and its raw files. Each MapRecording keeps its attempts, clips and
 * collected items, and SuccessfulClips joins prefix clips with the clips of attempts that produced
 * one.
 */
using System.IO.Compression;

namespace CelesteAutoRecord.Core;

public sealed class RecorderConfig
{
    /// <summary>
    /// When the platform reports no videos folder (an empty string), this falls back to a Videos
    /// folder under the user profile, then appends the CelesteAutoRecord subfolder.
    /// </summary>
    public static string DefaultOutputDirectory
    {
        get
        {
            var videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (string.IsNullOrEmpty(videos))
                videos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Videos");
            return Path.Combine(videos, "CelesteAutoRecord");
        }
    }

    public string ObsHost { get; set; } = "127.0.0.1";
    public int ObsPort { get; set; } = 4455;
    public string ObsPassword { get; set; } = "";
    public string OutputDirectory { get; set; } = DefaultOutputDirectory;
    public string FfmpegPath { get; set; } = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
    public string FfprobePath { get; set; } = OperatingSystem.IsWindows() ? "ffprobe.exe" : "ffprobe";
    public int Crf { get; set; } = 18;

    /// <summary>
    /// Validate accepts only -2000 to 2000 milliseconds here, and 0 to 30 for Crf.
    /// </summary>
    public int CaptureOffsetMs { get; set; } = 0;

    /// <summary>
    /// Must be finite and between 0 and 3 seconds, or Validate throws.
    /// </summary>
    public double PostRollSeconds { get; set; } = 1.0;
    /// <summary>
    /// Validate limits RespawnDelayMs to 0–1000 and DeathGuardMs to 0–500.
    /// </summary>
    public int RespawnDelayMs { get; set; } = 120;
    public int DeathGuardMs { get; set; } = 50;
    public bool CleanRawAfterExport { get; set; } = true;
    public bool RemoveBlackFrames { get; set; } = true;
    /// <summary>
    /// Validate accepts 0 to 0.2 for the pixel threshold and 0.9 to 1 for the picture threshold,
    /// and both must be finite.
    /// </summary>
    public double BlackPixelThreshold { get; set; } = 0.02;
    public double BlackPictureThreshold { get; set; } = 0.995;

    public bool RecordMenusAndLobbies { get; set; } = false;
    /// <summary>
    /// Set from the bundledMedia argument on every Load and excluded from JSON, so it is never
    /// saved or read back.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string? BackgroundToolsDirectory { get; set; }

    public static RecorderConfig Load(string path, string? bundledMedia = null)
    {
        // A missing file yields a config with every property at its default; either way, tool
        // resolution and validation run afterwards.
        var config = File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<RecorderConfig>(File.ReadAllText(path), JsonFiles.Options)!
            : new RecorderConfig();
        config.FfmpegPath = ResolveTool(config.FfmpegPath, "ffmpeg", bundledMedia);
        config.FfprobePath = ResolveTool(config.FfprobePath, "ffprobe", bundledMedia);
        config.BackgroundToolsDirectory = bundledMedia;
        config.Validate();
        return config;
    }

    // Only the default basenames, or an absolute path that no longer exists,
    // resolve to the bundled tool; anything else is respected as-is.
    static string ResolveTool(string saved, string name, string? bundled)
    {
        // With bundled null, or with no tool file in it, the saved value comes back unchanged.
        // Example on Windows: bundled holds ffmpeg.exe, so a saved "ffmpeg" or "ffmpeg.exe"
        // becomes the bundled path, while a relative path like bin\ffmpeg.exe is kept.
        var file = name + (OperatingSystem.IsWindows() ? ".exe" : "");
        if (bundled != null && File.Exists(Path.Combine(bundled, file))
            && (saved == name || saved == name + ".exe" || (Path.IsPathFullyQualified(saved) && !File.Exists(saved))))
            return Path.Combine(bundled, file);
        return saved;
    }

    public void Validate()
    {
        // Only the three loopback spellings pass; any other host name or address throws.
        if (ObsHost is not "127.0.0.1" and not "localhost" and not "::1")
            throw new ArgumentException("OBS must run on this computer (127.0.0.1).");
        if (ObsPort is < 1 or > 65535)
            throw new ArgumentException("Invalid OBS port.");
        // Fully qualified means a drive-relative path such as "C:videos" or a rooted "\videos" is
        // rejected on Windows.
        if (string.IsNullOrWhiteSpace(OutputDirectory)
            || !Path.IsPathFullyQualified(OutputDirectory))
            throw new ArgumentException("Choose an absolute output directory.");
        if (CaptureOffsetMs is < -2000 or > 2000 || Crf is < 0 or > 30)
            throw new ArgumentException("Invalid timing offset or CRF.");
        // The IsFinite check is needed because NaN fails both comparisons, so the range pattern
        // alone would let it through.
        if (!double.IsFinite(PostRollSeconds) || PostRollSeconds is < 0 or > 3)
            throw new ArgumentException("Post-roll must be between 0 and 3 seconds.");
        if (RespawnDelayMs is < 0 or > 1000 || DeathGuardMs is < 0 or > 500)
            throw new ArgumentException("Invalid respawn/death buffer.");
        if (!double.IsFinite(BlackPixelThreshold) || BlackPixelThreshold is < 0 or > 0.2
            || !double.IsFinite(BlackPictureThreshold) || BlackPictureThreshold is < 0.9 or > 1)
            throw new ArgumentException("Invalid black-frame detection thresholds.");
    }
}

public sealed class RunManifest
{
    /// <summary>
    /// Schema, Id and Created get fresh values for each new instance; deserialization overwrites
    /// them with the values stored in the file.
    /// </summary>
    public int Schema { get; set; } = 2;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Directory { get; set; } = "";
    public string OutputDirectory { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public string OriginalObsDirectory { get; set; } = "";
    public bool RecordingStopped { get; set; }
    public bool HadError { get; set; }
    public List<MapRecording> Maps { get; set; } = new();
    public List<string> RawFiles { get; set; } = new();
    public string? RawExtension { get; set; }
}

public sealed class MapRecording
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Key { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Defaults to -2, the same default MapInfo uses for SaveSlot.
    /// </summary>
    public int SaveSlot { get; set; } = -2;
    public string? RouteId { get; set; }
    public string ResumeSpawn { get; set; } = "";
    public List<Attempt> Attempts { get; set; } = new();

    public List<SavedClip> PrefixClips { get; set; } = new();
    public List<SavedClip> ManualClips { get; set; } = new();
    public HashSet<string> Collected { get; set; } = new();
    public bool Suspended { get; set; }
    public bool DebugSuspended { get; set; }
    public bool Partial { get; set; }
    public bool Completed { get; set; }
    public bool UserFinished { get; set; }
    public bool Exited { get; set; }
    public string? FinalPath { get; set; }

    /// <summary>
    /// Recomputed on each enumeration and never serialized: prefix clips first, then attempt clips
    /// in attempt order, skipping attempts whose Clip is null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<SavedClip> SuccessfulClips
        => PrefixClips.Concat(Attempts.Where(a => a.Clip != null).Select(a => a.Clip!));
}
