/*
 * Exercises background processing end to end. StoppedRun builds a finished run from a synthetic
 * raw video and one map's events, and saves it as session.json. The tests then prepare jobs and
 * run the tool's process-job and recover commands as separate processes, reading the status each
 * job leaves behind. session.json is the state the test and the tool share, so every edit to the
 * manifest is saved again before the next tool call.
 */
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Tests;

public class ProcessingTests
{
    /// <summary>
    /// Each call draws a new GUID for RouteId, so maps from separate calls never share a route. The
    /// defaults put the spawn in room a-00 at 0,0.
    /// </summary>
    internal static MapInfo Map(string spawn = "a-00:0,0", string room = "a-00") =>
        new("key-1", "Celeste/1-ForsakenCity:A", "Forsaken City A", spawn, RouteId: Guid.NewGuid().ToString("N"), Room: room);

    /// <summary>
    /// A stopped run whose raw video is 2 s of picture, 1 s of black and 3 s of picture; the map was
    /// played 0–1.5 s (checkpoint), died at 2 s, respawned at 2.5 s and completed at 5.5 s.
    /// </summary>
    internal static (RunManifest Run, MapRecording Map) StoppedRun(string output)
    {
        // The run starts out stopped. The recovery test clears this flag again to check that
        // recover then demands --recording-stopped.
        var run = new RunManifest { OutputDirectory = output, RecordingStopped = true };
        run.Directory = IntervalSources.RunDirectory(output, run.Id);
        // Also creates the raw directory before Video gets the path, because Video passes the path
        // straight to ffmpeg. The arguments 2, 1, 3 make a 6 s file: 2 s of picture, 1 s of black,
        // 3 s of picture.
        TestKit.Video(Path.Combine(run.Directory, "raw", "capture.mkv").Also(p => Directory.CreateDirectory(Path.GetDirectoryName(p)!)), 2, 1, 3);
        // With 0 as the second argument, a death ends the clip at the death time itself. In
        // SegmentTimingTests the value is 0.05, and a death at 20.5 ends the clip at 20.45.
        var ledger = new SegmentLedger(run, 1.0, 0, false, true);
        var map = Map();
        ledger.Apply(new GameEvent(GameEventKind.MapStart, map, 0), 0);
        ledger.Apply(new GameEvent(GameEventKind.Checkpoint, map with { Spawn = "a-01:8,8" }, 1.5), 1.5);
        ledger.Apply(new GameEvent(GameEventKind.Death, map, 2), 2);
        // The respawn uses the checkpoint's spawn, so the map is not marked partial;
        // RespawnAwayFromTheLastCheckpointMarksThePartial shows the opposite case.
        ledger.Apply(new GameEvent(GameEventKind.Respawn, map with { Spawn = "a-01:8,8" }, 2.5), 2.5);
        ledger.Apply(new GameEvent(GameEventKind.Complete, map, 5.5), 5.5);
        // The raw files are listed only after capture.mkv exists, so the saved manifest names it.
        run.RawFiles = IntervalSources.FindRawFiles(run);
        JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run);
        return (run, ledger.Current!);
    }

    [Fact]
    public void ProcessJobRendersTheCompletedMapWithoutBlack()
    {
        var output = TestKit.TempDirectory();
        var (run, map) = StoppedRun(output);
        // CleanRawAfterExport is false so that the raw capture outlives the export.
        var job = BackgroundProcessing.Prepare(run, map, new RecorderConfig { OutputDirectory = output, CleanRawAfterExport = false });
        // The tool runs in its own process; its stderr becomes the assertion message if the exit
        // code is not 0.
        var (code, _, error) = TestKit.Cli("process-job", job);
        Assert.True(code == 0, error);
        var status = BackgroundProcessing.ReadStatus(job)!;
        Assert.Equal("completed", status.State);
        Assert.StartsWith(Path.Combine(output, "Completed"), status.FinalPath);
        // The clips 0–2 s and 2.5–5.5 s hold 5 s; 2.5–3 s of them is black.
        Assert.InRange(status.RemovedBlackSeconds, 0.4, 0.6);
        // The 5 s of clips minus the roughly 0.5 s of black leaves about 4.5 s. The ranges allow
        // for frame rounding.
        Assert.InRange(status.FinalSeconds, 4.4, 4.6);
        // Probing the written file checks the real duration, not just the number reported in the
        // status.
        Assert.InRange(new MediaExporter(new RecorderConfig()).ProbeAsync(status.FinalPath!).Result.VideoDuration, 4.4, 4.6);
    }

    [Fact]
    public void ProcessJobRefusesABusyJobAndAnUnfinishedMap()
    {
        var output = TestKit.TempDirectory();
        var (run, map) = StoppedRun(output);
        var job = BackgroundProcessing.Prepare(run, map, new RecorderConfig { OutputDirectory = output });
        // An exclusive handle on worker.lock beside the job makes the worker find it held.
        // Disposing the handle releases it before the next call.
        using (new FileStream(Path.Combine(Path.GetDirectoryName(job)!, "worker.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var busy = TestKit.Cli("process-job", job);
            Assert.Equal((1, "This job is already being processed by another worker."), (busy.Code, busy.Out.Trim()));
        }
        // The tool reads the map from session.json, so the change must be saved before process-job
        // sees it.
        map.Completed = false;
        JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run);
        var unfinished = TestKit.Cli("process-job", job);
        Assert.Equal((1, "Close the completed map recording before processing."), (unfinished.Code, unfinished.Out.Trim()));
        // The refusal for the unfinished map leaves the job status "failed".
        Assert.Equal("failed", BackgroundProcessing.ReadStatus(job)!.State);
        // Prepare refuses the incomplete map in-process as well.
        Assert.Throws<InvalidOperationException>(() => BackgroundProcessing.Prepare(run, map, new RecorderConfig()));
    }
}

public class RecoveryAndCleanupTests
{
    [Fact]
    public void RecoverPreparesJobsThatThenProcess()
    {
        var output = TestKit.TempDirectory();
        var (run, _) = ProcessingTests.StoppedRun(output);
        // Clearing the flag and saving the manifest leaves a session whose recording is not marked
        // stopped.
        run.RecordingStopped = false;
        var session = Path.Combine(run.Directory, "session.json");
        JsonFiles.Save(session, run);
        var config = Path.Combine(output, "config.json");
        JsonFiles.Save(config, new RecorderConfig { OutputDirectory = output, RemoveBlackFrames = false });
        // Without --recording-stopped, recover exits with 1 and names the flag on stderr.
        var live = TestKit.Cli("recover", session, "--config", config);
        Assert.Equal(1, live.Code);
        Assert.Contains("--recording-stopped", live.Error);
        var (code, text, error) = TestKit.Cli("recover", session, "--config", config, "--recording-stopped");
        Assert.True(code == 0, error);
        Assert.Contains("Marked the recording stopped.", text);
        // The two clips are 0–2 s and 2.5–5.5 s from StoppedRun.
        Assert.Contains("Bound 2 clip(s) to raw files.", text);
        var job = BackgroundProcessing.FindJobs(output).Single();
        Assert.Contains("job prepared: " + job, text);
        Assert.Equal(0, TestKit.Cli("process-job", job).Code);
        // RemoveBlackFrames is false in this config, so all 5 s remain, against about 4.5 s in
        // ProcessJobRendersTheCompletedMapWithoutBlack.
        Assert.InRange(BackgroundProcessing.ReadStatus(job)!.FinalSeconds, 4.9, 5.1);
        var old = JsonFiles.ReadManifest(session);
        // Writing schema 1 back into the manifest makes recover report that schema on stderr.
        old.Schema = 1;
        JsonFiles.Save(session, old);
        Assert.Contains("schema 1", TestKit.Cli("recover", session, "--config", config).Error);
    }

    [Fact]
    public async Task CleanupDeletesCoveredMaterialsAndRefusesWhileBusy()
    {
        var output = TestKit.TempDirectory();
        var (run, map) = ProcessingTests.StoppedRun(output);
        var config = new RecorderConfig { OutputDirectory = output, RemoveBlackFrames = false, CleanRawAfterExport = false };
        var job = BackgroundProcessing.Prepare(run, map, config);
        Assert.Equal(0, TestKit.Cli("process-job", job).Code);
        var raw = Path.Combine(run.Directory, "raw", "capture.mkv");
        // Holding .autorecord/processing.lock exclusively makes ClearAsync throw
        // CleanupBlockedException with reason "busy", and the raw file survives.
        using (new FileStream(Path.Combine(output, ".autorecord", "processing.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("busy", (await Assert.ThrowsAsync<CleanupBlockedException>(() => MaterialCleanup.ClearAsync(config))).Reason);
        Assert.True(File.Exists(raw));
        var result = await MaterialCleanup.ClearAsync(config);
        // Once the lock is released, the one raw capture is deleted, no runs are retained, and the
        // final video stays.
        Assert.Equal((1, 0), (result.Files, result.RetainedRuns));
        Assert.False(File.Exists(raw));
        Assert.True(File.Exists(BackgroundProcessing.ReadStatus(job)!.FinalPath));
    }
}

internal static class Fluent
{
    /// <summary>
    /// Runs the action and hands the value back, so a side effect can sit inside an expression,
    /// such as creating a directory while passing its path on.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action) { action(value); return value; }
}
