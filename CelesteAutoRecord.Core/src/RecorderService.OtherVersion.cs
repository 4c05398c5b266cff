/*
 * Runs a recorder that drives OBS through its WebSocket request API in response to game events,
 * with at most one recording session (Context) open at a time and a JSON manifest of that session
 * on disk. Every public entry point posts a closure into a single-reader channel, and
 * CommandLoopAsync runs these closures one at a time, so current, armed, location and closedMaps
 * are changed only from that loop. Status and RespawnDelayMs are read on other threads through
 * volatile snapshots. A once-a-second monitor queues at most one health check at a time; the check
 * polls background processing jobs and detects recording that was stopped or paused outside the
 * recorder. Starting a session redirects OBS into a run-specific raw folder, closing restores the
 * original folder, and completed maps are handed to a separately launched background processor
 * whose status files are polled until they finish.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace CelesteAutoRecord.Core;

/// <summary>
/// Dispose through DisposeAsync so an active recording is stopped and OBS's record directory is
/// restored before the command loop ends.
/// </summary>
public sealed class RecorderService : IAsyncDisposable {
    /// <summary>
    /// Only CommandLoopAsync reads, so SingleReader holds. Because the channel is unbounded,
    /// TryWrite does not fail while the writer is open, and commands run in the order they were
    /// posted.
    /// </summary>
    private readonly Channel<Func<Task>> commands = Channel.CreateUnbounded<Func<Task>>(new() { SingleReader = true });
    private readonly Func<RecorderConfig> getConfig;
    private readonly Func<IObsClient> createObs;
    private readonly Action<string, RecorderConfig> launchProcessing;
    /// <summary>
    /// Maps a job directory to the RecordClock time it was queued or adopted; PollProcessing uses
    /// that time to give each job 15 seconds before a missing process counts as failure.
    /// </summary>
    private readonly Dictionary<string, double> processingJobs = new();
    /// <summary>
    /// Keeps the last readable status of each job so a status file that is briefly unreadable does
    /// not lose its state; entries are pruned once their job leaves processingJobs.
    /// </summary>
    private readonly Dictionary<string, ProcessingStatus> lastProcessingStatus = new();
    private readonly Task commandTask;
    private readonly Task monitorTask;
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Keys of maps that ended or were exited because capture stopped being allowed; later events
    /// for these keys are dropped for the life of the service.
    /// </summary>
    private readonly HashSet<string> closedMaps = [];
    private Context? current;
    /// <summary>
    /// The last known place in the game; together with RecordMenusAndLobbies it decides whether
    /// capture is allowed.
    /// </summary>
    private CaptureLocation location;
    /// <summary>
    /// True while the user wants recording, including while waiting for a gameplay map; errors
    /// clear it so a failure does not keep restarting sessions.
    /// </summary>
    private bool armed;
    private bool disposed;
    /// <summary>
    /// Set by Stop and StopAndWaitAsync before their command is queued, so commands already waiting
    /// in the queue see it and do not start a new session.
    /// </summary>
    private volatile bool stopRequested;
    private ProcessingView? processing;
    private int pendingJobs;
    /// <summary>
    /// Holds 0 or 1 so a slow health check is never stacked with a second one in the channel.
    /// </summary>
    private int monitorQueued;
    /// <summary>
    /// PendingJobs in this record stays 0; the Status getter overlays the live count.
    /// </summary>
    private RecorderStatus status = new(false, false, "idle", 0);
    private int respawnDelayMs = 120;

    public event Action<Notice>? Notification;

    public RecorderService(
        Func<RecorderConfig> getConfig,
        Func<IObsClient>? createObs = null,
        Action<string, RecorderConfig>? launchProcessing = null) {
        this.getConfig = getConfig;
        // Defaults are a real OBS client and a launcher that uses the configured tools directory;
        // the missing-directory exception is thrown when a job is launched, not at construction.
        this.createObs = createObs ?? (() => new ObsClient());
        this.launchProcessing = launchProcessing ?? ((path, config) =>
            BackgroundProcessing.Launch(path, config.BackgroundToolsDirectory
                ?? throw new InvalidOperationException("Background tools directory is not configured.")));
        commandTask = Task.Run(CommandLoopAsync);
        monitorTask = Task.Run(MonitorAsync);
    }

    /// <summary>
    /// The state record, job count and processing view are each read separately, so the three parts
    /// can come from slightly different moments.
    /// </summary>
    public RecorderStatus Status => Volatile.Read(in status) with {
        PendingJobs = Volatile.Read(in pendingJobs),
        Processing = Volatile.Read(in processing)
    };

    /// <summary>
    /// Falls back to 1.0 second when no session is open; reads current directly rather than through
    /// the command loop.
    /// </summary>
    public double PostRollSeconds => current?.Config.PostRollSeconds ?? 1.0;

    public int RespawnDelayMs => Volatile.Read(in respawnDelayMs);

    /// <summary>
    /// Disarming closes any open session. Arming records at once if the location allows it;
    /// otherwise the service waits until SetLocation or a game event starts a session.
    /// </summary>
    public void Toggle(MapInfo? map = null, double? timestamp = null) {
        Post(async () => {
            if (armed) {
                armed = false;
                if (current != null)
                    await CloseAsync(current);
                SetState(false, "idle");
                Notify("stopped");
                return;
            }
            stopRequested = false;
            armed = true;
            // A supplied map updates location before the capture check, so a lobby map with
            // RecordMenusAndLobbies off leaves the service armed and waiting.
            if (map != null)
                location = map.IsLobby ? CaptureLocation.Lobby : CaptureLocation.GameplayMap;
            if (CanCapture(getConfig())) {
                // Passing the map makes StartAsync open it as a partial map recorded from
                // mid-play.
                await StartAsync(map, timestamp ?? RecordClock.Now, true);
            } else {
                SetState(false, "waiting");
                Notify("armed");
            }
        });
    }

    private bool CanCapture(RecorderConfig config) =>
        location == CaptureLocation.GameplayMap || config.RecordMenusAndLobbies;

    public void SetLocation(CaptureLocation next) {
        Post(async () => {
            location = next;
            var config = getConfig();
            // Moving to a place where capture is not allowed closes the session. An unfinished map
            // is marked exited and its key is closed, so its later events are ignored rather than
            // reopening it.
            if (current != null && !CanCapture(config)) {
                var setupMap = current.Ledger.Current;
                if (setupMap is { Completed: false, Exited: false }) {
                    closedMaps.Add(setupMap.Key);
                    setupMap.Exited = true;
                }
                await CloseAsync(current);
            }
            // Returning to a place where capture is allowed while armed starts a fresh session
            // with no map; stopRequested blocks restarts that were queued behind Stop.
            if (armed && !stopRequested && current == null && CanCapture(config)) {
                await StartAsync(null, RecordClock.Now, true);
            } else if (current == null) {
                SetState(false, armed ? "waiting" : "idle");
            }
        });
    }

    public void Submit(GameEvent evt) => Post(() => HandleGameAsync(evt));

    public void Stop() {
        stopRequested = true;
        Post(async () => {
            armed = false;
            if (current != null)
                await CloseAsync(current);
            SetState(false, "idle");
        });
    }

    /// <summary>
    /// The returned task completes after the queued close has run; once disposed, nothing is queued
    /// and the task is already complete.
    /// </summary>
    public Task StopAndWaitAsync() {
        if (disposed)
            return Task.CompletedTask;
        stopRequested = true;
        // RunContinuationsAsynchronously keeps the caller's continuation off the command loop
        // thread, so it cannot hold up later commands.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () => {
            try {
                armed = false;
                if (current != null)
                    await CloseAsync(current);
                SetState(false, "idle");
                completion.TrySetResult();
            } catch (Exception ex) {
                completion.TrySetException(ex);
                // The rethrow lets the command loop still report the error, while the caller sees
                // the same exception through the task.
                throw;
            }
        });
        return completion.Task;
    }

    /// <summary>
    /// While a session is open this only reports healthy. Otherwise it checks the media tools,
    /// connects a temporary OBS client, verifies the required requests and disposes the client; any
    /// failure reaches the command loop as an error notice.
    /// </summary>
    public void Diagnose() {
        Post(async () => {
            if (current != null) {
                Notify("healthy");
                return;
            }
            var config = getConfig();
            await new MediaExporter(config).CheckToolsAsync(shutdown.Token);
            await using var obs = createObs();
            await obs.ConnectAsync(config, shutdown.Token);
            await CheckVersionAsync(obs);
            Notify("healthy");
        });
    }

    private void Post(Func<Task> action) {
        if (!disposed)
            commands.Writer.TryWrite(action);
    }

    private void Notify(string key, double seconds = 0, string detail = "", bool error = false) =>
        Notification?.Invoke(new(key, seconds, detail, error));

    /// <summary>
    /// The published status always carries the current armed value.
    /// </summary>
    private void SetState(bool recording, string state) =>
        Volatile.Write(ref status, new(armed, recording, state, 0));

    private static void Save(Context ctx) =>
        JsonFiles.Save(Path.Combine(ctx.Run.Directory, "session.json"), ctx.Run);

    /// <summary>
    /// Each command finishes before the next one starts. If a command fails with no session open,
    /// the service is disarmed and shows error; if a session is still open, the state is left as it
    /// is. The loop ends once the writer is completed and the queue is empty.
    /// </summary>
    private async Task CommandLoopAsync() {
        await foreach (var action in commands.Reader.ReadAllAsync()) {
            try {
                await action();
            } catch (Exception ex) {
                if (current == null) {
                    armed = false;
                    SetState(false, "error");
                }
                Notify("error", detail: ex.Message, error: true);
            }
        }
    }

    public void ResumeProcessing(bool retryFailed = false) {
        // Adopts untracked job directories that are neither completed nor, unless retryFailed is
        // set, failed. A job with no readable status has a null state and is adopted. A job whose
        // processor is not running is launched again, and each adopted job starts its grace window
        // now.
        Post(() => {
            var config = getConfig();
            foreach (var directory in BackgroundProcessing.FindJobs(config.OutputDirectory)) {
                var jobStatus = BackgroundProcessing.ReadStatus(directory);
                var state = jobStatus?.State;
                if (state == "completed" || ((state == "failed") && !retryFailed) || processingJobs.ContainsKey(directory))
                    continue;
                if (!BackgroundProcessing.IsRunning(jobStatus))
                    launchProcessing(directory, config);
                processingJobs[directory] = RecordClock.Now;
            }
            PollProcessing();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Runs on the command loop after jobs are queued or resumed and on every monitor tick. It
    /// reports and drops jobs that have finished, then publishes the view and the count.
    /// </summary>
    private void PollProcessing() {
        foreach (var entry in processingJobs.ToArray()) {
            var status = BackgroundProcessing.ReadStatus(entry.Key);
            if (status is not null) {
                lastProcessingStatus[entry.Key] = status;
            } else {
                // An unreadable status falls back to the last one seen for that job.
                status = lastProcessingStatus.GetValueOrDefault(entry.Key);
            }
            if (status?.State == "completed") {
                // UserFinished takes priority over Partial, so a status with both set reports
                // completed_user.
                Notify(
                    status.UserFinished ? "completed_user" : status.Partial ? "completed_partial" : "completed",
                    status.FinalSeconds,
                    status.FinalPath ?? "");
                if (status.CleanupWarning.Length > 0)
                    Notify("cleanup_deferred", detail: status.CleanupWarning);
                processingJobs.Remove(entry.Key);
            } else if (status?.State == "failed") {
                Notify("export_failed", detail: status.Error, error: true);
                processingJobs.Remove(entry.Key);
            } else if (RecordClock.Now - entry.Value > 15 &&
                       !BackgroundProcessing.IsRunning(status)) {
                Notify(
                    "export_failed",
                    detail: "Background processor exited. Use Retry video processing in mod settings. " +
                            "Raw videos retained.",
                    error: true);
                processingJobs.Remove(entry.Key);
            }
        }
        // Drops remembered statuses of jobs no longer tracked, so the view describes only live
        // jobs.
        foreach (var path in lastProcessingStatus.Keys.Where(path => !processingJobs.ContainsKey(path)).ToArray())
            lastProcessingStatus.Remove(path);
        Volatile.Write(
            ref processing,
            ProcessingViews.Create(
                lastProcessingStatus.Values,
                processingJobs.Count,
                DateTimeOffset.UtcNow));
        Volatile.Write(ref pendingJobs, processingJobs.Count);
    }

    /// <summary>
    /// Builds a job directory from the run and the finished map, launches the processor on it, and
    /// polls once so the pending count updates right away.
    /// </summary>
    private void QueueComplete(Context ctx, MapRecording map) {
        Notify("merging");
        var path = BackgroundProcessing.Prepare(ctx.Run, map, ctx.Config);
        processingJobs[path] = RecordClock.Now;
        launchProcessing(path, ctx.Config);
        PollProcessing();
    }

    /// <summary>
    /// Throws if the server's available requests lack any request this service sends during a
    /// session.
    /// </summary>
    private async Task CheckVersionAsync(IObsClient obs) {
        var version = await obs.RequestAsync("GetVersion", null, shutdown.Token);
        var available = version.GetProperty("availableRequests").EnumerateArray().Select(v => v.GetString()).ToHashSet();
        foreach (var required in new[] { "GetRecordStatus", "GetRecordDirectory", "SetRecordDirectory", "StartRecord", "StopRecord" }) {
            if (!available.Contains(required))
                throw new InvalidOperationException($"OBS WebSocket 5 is missing {required}. Update OBS Studio.");
        }
    }

    /// <summary>
    /// Validates config, connects, refuses to proceed if OBS is already recording, creates the run
    /// directory and its raw folder, redirects OBS into raw, starts recording and measures the
    /// clock offset. announce controls the tools check and the connecting and started notices.
    /// </summary>
    private async Task StartAsync(MapInfo? map, double timestamp, bool announce) {
        SetState(false, "connecting");
        if (announce) Notify("connecting");
        var config = getConfig();
        config.Validate();
        // Published before connecting, so RespawnDelayMs follows the config in use even if the
        // start fails.
        Volatile.Write(ref respawnDelayMs, config.RespawnDelayMs);
        var obs = createObs();
        Context? ctx = null;
        try {
            if (announce) await new MediaExporter(config).CheckToolsAsync(shutdown.Token);
            await obs.ConnectAsync(config, shutdown.Token);
            await CheckVersionAsync(obs);
            var status = await obs.RequestAsync("GetRecordStatus", null, shutdown.Token);
            // The session never adopts a recording it did not start.
            if (status.GetProperty("outputActive").GetBoolean())
                throw new InvalidOperationException("OBS is already recording. Finish that recording first.");

            var run = new RunManifest { OutputDirectory = Path.GetFullPath(config.OutputDirectory) };
            run.Directory = IntervalSources.RunDirectory(run.OutputDirectory, run.Id);
            var raw = Path.Combine(run.Directory, "raw");
            Directory.CreateDirectory(raw);
            MediaExporter.EnsureOwned(run.Directory, Path.Combine(raw, "probe"));
            ctx = new Context(config, run, obs);
            var directory = await obs.RequestAsync("GetRecordDirectory", null, shutdown.Token);
            run.OriginalObsDirectory = directory.GetProperty("recordDirectory").GetString();
            // The manifest holds OBS's original directory on disk before OBS is redirected.
            Save(ctx);
            await obs.RequestAsync("SetRecordDirectory", new { recordDirectory = raw }, shutdown.Token);
            await obs.RequestAsync("StartRecord", null, shutdown.Token);
            // From here on, failure paths stop the recording, because this session started it.
            ctx.OwnsRecording = true;
            // Polls until OBS reports active output with a nonzero duration: at most 51 requests,
            // 100 ms apart, about 5 seconds.
            for (var attempt = 0;; attempt++) {
                var before = RecordClock.Now;
                var startedStatus = await obs.RequestAsync("GetRecordStatus", null, shutdown.Token);
                var after = RecordClock.Now;
                if (startedStatus.GetProperty("outputActive").GetBoolean() &&
                    startedStatus.GetProperty("outputDuration").GetDouble() > 0) {
                    // Recording seconds minus game seconds, taking the midpoint of the round trip
                    // as the moment of the reading. Example: duration 2500 ms, before 10.0 and
                    // after 10.2 give 2.5 - 10.1 = -7.6.
                    ctx.TimeOffset = startedStatus.GetProperty("outputDuration").GetDouble() / 1000 -
                        (before + after) / 2;
                    break;
                }
                if (attempt >= 50)
                    throw new IOException("OBS failed to start recording.");
                await Task.Delay(100, shutdown.Token);
            }
            run.RawFiles = IntervalSources.FindRawFiles(run);
            Save(ctx);
            // The session becomes current only after OBS confirms that it is recording.
            current = ctx;
            Context captured = ctx;
            // The fault is tied to this exact context; FaultAsync ignores it if the context is no
            // longer current or is already stopped.
            obs.Disconnected += ex => Post(() => FaultAsync(captured, ex.Message));
            SetState(true, "recording");
            // A map already in progress opens as partial, started mid-map, at a time no earlier
            // than now.
            if (map != null) {
                await HandleGameAsync(new GameEvent(
                    GameEventKind.MapStart,
                    map with { Partial = true, RecordingStartedMidMap = true },
                    Math.Max(timestamp, RecordClock.Now)));
                Notify("partial");
            }
            if (announce) Notify("started");
        } catch {
            armed = false;
            if (ctx != null) {
                ctx.Run.HadError = true;
                if (ctx.OwnsRecording) {
                    try {
                        await obs.RequestAsync("StopRecord");
                        await WaitStoppedAsync(obs);
                        ctx.Run.RecordingStopped = true;
                    } catch { }
                }
                ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
                try { await obs.RequestAsync("SetRecordDirectory", new { recordDirectory = ctx.Run.OriginalObsDirectory }); } catch { }
                Save(ctx);
            }
            await obs.DisposeAsync();
            current = null;
            SetState(false, "error");
            throw;
        }
    }

    /// <summary>
    /// Applies one game event to the current session. If armed, a map start or respawn with no open
    /// session starts one first.
    /// </summary>
    private async Task HandleGameAsync(GameEvent evt) {
        // Events for closed maps, and lobby events when lobbies are not recorded, are dropped
        // before anything else happens.
        if (closedMaps.Contains(evt.Map.Key))
            return;
        if (evt.Map.IsLobby && !getConfig().RecordMenusAndLobbies)
            return;
        var ctx = current;
        if (ctx == null && armed && !stopRequested && evt.Kind is GameEventKind.MapStart or GameEventKind.Respawn) {
            location = evt.Map.IsLobby ? CaptureLocation.Lobby : CaptureLocation.GameplayMap;
            await StartAsync(null, RecordClock.Now, true);
            ctx = current;
            // The event is moved to no earlier than the start of the new session.
            evt = evt with { Timestamp = Math.Max(evt.Timestamp, RecordClock.Now) };
        }
        if (ctx == null) {
            if (evt.Kind == GameEventKind.MapStart)
                Notify("not_recording");
            return;
        }
        // A respawn with no open map is treated as the start of a partial map begun mid-play.
        if (ctx.Ledger.Current == null && evt.Kind == GameEventKind.Respawn) {
            evt = evt with { Kind = GameEventKind.MapStart, Map = evt.Map with {
                Partial = true, RecordingStartedMidMap = true } };
        }
        // Converts game time to recording seconds. Example: timestamp 20.0, offset -7.6 and
        // CaptureOffsetMs -200 give 12.2; a negative result clamps raw to 0.
        var captureTimestamp = evt.Timestamp + ctx.TimeOffset + ctx.Config.CaptureOffsetMs / 1000.0;
        var raw = Math.Max(0, captureTimestamp);
        // Once the open map is completed or exited, only a MapStart can change the ledger.
        if (evt.Kind != GameEventKind.MapStart && ctx.Ledger.Current is { Completed: true } or { Exited: true })
            return;
        if (evt.Kind == GameEventKind.MapStart && ctx.Ledger.Current?.Key == evt.Map.Key && !ctx.Ledger.Current.Exited)
            return;
        // A map start that falls before the recording began is marked partial.
        if (evt.Kind == GameEventKind.MapStart && captureTimestamp < 0) {
            evt = evt with {
                Map = evt.Map with { Partial = true, RecordingStartedMidMap = true }
            };
        }
        ClipRequest? immediate;
        MapRecording? map;
        // Gate is shared with CloseAsync, FaultAsync and the monitor, so changes to the ledger and
        // the manifest do not interleave.
        lock (ctx.Gate) {
            var currentWasPartial = ctx.Ledger.Current?.Partial ?? false;
            immediate = ctx.Ledger.Apply(evt, raw);
            map = ctx.Ledger.Current;
            if (map?.Key != evt.Map.Key)
                return;
            // Warns when a respawn turns a whole map into a partial one.
            if (!currentWasPartial && map.Partial && evt.Kind == GameEventKind.Respawn)
                Notify("respawn_changed", detail: "", error: true);
            // Advance events save only when they produced a clip.
            if (evt.Kind == GameEventKind.Advance && immediate == null)
                return;
            Save(ctx);
        }
        // A resuming map imports its earlier clips, and the notice reports their summed length. A
        // missing or failed import marks the map partial instead of aborting it.
        if (evt.Kind == GameEventKind.MapStart && evt.Map.Resuming) {
            try {
                if (await ContinuationStore.ImportAsync(
                    ctx.Run,
                    map!,
                    evt.Map,
                    shutdown.Token,
                    null))
                {
                    Notify(
                        evt.Map.DebugResumeFrom == null ? "resumed" : "debug_resumed",
                        map!.PrefixClips.Sum(c => c.RequestedEnd - c.Start));
                } else {
                    map!.Partial = true;
                    Notify("resume_missing", error: true);
                }
            } catch (Exception ex) {
                map!.Partial = true;
                ctx.Run.HadError = true;
                Notify("resume_failed", detail: ex.Message, error: true);
            }
            lock (ctx.Gate) Save(ctx);
        }
        // Reports the new clip, or for checkpoints and collectibles the last attempt's clip, with
        // its length in seconds.
        if (immediate != null || evt.Kind is GameEventKind.Checkpoint or GameEventKind.Collectible) {
            var clip = immediate?.Clip ?? map!.Attempts.LastOrDefault()?.Clip;
            if (clip != null)
                Notify("saved", clip.RequestedEnd - clip.Start);
        }
        // Map-ending events close the map's key and the session. They publish continuation data
        // except on a plain MapLeave, and queue processing only for completed maps.
        if (evt.Kind is GameEventKind.Complete or GameEventKind.MapLeave or GameEventKind.DebugSuspend
            or GameEventKind.SaveAndQuit or GameEventKind.UserFinish) {
            closedMaps.Add(evt.Map.Key);
            if (map!.Completed)
                Notify("ended");
            await CloseAsync(ctx);
            if (evt.Kind is GameEventKind.Complete or GameEventKind.DebugSuspend
                or GameEventKind.SaveAndQuit or GameEventKind.UserFinish)
                ContinuationStore.Publish(ctx.Run, map);
            if (evt.Kind == GameEventKind.DebugSuspend) {
                Notify("debug_suspended", map.SuccessfulClips.Sum(c => c.RequestedEnd - c.Start));
            }
            if (map.Completed)
                QueueComplete(ctx, map);
            // When menus are recorded, an armed service starts a silent new session right away, so
            // recording goes on past the map.
            if (armed && !stopRequested && getConfig().RecordMenusAndLobbies)
                await StartAsync(null, RecordClock.Now, false);
        }
    }

    /// <summary>
    /// Polls up to 100 times, 100 ms apart, about 10 seconds. CancellationToken.None keeps shutdown
    /// from cutting the wait short.
    /// </summary>
    private static async Task WaitStoppedAsync(IObsClient obs) {
        for (var i = 0; i < 100; i++) {
            var status = await obs.RequestAsync("GetRecordStatus", null, CancellationToken.None);
            if (!status.GetProperty("outputActive").GetBoolean())
                return;
            await Task.Delay(100);
        }
        throw new IOException("OBS did not finish stopping. Raw files retained.");
    }

    /// <summary>
    /// Flushes the ledger at the current recording time, stops OBS only if this session started it
    /// and it is still active, updates the manifest and can delete raw files. The finally block
    /// always restores the directory, clears current, marks the context stopped and disposes the
    /// client.
    /// </summary>
    private async Task CloseAsync(Context ctx) {
        SetState(false, "stopping");
        try {
            lock (ctx.Gate)
                ctx.Ledger.FlushPending(Math.Max(0, RecordClock.Now + ctx.TimeOffset + ctx.Config.CaptureOffsetMs / 1000.0));
            var status = await ctx.Obs.RequestAsync("GetRecordStatus", null, CancellationToken.None);
            if (ctx.OwnsRecording && status.GetProperty("outputActive").GetBoolean()) {
                var stopped = await ctx.Obs.RequestAsync("StopRecord", null, CancellationToken.None);
                await WaitStoppedAsync(ctx.Obs);
                // The output path that OBS reports is checked against the run's raw folder.
                if (stopped.TryGetProperty("outputPath", out var output) && output.GetString() is { Length: > 0 } path)
                    MediaExporter.EnsureOwned(Path.Combine(ctx.Run.Directory, "raw"), path);
            }
            lock (ctx.Gate) {
                ctx.Run.RecordingStopped = true;
                ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
                Save(ctx);
            }
            // Raw files are deleted only when cleaning is enabled, the run had no error and no map
            // was recorded.
            if (ctx.Config.CleanRawAfterExport && !ctx.Run.HadError && ctx.Run.Maps.Count == 0)
                foreach (var raw in IntervalSources.RawPaths(ctx.Run))
                    File.Delete(raw);
        } catch {
            armed = false;
            lock (ctx.Gate) {
                ctx.Run.HadError = true;
                ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
                Save(ctx);
            }
            throw;
        } finally {
            // A failure to restore the directory is rethrown after teardown; if the try block
            // already threw, this exception replaces that one.
            Exception? cleanupError = null;
            try {
                await ctx.Obs.RequestAsync("SetRecordDirectory", new { recordDirectory = ctx.Run.OriginalObsDirectory });
            } catch (Exception ex) {
                cleanupError = ex;
            }
            ctx.Stopped = true;
            if (current == ctx)
                current = null;
            await ctx.Obs.DisposeAsync();
            SetState(false, armed ? "waiting" : "idle");
            if (cleanupError != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(cleanupError).Throw();
        }
    }

    /// <summary>
    /// Runs on an OBS disconnect or a failed health check. If ctx is still the live session, it
    /// marks the run failed, saves, disarms and drops the session without sending StopRecord.
    /// </summary>
    private async Task FaultAsync(Context ctx, string detail) {
        if (current != ctx || ctx.Stopped)
            return;
        lock (ctx.Gate) {
            ctx.Run.HadError = true;
            ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
            Save(ctx);
        }
        current = null;
        armed = false;
        ctx.Stopped = true;
        await ctx.Obs.DisposeAsync();
        SetState(false, "error");
        Notify("connection_lost", detail: detail, error: true);
    }

    /// <summary>
    /// Ticks every second and skips a tick while the previous check is still queued or running;
    /// cancelling shutdown ends the loop quietly.
    /// </summary>
    private async Task MonitorAsync() {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try {
            while (await timer.WaitForNextTickAsync(shutdown.Token)) {
                if (Interlocked.Exchange(ref monitorQueued, 1) != 0)
                    continue;
                Post(async () => {
                    try {
                        PollProcessing();
                        var ctx = current;
                        if (ctx == null)
                            return;
                        try {
                            var obsStatus = await ctx.Obs.RequestAsync("GetRecordStatus", null, shutdown.Token);
                            // A recording that OBS reports as stopped or paused ends the session
                            // as an error.
                            if (!obsStatus.GetProperty("outputActive").GetBoolean() ||
                                obsStatus.GetProperty("outputPaused").GetBoolean()) {
                                ctx.Run.HadError = true;
                                Notify("external_stop", error: true);
                                armed = false;
                                await CloseAsync(ctx);
                                return;
                            }
                            var files = IntervalSources.FindRawFiles(ctx.Run);
                            lock (ctx.Gate) {
                                // Saves only when the raw files found differ from those in the
                                // manifest.
                                if (!files.SequenceEqual(ctx.Run.RawFiles)) {
                                    ctx.Run.RawFiles = files;
                                    Save(ctx);
                                }
                            }
                        } catch (Exception ex) when (!ctx.Stopped) {
                            // A failed close has already stopped ctx; its error goes on to the
                            // command loop instead.
                            await FaultAsync(ctx, ex.Message);
                        }
                    } finally {
                        // Cleared in finally, including after the early return, so the next tick
                        // can queue a check.
                        Interlocked.Exchange(ref monitorQueued, 0);
                    }
                });
            }
        } catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Stops first so recording and OBS directory are restored while the loop still runs, then
    /// completes the channel and drains it before cancelling the monitor, even when the stop fails.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (disposed)
            return;
        try {
            await StopAndWaitAsync();
        } finally {
            // Set before the writer is completed, so later Post calls drop their commands.
            disposed = true;
            commands.Writer.TryComplete();
            await commandTask;
            shutdown.Cancel();
            await monitorTask;
            shutdown.Dispose();
        }
    }

    /// <summary>
    /// Per-session state; Gate keeps writes to the ledger and the manifest from overlapping.
    /// </summary>
    private sealed class Context {
        public readonly object Gate = new();
        public readonly RecorderConfig Config;
        public readonly RunManifest Run;
        public readonly IObsClient Obs;
        public readonly SegmentLedger Ledger;
        public readonly MediaExporter Media;
        /// <summary>
        /// Recording seconds minus game seconds, set once recording has started.
        /// </summary>
        public double TimeOffset;
        /// <summary>
        /// True once StartRecord succeeded; decides whether stopping OBS is this session's job.
        /// </summary>
        public bool OwnsRecording;
        /// <summary>
        /// Set when the session is closed or faulted; stale disconnect and monitor callbacks check
        /// it.
        /// </summary>
        public bool Stopped;

        public Context(RecorderConfig config, RunManifest run, IObsClient obs) {
            Config = config;
            Run = run;
            Obs = obs;
            // The death guard is converted from milliseconds to seconds, so 250 becomes 0.25.
            Ledger = new(run, config.PostRollSeconds, config.DeathGuardMs / 1000.0);
            Media = new(config);
        }
    }
}
