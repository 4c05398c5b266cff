/*
 * Filters a stream of game events so that a brief trip into another room and straight back does
 * not record checkpoints. When the room changes within one map, the entering event and the events
 * after it are held back for up to 1.5 seconds. A return to the previous room inside that time
 * emits the held events with their checkpoints turned into room changes. For the next 2 seconds, a
 * checkpoint back in that room at its earlier respawn point is turned into a room change too. A
 * map change, a room-change event and lifecycle events such as death or suspend release held
 * events first.
 */
using System.Collections.Generic;

namespace CelesteAutoRecord.Core;

public sealed class RoomCheckpointGate
{
    bool enabled;
    readonly List<GameEvent> pending = new();
    string? key, room, origin;
    MapInfo? lastMap;
    /// <summary>
    /// These describe the 2-second window after a bounce back: the room returned to, the respawn
    /// point it had when left, and the deadline.
    /// </summary>
    string? originPoint, restoreRoom, restorePoint;
    /// <summary>
    /// Timestamp of the event that left the origin room, used to age the held events.
    /// </summary>
    double restoreUntil, entered;

    public RoomCheckpointGate(bool enabled = true)
    {
        this.enabled = enabled;
    }

    /// <summary>
    /// Counts checkpoints emitted as room changes rather than as checkpoints.
    /// </summary>
    public int Suppressed { get; private set; }
    public bool HasPending => pending.Count > 0;

    /// <summary>
    /// lastMap is set only after Observe returns, so while Observe runs it still holds the previous
    /// event's map; the origin respawn point captured on room entry depends on this.
    /// </summary>
    public IReadOnlyList<GameEvent> Push(GameEvent evt)
    {
        try { return Observe(evt); }
        finally { lastMap = evt.Map; }
    }

    /// <summary>
    /// A respawn point id takes precedence over the spawn value.
    /// </summary>
    static string? Point(MapInfo map)
    {
        return map.RespawnPointId ?? map.Spawn;
    }

    IReadOnlyList<GameEvent> Observe(GameEvent evt)
    {
        if (!enabled)
            return new[] { evt };

        List<GameEvent> result = new();
        // Held events are released before this event so that output stays in arrival order.
        if (key != evt.Map.Key || evt.Kind == GameEventKind.RoomChange)
        {
            restoreRoom = null;
            result.AddRange(Flush());
            key = evt.Map.Key;
            room = evt.Map.Room;
            result.Add(evt);
            return result;
        }
        switch (evt.Kind)
        {
            case GameEventKind.Death:
            case GameEventKind.Respawn:
            case GameEventKind.Complete:
            case GameEventKind.MapExit:
            case GameEventKind.Collectible:
            case GameEventKind.Suspend:
            case GameEventKind.FinishRecording:
            case GameEventKind.DebugSuspend:
            case GameEventKind.ManualCheckpoint:
            case GameEventKind.CompletionPending:
            case GameEventKind.JudgmentsPause:
            case GameEventKind.JudgmentsResume:
                restoreRoom = null;
                result.AddRange(Flush());
                room = evt.Map.Room ?? room;
                result.Add(evt);
                return result;
            // Example: room A was left at t=10 and re-entered at t=11, so the window lasts until
            // 13; a checkpoint in A at t=12.5 with the same respawn point becomes a room change.
            case GameEventKind.Checkpoint when evt.Map.Room == restoreRoom
                && evt.Timestamp <= restoreUntil
                && Point(evt.Map) == restorePoint:
                restoreRoom = null;
                Suppressed++;
                result.Add(evt with { Kind = GameEventKind.RoomChange });
                return result;
        }

        // Held events older than 1.5 seconds can no longer be part of a bounce, so they are
        // emitted unchanged.
        if (HasPending && evt.Timestamp - entered > 1.5)
            result.AddRange(Flush());

        string? target = evt.Map.Room;
        if (target is not null && room is not null && target != room)
        {
            // Leaving at t=10 and coming back at t=11.2 gives a difference of 1.2, which is within
            // 1.5, so this counts as a bounce.
            if (HasPending && target == origin && evt.Timestamp - entered <= 1.5)
            {
                restoreRoom = target;
                restorePoint = originPoint;
                restoreUntil = evt.Timestamp + 2;
                pending.Add(evt);
                foreach (GameEvent buffered in pending)
                {
                    if (buffered.Kind == GameEventKind.Checkpoint)
                    {
                        Suppressed++;
                        result.Add(buffered with { Kind = GameEventKind.RoomChange });
                    }
                    else
                    {
                        result.Add(buffered);
                    }
                }
                pending.Clear();
                origin = null;
                room = target;
                return result;
            }
            // Any other room entry releases older held events and starts a new hold from here.
            result.AddRange(Flush());
            origin = room;
            originPoint = lastMap is null ? null : Point(lastMap);
            entered = evt.Timestamp;
            restoreRoom = null;
            room = target;
            pending.Add(evt);
            return result;
        }

        // An event in the same room is held whenever earlier events are held, which keeps it in
        // order behind them.
        room = evt.Map.Room ?? room;
        if (HasPending)
        {
            pending.Add(evt);
        }
        else
        {
            result.Add(evt);
        }
        return result;
    }

    /// <summary>
    /// Lets the caller release held events by its own clock when no new event arrives, using the
    /// same 1.5-second limit.
    /// </summary>
    public IReadOnlyList<GameEvent> Expire(double now)
    {
        return HasPending && now - entered > 1.5 ? Flush() : System.Array.Empty<GameEvent>();
    }

    /// <summary>
    /// Clearing origin means a later return to that room is no longer treated as a bounce.
    /// </summary>
    public IReadOnlyList<GameEvent> Flush()
    {
        if (!HasPending)
            return System.Array.Empty<GameEvent>();
        GameEvent[] values = pending.ToArray();
        pending.Clear();
        origin = null;
        return values;
    }
}
