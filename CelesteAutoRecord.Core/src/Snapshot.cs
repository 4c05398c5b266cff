/*
 * Declares immutable records passed around the recorder: map identity and flags, timestamped game
 * events, user notices, and a status snapshot.
 */
namespace CelesteAutoRecord.Core;

public sealed record MapInfo(string Key, string Sid, string Name, string Spawn,
    bool Partial = false, string? RouteId = null, int SaveSlot = -2, bool Resuming = false,
    bool RecordingStartedMidMap = false, bool IsLobby = false, string? DebugResumeFrom = null);

public sealed record GameEvent(
    GameEventKind Kind,
    MapInfo? Map,
    double Timestamp,
    string? CollectibleId = null);

/// <summary>
/// Seconds defaults to zero, Detail to empty and Error to false, so a notice can be built from its
/// key alone.
/// </summary>
public sealed record Notice(string Key, double Seconds = 0.0, string Detail = "", bool Error = false);

// Control-surface snapshot.
public sealed record RecorderStatus(
    bool Armed, bool Recording, string State,
    int PendingJobs = 0,
    ProcessingView? Processing = null);
