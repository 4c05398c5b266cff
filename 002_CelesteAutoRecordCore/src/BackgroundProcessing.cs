/*
 * Prepares a background processing job for one finished map recording and launches it. Prepare
 * writes job.json with a copy of the media settings, plus a status.json beside it that starts out
 * pending. Launch then writes two PowerShell wrapper scripts into that job directory and starts
 * the first one in a hidden window without waiting for it. Afterwards, FindJobs locates job files
 * under an output directory and ReadStatus reads the status that the worker keeps updating.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Diagnostics;

namespace CelesteAutoRecord.Core;

/// <summary>
/// Job manifest stored as job.json; the worker reads it to know which run and map to process and
/// with which media settings.
/// </summary>
public sealed class ProcessingJob
{ public int Schema { get; set; } = 1; public string RunId { get; set; } = "";
public string MapId { get; set; } = "";
public string OutputDirectory { get; set; } = "";
public RecorderConfig Media { get; set; } = new();
}
/// <summary>
/// Progress record stored as status.json next to job.json; a new job starts in state "pending" and
/// stage "preparing".
/// </summary>
public sealed class ProcessingStatus
{ public int ProcessId { get; set; } public string State { get; set; } = "pending";
public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
public string MapName { get; set; } = "";
    public string Stage { get; set; } = "preparing";
    public DateTimeOffset ProcessStarted { get; set; }
    public DateTimeOffset ProgressUpdated { get; set; } = DateTimeOffset.UtcNow;
    public double? Fraction { get; set; }
    public double? EstimatedRemainingSeconds { get; set; }
    public double ElapsedSeconds { get; set; }
    public string Error { get; set; } = "";
    public string CleanupWarning { get; set; } = "";
    public string? FinalPath { get; set; }
    public double FinalSeconds { get; set; }
    public double RemovedBlackSeconds { get; set; }
    public MediaFileStamp? FinalFile { get; set; }
    public bool Partial { get; set; }
    public bool UserFinished { get; set; }
}
public static class BackgroundProcessing
{
    /// <summary>
    /// Refuses to run until recording has stopped and the map is complete. It then writes the job
    /// and its initial status, and returns the job path that the other methods take as input.
    /// </summary>
    public static string Prepare(RunManifest run, MapRecording map, RecorderConfig config)
    {
        if (!run.RecordingStopped || !map.Completed)
        {
            throw new InvalidOperationException(
                "Close the completed map recording before processing.");
        }
        // Each map gets its own directory, named after the map id, under the run's jobs folder.
        var job = Path.Combine(run.Directory, "jobs", map.Id, "job.json");
        MediaExporter.EnsureOwned(run.Directory, job);
        // Only the listed settings are copied into a new RecorderConfig, and its output directory
        // is the run's own, not the one in config.
        var manifest = new ProcessingJob
        {
            RunId = run.Id,
            MapId = map.Id,
            OutputDirectory = run.OutputDirectory,
            Media = new RecorderConfig
            {
                OutputDirectory = run.OutputDirectory,
                FfmpegPath = config.FfmpegPath,
                FfprobePath = config.FfprobePath,
                Crf = config.Crf,
                CleanRawAfterExport = config.CleanRawAfterExport,
                RemoveBlackFrames = config.RemoveBlackFrames,
                RemoveTelescopeSegments = config.RemoveTelescopeSegments,
                BlackPixelThreshold = config.BlackPixelThreshold,
                BlackPictureThreshold = config.BlackPictureThreshold
            }
        };
        // job.json is saved before status.json, so any status file sits beside a complete job.
        JsonFiles.Save(job, manifest);
        JsonFiles.Save(StatusPath(job), new ProcessingStatus { MapName = map.Name });
        return job;
    }

    public static string StatusPath(string jobPath) =>
        Path.Combine(Path.GetDirectoryName(jobPath)!, "status.json");

    /// <summary>
    /// Returns null when the file is missing, locked or half-written, because those surface as
    /// IOException or JsonException; callers should treat null as "no status yet".
    /// </summary>
    public static ProcessingStatus? ReadStatus(string jobPath)
    {
        try
        {
            // The share flags let this read succeed while the worker has the file open for writing
            // or is replacing it.
            using var stream = new FileStream(StatusPath(jobPath), FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<ProcessingStatus>(stream, JsonFiles.Options);
        }
        catch (Exception exception) when (exception is IOException or JsonException) { return null; }
    }

    /// <summary>
    /// Checks that all four installed tool files exist before writing anything. It then writes two
    /// small wrappers into the job directory, each calling its tool script with this job path and
    /// passing that script's exit code on.
    /// </summary>
    public static void WriteScripts(string jobPath, string toolsDirectory)
    {
        // Wraps a path in a PowerShell single-quoted literal, doubling any single quote: it's
        // becomes 'it''s'.
        static string Quote(string value) =>
            "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";
        var videoScript = Path.Combine(toolsDirectory, "ProcessVideo.ps1");
        var filterScript = Path.Combine(toolsDirectory, "RemoveBlackFrames.ps1");
        var runtime = Path.Combine(toolsDirectory, "runtime", "dotnet.exe");
        var worker = Path.Combine(toolsDirectory, "worker", "CelesteAutoRecord.Cli.dll");
        foreach (var required in new[] { videoScript, filterScript, runtime, worker })
        {
            if (!File.Exists(required))
            {
                throw new FileNotFoundException(
                    "Background processor is missing. Reinstall the complete mod package.",
                    required);
            }
        }
        var script = "$ErrorActionPreference = 'Stop'\r\n& " + Quote(videoScript) +
            " -JobPath " + Quote(jobPath) + "\r\nexit $LASTEXITCODE\r\n";
        // Written with a byte-order mark, because Windows PowerShell reads BOM-less scripts in the
        // ANSI code page and would garble non-ASCII paths.
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(jobPath)!,
            "ProcessVideo.ps1"), script, new UTF8Encoding(true));
        var filterScriptText = "$ErrorActionPreference = 'Stop'\r\n& " + Quote(filterScript) +
            " -JobPath " + Quote(jobPath) + "\r\nexit $LASTEXITCODE\r\n";
        File.WriteAllText(Path.Combine(Path.GetDirectoryName(jobPath)!,
            "RemoveBlackFrames.ps1"), filterScriptText, new UTF8Encoding(true));
    }

    /// <summary>
    /// Fire-and-forget: the scripts are rewritten on every launch, and the started process is not
    /// awaited or tracked; progress comes only through status.json.
    /// </summary>
    public static void Launch(string jobPath, string toolsDirectory)
    {
        WriteScripts(jobPath, toolsDirectory);
        var powershell = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.System),
            "WindowsPowerShell", "v1.0", "powershell.exe");
        var script = Path.Combine(Path.GetDirectoryName(jobPath)!, "ProcessVideo.ps1");
        var start = new ProcessStartInfo(powershell)
        { UseShellExecute = true, WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(jobPath) };
        foreach (var argument in new[]
        {
            "-NoProfile", "-NonInteractive", "-WindowStyle", "Hidden",
            "-ExecutionPolicy", "Bypass", "-File", script })
        {
            start.ArgumentList.Add(argument);
        }
        // Disposing the Process object releases the handle but leaves PowerShell running.
        using var process = Process.Start(start) ??
            throw new IOException("Unable to start the background video processor.");
    }

    /// <summary>
    /// Lazy iterator, so the checks below run, and can throw, only while the caller enumerates.
    /// </summary>
    public static IEnumerable<string> FindJobs(string outputDirectory)
    {
        var root = Path.Combine(outputDirectory, ".autorecord");
        if (!Directory.Exists(root))
        {
            yield break;
        }
        // Skipping reparse points keeps the walk inside the real folder tree, and inaccessible
        // folders are ignored instead of throwing.
        var options = new EnumerationOptions
        {
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true
        };
        foreach (var run in Directory.EnumerateDirectories(root, "*", options))
        {
            // Only folders named as 32-digit GUIDs in "N" format count as runs; other folders are
            // skipped.
            if (!Guid.TryParseExact(Path.GetFileName(run), "N", out _))
            {
                continue;
            }
            var jobs = Path.Combine(run, "jobs");
            if (!Directory.Exists(jobs))
            {
                continue;
            }
            foreach (var directory in Directory.EnumerateDirectories(jobs, "*", options))
            {
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _))
                {
                    continue;
                }
                var job = Path.Combine(directory, "job.json");
                // The ownership check runs before the existence test, so it applies even to job
                // directories without a job.json.
                MediaExporter.EnsureOwned(root, job);
                if (File.Exists(job))
                {
                    yield return job;
                }
            }
        }
    }

    /// <summary>
    /// Returns an exclusive handle, creating the file if needed, or null if another process holds
    /// it; the caller owns and must dispose the stream.
    /// </summary>
    private static FileStream? TryLock(string path)
    {
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException) { return null; }
    }
}
