/*
 * Holds the recorder's settings and reads them from a JSON file, using defaults when the file is
 * absent. Load deserializes the file and then reads it again as a raw document to see which keys
 * were actually written. It resets old value pairs in files that lack the profile-version keys and
 * points ffmpeg and ffprobe at a bundled folder where that fits. It then runs Validate, which
 * throws ArgumentException at the first out-of-range setting.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace CelesteAutoRecord.Core;

public sealed class RecorderConfig
{
    public string ObsHost { get; set; } = "127.0.0.1";
    public int ObsPort { get; set; } = 4455;
    public string ObsPassword { get; set; } = "";
    public string OutputDirectory { get; set; } = DefaultOutputDirectory;
    public string FfmpegPath { get; set; } = OperatingSystem.IsWindows()?"ffmpeg.exe":"ffmpeg";
    public string FfprobePath { get; set; } = OperatingSystem.IsWindows()?"ffprobe.exe":"ffprobe";
    public string TimingMode { get; set; } = "Automatic";
    public int TimingProfileVersion { get; set; } = 2;
    public bool SyncObsClock { get; set; } = true;
    public int CaptureOffsetMs { get; set; }
    [JsonIgnore]
    public int EffectiveCaptureOffsetMs => TimingMode == "Manual" ? CaptureOffsetMs : 0;
    public int Crf { get; set; } = 18;
    public double PostRollSeconds { get; set; } = 1;
    public bool UseRespawnPositionJoin { get; set; } = true;
    public int RespawnTimingProfileVersion { get; set; } = 2;
    public bool IgnoreQuickRoomReturns { get; set; } = true;
    public int RespawnDelayMs { get; set; } = 0;
    public int DeathGuardMs { get; set; } = 0;
    public int CompletionBufferMs { get; set; } = 5000;
    public double TelescopeCameraTolerancePixels { get; set; } = 2;
    public bool RemoveTelescopeSegments { get; set; } = true;
    public bool RecordMenusAndLobbies { get; set; }
    public bool CleanRawAfterExport { get; set; } = true;
    public bool SuspendAsDeath { get; set; } = true;
    public bool RemoveBlackFrames { get; set; } = true;
    public int BlackDetectionProfileVersion { get; set; } = 2;
    public double BlackPixelThreshold { get; set; } = 0.05;
    public double BlackPictureThreshold { get; set; } = .975;
    [JsonIgnore]
    public string? BackgroundToolsDirectory { get; set; }
    /// <summary>
    /// If the platform returns an empty string for the user's video folder, this falls back to a
    /// Videos folder under the user profile. The app folder name is then appended.
    /// </summary>
    public static string DefaultOutputDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos) is {Length:>0} videos?videos:
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Videos"),"CelesteAutoRecord");
    public static RecorderConfig Load(string path,string? bundledMedia=null)
    {
        var c=File.Exists(path)?JsonSerializer.Deserialize<RecorderConfig>(File.ReadAllText(path),JsonFiles.Options)!:new RecorderConfig();
        if(File.Exists(path))
        {
            // The typed object cannot tell a missing key from one holding its default, so the file
            // is parsed again to test which keys exist.
            using var document=JsonDocument.Parse(File.ReadAllText(path));
            // Adjustments from the original capture-exit experiment are not a
            // real game delay. Treat their exact old pairs as automatic.
            if(!document.RootElement.TryGetProperty("TimingProfileVersion",out _))
            {
                // Only exact old values are cleared. RespawnDelayMs 60 or 120 becomes 0 while 90
                // is kept, and DeathGuardMs 50 becomes 0.
                c.TimingMode="Automatic";
                if(c.RespawnDelayMs is 60 or 120) c.RespawnDelayMs=0;
                if(c.DeathGuardMs==50) c.DeathGuardMs=0;
            }
            if(!document.RootElement.TryGetProperty("BlackDetectionProfileVersion",out _)
                && c.BlackPixelThreshold==.02 && c.BlackPictureThreshold==.995)
            {
                // Both thresholds must match exactly and the version key must be absent, so a pair
                // such as .02 with .99 is kept.
                c.BlackPixelThreshold=.05;
                c.BlackPictureThreshold=.975;
            }
        }
        c.FfmpegPath=ResolveTool(c.FfmpegPath,"ffmpeg",bundledMedia);
        c.FfprobePath=ResolveTool(c.FfprobePath,"ffprobe",bundledMedia);
        c.BackgroundToolsDirectory=bundledMedia;
        c.Validate();
        return c;
    }
    /// <summary>
    /// The bundled executable wins only if it exists and the saved value is the bare name, with or
    /// without .exe, or a fully qualified path that no longer exists. For example, on Windows a
    /// saved "ffmpeg" with ffmpeg.exe in the bundled folder becomes that bundled path, while an
    /// existing full path is kept.
    /// </summary>
    static string ResolveTool(string saved,string name,string? bundled)
    {
        var executable=name+(OperatingSystem.IsWindows()?".exe":"");
        var path=bundled is null?null:Path.Combine(bundled,executable);
        return path is not null && File.Exists(path) && (saved==name || saved==name+".exe" ||
            (Path.IsPathFullyQualified(saved) && !File.Exists(saved)))?path:saved;
    }
    /// <summary>
    /// Bounds are inclusive, so CRF 30 passes. The IsFinite checks reject NaN, which every range
    /// pattern would let through.
    /// </summary>
    public void Validate()
    {
        if(TimingMode is not ("Automatic" or "Manual")) throw new ArgumentException("Choose Automatic or Manual timing.");
        // Any other host fails, even one that resolves to this computer.
        if(ObsHost is not ("127.0.0.1" or "localhost" or "::1")) throw new ArgumentException("OBS must run on this computer (127.0.0.1).");
        if(ObsPort is<1 or>65535) throw new ArgumentException("Invalid OBS port.");
        if(string.IsNullOrWhiteSpace(OutputDirectory) || !Path.IsPathFullyQualified(OutputDirectory)) throw new ArgumentException("Choose an absolute output directory.");
        if(CaptureOffsetMs is<-2000 or>2000 || Crf is<0 or>30) throw new ArgumentException("Invalid timing offset or CRF.");
        if(!double.IsFinite(PostRollSeconds) || PostRollSeconds is<0 or>3) throw new ArgumentException("Post-roll must be between 0 and 3 seconds.");
        if(RespawnDelayMs is<0 or>1000 || DeathGuardMs is<0 or>500) throw new ArgumentException("Invalid respawn/death buffer.");
        if(CompletionBufferMs is<0 or>5000) throw new ArgumentException("Completion buffer must be between 0 and 5000 milliseconds.");
        if(!double.IsFinite(TelescopeCameraTolerancePixels) ||
            TelescopeCameraTolerancePixels is<0 or>32)
            throw new ArgumentException("Telescope camera tolerance must be between 0 and 32 game pixels.");
        if(!double.IsFinite(BlackPixelThreshold) || BlackPixelThreshold is<0 or>.2 ||
            !double.IsFinite(BlackPictureThreshold) || BlackPictureThreshold is<.9 or>1)
            throw new ArgumentException("Invalid black-frame detection thresholds.");
    }
}
