/*
 * Describes one recording run as serializable records. A run holds its raw files, cached media
 * data, clock samples and excluded time ranges, plus a list of map sessions. Each map session
 * holds attempts, and an attempt may carry a SavedClip whose Sources point by run id and file name
 * into ranges of raw files. VerifiedExport ties a map back to its run and final file. Each Id
 * defaults to a fresh 32-digit GUID string, which the stored value replaces on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Serialization;
namespace CelesteAutoRecord.Core;

/// <summary>
/// One OBS recording owns potentially many maps.
/// </summary>
public sealed class RunManifest
{
    public int Schema { get; set; } = 2;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Directory { get; set; } = "";
    public string OutputDirectory { get; set; } = "";
    public bool RecordingStopped { get; set; }
    public bool HadError { get; set; }
    /// <summary>
    /// Taken when the object is constructed, and replaced by the stored time on deserialization.
    /// </summary>
    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;
    public string OriginalObsDirectory { get; set; } = "";
    public string? RawExtension { get; set; }
    public int CaptureOffsetMs { get; set; }
    public PictureCalibration? PictureCalibration { get; set; }
    public double? ClockTailCorrectionSeconds { get; set; }
    public int SuppressedRoomCheckpoints { get; set; }
    public bool IncludeJudgmentFrames { get; set; }
    public List<MapRecording> Maps { get; set; } = new();
    public List<string> RawFiles { get; set; } = new();
    public Dictionary<string, CachedMediaInfo> RawMedia { get; set; } = new();
    public List<ExcludedInterval> ExcludedIntervals { get; set; } = new();
    public List<ObsClockSample> ClockSamples { get; set; } = new();
    public string ClockTailStatus { get; set; } = "legacy";
}

/// <summary>
/// Reason defaults to "telescope" when the caller gives none.
/// </summary>
public sealed record ExcludedInterval(
    double Start, double End, string Reason="telescope");

/// <summary>One recorded map session.</summary>
public sealed class MapRecording
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Key { get; set; } = "";
    public string Sid { get; set; } = "";
    public string Name { get; set; } = "";
    public int SaveSlot { get; set; } = -2;
    public string ResumeSpawn { get; set; } = "";
    public string? Room { get; set; }
    public List<Attempt> Attempts { get; set; } = new();
    public List<SavedClip> PrefixClips { get; set; } = new();
    public List<SavedClip> ManualClips { get; set; } = new();
    [JsonIgnore]
    public IEnumerable<SavedClip> SuccessfulClips =>
        PrefixClips.Concat(Attempts.Where(a=>a.Clip is not null)
            .Select(a=>a.Clip!));
    /// <summary>
    /// Because this is a set, adding the same entry twice keeps one copy.
    /// </summary>
    public HashSet<string> Collected { get; set; } = new();
    public string? RouteId { get; set; }
    public bool Suspended { get; set; }
    public bool DebugSuspended { get; set; }
    public bool Partial { get; set; }
    public bool Completed { get; set; }
    public bool UserFinished { get; set; }
    public bool Exited { get; set; }
    public bool UsesRespawnPositionJoin { get; set; }
    public int FailedAttempts { get; set; }
    public string? FinalPath { get; set; }
    public VerifiedExport? ExportedTo { get; set; }
}

public sealed class Attempt
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double Start { get; set; }
    public string Spawn { get; set; } = "";
    public string LastCheckpoint { get; set; } = "";
    public string? CheckpointIdentity { get; set; }
    public double? PendingEnd { get; set; }
    public double? ConfirmedEnd { get; set; }
    public bool Alive { get; set; } = true;
    [JsonIgnore]
    public List<PositionSample> PendingPositions { get; set; } = new();
    public RespawnApproach? Approach { get; set; }
    public SavedClip? Clip { get; set; }
}

public sealed class RespawnApproach
{
    public double UpdatedAt { get; set; }
    public PlayerPosition? Target { get; set; }
    public double? ReachedAt { get; set; }
}

public sealed class SavedClip
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public double Start { get; set; }
    public double RequestedEnd { get; set; }
    public double SavedEnd { get; set; }
    public int Revision { get; set; }
    public int SavedRevision { get; set; }
    public bool Manual { get; set; }
    public string? Path { get; set; }
    public string? SourceRunId { get; set; }
    /// <summary>
    /// A single clip can draw on several ranges, each naming its run and raw file, so a clip can
    /// span more than one file.
    /// </summary>
    public List<SourceRange> Sources { get; set; } = new();
    public string? MapSessionId { get; set; }
    public PositionJoin? PositionJoin { get; set; }
    public bool IncludeEndFrame { get; set; }
    public double? DeathLimit { get; set; }
}
public sealed record SourceRange(
    string RunId, string FileName, double Start, double End);
/// <summary>
/// Pairs the export path with a stamp of the written file, along with the ids of the run and map it
/// came from.
/// </summary>
public sealed record VerifiedExport(
    string RunId, string MapId, string FinalPath, MediaFileStamp File);
