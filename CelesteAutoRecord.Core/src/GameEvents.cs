/*
 * What the game adapter reports to the recorder. Some kinds carry a second name because the mod
 * and the recorder came from different versions; each pair is one value.
 */
namespace CelesteAutoRecord.Core;

public enum GameEventKind
{
    MapStart,
    Respawn,
    Death,
    PositionSample,
    Checkpoint,
    RoomChange,
    Collectible,
    ManualCheckpoint,
    Advance,
    TelescopePause,
    TelescopeResume,
    JudgmentsPause,
    JudgmentsResume,
    CompletionPending,
    Complete,
    FinishRecording,
    MapExit,
    Suspend,
    DebugSuspend,
    MapStarted = MapStart,
    Sample = PositionSample,
    TelescopeStart = TelescopePause,
    TelescopeEnd = TelescopeResume,
    JudgmentPause = JudgmentsPause,
    JudgmentResume = JudgmentsResume,
    Exit = MapExit,
    Dialog = MapExit,
    SaveAndQuit = Suspend,
    ChapterCanceled = Suspend,
}

/// <summary>Where the player is; only a gameplay map is captured unless menus and lobbies are.</summary>
public enum CaptureLocation
{
    Unknown,
    OutsideMap,
    Lobby,
    GameplayMap,
    LobbyMap = Lobby,
}
