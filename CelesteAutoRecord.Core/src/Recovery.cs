/*
 * Brings a session left behind by a crash back to where processing can start: it marks the
 * recording stopped when the user says OBS has stopped, lists and binds the raw files to the
 * saved clips, and prepares the job of each completed map that has none.
 */
namespace CelesteAutoRecord.Core;

public static class Recovery
{
    public static async Task RecoverAsync(string sessionPath, RecorderConfig config, bool recordingStopped, Action<string> log)
    {
        sessionPath = Path.GetFullPath(sessionPath);
        var stored = JsonFiles.ReadManifest(sessionPath);
        if (stored.Schema != 2) throw new InvalidDataException($"Session schema {stored.Schema} is not supported; only schema 2 sessions can be recovered.");
        // The session lives at <output>/.autorecord/<run id>/session.json; the output is taken from
        // where the file is, so a moved output folder still recovers.
        var output = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(sessionPath)!, "..", ".."));
        var run = IntervalSources.LoadRun(output, stored.Id);
        if (!ExportCoverage.Same(Path.Combine(run.Directory, "session.json"), sessionPath))
            throw new InvalidDataException("The session is not inside its recording folder.");
        log($"Recording {run.Id}: {run.Maps.Count} map(s).");
        if (recordingStopped && !run.RecordingStopped)
        {
            run.RecordingStopped = true;
            log("Marked the recording stopped.");
        }
        if (!run.RecordingStopped)
            throw new InvalidOperationException("The recording may still be running. Stop OBS, then run recover with --recording-stopped.");
        run.RawFiles = IntervalSources.FindRawFiles(run);
        log($"Raw files: {string.Join(", ", run.RawFiles)}");
        JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run);
        if (run.PictureCalibration is { State: not "applied" })
        {
            await PictureClockCalibration.ApplyAsync(run, config, CancellationToken.None);
            log("Picture calibration applied.");
        }
        await IntervalSources.BindAsync(run, new MediaExporter(config), CancellationToken.None);
        log($"Bound {run.Maps.SelectMany(m => m.Attempts).Count(a => a.Clip?.Sources.Count > 0)} clip(s) to raw files.");
        JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run);
        foreach (var map in run.Maps)
        {
            if (!map.Completed) { log($"{map.Name}: not completed, kept for continuation."); continue; }
            var job = Path.Combine(run.Directory, "jobs", map.Id, "job.json");
            if (File.Exists(job)) { log($"{map.Name}: job already prepared: {job}"); continue; }
            log($"{map.Name}: job prepared: {BackgroundProcessing.Prepare(run, map, config)}");
        }
    }
}
