/*
 * Drives OBS recording sessions for the game. Public calls are queued as async commands on one
 * channel and run one at a time by CommandLoopAsync, so fields such as current, armed, location
 * and closedMaps are changed from within that loop. Stop sets stopRequested directly, outside the
 * queue, so it can interrupt a start already in progress. StartAsync connects, points OBS at the
 * run's raw folder, starts recording and measures the offset between the game clock and the media
 * clock. HandleGameAsync converts each game event to media time and feeds it to the segment
 * ledger, and CloseAsync stops OBS, finishes calibration and restores the OBS folder. Completed
 * maps become background jobs, which MonitorAsync polls every second while also checking that OBS
 * is still recording.
 */
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Threading.Channels;
using static CelesteAutoRecord.Core.ContinuationStore;

namespace CelesteAutoRecord.Core;

/// <summary>
/// Owns at most one live capture (current) at a time; callers dispose it so the queued stop runs
/// and both background loops end.
/// </summary>
public sealed class RecorderService : IAsyncDisposable {
    /// <summary>
    /// Called again wherever fresh settings are needed; a running capture mostly uses the copy
    /// stored in its Context.
    /// </summary>
    private readonly Func<RecorderConfig> getConfig;
    private readonly Func<IObsClient> createObs;
    private readonly ICaptureCalibrationDisplay? calibrationDisplay;
    private readonly Action<string, RecorderConfig> launchProcessing;
    private ProcessingView? processing;
    /// <summary>
    /// Single-reader queue of work items; CommandLoopAsync awaits each one to completion before
    /// taking the next, which keeps the mutable fields below free of locks.
    /// </summary>
    private readonly Channel<Func<Task>> commands = Channel.CreateUnbounded<Func<Task>>(new UnboundedChannelOptions { SingleReader = true });
    private readonly Task commandTask, monitorTask;
    /// <summary>
    /// Maps a job file path to the RecordClock time when tracking began; PollProcessing uses it for
    /// a 15-second grace period before an idle job is reported dead.
    /// </summary>
    private readonly Dictionary<string, double> processingJobs = [];
    /// <summary>
    /// Last readable status per tracked job, kept so that a momentarily unreadable status file does
    /// not drop the job from the progress view.
    /// </summary>
    private readonly Dictionary<string, ProcessingStatus> lastProcessingStatus = [];
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Keys of maps that were closed, exited or completed. Any later event for these keys is
    /// dropped at the top of HandleGameAsync, and nothing here clears the set, so it lasts for the
    /// service's lifetime.
    /// </summary>
    private readonly HashSet<string> closedMaps = [];
    private Context? current;
    /// <summary>
    /// Where the player is, as last reported; with RecordMenusAndLobbies off, capture may only run
    /// in a gameplay map.
    /// </summary>
    private CaptureLocation location = CaptureLocation.Unknown;
    /// <summary>
    /// Snapshot replaced whole by SetState and read through Volatile by the Status property.
    /// </summary>
    private RecorderStatus status = new(false, false, "idle", 0);
    private bool armed, disposed;
    /// <summary>
    /// Volatile because Stop and StopAndWaitAsync set it on the caller's thread, outside the queue,
    /// so the calibration waits inside an already running StartAsync can see it and give up.
    /// </summary>
    private volatile bool stopRequested;
    /// <summary>
    /// pendingJobs mirrors the job count for other threads; monitorQueued is 1 while a monitor poll
    /// sits in the queue or runs, so slow polls never pile up.
    /// </summary>
    private int pendingJobs, monitorQueued;
    /// <summary>
    /// These timing values are copied from the config used at the last start and published with
    /// Volatile.Write, so other threads can read them without going through the queue.
    /// </summary>
    private int respawnDelayMs;
    private int completionBufferMs = 5000;
    private double telescopeCameraTolerancePixels = 2.0;
    private bool removeTelescopeSegments = true;
    /// <summary>
    /// Combines the last state snapshot with the live job count and processing view, since SetState
    /// writes zero for the job count.
    /// </summary>
    public RecorderStatus Status => Volatile.Read(in status) with
    {
        PendingJobs = Volatile.Read(in pendingJobs),
        Processing = Volatile.Read(in processing)
    };
    /// <summary>
    /// Falls back to 1.0 second and to no position join while nothing is being captured.
    /// </summary>
    public double PostRollSeconds => current?.Config.PostRollSeconds ?? 1.0;
    public bool UsesRespawnPositionJoin => current?.Config.UseRespawnPositionJoin ?? false;
    public int RespawnDelayMs => Volatile.Read(in respawnDelayMs);
    public int CompletionBufferMs => Volatile.Read(in completionBufferMs);
    public double TelescopeCameraTolerancePixels => Volatile.Read(in telescopeCameraTolerancePixels);
    public bool RemovesTelescopeSegments => Volatile.Read(in removeTelescopeSegments);

    public event Action<Notice>? Notification;
    /// <summary>
    /// Starts the command loop and the one-second monitor at once, so the service is live as soon
    /// as it is built. The default job launcher throws only when a job is actually launched without
    /// a configured tools directory.
    /// </summary>
    public RecorderService(Func<RecorderConfig> getConfig, Func<IObsClient>? createObs = null,
        Action<string, RecorderConfig>? launchProcessing = null, ICaptureCalibrationDisplay? calibrationDisplay = null) {
        this.getConfig = getConfig;
        this.createObs = createObs ?? (() => new ObsClient());
        this.calibrationDisplay = calibrationDisplay;
        this.launchProcessing = launchProcessing ?? ((path, config) => BackgroundProcessing.Launch(
            path,
            config.BackgroundToolsDirectory ?? throw new InvalidOperationException("Background tools directory is not configured.")));
        commandTask = Task.Run(CommandLoopAsync);
        monitorTask = Task.Run(MonitorAsync);
    }

    /// <summary>
    /// While a capture is running the toggle refuses to end it. Otherwise it flips the armed state;
    /// arming starts a capture at once when the location allows it, entering the given map as a
    /// mid-map start at the given time.
    /// </summary>
    public void Toggle(MapInfo? map = null, double? timestamp = null) => Post(async () => {
        if (current is not null) { Notify("recording_protected"); return; }
        if (armed) {
            armed = false;
            if (current is not null) await CloseAsync(current);
            SetState(false, "idle");
            Notify("stopped");
            return;
        }
        stopRequested = false;
        armed = true;
        // A supplied map also updates the location, so a toggle from inside a gameplay map can
        // start immediately even before SetLocation has reported it.
        if (map is not null) location = map.IsLobby ? CaptureLocation.Lobby : CaptureLocation.GameplayMap;
        if (CanCapture(getConfig())) await StartAsync(map, timestamp ?? RecordClock.Now, true);
        else { SetState(false, "waiting"); Notify("armed"); }
    });

    private bool CanCapture(RecorderConfig config) =>
        location == CaptureLocation.GameplayMap || config.RecordMenusAndLobbies;

    /// <summary>
    /// Leaving a place that may be captured closes the capture. An unfinished map is marked exited
    /// and added to closedMaps so its later events are ignored. Entering an allowed place while
    /// armed starts a new capture without a map.
    /// </summary>
    public void SetLocation(CaptureLocation next) => Post(async () => {
        location = next;
        RecorderConfig config = getConfig();
        if (current is not null && !CanCapture(config)) {
            MapRecording? unfinished = current.Ledger.Current;
            if (unfinished is not null && !unfinished.Completed && !unfinished.Exited) {
                closedMaps.Add(unfinished.Key);
                unfinished.Exited = true;
            }
            await CloseAsync(current);
        }
        // stopRequested blocks a restart after Stop or FinishUnmappedRecording until the next
        // arming toggle clears it.
        if (armed && !stopRequested && current is null && CanCapture(config))
            await StartAsync(null, RecordClock.Now, true);
        else if (current is null) SetState(false, armed ? "waiting" : "idle");
    });

    /// <summary>
    /// Without a capture, the event goes straight to HandleGameAsync, where a map start or respawn
    /// can begin one. During a capture, the room-checkpoint gate may hold events back, and only
    /// what it releases is handled, in its order.
    /// </summary>
    public void Submit(GameEvent evt) => Post(async () => {
        Context? ctx = current;
        if (ctx is null) {
            await HandleGameAsync(evt);
            return;
        }
        IReadOnlyList<GameEvent> visible = ctx.RoomCheckpoints.Push(evt);
        // Copies the gate's suppression record into the manifest so the next Save stores it.
        ctx.Run.SuppressedRoomCheckpoints = ctx.RoomCheckpoints.Suppressed;
        foreach (GameEvent item in visible) await HandleGameAsync(item);
    });
    /// <summary>
    /// Only for a capture that has no map in its ledger. It disarms and sets stopRequested before
    /// closing, so no later event or location change starts a new capture until the player arms
    /// again.
    /// </summary>
    public void FinishUnmappedRecording() => Post(async () => {
        if (current is null || current.Ledger.Current is not null) {
            Notify("finish_unavailable", error: true);
            return;
        }
        armed = false;
        stopRequested = true;
        await CloseAsync(current);
        Notify("stopped");
    });
    /// <summary>
    /// Refused while capturing so raw footage in use is not touched. The detail shows files and
    /// megabytes, e.g. 3,145,728 bytes print as 3.0 MB, plus the retained run count when some runs
    /// were kept.
    /// </summary>
    public void CleanMaterials() => Post(async () => {
        if (current is not null) { Notify("cleanup_busy", error: true); return; }
        try {
            RecorderConfig config = getConfig();
            CleanupResult cleanup = await MaterialCleanup.ClearAsync(config);
            Notify(cleanup.RetainedRuns > 0 ? "cleanup_partial" : "cleanup_done",
                detail: $"{cleanup.Files} / {cleanup.Bytes / 1_048_576.0:F1} MB" +
                        (cleanup.RetainedRuns > 0 ? $" / {cleanup.RetainedRuns}" : ""));
        } catch (CleanupBlockedException exception) {
            // The notice key is cleanup_ followed by the reason carried by the exception.
            Notify("cleanup_" + exception.Reason, error: true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
            InvalidDataException or JsonException) { Notify("cleanup_unsafe", detail: exception.Message, error: true); }
    });
    /// <summary>
    /// The flag is set before queuing so a StartAsync already running in the queue can abandon
    /// calibration; the close itself runs in order with the other commands.
    /// </summary>
    public void Stop() {
        stopRequested = true; Post(async () => {
        armed = false; if (current is not null) await CloseAsync(current); SetState(false, "idle"); });
    }
    /// <summary>
    /// Like Stop, but returns a task that completes when the close has run, or faults with its
    /// error; after disposal it completes at once.
    /// </summary>
    public Task StopAndWaitAsync() {
        if (disposed) return Task.CompletedTask;
        stopRequested = true;
        // Continuations run asynchronously, so a waiting caller never resumes inline on the
        // command loop and holds up the queue.
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(async () => {
            try {
                armed = false;
                if (current is not null) await CloseAsync(current);
                SetState(false, "idle");
                completion.TrySetResult();
            } catch (Exception exception) { completion.TrySetException(exception); throw; }
        });
        return completion.Task;
    }
    /// <summary>
    /// A running capture is reported healthy without probing. Otherwise it checks the export tools,
    /// connects a throwaway OBS client and verifies the required requests, disposing the client in
    /// every case; failures surface through the command loop's error notice.
    /// </summary>
    public void Diagnose() => Post(async () => {
        if (current is not null) { Notify("healthy"); return; }
        RecorderConfig config = getConfig();
        await new MediaExporter(config).CheckToolsAsync(shutdown.Token);
        IObsClient obs = createObs();
        try {
            await obs.ConnectAsync(config, shutdown.Token);
            await CheckVersionAsync(obs);
            Notify("healthy");
        } finally { await obs.DisposeAsync(); }
    });

    /// <summary>
    /// Work posted after disposal is dropped silently.
    /// </summary>
    private void Post(Func<Task> action) { if (!disposed) commands.Writer.TryWrite(action); }
    private void Notify(string key, double seconds = 0, string detail = "", bool error = false) =>
        Notification?.Invoke(new Notice(key, seconds, detail, error));
    /// <summary>
    /// The snapshot always carries the current armed flag, so callers change armed before calling
    /// this.
    /// </summary>
    private void SetState(bool recording, string state) => Volatile.Write(
        ref status,
        new RecorderStatus(armed, recording, state, 0));

    /// <summary>
    /// Brings up a capture in a fixed order: validate the config, connect and check OBS, refuse if
    /// OBS is already recording, create the run folder and manifest, optionally start picture
    /// calibration, redirect and start OBS, then measure the clock offset. current is assigned only
    /// after all of this succeeds, so events arriving meanwhile wait in the queue. On failure it
    /// stops what it started, restores the OBS folder and rethrows.
    /// </summary>
    private async Task StartAsync(MapInfo? map, double timestamp, bool announce) {
        SetState(false, "connecting");
        if (announce) Notify("connecting");
        RecorderConfig config = getConfig();
        config.Validate();
        // Published before connecting, so the public timing properties reflect this config even if
        // the start fails.
        Volatile.Write(ref respawnDelayMs, config.RespawnDelayMs);
        Volatile.Write(ref completionBufferMs, config.CompletionBufferMs);
        Volatile.Write(ref telescopeCameraTolerancePixels, config.TelescopeCameraTolerancePixels);
        Volatile.Write(ref removeTelescopeSegments, config.RemoveTelescopeSegments);
        IObsClient obs = createObs();
        Context? ctx = null;
        try {
            // The external tool check runs only on announced starts; silent restarts between maps
            // skip it.
            if (announce) await new MediaExporter(config).CheckToolsAsync(shutdown.Token);
            await obs.ConnectAsync(config, shutdown.Token);
            await CheckVersionAsync(obs);
            JsonElement status = await obs.RequestAsync("GetRecordStatus", cancellationToken: shutdown.Token);
            // A recording already running in OBS is not this capture's; it is never stopped or
            // redirected here.
            if (status.GetProperty("outputActive").GetBoolean()) throw new InvalidOperationException("OBS is already recording. Finish that recording first.");
            if (config.TimingMode == "Automatic" && calibrationDisplay is null)
                throw new InvalidOperationException("Automatic timing requires the in-game calibration display. Select Manual timing for captures without the game adapter.");
            RunManifest run = new() { OutputDirectory = Path.GetFullPath(config.OutputDirectory), CaptureOffsetMs = config.EffectiveCaptureOffsetMs, IncludeJudgmentFrames = true };
            // Automatic timing leaves clock-tail calibration to the picture calibration. Manual
            // timing with SyncObsClock waits for a tail measurement at close; otherwise tail
            // calibration is off.
            run.ClockTailStatus = config.TimingMode == "Automatic" ? "picture_pending"
                : config.SyncObsClock ? "pending" : "disabled";
            run.Directory = IntervalSources.RunDirectory(run.OutputDirectory, run.Id);
            string raw = Path.Combine(run.Directory, "raw"); Directory.CreateDirectory(raw);
            MediaExporter.EnsureOwned(run.Directory, Path.Combine(raw, "probe"));
            ctx = new Context(config, run, obs);
            JsonElement original = await obs.RequestAsync("GetRecordDirectory", cancellationToken: shutdown.Token);
            run.OriginalObsDirectory = original.GetProperty("recordDirectory").GetString();
            // The original OBS folder is saved to the manifest before OBS is redirected, so every
            // later path can put it back.
            Save(ctx);
            if (config.TimingMode == "Automatic") {
                SetState(false, "calibrating");
                Notify("calibrating");
                // Waits up to 100 polls of 50 ms, about 5 seconds, for the overlay to report two
                // frames, giving up early when Stop was requested.
                calibrationDisplay!.Begin();
                for (int attempt = 0; calibrationDisplay.Snapshot().Count < 2; attempt++) {
                    if (attempt >= 100 || stopRequested)
                        throw new IOException("Calibration overlay could not render. Return to a normal map or overworld and try again.");
                    await Task.Delay(50, shutdown.Token);
                }
            }
            // OBS is redirected only now, after every check that can fail without touching OBS
            // state.
            await obs.RequestAsync("SetRecordDirectory", new { recordDirectory = raw }, shutdown.Token);
            await obs.RequestAsync("StartRecord", cancellationToken: shutdown.Token);
            // From here on, the failure path must stop OBS, since this capture started it.
            ctx.OwnsRecording = true;
            // Polls up to 51 times, 100 ms apart, until OBS reports an active output with a
            // positive duration. The offset maps game time to media time: sent at 100.00 s,
            // received at 100.02 s, with a duration of 1500 ms, gives 1.5 − 100.01 = −98.51 s, so
            // game time plus offset is the position in the video.
            for (int attempt = 0; ; attempt++) {
                double sent = RecordClock.Now;
                JsonElement state = await obs.RequestAsync("GetRecordStatus", cancellationToken: shutdown.Token);
                double received = RecordClock.Now;
                if (state.GetProperty("outputActive").GetBoolean() && state.GetProperty("outputDuration").GetDouble() > 0) {
                    ctx.TimeOffset = state.GetProperty("outputDuration").GetDouble() / 1000 - (sent + received) / 2;
                    // Each sample records the round-trip midpoint, the media time and the
                    // round-trip duration.
                    ctx.Run.ClockSamples.Add(new((sent + received) / 2, state.GetProperty("outputDuration").GetDouble() / 1000, received - sent));
                    break;
                }
                if (attempt >= 50) throw new IOException("OBS failed to start recording.");
                await Task.Delay(100, shutdown.Token);
            }
            if (config.SyncObsClock) {
                // Four more samples are taken back to back, and the offset is re-estimated from
                // all of them, with the first estimate kept as the fallback.
                for (int sample = 0; sample < 4; sample++) {
                    double sent = RecordClock.Now;
                    JsonElement state = await obs.RequestAsync("GetRecordStatus", cancellationToken: shutdown.Token);
                    double received = RecordClock.Now;
                    ctx.Run.ClockSamples.Add(new((sent + received) / 2, state.GetProperty("outputDuration").GetDouble() / 1000, received - sent));
                }
                ctx.TimeOffset = ObsClock.EstimateOrDefault(ctx.Run.ClockSamples, ctx.TimeOffset);
            }
            if (config.TimingMode == "Automatic") {
                // Two seconds of recording give the overlay time to be filmed; the collected
                // observations must then number at least 12.
                await Task.Delay(2000, shutdown.Token);
                if (stopRequested) throw new OperationCanceledException("Calibration cancelled.");
                // HeaderEnd marks where the calibration header of the video ends; HandleGameAsync
                // clips events that fall before it.
                ctx.Run.PictureCalibration = new() {
                    RecordingOffset = ctx.TimeOffset, Observations = [.. calibrationDisplay!.Snapshot()],
                    HeaderEnd = RecordClock.Now + ctx.TimeOffset
                };
                if (ctx.Run.PictureCalibration.Observations.Count < 12)
                    throw new IOException("Calibration overlay produced too few frames.");
                // After hiding the marker, it waits up to about 5 seconds for a clean game frame
                // and moves HeaderEnd to that frame's time in media seconds.
                calibrationDisplay.HideMarker();
                for (int attempt = 0; calibrationDisplay.CleanFrameTime is null; attempt++) {
                    if (attempt >= 100 || stopRequested)
                        throw new IOException("Calibration could not observe a clean game frame.");
                    await Task.Delay(50, shutdown.Token);
                }
                ctx.Run.PictureCalibration.HeaderEnd = calibrationDisplay.CleanFrameTime.Value + ctx.TimeOffset;
            }
            // Counts as a fresh clock sample, so the monitor's first resync comes about 10 seconds
            // later.
            ctx.LastClockSample = RecordClock.Now;
            run.RawFiles = IntervalSources.FindRawFiles(run); Save(ctx);
            current = ctx;
            // Disconnects are routed through the queue so the fault is handled in order;
            // FaultAsync ignores it once this context is closed or replaced.
            void Fault(Exception ex) => Post(() => FaultAsync(ctx, ex.Message));
            obs.Disconnected += Fault;
            SetState(true, "recording");
            calibrationDisplay?.End();
            // A map supplied at arming is entered as a partial mid-map start, never earlier than
            // now.
            if (map is not null) {
                await HandleGameAsync(new GameEvent(GameEventKind.MapStart,
                    map with { Partial = true, RecordingStartedMidMap = true },
                    Math.Max(timestamp, RecordClock.Now)));
                Notify("partial");
            }
            if (announce) Notify("started");
        } catch (Exception exception) {
            calibrationDisplay?.End();
            armed = false;
            if (ctx is not null) {
                ctx.Run.HadError = true;
                if (ctx.OwnsRecording) {
                    try {
                        await obs.RequestAsync("StopRecord");
                        await WaitStoppedAsync(obs);
                        ctx.Run.RecordingStopped = true;
                    } catch { }
                }
                ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
                try { await obs.RequestAsync("SetRecordDirectory", new { recordDirectory = ctx.Run.OriginalObsDirectory }); }
                catch { }
                Save(ctx);
            }
            await obs.DisposeAsync();
            current = null;
            SetState(false, "error");
            // Rethrows with the original stack so the command loop reports the real cause.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
    }

    /// <summary>
    /// Filters an event, converts its time to media seconds, applies it to the ledger under the
    /// context's Gate and saves the manifest. It then sends notices and, for map-ending events,
    /// closes the capture and may queue processing or restart. It is reentrant: CloseAsync calls it
    /// for flushed checkpoints, and it may call StartAsync and CloseAsync itself.
    /// </summary>
    private async Task HandleGameAsync(GameEvent evt) {
        if (closedMaps.Contains(evt.Map.Key) || evt.Map.IsLobby && !getConfig().RecordMenusAndLobbies) return;
        Context? ctx = current;
        if (ctx is null && armed && !stopRequested && evt.Kind is GameEventKind.MapStart or GameEventKind.Respawn) {
            // If the hook omitted or reordered the preceding loading event,
            // a spawn page is still authoritative: it cannot fire before
            // the save or chapter data are loaded.
            location = evt.Map.IsLobby ? CaptureLocation.Lobby : CaptureLocation.GameplayMap;
            // Started without a map; the event itself then supplies the map start.
            await StartAsync(null, RecordClock.Now, true);
            ctx = current;
            // Events stamped before the capture existed are moved to now.
            evt = evt with { Timestamp = Math.Max(evt.Timestamp, RecordClock.Now) };
        }
        if (ctx is null) {
            // Only map starts tell the player nothing is being captured; other events are dropped
            // quietly.
            if (evt.Kind == GameEventKind.MapStart) Notify("not_recording");
            return;
        }
        // With telescope removal off, telescope pauses and resumes are not tracked at all.
        if (!ctx.Config.RemoveTelescopeSegments && (evt.Kind == GameEventKind.TelescopePause || evt.Kind == GameEventKind.TelescopeResume)) return;
        // A respawn with no open map means the map began before capture, so it opens a partial map
        // instead.
        if (ctx.Ledger.Current is null && evt.Kind == GameEventKind.Respawn)
            evt = evt with { Kind = GameEventKind.MapStart, Map = evt.Map with { Partial = true, RecordingStartedMidMap = true } };
        // Worked example: game time 200.00 s, offset −98.51 s and a 50 ms capture offset give
        // 101.54 s in the video.
        double timestamp = evt.Timestamp + ctx.TimeOffset + ctx.Config.EffectiveCaptureOffsetMs / 1000.0;
        if (evt.LastAliveTime is double lastAlive)
            evt = evt with { LastAliveTime = Math.Max(0, lastAlive + ctx.TimeOffset + ctx.Config.EffectiveCaptureOffsetMs / 1000.0) };
        // Events inside the calibration header are dropped unless they open a map. Such a map is
        // moved to the header's end and marked partial, because its start is not on video.
        if (ctx.Run.PictureCalibration is { } picture && timestamp < picture.HeaderEnd) {
            if (evt.Kind is not (GameEventKind.MapStart or GameEventKind.Respawn)) return;
            timestamp = picture.HeaderEnd;
            evt = evt with { Map = evt.Map with { Partial = true, RecordingStartedMidMap = true } };
        }
        double ledgerTime = Math.Max(0, timestamp);
        // Map starts also go into the room-checkpoint gate; what it returns here is not handled.
        if (evt.Kind == GameEventKind.MapStart) ctx.RoomCheckpoints.Push(evt);
        // Once a map is completed or exited, only a new map start is accepted.
        if (evt.Kind is not GameEventKind.MapStart &&
            ctx.Ledger.Current is { Completed: true } or { Exited: true }) return;
        // A repeated start for the map already open is ignored.
        if (evt.Kind == GameEventKind.MapStart && ctx.Ledger.Current?.Key == evt.Map.Key && !ctx.Ledger.Current.Exited) return;
        // A start that maps to before the recording began cannot be shown in full, so it is marked
        // partial; the ledger still receives time 0 through ledgerTime.
        if (evt.Kind == GameEventKind.MapStart && timestamp < 0)
            evt = evt with { Map = evt.Map with { Partial = true, RecordingStartedMidMap = true } };
        // Position samples only update the ledger, save only when the ledger returns a request,
        // and produce no notices.
        if (evt.Kind == GameEventKind.PositionSample) {
            lock (ctx.Gate) if (ctx.Ledger.Apply(evt, ledgerTime) is not null) Save(ctx);
            return;
        }
        SavedClip? positionJoin = null;
        ClipRequest? request;
        MapRecording? recording;
        bool updatedManualCheckpoint;
        // State read before Apply is compared with state after it. This detects a new manual
        // checkpoint revision, a position join that just resolved, and a map that became partial
        // on a respawn.
        lock (ctx.Gate) {
            bool resuming = ctx.Ledger.Current?.Partial == true;
            int priorClipRevision = ctx.Ledger.Current?.Attempts.LastOrDefault()?.Clip?.Revision ?? 0;
            SavedClip? priorClip = ctx.Ledger.Current?.Attempts.LastOrDefault()?.Clip;
            bool joinWasPending = priorClip?.PositionJoin?.Pending ?? false;
            request = ctx.Ledger.Apply(evt, ledgerTime);
            recording = ctx.Ledger.Current;
            // If the ledger's current map is not this event's map, nothing is saved or notified.
            if (recording?.Key != evt.Map.Key) return;
            updatedManualCheckpoint = evt.Kind == GameEventKind.ManualCheckpoint &&
                (recording.Attempts.LastOrDefault()?.Clip?.Revision ?? 0) > priorClipRevision;
            if (evt.Kind == GameEventKind.Respawn && joinWasPending &&
                priorClip?.PositionJoin?.Pending == false)
                positionJoin = priorClip;
            if (!resuming && recording.Partial && evt.Kind == GameEventKind.Respawn)
                Notify("respawn_changed", error: true);
            // An advance that produced no clip request returns without saving.
            if (evt.Kind == GameEventKind.Advance && request is null) return;
            Save(ctx);
        }
        // Resume import runs outside the lock because it awaits I/O. A missing or failed import
        // leaves the map partial while capturing goes on.
        if (evt.Kind == GameEventKind.MapStart && evt.Map.Resuming) {
            MapRecording resume = recording!;
            try {
                if (await ImportAsync(ctx.Run, resume, evt.Map, shutdown.Token, ctx.Config,
                    PositionJoinResolver.RespawnTarget(evt.Map, evt.Position))) {
                    // The notice carries the total length of the imported prefix clips.
                    Notify(evt.Map.DebugResumeFrom is null ? "resumed" : "debug_resumed",
                        resume.PrefixClips.Sum(c => c.RequestedEnd - c.Start));
                } else {
                    resume.Partial = true;
                    Notify("resume_missing", error: true);
                }
            } catch (Exception exception) {
                resume.Partial = true;
                ctx.Run.HadError = true;
                Notify("resume_failed", detail: exception.Message, error: true);
            }
            lock (ctx.Gate) Save(ctx);
        }
        // The join notice reports the clip length; any outcome other than matched is flagged as an
        // error.
        if (positionJoin is not null) Notify(positionJoin.PositionJoin!.Outcome == "matched" ? "join_matched" : "join_fallback",
            positionJoin.RequestedEnd - positionJoin.Start, error: positionJoin.PositionJoin.Outcome != "matched");
        // A saved notice follows a new clip request (except for a pending completion), an updated
        // manual checkpoint, or any checkpoint or collectible, and reports the latest clip's
        // length.
        if (request is not null && evt.Kind != GameEventKind.CompletionPending || updatedManualCheckpoint ||
            evt.Kind is GameEventKind.Checkpoint or GameEventKind.Collectible) {
            SavedClip? saved = request?.Clip ?? recording!.Attempts.LastOrDefault()?.Clip;
            if (saved is not null)
                Notify(evt.Kind == GameEventKind.ManualCheckpoint ? "manual_saved" : "saved", saved.RequestedEnd - saved.Start);
        }
        // Map-ending events close the whole capture. A dialog ends it without publishing; the
        // other kinds publish the run and map to ContinuationStore.
        switch (evt.Kind) {
            case GameEventKind.Dialog or GameEventKind.Complete or GameEventKind.FinishRecording
                or GameEventKind.ChapterCanceled or GameEventKind.DebugSuspend:
                closedMaps.Add(evt.Map.Key);
                if (recording!.Completed) Notify("ended");
                await CloseAsync(ctx);
                if (evt.Kind is GameEventKind.Complete or GameEventKind.FinishRecording
                    or GameEventKind.ChapterCanceled or GameEventKind.DebugSuspend) ContinuationStore.Publish(ctx.Run, recording);
                if (evt.Kind == GameEventKind.DebugSuspend)
                    Notify("debug_suspended", recording.SuccessfulClips.Sum(c => c.RequestedEnd - c.Start));
                if (recording.Completed) {
                    // Only a completed map with at least one clip of positive length is sent to
                    // processing.
                    if (recording.SuccessfulClips.Any(c => c.RequestedEnd > c.Start)) QueueComplete(ctx, recording);
                    else Notify("no_footage", error: true);
                }
                // With menus and lobbies recorded, an armed service restarts capture silently
                // after the map ends.
                if (armed && !stopRequested && getConfig().RecordMenusAndLobbies)
                    await StartAsync(null, RecordClock.Now, false);
                break;
        }
    }

    /// <summary>
    /// Re-attaches to jobs found on disk. Completed jobs are skipped, and failed ones are skipped
    /// unless retryFailed is set. A job is launched only when it is untracked and its status shows
    /// nothing running; tracking starts now, so the job gets the 15-second grace before being
    /// declared dead.
    /// </summary>
    public void ResumeProcessing(bool retryFailed = false) => Post(() => {
        RecorderConfig config = getConfig();
        foreach (string path in BackgroundProcessing.FindJobs(config.OutputDirectory)) {
            ProcessingStatus? existing = BackgroundProcessing.ReadStatus(path);
            if (existing?.State == "completed" || existing?.State == "failed" && !retryFailed) continue;
            if (!processingJobs.ContainsKey(path)) {
                if (!BackgroundProcessing.IsRunning(existing)) launchProcessing(path, config);
                processingJobs[path] = RecordClock.Now;
            }
        }
        PollProcessing();
        return Task.CompletedTask;
    });

    /// <summary>
    /// Runs on its own task and touches no state directly: each tick posts one poll into the queue,
    /// unless the previous poll has not finished, so polls run in order with the other commands.
    /// </summary>
    private async Task MonitorAsync() {
        using PeriodicTimer timer = new(TimeSpan.FromSeconds(1));
        try {
            while (await timer.WaitForNextTickAsync(shutdown.Token)) {
                if (Interlocked.Exchange(ref monitorQueued, 1) != 0) continue;
                double pollQueuedAt = RecordClock.Now;
                Post(async () => {
                    try {
                        PollProcessing();
                        Context? ctx = current;
                        if (ctx is null) return;
                        try {
                            // Held checkpoints are expired as of when the poll was queued, not
                            // when it runs.
                            foreach (GameEvent visible in ctx.RoomCheckpoints.Expire(pollQueuedAt))
                                await HandleGameAsync(visible);
                            double sent = RecordClock.Now;
                            JsonElement status = await ctx.Obs.RequestAsync("GetRecordStatus", cancellationToken: shutdown.Token);
                            double received = RecordClock.Now;
                            // An inactive or paused OBS output is treated as an external stop: the
                            // run is marked faulty, the service disarms and the capture is closed.
                            // A close that fails has already stopped ctx, so the catch below lets
                            // its error go on to the command loop, which reports it.
                            if (!status.GetProperty("outputActive").GetBoolean() ||
                                status.GetProperty("outputPaused").GetBoolean()) {
                                ctx.Run.HadError = true;
                                Notify("external_stop", error: true);
                                armed = false; await CloseAsync(ctx); return;
                            }
                            // Resyncs at most every 10 seconds and keeps at most 120 samples,
                            // dropping the oldest first; the offset is re-estimated from the last
                            // 8.
                            if (ctx.Config.SyncObsClock && received - ctx.LastClockSample >= 10) {
                                ctx.Run.ClockSamples.Add(new((sent + received) / 2,
                                    status.GetProperty("outputDuration").GetDouble() / 1000, received - sent));
                                if (ctx.Run.ClockSamples.Count > 120) ctx.Run.ClockSamples.RemoveAt(0);
                                // GameEvent times are on the game's wall clock,
                                // but OBS seeks on its possibly-drifted media
                                // clock.  Once the picture calibration has
                                // calibrated the video, the two clocks must not
                                // be allowed to fight: otherwise valid
                                // continuations are skipped as overlaps and
                                // fallbacks are trimmed by the same drift.
                                // It therefore owns the timeline for the rest
                                // of a capture.
                                if (ctx.Run.PictureCalibration is null)
                                    ctx.TimeOffset = ObsClock.Adjust(ctx.TimeOffset,
                                        ObsClock.EstimateOrDefault(
                                            ctx.Run.ClockSamples.TakeLast(8), ctx.TimeOffset));
                                // Updated even when picture calibration owns the offset, so
                                // sampling keeps its 10-second pace.
                                ctx.LastClockSample = received;
                            }
                            // The manifest is rewritten only when the list of raw files has
                            // changed.
                            List<string> raw = IntervalSources.FindRawFiles(ctx.Run);
                            lock (ctx.Gate) if (!raw.SequenceEqual(ctx.Run.RawFiles)) {
                                ctx.Run.RawFiles = raw;
                                Save(ctx);
                            }
                        } catch (Exception exception) when (!ctx.Stopped) { await FaultAsync(ctx, exception.Message); }
                    } finally { Interlocked.Exchange(ref monitorQueued, 0); }
                });
            }
        } catch (OperationCanceledException) { }
    }
    /// <summary>
    /// Ends a capture whose connection or monitoring failed, saving the error flag and raw file
    /// list first. It does nothing for a context that is no longer current or is already stopped,
    /// so late or repeated disconnect reports have no effect.
    /// </summary>
    private async Task FaultAsync(Context ctx, string detail) {
        if (current != ctx || ctx.Stopped) return;
        lock (ctx.Gate) { ctx.Run.HadError = true; ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run); Save(ctx); }
        current = null; armed = false;
        ctx.Stopped = true; await ctx.Obs.DisposeAsync(); SetState(false, "error");
        Notify("connection_lost", detail: detail, error: true);
    }

    /// <summary>
    /// Ends a capture in order: flush held checkpoints, close ledger exclusions and pending clips
    /// at the current media time, wait out the capture delay, stop OBS if this capture started it,
    /// then run picture and tail calibration. Errors are saved to the manifest and rethrown only
    /// after the finally block has restored the OBS folder, marked the context stopped and disposed
    /// the client.
    /// </summary>
    private async Task CloseAsync(Context ctx) {
        Exception? deferred = null;
        SetState(false, "stopping");
        try {
            // Held checkpoints go through HandleGameAsync before the ledger is closed, so they
            // still count.
            if (ctx.RoomCheckpoints.Flush().ToArray() is { Length: > 0 } pendingCheckpoints)
                foreach (GameEvent pending in pendingCheckpoints)
                    await HandleGameAsync(pending);
            lock (ctx.Gate) {
                double end = Math.Max(0, RecordClock.Now + ctx.TimeOffset + ctx.Config.EffectiveCaptureOffsetMs / 1000.0);
                ctx.Ledger.CloseAllExclusions(end);
                ctx.Ledger.FlushPending(end);
            }
            // Without picture calibration, the wait equals the capture offset when it is positive;
            // a zero or negative offset means no wait.
            int captureDelayMs = ctx.Run.PictureCalibration is null
                ? Math.Max(0, ctx.Config.EffectiveCaptureOffsetMs)
                // The clean game frame is already a bounded cross-process
                // sample; waiting after it cannot reveal an earlier frame. The
                // remainder instead covers OBS's actual segment-cut boundary
                // and its encoder/output lookahead, which the picture calibration and OBS's
                // wall-clock-derived media seek leave ahead of this stop marker.
                : 2000;
            if (captureDelayMs > 0) await Task.Delay(captureDelayMs);

            JsonElement status = await ctx.Obs.RequestAsync("GetRecordStatus");
            double? obsStopObservedAt = null;
            double obsStopDurationSeconds = 0;
            // OBS is stopped only when this capture started it and it is still running; an output
            // that already stopped is left as it is.
            if (ctx.OwnsRecording && status.GetProperty("outputActive").GetBoolean()) {
                double stopSent = RecordClock.Now;
                JsonElement stopResult = await ctx.Obs.RequestAsync("StopRecord");
                double stopReceived = RecordClock.Now;
                obsStopDurationSeconds = stopReceived - stopSent;
                await WaitStoppedAsync(ctx.Obs);
                // The client's stop timestamp is used only if it falls within 0.1 s after the
                // request was sent: for a request sent at 500.00 s, 500.04 s is kept but 500.20 s
                // is discarded.
                if (ctx.Obs is IObsStopClock { StoppingObservedAt: { } observed }
                    && observed >= stopSent && observed - stopSent <= 0.1)
                    obsStopObservedAt = observed;
                if (stopResult.TryGetProperty("outputPath", out JsonElement path) && path.GetString() is { Length: > 0 } output)
                    MediaExporter.EnsureOwned(Path.Combine(ctx.Run.Directory!, "raw"), output);
            }
            lock (ctx.Gate) {
                ctx.Run.RecordingStopped = true;
                ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
                Save(ctx);
            }
            // A picture calibration error marks the run but does not stop the rest of the close.
            if (ctx.Run.PictureCalibration is not null) {
                Notify("calibration_check");
                try {
                    await PictureClockCalibration.ApplyAsync(ctx.Run, ctx.Config, shutdown.Token);
                    Notify("calibrated",
                        detail: $"{ctx.Run.PictureCalibration.CorrectionSeconds * 1000:F1} ms; uncertainty {ctx.Run.PictureCalibration.UncertaintySeconds * 1000:F1} ms");
                } catch (InvalidDataException exception) {
                    ctx.Run.HadError = true;
                    Notify("error", detail: exception.Message, error: true);
                }
                Save(ctx);
            }
            // Tail calibration needs a pending status, a trusted stop time, at least 1000 ms of
            // output, an unpaused output and no error so far.
            if (ctx.Run.ClockTailStatus == "pending" && obsStopObservedAt is { } stopObservedAt &&
                status.GetProperty("outputDuration").GetDouble() >= 1000 &&
                !status.GetProperty("outputPaused").GetBoolean() &&
                !ctx.Run.HadError) {
                double decodedMedia = 0;
                MediaInfo? lastMedia = null;
                try {
                    // The last file's decode duration replaces its video duration in the sum:
                    // files of 60 s and 30 s, with a last decode duration of 30.2 s, give 60 +
                    // 30.2 = 90.2 s.
                    foreach (string raw in IntervalSources.RawPaths(ctx.Run)) {
                        lastMedia = await ctx.Media.ProbeClosedAsync(ctx.Run, raw, shutdown.Token);
                        decodedMedia += lastMedia.VideoDuration;
                    }
                    if (lastMedia?.DecodeDuration is double decodeDuration)
                        ClockTailCalibration.Apply(ctx.Run,
                            decodedMedia - lastMedia.VideoDuration + decodeDuration,
                            stopObservedAt, ctx.TimeOffset, obsStopDurationSeconds);
                    else
                        ctx.Run.ClockTailStatus = "no_decode_clock";
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception) {
                    // Cancellation still propagates; any other probe failure only marks the tail
                    // as unavailable.
                    ctx.Run.ClockTailStatus = "tail_unavailable";
                }
                Save(ctx);
            }
            // A tail still pending records why it was not measured, checked in this order: output
            // already inactive, no trusted stop time, an earlier error, and otherwise
            // short_output, which also covers a paused output.
            if (ctx.Run.ClockTailStatus == "pending") {
                ctx.Run.ClockTailStatus = !status.GetProperty("outputActive").GetBoolean() ? "external_stop"
                    : obsStopObservedAt is null ? "no_stop_event"
                : ctx.Run.HadError ? "abnormal_stop" : "short_output";
                Save(ctx);
            }
            // Raw files are deleted only after a run with no error and no maps in its manifest.
            if (ctx.Config.CleanRawAfterExport && !ctx.Run.HadError && ctx.Run.Maps.Count == 0)
                foreach (string raw in IntervalSources.RawPaths(ctx.Run)) File.Delete(raw);
        } catch (Exception exception) {
            // Disarms so that no new capture starts after a failed close.
            armed = false;
            lock (ctx.Gate) {
                ctx.Run.HadError = true;
                ctx.Run.RawFiles = IntervalSources.FindRawFiles(ctx.Run);
                Save(ctx);
            }
            deferred = exception;
        }
        finally {
            // Always tries to put OBS back in its original folder; a failure here becomes the
            // error rethrown below.
            try { await ctx.Obs.RequestAsync("SetRecordDirectory", new { recordDirectory = ctx.Run.OriginalObsDirectory }); }
            catch (Exception exception) { deferred = exception; }
            ctx.Stopped = true;
            // current is cleared only if it still points to this context, since by now it may
            // already be null or a newer capture.
            if (ReferenceEquals(current, ctx)) current = null;
            await ctx.Obs.DisposeAsync();
            // An armed service reports waiting, and a disarmed one reports idle.
            SetState(false, armed ? "waiting" : "idle");
        }
        if (deferred is not null) ExceptionDispatchInfo.Capture(deferred).Throw();
    }
    /// <summary>
    /// Reads each tracked job's status, falling back to the last readable one. Completed and failed
    /// jobs send a notice and stop being tracked. A job without a final state, tracked for more
    /// than 15 s and not running, is reported as failed. The view then lists only jobs still
    /// tracked.
    /// </summary>
    private void PollProcessing() {
        foreach (KeyValuePair<string, double> pair in processingJobs.ToArray()) {
            ProcessingStatus? status = BackgroundProcessing.ReadStatus(pair.Key);
            if (status is null) status = lastProcessingStatus.GetValueOrDefault(pair.Key);
            else lastProcessingStatus[pair.Key] = status;
            if (status?.State == "completed") {
                Notify(status.UserFinished ? "completed_user" : status.Partial ? "completed_partial" : "completed",
                    status.FinalSeconds, status.FinalPath ?? "");
                if (status.CleanupWarning.Length > 0) Notify("cleanup_deferred", detail: status.CleanupWarning);
                processingJobs.Remove(pair.Key);
            }
            else if (status?.State == "failed") {
                Notify("export_failed", detail: status.Error, error: true);
                processingJobs.Remove(pair.Key);
            }
            else if (RecordClock.Now - pair.Value > 15 && !BackgroundProcessing.IsRunning(status)) {
                Notify("export_failed", detail: "Background processor exited. Use Retry video processing in mod settings. Raw videos retained.", error: true);
                processingJobs.Remove(pair.Key);
            }
        }
        foreach (string gone in lastProcessingStatus.Keys.Where(p => !processingJobs.ContainsKey(p)).ToArray())
            lastProcessingStatus.Remove(gone);
        Volatile.Write(ref processing, ProcessingViews.Create(
            lastProcessingStatus.Values, processingJobs.Count, DateTimeOffset.UtcNow));
        Volatile.Write(ref pendingJobs, processingJobs.Count);
    }
    /// <summary>
    /// Tracks the job before launching it and polls at once, so the pending count includes it
    /// immediately.
    /// </summary>
    private void QueueComplete(Context ctx, MapRecording map) {
        Notify("merging");
        string jobPath = BackgroundProcessing.Prepare(ctx.Run, map, ctx.Config);
        processingJobs[jobPath] = RecordClock.Now;
        launchProcessing(jobPath, ctx.Config);
        PollProcessing();
    }
    /// <summary>
    /// Fails the start or diagnosis unless OBS lists all five record requests this service sends.
    /// </summary>
    private async Task CheckVersionAsync(IObsClient obs) {
        JsonElement version = await obs.RequestAsync("GetVersion", cancellationToken: shutdown.Token);
        HashSet<string> requests = version.GetProperty("availableRequests").EnumerateArray().Select(v => v.GetString()!).ToHashSet();
        foreach (string request in new[] { "GetRecordStatus", "GetRecordDirectory", "SetRecordDirectory", "StartRecord", "StopRecord" })
            if (!requests.Contains(request)) throw new InvalidOperationException("OBS WebSocket 5 is missing " + request + ". Update OBS Studio.");
    }
    /// <summary>
    /// Polls up to 100 times, 100 ms apart (about 10 seconds), before giving up with the raw files
    /// kept.
    /// </summary>
    private static async Task WaitStoppedAsync(IObsClient obs) {
        for (int attempt = 0; attempt < 100; attempt++) {
            JsonElement status = await obs.RequestAsync("GetRecordStatus");
            if (!status.GetProperty("outputActive").GetBoolean()) return;
            await Task.Delay(100);
        }
        throw new IOException("OBS did not finish stopping. Raw files retained.");
    }
    /// <summary>
    /// Every save rewrites the whole manifest as session.json in the run directory.
    /// </summary>
    private static void Save(Context ctx) => JsonFiles.Save(Path.Combine(ctx.Run.Directory!, "session.json"), ctx.Run);
    /// <summary>
    /// A failing command is reported and the loop continues; if no capture is left, the loop also
    /// disarms and shows the error state.
    /// </summary>
    private async Task CommandLoopAsync() { await foreach (Func<Task> action in commands.Reader.ReadAllAsync()) {
        try { await action(); }
        catch (Exception exception) {
            if (current is null) { armed = false; SetState(false, "error"); }
            Notify("error", detail: exception.Message, error: true);
        }
    } }
    /// <summary>
    /// Order matters: stop and wait first, then block new posts and drain the queue while the
    /// shutdown token is still live, and only then cancel the token to end the monitor; a failed
    /// stop still shuts down before its error is rethrown.
    /// </summary>
    public async ValueTask DisposeAsync() { if (disposed) return; try { await StopAndWaitAsync(); } finally { disposed = true; commands.Writer.TryComplete(); await commandTask; shutdown.Cancel(); await monitorTask; shutdown.Dispose(); } }
    /// <summary>
    /// Per-capture state, built from one config snapshot and ended by CloseAsync or FaultAsync.
    /// </summary>
    private sealed class Context(RecorderConfig config, RunManifest run, IObsClient obs) {
        /// <summary>
        /// Held while the ledger or manifest is changed and saved, so each save records a
        /// consistent state.
        /// </summary>
        public readonly object Gate = new();
        public readonly RecorderConfig Config = config;
        public readonly RunManifest Run = run;
        public readonly IObsClient Obs = obs;
        /// <summary>
        /// The death guard is given in milliseconds and passed in seconds, e.g. 250 ms as 0.25.
        /// </summary>
        public readonly SegmentLedger Ledger = new(run, config.PostRollSeconds, config.DeathGuardMs / 1000.0,
            config.UseRespawnPositionJoin, config.SuspendAsDeath);
        public readonly RoomCheckpointGate RoomCheckpoints = new(config.IgnoreQuickRoomReturns);
        public readonly MediaExporter Media = new(config);
        /// <summary>
        /// Seconds added to game time to get media time; set at start, and adjusted by the monitor
        /// only while no picture calibration exists.
        /// </summary>
        public double TimeOffset;
        /// <summary>
        /// Set once StartRecord was sent, so a capture stops only the recording it started itself.
        /// </summary>
        public bool OwnsRecording;
        /// <summary>
        /// Set when the capture is closed or faulted, so later fault reports are ignored.
        /// </summary>
        public bool Stopped;
        /// <summary>
        /// RecordClock time of the last clock sample, which spaces resyncs at least 10 seconds
        /// apart.
        /// </summary>
        public double LastClockSample;
    }
}
