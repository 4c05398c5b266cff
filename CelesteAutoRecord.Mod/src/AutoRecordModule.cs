/*
 * Turns Celeste level, player and scene events into timed GameEvent submissions for a
 * RecorderService: map start, per-frame samples, checkpoints, room changes, collectibles, deaths,
 * respawns, completion and exits. Per-map state in the fields (initialized, died, completed, room,
 * spawnPoint, mapKey, route id) is rebuilt by ResetSession whenever EnsureSession sees a different
 * Session object. AfterUpdate drives the per-frame work and sets eventFrameTime, so events raised
 * during that update share one timestamp. Tick polls the key and controller chords. A completion
 * is held open as pendingCompletion until the picture renders, its buffer elapses, or a scene
 * change closes it early. Notices go into a queue that the HUD drains through TryTakeNotice.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Monocle;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using CelesteAutoRecord.Core;
using Celeste;
using Celeste.Mod;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace CelesteAutoRecord.Mod;

/// <summary>
/// The constructor publishes the single live instance through Instance, which is how the HUD and
/// other callers reach this module.
/// </summary>
public sealed class AutoRecordModule : EverestModule
{
    public static AutoRecordModule? Instance { get; private set; }
    public override Type SettingsType => typeof(AutoRecordSettings);
    public override Type SessionType => typeof(AutoRecordSession);
    public new AutoRecordSettings Settings => (AutoRecordSettings)_Settings;
    public RecorderService Recorder { get; private set; } = null!;
    private string ConfigPath => Path.Combine(Everest.PathSettings, "AutoRecord", "config.json");
    /// <summary>
    /// True only while the stored settings enable HideAllWhileRecording and the recorder reports
    /// recording; the null-conditional covers calls made before Load assigns Recorder.
    /// </summary>
    internal bool HideRecordingInfo => _Settings is AutoRecordSettings { HideAllWhileRecording: true } && (Recorder?.Status.Recording ?? false);

    /// <summary>
    /// A ConcurrentQueue lets OnNotice enqueue from whatever thread raises Recorder.Notification
    /// while the HUD dequeues through TryTakeNotice.
    /// </summary>
    private readonly ConcurrentQueue<Notice> notices = new();
    /// <summary>
    /// Each combination has its own chord instance, so the press state tracked for one combination
    /// never affects another.
    /// </summary>
    private readonly RecordingChord recordingChord = new();
    private readonly RecordingChord finishChord = new();
    private readonly RecordingChord manualChord = new();
    private readonly RecordingChord cleanupChord = new();
    private readonly FinishConfirmation finishConfirmation = new();
    internal readonly CaptureCalibrationDisplay Calibration = new();
    private string toolsDirectory = "";
    /// <summary>
    /// Built as SID:Mode:new GUID in ResetSession, so two visits to the same map get distinct keys;
    /// finish confirmation is also keyed on it.
    /// </summary>
    private string mapKey = "";
    /// <summary>
    /// -2 matches neither a real FileSlot nor the -1 used when there is no SaveData, so
    /// EnsureSession's continuation test fails until Info records a slot.
    /// </summary>
    private int mapSaveSlot = -2;
    /// <summary>
    /// Mirrors the last result of UpdateSpeedrunGuard; while set, finish, exit and editor-suspend
    /// events use the live clock instead of lastGameplayTime.
    /// </summary>
    private bool judgmentGuardActive;
    private bool isLobby;
    private bool? lastExtraCapture;
    private CaptureLocation? lastLocation;
    private Session? session;
    /// <summary>
    /// The first route identifier Info sees for the current map; it is written back into the mod
    /// session while the guard is active or a suspended run continues.
    /// </summary>
    private string? mapRouteId;
    private Vector2? spawnPoint;
    private string? room;
    private bool initialized;
    private bool died;
    private bool completed;
    private readonly CompletionPictureObserver completionPicture = new();
    private PendingCompletion? pendingCompletion;
    private bool telescopeActive;
    private readonly TelescopeUsage telescopeUsage = new();
    private readonly CollectibleTracker collectibles = new();
    private readonly VisibleStartGate visibleStart = new();
    private bool resuming;
    /// <summary>
    /// Snapshot taken on entering the map editor while armed; RestoreDebugContinuation revives it
    /// only for the same SID, mode and save slot.
    /// </summary>
    private MapInfo? pendingDebugMap;
    private string? debugResumeFrom;
    /// <summary>
    /// Clock time at which an Advance event is due; 0 means none is scheduled.
    /// </summary>
    private double nextAdvance;
    /// <summary>
    /// Last frame time at which the level was unpaused and gameplay was visible; deaths, finishes
    /// and exits fall back to it so paused time is not counted.
    /// </summary>
    private double lastGameplayTime;
    /// <summary>
    /// Non-null only inside AfterUpdate, so events from other hooks fall back to the live clock.
    /// </summary>
    private double? eventFrameTime;
    /// <summary>
    /// Cached MapInfo reused by Sample events until the room or respawn point changes.
    /// </summary>
    private MapInfo? sampleMap;
    /// <summary>
    /// The three visible* fields are captured on the first visible frame, so the MapStarted or
    /// Respawn event describes where gameplay became visible, not where the start was confirmed.
    /// </summary>
    private MapInfo? visibleMap;
    private PlayerPosition? visiblePosition;
    private Vector2? visibleSpawn;
    /// <summary>
    /// Holds the running configuration launcher so a second press does not start another one.
    /// </summary>
    private Task? configurationTask;

    public AutoRecordModule() => Instance = this;

    /// <summary>
    /// Tools are prepared before the recorder is created. The factory reads toolsDirectory each
    /// time it runs, so a later re-preparation in OpenConfiguration is picked up. Each call reloads
    /// the config file and then overlays the three runtime settings. ResumeProcessing is called
    /// only after the Notification subscription, so its notices reach the queue.
    /// </summary>
    public override void Load()
    {
        toolsDirectory = PrepareTools();
        Recorder = new RecorderService(() =>
        {
            var config = RecorderConfig.Load(ConfigPath, toolsDirectory);
            // Runtime settings override the stored configuration.
            config.RecordMenusAndLobbies = Settings.RecordMenusAndLobbies;
            config.UseRespawnPositionJoin = Settings.UseRespawnPositionJoin;
            config.IgnoreQuickRoomReturns = Settings.IgnoreQuickRoomReturns;
            return config;
        }, calibrationDisplay: Calibration);
        Recorder.Notification += OnNotice;
        Recorder.ResumeProcessing(false);
        Everest.Events.Level.OnEnter += Enter;
        Everest.Events.Level.OnLoadLevel += LoadLevel;
        Everest.Events.Level.OnAfterUpdate += AfterUpdate;
        Everest.Events.Level.OnComplete += Complete;
        Everest.Events.Level.OnExit += Exit;
        Everest.Events.Player.OnSpawn += Spawn;
        Everest.Events.Player.OnDie += Die;
        Everest.Events.Celeste.OnSceneTransition += SceneTransition;
        Everest.Events.Celeste.OnExiting += Exiting;
    }

    /// <summary>
    /// Covers a scene that is already active when the module initializes; LoadLevel and
    /// SceneTransition attach the HUD to later scenes.
    /// </summary>
    public override void Initialize()
    {
        if (Engine.Scene is not null) AttachHud(Engine.Scene);
    }

    /// <summary>
    /// The pending completion is flushed before the handlers are removed, so its Complete event is
    /// still submitted. HUD entities and overlay renderers are copied with ToArray before removal,
    /// so the collections being enumerated are not modified.
    /// </summary>
    public override void Unload()
    {
        Calibration.End();
        Calibration.Update(null);
        FinishCompletionEarly();
        completionPicture.Reset();
        Everest.Events.Level.OnEnter -= Enter;
        Everest.Events.Level.OnLoadLevel -= LoadLevel;
        Everest.Events.Level.OnAfterUpdate -= AfterUpdate;
        Everest.Events.Level.OnComplete -= Complete;
        Everest.Events.Level.OnExit -= Exit;
        Everest.Events.Player.OnSpawn -= Spawn;
        Everest.Events.Player.OnDie -= Die;
        Everest.Events.Celeste.OnSceneTransition -= SceneTransition;
        Everest.Events.Celeste.OnExiting -= Exiting;
        Recorder.Notification -= OnNotice;
        foreach (var hud in Engine.Scene?.Entities.OfType<RecorderHud>().ToArray() ?? [])
            hud.RemoveSelf();
        foreach (var renderer in Engine.Scene?.RendererList.Renderers.OfType<RecorderOverlayRenderer>().ToArray() ?? [])
            Engine.Scene.Remove(renderer);
        Recorder.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Flushes any pending completion first, then blocks for up to 15 seconds for the recorder to
    /// stop. A timeout just returns false from Wait, while a faulted stop surfaces as an
    /// AggregateException whose base message is logged.
    /// </summary>
    private void Exiting()
    {
        FinishCompletionEarly();
        try
        {
            Recorder.StopAndWaitAsync().Wait(TimeSpan.FromSeconds(15));
        }
        catch (Exception exception)
        {
            Logger.Log(LogLevel.Warn, "AutoRecord", $"Exit recording stop: {exception.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// While recording info is hidden, the queue is emptied and the incoming notice is dropped, so
    /// nothing stale appears afterwards. Logging below happens either way.
    /// </summary>
    private void OnNotice(Notice notice)
    {
        if (HideRecordingInfo)
        {
            while (notices.TryDequeue(out _)) { }
        }
        else
        {
            notices.Enqueue(notice);
            // Each "started" notice is followed by a manual_hint notice.
            if (notice.Key == "started") notices.Enqueue(new Notice("manual_hint", 0, ""));
        }
        // Only errors and notices carrying detail are logged; errors at Warn, the rest at Info.
        if (notice.Error || notice.Detail.Length > 0) Logger.Log(notice.Error ? LogLevel.Warn : LogLevel.Info, "AutoRecord", $"{notice.Key}: {notice.Detail}");
    }

    internal bool TryTakeNotice(out Notice notice) => notices.TryDequeue(out notice!);

    private string PrepareTools() => PrepareToolsAt(Everest.PathSettings);

    /// <summary>
    /// Otherwise the bundled archive is extracted into a per-version folder under the settings
    /// directory, so different mod versions never share one tools folder.
    /// </summary>
    internal string PrepareToolsAt(string settingsDirectory)
    {
        // An Everest "Directory" install supplies real tools; the zip must not shadow them.
        if (!string.IsNullOrEmpty(Metadata.PathDirectory)) return Path.Combine(Metadata.PathDirectory, "tools");
        var directory = Path.Combine(settingsDirectory, "AutoRecord", "tools", Metadata.Version.ToString());
        Directory.CreateDirectory(directory);
        if (!string.IsNullOrEmpty(Metadata.PathArchive)) BundledTools.Extract(Metadata.PathArchive, directory);
        return directory;
    }

    /// <summary>
    /// Busy and recording states are read while the menu is built, so the Configure button's
    /// enabled state is a snapshot from the moment the menu opened.
    /// </summary>
    public override void CreateModMenuSection(TextMenu menu, bool inGame, EventInstance snapshot)
    {
        base.CreateModMenuSection(menu, inGame, snapshot);
        menu.Add(CreateRecordingModeOption());
        menu.Add(CreateRetentionOption());
        var configure = new TextMenu.Button(RecorderText.Get("AUTORECORD_CONFIGURE"))
        {
            Disabled = Recorder.Status.State is "connecting" or "stopping" or "calibrating" || Recorder.Status.Recording
        };
        menu.Add(configure.Pressed(OpenConfiguration));
        menu.Add(new TextMenu.Button(RecorderText.Get("AUTORECORD_DIAGNOSE")).Pressed(() => Recorder.Diagnose()));
        menu.Add(new TextMenu.Button(RecorderText.Get("AUTORECORD_RETRY_PROCESSING")).Pressed(() => Recorder.ResumeProcessing(true)));
        menu.Add(new TextMenu.Button(RecorderText.Get("AUTORECORD_CLEANUP")).Pressed(() => Recorder.CleanMaterials()));
        menu.Add(new TextMenu.Button(RecorderText.Get("AUTORECORD_TOGGLE_MENU")).Pressed(Toggle));
        menu.Add(new TextMenu.Button(RecorderText.Get("AUTORECORD_OPEN_OUTPUT")).Pressed(() =>
        {
            try
            {
                // The config is loaded fresh here, so the folder opened is the current
                // OutputDirectory; it is created first so the shell always has something to open.
                var config = RecorderConfig.Load(ConfigPath, toolsDirectory);
                Directory.CreateDirectory(config.OutputDirectory);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(config.OutputDirectory) { UseShellExecute = true });
            }
            catch (Exception exception) { OnNotice(new Notice("error", 0, exception.Message, true)); }
        }));
    }

    /// <summary>
    /// Slider index 0 is ModeA and 1 is ModeB; any mode other than ModeB shows as index 0.
    /// </summary>
    internal TextMenu.Slider CreateRecordingModeOption()
    {
        var option = new TextMenu.Slider(RecorderText.Get("AUTORECORD_RECORDING_MODE"),
            value => RecorderText.Get(value == 0 ? "AUTORECORD_MODE_A" : "AUTORECORD_MODE_B"), 0, 1,
            Settings.Mode == RecordingMode.ModeB ? 1 : 0);
        option.Change(value => Settings.Mode = value == 0 ? RecordingMode.ModeA : RecordingMode.ModeB);
        option.Disabled = Recorder.Status.Recording || Recorder.Status.State is "connecting" or "stopping" or "calibrating";
        return option;
    }

    /// <summary>
    /// The toggle means "keep raw", so index 0 (off) corresponds to CleanRawAfterExport being true.
    /// configPath lets a caller point the option at another file. Each change reloads the file,
    /// inverts the value and saves, so other settings in the file are preserved.
    /// </summary>
    internal TextMenu.OnOff CreateRetentionOption(string? configPath = null)
    {
        var path = configPath ?? ConfigPath;
        var option = new TextMenu.OnOff(RecorderText.Get("AUTORECORD_KEEP_RAW"), false);
        try
        {
            option.Index = RecorderConfig.Load(path, toolsDirectory).CleanRawAfterExport ? 0 : 1;
        }
        catch (Exception exception)
        {
            // An unreadable config leaves the option disabled, and the |= below keeps it disabled.
            option.Disabled = true;
            OnNotice(new Notice("error", 0, exception.Message, true));
        }
        option.Change(value =>
        {
            try
            {
                var config = RecorderConfig.Load(path, toolsDirectory);
                config.CleanRawAfterExport = !value;
                JsonFiles.Save(path, config);
            }
            catch (Exception exception)
            {
                // Keep the player's visible choice equal to the file on failure.
                option.Index = value ? 0 : 1;
                OnNotice(new Notice("error", 0, exception.Message, true));
            }
        });
        option.Disabled |= Recorder.Status.Recording
            || Recorder.Status.State is "connecting" or "stopping" or "calibrating";
        return option;
    }

    /// <summary>
    /// The same busy check as the menu is repeated here because the method is also reached from
    /// Toggle. Outside Windows, the player is only told which file to edit.
    /// </summary>
    private void OpenConfiguration()
    {
        if (Recorder.Status.State is "connecting" or "stopping" or "calibrating" || Recorder.Status.Recording) return;
        if (!OperatingSystem.IsWindows()) OnNotice(new Notice("error", 0, $"Edit {ConfigPath}", true));
        else
        {
            try
            {
                if (configurationTask is { IsCompleted: false }) return;
                toolsDirectory = PrepareTools();
                configurationTask = ConfigurationLauncher.OpenAsync(toolsDirectory, ConfigPath, OnNotice);
            }
            catch (Exception exception) { OnNotice(new Notice("error", 0, exception.Message, true)); }
        }
    }

    /// <summary>
    /// Calibration is updated every tick and, while it is active, blocks every chord.
    /// AdvanceCompletion runs here as well as from render callbacks, so a pending completion still
    /// reaches its 120-second cap if no picture is ever reported. The location is refreshed when
    /// RecordMenusAndLobbies has changed since the last SetLocation.
    /// </summary>
    internal void Tick()
    {
        // Keyboard and controller are separate chords; either can arm or finish recording.
        bool ControllerHeld(Celeste.Mod.ButtonBinding binding)
            => binding.Buttons.Count > 0 && MInput.GamePads.Any(pad => binding.Buttons.All(pad.Check));
        Calibration.Update(Engine.Scene);
        if (Calibration.Active) return;
        AdvanceCompletion(RecordClock.Now);
        if (lastExtraCapture != Settings.RecordMenusAndLobbies) RefreshLocation(Engine.Scene);
        if (recordingChord.Pressed(Settings.RecordingCombination.Keys, MInput.Keyboard.Check, ControllerHeld(Settings.RecordingCombination)))
        {
            Settings.RecordingCombination.ConsumePress();
            Toggle();
        }
        if (finishChord.Pressed(Settings.FinishCombination.Keys, MInput.Keyboard.Check, ControllerHeld(Settings.FinishCombination)))
        {
            Settings.FinishCombination.ConsumePress();
            RequestFinish();
        }
        if (manualChord.Pressed(Settings.ManualCheckpointCombination.Keys, MInput.Keyboard.Check, ControllerHeld(Settings.ManualCheckpointCombination)))
        {
            Settings.ManualCheckpointCombination.ConsumePress();
            RequestManualCheckpoint(Engine.Scene as Level);
        }
        if (cleanupChord.Pressed(Settings.CleanupCombination.Keys, MInput.Keyboard.Check, ControllerHeld(Settings.CleanupCombination)))
        {
            Settings.CleanupCombination.ConsumePress();
            Recorder.CleanMaterials();
        }
    }

    /// <summary>
    /// Spawn and collectibles are synced before the manual event, so a waiting checkpoint or room
    /// change is submitted ahead of it. The Advance is then scheduled after the post-roll plus 25
    /// ms unless respawn-position joining is used. Example: now 100, PostRollSeconds 2 gives
    /// nextAdvance 102.025.
    /// </summary>
    private void RequestManualCheckpoint(Level? level)
    {
        var player = level?.Tracker.GetEntity<Player>();
        if (level is null || player is null || !initialized || died || completed || !Recorder.Status.Recording
            || level.FrozenOrPaused || level.Transitioning || telescopeActive
            || !GameplayVisibility.CanStart(level, player) || isLobby && !Settings.RecordMenusAndLobbies)
        {
            OnNotice(new Notice("manual_unavailable", 0, "", true));
            return;
        }
        // While the practice guard is active, a manual checkpoint is refused with the
        // practice_paused notice rather than the unavailable one.
        if (UpdateSpeedrunGuard(level))
        {
            OnNotice(new Notice("practice_paused", 0, ""));
            return;
        }
        InspectSpawn(level);
        InspectCollectibles(level);
        Send(GameEventKind.ManualCheckpoint, level);
        nextAdvance = Recorder.UsesRespawnPositionJoin ? 0 : RecordClock.Now + Recorder.PostRollSeconds + 0.025;
    }

    /// <summary>
    /// There are three paths. With a completion pending, a confirmed press closes it early. When
    /// extra capture is on and no live map is running, a confirmed press finishes the unmapped
    /// recording. Otherwise a confirmed press keyed on mapKey submits FinishRecording. A press that
    /// Press does not accept only shows finish_confirm.
    /// </summary>
    private void RequestFinish()
    {
        if (pendingCompletion is { } pending)
        {
            if (!finishConfirmation.Press(pending.Map.Key, RecordClock.Now)) { OnNotice(new Notice("finish_confirm", 0, "")); return; }
            finishConfirmation.Reset();
            FinishCompletionEarly();
            return;
        }
        if (Settings.RecordMenusAndLobbies && Recorder.Status.Recording && (completed || !initialized || Engine.Scene is not Level))
        {
            if (!finishConfirmation.Press("outside-map-capture", RecordClock.Now))
            {
                OnNotice(new Notice("finish_confirm", 0, ""));
                return;
            }
            finishConfirmation.Reset();
            Recorder.FinishUnmappedRecording();
            return;
        }
        if (Engine.Scene is not Level level || !initialized || completed
            || !Recorder.Status.Recording || isLobby && !Settings.RecordMenusAndLobbies)
        {
            // The confirmation is cleared on refusal so an earlier press cannot combine with a
            // later one.
            finishConfirmation.Reset();
            OnNotice(new Notice("finish_unavailable", 0, "", true));
            return;
        }
        if (!finishConfirmation.Press(mapKey, RecordClock.Now))
        {
            OnNotice(new Notice("finish_confirm", 0, ""));
            return;
        }
        InspectSpawn(level);
        InspectCollectibles(level);
        // Unless the guard is active, the end time is min(now, lastGameplayTime), so time spent
        // paused after the last gameplay frame is left out.
        Recorder.Submit(new GameEvent(GameEventKind.FinishRecording, Info(level),
            judgmentGuardActive ? RecordClock.Now : Math.Min(RecordClock.Now, lastGameplayTime),
            null, Position(level)));
        // Marking the map completed stops every later sample, checkpoint and death for it.
        completed = true;
        nextAdvance = 0;
    }

    /// <summary>
    /// Refuses while recording, busy or holding a completion, so this path never stops a running
    /// recording. When the config file is missing, it tries to import settings through ObsDiscovery
    /// before opening the configurator. A map is passed only when the level has started and the
    /// player is not dead.
    /// </summary>
    private void Toggle()
    {
        if (Recorder.Status.Recording
            || Recorder.Status.State is "connecting" or "stopping" or "calibrating"
            || pendingCompletion is not null)
        {
            OnNotice(new Notice("recording_protected", 0, ""));
            return;
        }
        FinishCompletionEarly();
        finishConfirmation.Reset();
        // Toggling from the armed state drops any route suspended in the editor.
        if (Recorder.Status.Armed) pendingDebugMap = null;
        RefreshLocation(Engine.Scene);
        if (!File.Exists(ConfigPath))
        {
            try
            {
                var config = RecorderConfig.Load(ConfigPath, toolsDirectory);
                if (!ObsDiscovery.TryImport(config))
                {
                    OpenConfiguration();
                    OnNotice(new Notice("setup_needed", 0, ""));
                    return;
                }
                JsonFiles.Save(ConfigPath, config);
                OnNotice(new Notice("configured", 0, ""));
            }
            catch (Exception exception)
            {
                OnNotice(new Notice("error", 0, exception.Message, true));
                return;
            }
        }
        MapInfo? map = null;
        if (Engine.Scene is Level level && !completed)
        {
            EnsureSession(level.Session);
            if (initialized && !died) map = Info(level);
        }
        Recorder.Toggle(map, RecordClock.Now);
    }

    private void Enter(Session next, bool fromSaveData) => ResetSession(next, fromSaveData);

    /// <summary>
    /// resuming is assigned before RestoreDebugContinuation, because that call may force it back to
    /// true. SetLocation is forced, so the recorder hears the location even if it equals the last
    /// one sent.
    /// </summary>
    private void ResetSession(Session next, bool fromSaveData = false)
    {
        FinishCompletionEarly();
        finishConfirmation.Reset();
        session = next;
        isLobby = MapClassifier.Classify(next.MapData) == CaptureLocation.LobbyMap;
        mapKey = next.Area.SID + ":" + next.Area.Mode.ToString() + ":" + Guid.NewGuid().ToString("N");
        mapRouteId = null;
        mapSaveSlot = -2;
        initialized = died = completed = false;
        judgmentGuardActive = false;
        telescopeActive = false;
        telescopeUsage.Reset();
        resuming = fromSaveData;
        debugResumeFrom = null;
        RestoreDebugContinuation(next);
        nextAdvance = 0;
        lastGameplayTime = RecordClock.Now;
        spawnPoint = null;
        room = null;
        sampleMap = null;
        visibleStart.Reset();
        collectibles.Reset(next);
        SetLocation(MapClassifier.Classify(next.MapData), force: true);
    }

    /// <summary>
    /// The same Session reference is a no-op. A new Session object for the same area, mode and save
    /// slot keeps all state while the guard applies, because a practice save load replaces the
    /// session; anything else fully resets.
    /// </summary>
    private void EnsureSession(Session next)
    {
        if (ReferenceEquals(session, next)) return;
        // A suspended run keeps its route when the save and start are unchanged.
        if (initialized && !completed && session is not null && Settings.SkipSavedStateRecording
            && SpeedrunState.HasSave && session.Area.ID == next.Area.ID && session.Area.Mode == next.Area.Mode
            && mapSaveSlot == (SaveData.Instance?.FileSlot ?? -1))
        {
            session = next;
            if (mapRouteId is not null && _Session is AutoRecordSession continued) continued.RouteId = mapRouteId;
            visibleStart.Reset();
            return;
        }
        ResetSession(next);
    }

    /// <summary>
    /// expectedSid uses the same "SID:Mode" form that Info writes into MapInfo.Sid, so the two
    /// compare directly. A mismatch in map or save slot discards the snapshot.
    /// </summary>
    private void RestoreDebugContinuation(Session next)
    {
        var suspended = pendingDebugMap;
        if (suspended is null) return;
        var expectedSid = next.Area.SID + ":" + next.Area.Mode.ToString();
        if (suspended.Sid != expectedSid || suspended.SaveSlot != (SaveData.Instance?.FileSlot ?? -1))
        {
            pendingDebugMap = null;
            return;
        }
        if (_Session is not AutoRecordSession session) _Session = session = new AutoRecordSession();
        session.RouteId = suspended.RouteId;
        session.Sid = suspended.Sid;
        resuming = true;
        debugResumeFrom = suspended.Key;
    }

    /// <summary>
    /// A room change is sent only for a live, recording map whose room differs from the last one
    /// recorded.
    /// </summary>
    private void LoadLevel(Level level, Player.IntroTypes intro, bool fromLoader)
    {
        EnsureSession(level.Session);
        RefreshLocation(level);
        AttachHud(level);
        if (initialized && !died && !completed && Recorder.Status.Recording && level.Session.Level != room)
            Send(GameEventKind.RoomChange, level);
    }

    /// <summary>
    /// The gate is reset only before the start or after a death, so the next visible frames are
    /// timed from scratch.
    /// </summary>
    private void Spawn(Player player)
    {
        // Wait for loading/input handovers. The first visible spawn creates Map
        // and Start; visible death/respawn creates the matching timeline barrier.
        if (player.Scene is not Level level) return;
        EnsureSession(level.Session);
        if (!initialized || died) visibleStart.Reset();
    }

    /// <summary>
    /// A fade lag of RespawnDelayMs applies after a death, a resume or an editor continuation, and
    /// 0 otherwise. The first visible frame also resets the collectible baseline, so items held at
    /// that point are not reported as new. The first confirmed start submits MapStarted; a later
    /// one after a death submits Respawn.
    /// </summary>
    private void StartVisible(Level level, Player player, double frameTime)
    {
        if (isLobby && !Settings.RecordMenusAndLobbies) return;
        bool gameplayVisible = GameplayVisibility.CanStart(level, player);
        int fadeLagMs = died || resuming || debugResumeFrom is not null ? Recorder.RespawnDelayMs : 0;
        if (gameplayVisible && visibleStart.FirstVisibleAt is null)
        {
            visibleMap = Info(level);
            visiblePosition = Position(level);
            visibleSpawn = level.Session.RespawnPoint;
            collectibles.Reset(level.Session);
        }
        if (!visibleStart.Ready(gameplayVisible, frameTime, fadeLagMs)) return;
        var map = visibleMap ?? Info(level);
        double started = visibleStart.StartTime(fadeLagMs);
        if (!initialized)
        {
            initialized = true;
            judgmentGuardActive = false;
            spawnPoint = visibleSpawn;
            room = map.Room;
            Recorder.Submit(new GameEvent(GameEventKind.MapStarted, map, started, null, visiblePosition));
            pendingDebugMap = null;
            debugResumeFrom = null;
            return;
        }
        if (!died) return;
        died = false;
        spawnPoint = visibleSpawn;
        room = map.Room;
        Recorder.Submit(new GameEvent(GameEventKind.Respawn, map, started, null, visiblePosition));
    }
    /// <summary>
    /// Ignored before the start, after completion, or for a repeated death. The extra timestamp is
    /// lastGameplayTime only when the death falls 0 to 0.1 s after it. Example: death 50.05, last
    /// gameplay 50.00 gives a difference of 0.05, so 50.00 is sent; a difference of 0.3 sends null.
    /// </summary>
    private void Die(Player player)
    {
        if (player.Scene is not Level level || died || completed || !initialized) return;
        InspectSpawn(level);
        InspectCollectibles(level);
        died = true;
        finishConfirmation.Reset();
        visibleStart.Reset();
        nextAdvance = 0;
        double death = RecordClock.Now;
        Recorder.Submit(new GameEvent(GameEventKind.Death, Info(level), death, null, Position(level),
            death - lastGameplayTime is >= 0 and <= 0.1 ? lastGameplayTime : null));
        telescopeActive = false;
        telescopeUsage.Reset();
    }

    /// <summary>
    /// The finally block clears eventFrameTime even when the update throws, so later events from
    /// other hooks use the live clock.
    /// </summary>
    private void AfterUpdate(Level level)
    {
        double frameTime = RecordClock.Now;
        Calibration.GameUpdated(frameTime);
        eventFrameTime = frameTime;
        try { AfterGameplayUpdate(level, frameTime); }
        finally { eventFrameTime = null; }
    }

    /// <summary>
    /// The order of steps matters. The guard may swap sessions first. The visible start must be
    /// confirmed before anything is recorded. Telescope and guard frames skip every later step.
    /// Spawn inspection is skipped during room transitions. Samples are sent only for visible
    /// gameplay frames.
    /// </summary>
    private void AfterGameplayUpdate(Level level, double frameTime)
    {
        if (Calibration.Active) return;
        // Starting a practice file in the same session resets its inventory.
        // The guard must not wait for the next room or death to notice it.
        if (initialized && !completed && Settings.SkipSavedStateRecording
            && SpeedrunState.HasSave && !ReferenceEquals(session, level.Session)) EnsureSession(level.Session);
        if (completed) return;
        if (isLobby && !Settings.RecordMenusAndLobbies) return;
        var player = level.Tracker.GetEntity<Player>();
        // A missing or dead player resets the visible gate, so the next start or respawn is timed
        // from when the player is visible again.
        if (player is null || player.Dead) { visibleStart.Reset(); return; }
        if (!initialized || died) StartVisible(level, player, frameTime);
        if (!initialized || died) return;
        if (!Recorder.Status.Recording) return;
        bool speedrunGuard = UpdateSpeedrunGuard(level);
        bool telescopeNow = false;
        if (Recorder.RemovesTelescopeSegments)
            telescopeNow = telescopeUsage.Update(level, player, Recorder.TelescopeCameraTolerancePixels);
        else telescopeUsage.Reset();
        if (telescopeNow != telescopeActive)
        {
            telescopeActive = telescopeNow;
            Send(telescopeNow ? GameEventKind.TelescopeStart : GameEventKind.TelescopeEnd, level);
        }
        if (telescopeActive || speedrunGuard) return;
        if (!level.FrozenOrPaused && GameplayVisibility.CanStart(level, player))
            lastGameplayTime = frameTime;
        if (!level.Transitioning) InspectSpawn(level);
        InspectCollectibles(level);
        // The due Advance waits while the level is frozen or paused.
        if (nextAdvance > 0 && RecordClock.Now >= nextAdvance && !level.FrozenOrPaused)
        {
            Send(GameEventKind.Advance, level);
            nextAdvance = 0;
        }
        if (GameplayVisibility.CanStart(level, player))
        {
            sampleMap ??= Info(level);
            // The cached MapInfo is rebuilt when the room or either respawn coordinate changes,
            // including a change to or from no respawn point.
            if (sampleMap.Room != level.Session.Level || sampleMap.RespawnPosition?.X != level.Session.RespawnPoint?.X
                || sampleMap.RespawnPosition?.Y != level.Session.RespawnPoint?.Y) sampleMap = Info(level);
            Recorder.Submit(new GameEvent(GameEventKind.Sample, sampleMap, frameTime, null, new PlayerPosition(player.Position.X, player.Position.Y, level.Session.Level)));
        }
    }

    private void InspectCollectibles(Level level)
    {
        // Collectibles are checked only for a live map; while the guard is active the baseline is
        // reset instead, so nothing is reported.
        if (!initialized || died || completed) return;
        if (UpdateSpeedrunGuard(level)) return;
        foreach (var identifier in collectibles.TakeNew(level.Session)) MarkCollectible(identifier);
    }

    /// <summary>
    /// Public, so other code can report a collectible directly. Blank identifiers and lobby maps
    /// without extra capture are ignored. Each accepted item schedules an Advance the same way a
    /// checkpoint does.
    /// </summary>
    public void MarkCollectible(string identifier)
    {
        if (Engine.Scene is not Level level || !initialized || died || completed ||
            isLobby && !Settings.RecordMenusAndLobbies || string.IsNullOrWhiteSpace(identifier)) return;
        if (UpdateSpeedrunGuard(level)) return;
        Recorder.Submit(new GameEvent(GameEventKind.Collectible, Info(level),
            eventFrameTime ?? RecordClock.Now,
            identifier, Position(level)));
        nextAdvance = Recorder.UsesRespawnPositionJoin ? 0 : RecordClock.Now + Recorder.PostRollSeconds + 0.025;
    }

    /// <summary>
    /// A new respawn point takes priority over a room change when both happen at once. Room and
    /// spawn are updated before sending, so the same change is not reported twice.
    /// </summary>
    private void InspectSpawn(Level level)
    {
        if (!initialized || died) return;
        if (UpdateSpeedrunGuard(level)) return;
        bool roomChanged = level.Session.Level != room;
        bool respawnPointChanged = level.Session.RespawnPoint != spawnPoint;
        spawnPoint = level.Session.RespawnPoint;
        room = level.Session.Level;
        if (respawnPointChanged) Send(GameEventKind.Checkpoint, level);
        else if (roomChanged) Send(GameEventKind.RoomChange, level);
    }
    /// <summary>
    /// With the guard active or the recorder not armed, Complete is submitted at once. Otherwise
    /// the completion waits as a tail starting now, with a buffer converted from milliseconds (1500
    /// ms gives 1.5 s) and a flag for whether the session has a completion picture.
    /// AdvanceCompletion runs immediately in case the tail is already ready.
    /// </summary>
    private void Complete(Level level)
    {
        if (completed || !initialized) return;
        InspectSpawn(level);
        InspectCollectibles(level);
        nextAdvance = 0;
        finishConfirmation.Reset();
        completed = true;
        double now = RecordClock.Now;
        var map = Info(level);
        if (judgmentGuardActive)
        {
            Recorder.Submit(new GameEvent(GameEventKind.Complete, map, now));
            return;
        }
        // While the recorder cannot arm, keep normal completion behavior.
        if (!Recorder.Status.Armed)
        {
            Recorder.Submit(new GameEvent(GameEventKind.Complete, map, now));
            return;
        }
        pendingCompletion = new PendingCompletion(map, level.Session,
            new CompletionTail(now, Recorder.CompletionBufferMs / 1000.0, CompletionPictureObserver.HasPicture(level.Session)));
        telescopeActive = false;
        telescopeUsage.Reset();
        Recorder.Submit(new GameEvent(GameEventKind.CompletionPending, map, now));
        OnNotice(new Notice("completion_wait", 0, ""));
        AdvanceCompletion(now);
    }

    /// <summary>
    /// The pause and resume events fire only on a change of state, and the first caller to see the
    /// change sends them. While the guard is active, room, spawn and the collectible baseline track
    /// the level, so nothing appears new when it lifts; only room changes are still reported.
    /// </summary>
    private bool UpdateSpeedrunGuard(Level level)
    {
        bool active = Settings.SkipSavedStateRecording && SpeedrunState.HasSave;
        if (active != judgmentGuardActive)
        {
            judgmentGuardActive = active;
            nextAdvance = 0;
            Send(active ? GameEventKind.JudgmentPause : GameEventKind.JudgmentResume, level);
            OnNotice(new Notice(active ? "practice_paused" : "practice_resumed", 0, ""));
        }
        if (active)
        {
            // Keep exact position/room state current while the guard is active.
            bool roomChanged = room != level.Session.Level;
            spawnPoint = level.Session.RespawnPoint;
            room = level.Session.Level;
            collectibles.Reset(level.Session);
            if (roomChanged) Send(GameEventKind.RoomChange, level);
        }
        return active;
    }

    /// <summary>
    /// A tail that is not ready after 120 seconds is finished early with a timeout notice.
    /// </summary>
    internal void AdvanceCompletion(double now)
    {
        if (pendingCompletion is not { } pending) return;
        if (pending.Tail.ReadyAt(now) is { } ready)
        { FinishCompletion(ready); return; }
        if (now - pending.Tail.Started >= 120)
        {
            OnNotice(new Notice("completion_timeout", 0, "", true));
            FinishCompletion(pending.Tail.FinishEarly(now));
        }
    }
    /// <summary>
    /// pendingCompletion is cleared before submitting, so a reentrant call returns at once. The
    /// early path passes refreshLocation false because its callers set the location themselves.
    /// </summary>
    private void FinishCompletion(double end, bool refreshLocation = true)
    {
        if (pendingCompletion is not { } pending) return;
        pendingCompletion = null;
        // The observer belongs to this completion screen. Keeping it past the
        // transition would retain UI and could persist a delayed verdict.
        completionPicture.Reset();
        Recorder.Submit(new GameEvent(GameEventKind.Complete, pending.Map, end));
        if (refreshLocation) SetLocation(CaptureLocation.OutsideMap);
    }

    private void FinishCompletionEarly()
    {
        if (pendingCompletion is { } pending)
            FinishCompletion(pending.Tail.FinishEarly(RecordClock.Now), false);
    }

    /// <summary>
    /// Callbacks for any other completion screen's session are ignored.
    /// </summary>
    internal void CompletionRendered(AreaComplete scene, double now, bool ready)
    {
        if (pendingCompletion is not { } pending || scene.Session != pending.Session) return;
        pending.Tail.PictureRendered(now, ready);
        AdvanceCompletion(now);
    }
    /// <summary>
    /// Exits of a session this module no longer tracks are ignored. Completed exits run Complete
    /// first. An interlude completion has no picture to wait for, so its tail skips it. An
    /// unfinished map then sends Exit or SaveAndQuit stamped with lastGameplayTime.
    /// </summary>
    private void Exit(Level level, LevelExit exit, LevelExit.Mode mode, Session exitSession, HiresSnow snow)
    {
        if (!ReferenceEquals(session, exitSession)) return;
        finishConfirmation.Reset();
        if (initialized && !completed && mode is LevelExit.Mode.Completed or LevelExit.Mode.CompletedInterlude)
            Complete(level);
        if (pendingCompletion is not null && mode == LevelExit.Mode.CompletedInterlude)
        {
            pendingCompletion.Tail.SkipPicture();
            AdvanceCompletion(RecordClock.Now);
        }
        if (initialized && !completed)
        {
            // A practice file has no honest in-game time of its own. A normal
            // exit therefore uses its last mod-owned observation rather than
            // the global clock: quitting to title must not manufacture a full
            // map-size wall-clock gap against the recorded video.
            var eventKind = mode == LevelExit.Mode.SaveAndQuit ? GameEventKind.SaveAndQuit : GameEventKind.Exit;
            Recorder.Submit(new GameEvent(eventKind, Info(level), judgmentGuardActive ? RecordClock.Now : lastGameplayTime));
        }
        nextAdvance = 0;
        session = null;
        initialized = false;
    }

    /// <summary>
    /// Info has side effects. It may restore an editor continuation, creates the mod session if
    /// missing, and starts a new RouteId when the stored SID names another map; an empty SID keeps
    /// the existing route. It also pins the route while the guard is active and records the save
    /// slot. The "started midway" flag is true when the session did not start from the beginning or
    /// a resume is in progress.
    /// </summary>
    private MapInfo Info(Level level)
    {
        // Recover a route suspended in the map editor.
        if (pendingDebugMap is not null) RestoreDebugContinuation(level.Session);
        var areaData = AreaData.Get(level.Session.Area);
        string sid = level.Session.Area.SID + ":" + level.Session.Area.Mode.ToString();
        if (_Session is not AutoRecordSession session) _Session = session = new AutoRecordSession();
        // A route follows one map; another map receives a new identifier.
        if (session.Sid is not "" and var previousSid && previousSid != sid)
            session.RouteId = Guid.NewGuid().ToString("N");
        session.Sid = sid;
        // While the judgement guard is active the running map keeps its route.
        if (judgmentGuardActive && mapRouteId is not null) session.RouteId = mapRouteId;
        mapRouteId ??= session.RouteId;
        mapSaveSlot = SaveData.Instance?.FileSlot ?? -1;
        return new MapInfo(mapKey, sid, Dialog.Clean(areaData.Name) + " " + level.Session.Area.Mode.ToString(),
            SpawnKey(level), !level.Session.StartedFromBeginning || resuming,
            session.RouteId, SaveData.Instance?.FileSlot ?? -1, resuming, false, isLobby,
            debugResumeFrom, RespawnPointKey(level), level.Session.Level,
            level.Session.RespawnPoint is { } spawn ? new PlayerPosition(spawn.X, spawn.Y, level.Session.Level) : null);
    }

    private static string SpawnKey(Level level) => level.Session.Level + ":" + RespawnPointKey(level);

    /// <summary>
    /// The "R" format with the invariant culture makes the text round-trip and independent of
    /// locale. Example: point (128, 64) in room a-00 gives "128,64", and SpawnKey gives
    /// "a-00:128,64"; no point gives "none".
    /// </summary>
    private static string RespawnPointKey(Level level) =>
        level.Session.RespawnPoint is { } spawn
            ? spawn.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," + spawn.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : "none";
    /// <summary>
    /// Each send refreshes sampleMap so later samples describe the same place; only Checkpoint
    /// schedules an Advance here.
    /// </summary>
    private void Send(GameEventKind kind, Level level)
    {
        sampleMap = Info(level);
        Recorder.Submit(new GameEvent(kind, sampleMap, eventFrameTime ?? RecordClock.Now, null, Position(level)));
        if (kind == GameEventKind.Checkpoint)
            nextAdvance = Recorder.UsesRespawnPositionJoin ? 0 : RecordClock.Now + Recorder.PostRollSeconds + 0.025;
    }

    private static PlayerPosition? Position(Level level)
    {
        var player = level.Tracker.GetEntity<Player>();
        return player is null ? null : new PlayerPosition(player.Position.X, player.Position.Y, level.Session.Level);
    }

    /// <summary>
    /// Skips the recorder call when both the location and the extra-capture setting are unchanged,
    /// unless force is set.
    /// </summary>
    private void SetLocation(CaptureLocation value, bool force = false)
    {
        if (!force && lastLocation == value && lastExtraCapture == Settings.RecordMenusAndLobbies) return;
        lastLocation = value;
        lastExtraCapture = Settings.RecordMenusAndLobbies;
        Recorder.SetLocation(value);
    }
    /// <summary>
    /// A pending completion pins the location to GameplayMap. The |= makes the lobby flag stick for
    /// the rest of the session once a lobby is detected. LevelLoader and LevelEnter leave the
    /// location unchanged.
    /// </summary>
    private void RefreshLocation(Scene? scene)
    {
        if (pendingCompletion is not null) { SetLocation(CaptureLocation.GameplayMap); return; }
        if (scene is Level level)
        {
            EnsureSession(level.Session);
            var current = MapClassifier.Classify(level.Session.MapData, level.Entities);
            isLobby |= current == CaptureLocation.LobbyMap;
            SetLocation(completed && !Settings.RecordMenusAndLobbies ? CaptureLocation.OutsideMap
                : isLobby ? CaptureLocation.LobbyMap : current);
        }
        else if (scene is not LevelLoader && scene is not LevelEnter)
            SetLocation(CaptureLocation.OutsideMap);
    }
    /// <summary>
    /// While a completion is pending, the matching AreaComplete gets a picture observer, and a
    /// LevelExit or a return to the same session keeps it waiting; any other scene closes it early.
    /// Entering the map editor submits DebugSuspend, keeps the snapshot only while armed, and
    /// clears the per-map flags so the return starts fresh.
    /// </summary>
    internal void SceneTransition(Scene? previous, Scene? next)
    {
        if (pendingCompletion is { } pending)
        {
            if (next is AreaComplete complete && complete.Session == pending.Session)
                completionPicture.Attach(complete, ready =>
                    CompletionRendered(complete, RecordClock.Now, ready));
            else if (next is not LevelExit && (next is not Level returned || !ReferenceEquals(returned.Session, pending.Session)))
                FinishCompletionEarly();
        }
        if (previous is Level level && next is Celeste.Editor.MapEditor)
        {
            if (initialized && !completed && (!isLobby || Settings.RecordMenusAndLobbies))
            {
                MapInfo snapshot = Info(level);
                pendingDebugMap = Recorder.Status.Armed ? snapshot : null;
                Recorder.Submit(new GameEvent(GameEventKind.DebugSuspend, snapshot,
                    judgmentGuardActive ? RecordClock.Now : lastGameplayTime));
            }
            else if (completed || isLobby && !Settings.RecordMenusAndLobbies) pendingDebugMap = null;
            finishConfirmation.Reset();
            session = null; completed = initialized = died = false;
            debugResumeFrom = null;
            nextAdvance = 0;
            visibleStart.Reset();
        }
        else if (next is not Level and not LevelLoader and not LevelEnter and not Celeste.Editor.MapEditor)
            pendingDebugMap = null;
        AttachHud(next);
        RefreshLocation(next);
    }

    /// <summary>
    /// Entities.ToAdd is checked too, so a HUD added earlier in the same frame is not duplicated.
    /// The overlay renderer is added only on completion and exit screens.
    /// </summary>
    internal void AttachHud(Scene? scene)
    {
        if (scene is not Level and not Overworld and not AreaComplete and not LevelExit) return;
        if (scene.Entities.Concat(scene.Entities.ToAdd).OfType<RecorderHud>().Any()) return;
        scene.Add(new RecorderHud(this));
        if (scene is AreaComplete or LevelExit && !scene.RendererList.Renderers.OfType<RecorderOverlayRenderer>().Any())
            scene.Add(new RecorderOverlayRenderer());
    }

    /// <summary>
    /// Holds the completed map, its Session for matching the completion screen, and the timing tail
    /// that decides when Complete is submitted.
    /// </summary>
    private sealed record PendingCompletion(MapInfo Map, Session Session, CompletionTail Tail);
}
