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
    /// The worker: holds the job's worker lock for the whole run, waits its turn on the output's
    /// processing lock, renders the map into Completed (without black frames when the job asks),
    /// and keeps status.json current until it ends completed or failed. Returns the exit code.
    /// </summary>
    public static async Task<int> RunAsync(string jobPath, Action<string> log)
    {
        jobPath = Path.GetFullPath(jobPath);
        using var worker = TryLock(Path.Combine(Path.GetDirectoryName(jobPath)!, "worker.lock"));
        if (worker is null) { log("This job is already being processed by another worker."); return 1; }
        var status = ReadStatus(jobPath) ?? new ProcessingStatus();
        var estimator = new ProgressEstimator(RecordClock.Now);
        var started = DateTimeOffset.UtcNow;
        void Write(string state, string stage)
        {
            status.State = state; status.Stage = stage; status.Updated = DateTimeOffset.UtcNow;
            status.ElapsedSeconds = (status.Updated - started).TotalSeconds;
            JsonFiles.Save(StatusPath(jobPath), status);
        }
        status.ProcessId = Environment.ProcessId;
        status.ProcessStarted = Process.GetCurrentProcess().StartTime.ToUniversalTime();
        status.Error = "";
        status.Fraction = null;
        FileStream? processing = null;
        try
        {
            Write("waiting", "preparing");
            var job = JsonSerializer.Deserialize<ProcessingJob>(File.ReadAllText(jobPath), JsonFiles.Options)
                ?? throw new InvalidDataException("Empty processing job.");
            if (job.Schema != 1) throw new InvalidDataException("Unsupported processing job schema.");
            var root = Path.Combine(job.OutputDirectory, ".autorecord");
            MediaExporter.EnsureOwned(root, jobPath);
            while ((processing = TryLock(Path.Combine(root, "processing.lock"))) is null) await Task.Delay(1000);
            var run = IntervalSources.LoadRun(job.OutputDirectory, job.RunId);
            var map = run.Maps.SingleOrDefault(m => m.Id == job.MapId) ?? throw new InvalidDataException("The job's map is not in its recording.");
            if (!run.RecordingStopped || !map.Completed) throw new InvalidOperationException("Close the completed map recording before processing.");
            status.MapName = map.Name; status.Partial = map.Partial; status.UserFinished = map.UserFinished;
            Write("running", "preparing");
            var config = job.Media;
            var progress = new ProgressScope((fraction, stage) =>
            {
                estimator.Observe(fraction, RecordClock.Now);
                status.Fraction = estimator.Fraction; status.EstimatedRemainingSeconds = estimator.Remaining(RecordClock.Now);
                status.ProgressUpdated = DateTimeOffset.UtcNow;
                Write("running", stage);
            });
            var media = new MediaExporter(config);
            var final = MediaExporter.CompletedPath(run, map);
            var scratch = Path.GetDirectoryName(jobPath)!;
            double removed = 0;
            if (config.RemoveBlackFrames)
            {
                var merged = Path.Combine(scratch, "merged.mkv");
                await media.CompleteAsync(run, map, CancellationToken.None, merged, progress.Slice(0, .6));
                removed = (await new BlackFrameCleaner(config).CleanAsync(merged, final, Path.Combine(scratch, "black"), CancellationToken.None, progress.Slice(.6, .4))).RemovedSeconds;
                File.Delete(merged);
            }
            else await media.CompleteAsync(run, map, CancellationToken.None, final, progress);
            map.FinalPath = final;
            JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run);
            status.FinalPath = final;
            status.FinalSeconds = (await media.ProbeAsync(final)).VideoDuration;
            status.RemovedBlackSeconds = removed;
            status.FinalFile = MediaFileStamp.Read(final);
            status.Fraction = 1; status.EstimatedRemainingSeconds = 0;
            Write("completed", "done");
            try { IntervalSources.CleanupVerified(run, map, config.CleanRawAfterExport, status.FinalFile); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            { status.CleanupWarning = exception.Message; Write("completed", "done"); }
            log($"Completed: {final} ({status.FinalSeconds:F3}s, black removed {removed:F3}s)");
            return 0;
        }
        catch (Exception exception)
        {
            status.Error = exception.Message;
            Write("failed", status.Stage);
            log(exception.Message);
            return 1;
        }
        finally { processing?.Dispose(); }
    }

    /// <summary>
    /// True while the worker named in the status is still alive: the process must exist and have
    /// started when the status says, so a reused process id does not count.
    /// </summary>
    public static bool IsRunning(ProcessingStatus? status)
    {
        if (status is not { State: "running" or "waiting", ProcessId: > 0 }) return false;
        try
        {
            using var process = Process.GetProcessById(status.ProcessId);
            return !process.HasExited && Math.Abs((process.StartTime.ToUniversalTime() - status.ProcessStarted.UtcDateTime).TotalSeconds) < 2;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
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
