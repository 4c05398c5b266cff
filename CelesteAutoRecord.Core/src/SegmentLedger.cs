/*
 * Turns game events, already in media seconds, into the clips of a run. Each map start or respawn
 * opens an attempt; a checkpoint, collectible, manual checkpoint or completion saves the attempt's
 * footage so far as its clip, and a death throws away what followed the last save. Without
 * position joins a save first holds a pending end one post-roll later, which an Advance confirms
 * and a death cuts short. With position joins the clip instead waits for the death and the next
 * respawn, and ends where the dead attempt passed closest to the respawn point.
 */
namespace CelesteAutoRecord.Core;

public sealed class SegmentLedger
{
    private readonly RunManifest run;
    private readonly double postRoll, deathGuard;
    private readonly bool positionJoin, suspendAsDeath;
    private readonly Dictionary<string, double> openExclusions = new();

    public SegmentLedger(RunManifest run, double postRollSeconds, double deathGuardSeconds, bool useRespawnPositionJoin, bool suspendAsDeath)
    {
        this.run = run;
        postRoll = postRollSeconds;
        deathGuard = deathGuardSeconds;
        positionJoin = useRespawnPositionJoin;
        this.suspendAsDeath = suspendAsDeath;
    }

    /// <summary>The map opened last, or null before the first map start.</summary>
    public MapRecording? Current { get; private set; }

    /// <summary>
    /// Applies one event at media time <paramref name="time"/> and returns the clip it saved or
    /// extended, or null when no clip changed.
    /// </summary>
    public ClipRequest? Apply(GameEvent evt, double time)
    {
        if (evt.Kind == GameEventKind.MapStart) { Open(evt.Map, time); return null; }
        var map = Current;
        if (map is null || map.Key != evt.Map.Key) return null;
        var attempt = map.Attempts.LastOrDefault();
        switch (evt.Kind)
        {
            case GameEventKind.Respawn:
                return Respawn(map, attempt, evt, time);
            case GameEventKind.Death:
                return Die(map, attempt, evt.LastAliveTime ?? time);
            case GameEventKind.PositionSample:
                if (attempt?.Clip?.PositionJoin is { Pending: true, SearchEnd: null } join && evt.Position is not null)
                    join.Samples.Add(new PositionSample(time, evt.Position));
                return null;
            case GameEventKind.Checkpoint:
            case GameEventKind.ManualCheckpoint:
            case GameEventKind.Collectible:
                if (evt.Kind == GameEventKind.Collectible && evt.CollectibleId is not null) map.Collected.Add(evt.CollectibleId);
                if (attempt is not { Alive: true }) return null;
                if (evt.Kind != GameEventKind.Collectible)
                {
                    attempt.LastCheckpoint = evt.Map.Spawn;
                    attempt.CheckpointIdentity = evt.Map.RespawnPointId;
                    map.ResumeSpawn = evt.Map.Spawn;
                }
                map.Room = evt.Map.Room ?? map.Room;
                return Save(map, attempt, time, false);
            case GameEventKind.CompletionPending:
                return attempt is { Alive: true } ? Save(map, attempt, time, true) : null;
            case GameEventKind.Advance:
                if (attempt is not { Alive: true, PendingEnd: { } pending, Clip: { } clip } || pending > time + .001) return null;
                attempt.ConfirmedEnd = pending;
                attempt.PendingEnd = null;
                return Extend(map, clip, pending);
            case GameEventKind.Complete:
            case GameEventKind.FinishRecording:
                var final = attempt is { Alive: true } ? Save(map, attempt, time, true) : null;
                map.Completed = true;
                map.UserFinished |= evt.Kind == GameEventKind.FinishRecording;
                return final;
            case GameEventKind.Suspend:
            case GameEventKind.DebugSuspend:
                map.Suspended = true;
                map.DebugSuspended |= evt.Kind == GameEventKind.DebugSuspend;
                map.ResumeSpawn = evt.Map.Spawn;
                return End(map, attempt, time, suspendAsDeath ? null : "suspended");
            case GameEventKind.MapExit:
                map.Exited = true;
                return End(map, attempt, time, "exited");
            case GameEventKind.RoomChange:
                map.Room = evt.Map.Room ?? map.Room;
                return null;
            case GameEventKind.TelescopePause: Exclude("telescope", time); return null;
            case GameEventKind.TelescopeResume: Include("telescope", time); return null;
            case GameEventKind.JudgmentsPause: Exclude("judgment", time); return null;
            case GameEventKind.JudgmentsResume: Include("judgment", time); return null;
        }
        return null;
    }

    /// <summary>Ends every open excluded interval at <paramref name="end"/>.</summary>
    public void CloseAllExclusions(double end)
    {
        foreach (var reason in openExclusions.Keys.ToArray()) Include(reason, end);
    }

    /// <summary>
    /// Settles the open attempt when the capture closes at <paramref name="end"/>: a pending end
    /// is kept up to the close, and a join still waiting for a death is sealed. A join that saw its
    /// death on a suspended map stays pending for the map's continuation.
    /// </summary>
    public void FlushPending(double end)
    {
        if (Current?.Attempts.LastOrDefault() is not { } attempt) return;
        if (attempt.PendingEnd is { } pending && attempt.Clip is { } clip)
        {
            attempt.ConfirmedEnd = Math.Min(pending, end);
            Extend(Current, clip, attempt.ConfirmedEnd.Value);
        }
        attempt.PendingEnd = null;
        if (attempt.Clip?.PositionJoin is { Pending: true } join && !(Current.Suspended && join.SearchEnd is not null))
            PositionJoinResolver.Seal(attempt.Clip, "capture_closed");
        if (attempt.Clip is { } last && last.RequestedEnd > end) { last.RequestedEnd = Math.Max(last.Start, end); last.Revision++; last.Sources.Clear(); }
    }

    private void Open(MapInfo info, double time)
    {
        Current = new MapRecording
        {
            Key = info.Key, Sid = info.Sid, Name = info.Name, SaveSlot = info.SaveSlot, RouteId = info.RouteId,
            ResumeSpawn = info.Spawn, Room = info.Room, Partial = info.Partial, UsesRespawnPositionJoin = positionJoin,
        };
        run.Maps.Add(Current);
        Begin(Current, info, time);
    }

    private static void Begin(MapRecording map, MapInfo info, double time) =>
        map.Attempts.Add(new Attempt { Start = time, Spawn = info.Spawn, LastCheckpoint = info.Spawn, CheckpointIdentity = info.RespawnPointId });

    private ClipRequest? Respawn(MapRecording map, Attempt? attempt, GameEvent evt, double time)
    {
        ClipRequest? request = null;
        if (attempt is { Alive: true }) request = Die(map, attempt, time);
        if (attempt?.Clip is { PositionJoin.Pending: true } clip)
        {
            var revision = clip.Revision;
            if (clip.PositionJoin.SearchEnd is null) PositionJoinResolver.Seal(clip, "no_death");
            else PositionJoinResolver.Resolve(clip, PositionJoinResolver.RespawnTarget(evt.Map, evt.Position));
            if (clip.Revision != revision) request = new ClipRequest(map, clip, clip.Start, clip.RequestedEnd, clip.Revision);
        }
        // Respawning anywhere but the last saved checkpoint leaves footage out of the map.
        if (attempt is not null && evt.Map.Spawn != attempt.LastCheckpoint) map.Partial = true;
        Begin(map, evt.Map, time);
        return request;
    }

    /// <summary>
    /// Ends an attempt at its death: a pending post-roll is kept up to the death guard, and a
    /// position join learns where its search ends.
    /// </summary>
    private ClipRequest? Die(MapRecording map, Attempt? attempt, double death)
    {
        if (attempt is not { Alive: true }) return null;
        attempt.Alive = false;
        var limit = Math.Max(attempt.Start, death - deathGuard);
        ClipRequest? request = null;
        if (attempt.Clip is { } clip)
        {
            if (clip.PositionJoin is { Pending: true } join)
            {
                join.DeathTime = death;
                join.SearchEnd = Math.Max(join.JudgmentTime, limit);
            }
            if (attempt.PendingEnd is { } pending)
            {
                clip.DeathLimit = limit;
                request = Extend(map, clip, Math.Min(pending, limit));
            }
        }
        attempt.PendingEnd = null;
        return request;
    }

    /// <summary>
    /// Ends the attempt without a respawn to follow. A join is sealed with <paramref name="outcome"/>,
    /// or, when that is null, treated as a death so a continuation can still resolve it.
    /// </summary>
    private ClipRequest? End(MapRecording map, Attempt? attempt, double time, string? outcome)
    {
        if (attempt is not { Alive: true }) return null;
        var request = Die(map, attempt, time);
        if (outcome is not null && attempt.Clip?.PositionJoin is { Pending: true }) PositionJoinResolver.Seal(attempt.Clip, outcome);
        return request;
    }

    private ClipRequest Save(MapRecording map, Attempt attempt, double time, bool final)
    {
        var clip = attempt.Clip ??= new SavedClip { Start = attempt.Start, RequestedEnd = attempt.Start, SourceRunId = run.Id, MapSessionId = map.Id };
        if (clip.PositionJoin is { Pending: true }) PositionJoinResolver.Seal(clip, "advanced");
        attempt.PendingEnd = null;
        clip.IncludeEndFrame = final;
        if (final) clip.PositionJoin = null;
        else if (positionJoin) clip.PositionJoin = new PositionJoin { JudgmentTime = time, Pending = true };
        else attempt.PendingEnd = time + postRoll;
        return Extend(map, clip, time, true);
    }

    private static ClipRequest Extend(MapRecording map, SavedClip clip, double end, bool always = false)
    {
        if (end > clip.RequestedEnd || always)
        {
            clip.RequestedEnd = Math.Max(clip.RequestedEnd, end);
            clip.Revision++;
            clip.Sources.Clear();
        }
        return new ClipRequest(map, clip, clip.Start, clip.RequestedEnd, clip.Revision);
    }

    private void Exclude(string reason, double time) => openExclusions.TryAdd(reason, time);

    private void Include(string reason, double time)
    {
        if (openExclusions.Remove(reason, out var start) && time > start) run.ExcludedIntervals.Add(new ExcludedInterval(start, time, reason));
    }
}
