/*
 * Immutable records carry recording data: a map description, player positions, time-stamped
 * position samples, gameplay events tying a kind and map to a timestamp, and notices.
 */
namespace CelesteAutoRecord.Core;

public sealed record MapInfo(
    string Key,
    string Sid,
    string Name,
    string Spawn,
    bool Partial = false,
    string RouteId = null,
    int SaveSlot = -2,
    bool Resuming = false,
    bool RecordingStartedMidMap = false,
    bool IsLobby = false,
    string DebugResumeFrom = null,
    string RespawnPointId = null,
    string Room = null,
    PlayerPosition RespawnPosition = null);

public sealed record PlayerPosition(double X, double Y, string Room);

public sealed record PositionSample(double Time, PlayerPosition Position);

/// <summary>
/// CollectibleId, Position and LastAliveTime default to null, so consumers must check them before
/// use; a with-expression yields an altered copy.
/// </summary>
public sealed record GameEvent(
    GameEventKind Kind,
    MapInfo Map,
    double Timestamp,
    string CollectibleId = null,
    PlayerPosition Position = null,
    double? LastAliveTime = null);

public sealed record Notice(string Key, double Seconds = 0,
    string Detail = "", bool Error = false);
