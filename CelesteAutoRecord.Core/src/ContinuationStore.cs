/*
 * Lets a suspended map recording continue in a later run. Publish writes a pointer file, named by
 * the map's route ID, that holds the run and map IDs. ImportAsync reads that pointer and loads the
 * earlier manifest. It checks the manifest against the current save slot, map and spawn, confirms
 * each saved clip is still usable, settles pending position joins, and copies clips and collected
 * items into the target map. Without a published pointer, ImportAsync returns false.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public static class ContinuationStore
{
    /// <summary>
    /// Manifest is used only when RunId is null; Publish always writes RunId and MapId.
    /// </summary>
    private sealed record Pointer(string RunId, string MapId, string? Manifest = null);

    private static string PointerPath(string output, string routeId)
    {
        // Only a GUID in "N" form is accepted, so the route ID can add only hex digits to the file
        // name.
        if (!Guid.TryParseExact(routeId, "N", out _)) throw new InvalidDataException("Invalid recording route ID.");
        return Path.Combine(output, ".autorecord", "routes", routeId + ".json");
    }

    public static void Publish(RunManifest run, MapRecording map)
    {
        // Maps without a route ID publish nothing; publishing again for the same route overwrites
        // the pointer.
        if (map.RouteId is not null) JsonFiles.Save(PointerPath(run.OutputDirectory, map.RouteId), new Pointer(run.Id, map.Id));
    }

    public static async Task<bool> ImportAsync(
        RunManifest targetRun, MapRecording target, MapInfo entry, CancellationToken token,
        RecorderConfig? recoveryConfig = null, PlayerPosition? position = null)
    {
        token.ThrowIfCancellationRequested();
        if (!entry.Resuming || entry.RouteId is null) return false;
        var pointerPath = PointerPath(targetRun.OutputDirectory, entry.RouteId);
        if (!File.Exists(pointerPath)) return false;
        var pointer = JsonSerializer.Deserialize<Pointer>(File.ReadAllText(pointerPath), JsonFiles.Options) ?? throw new InvalidDataException("Empty saved recording route.");
        var path = pointer.RunId is null
            ? pointer.Manifest ?? throw new InvalidDataException("Missing saved recording source.")
            : Path.Combine(IntervalSources.RunDirectory(targetRun.OutputDirectory, pointer.RunId), "session.json");
        // The resolved manifest path is checked with EnsureOwned against the output's .autorecord
        // folder before it is read.
        MediaExporter.EnsureOwned(Path.Combine(targetRun.OutputDirectory, ".autorecord"), path);
        var sourceRun = JsonFiles.ReadManifest(path);
        sourceRun.Directory = Path.GetDirectoryName(path);
        var source = sourceRun.Maps.Single(m => m.Id == pointer.MapId);
        var debugResume = entry.DebugResumeFrom is not null;
        // Every resume needs the same route, slot and map, and a source that is suspended and not
        // completed. A normal resume also needs the same respawn point; a debug resume instead
        // needs a debug-suspended source whose Key equals DebugResumeFrom.
        if (source.RouteId != entry.RouteId || source.SaveSlot != entry.SaveSlot || source.Sid != entry.Sid ||
            !source.Suspended || source.Completed ||
            (debugResume ? !source.DebugSuspended || source.Key != entry.DebugResumeFrom : source.ResumeSpawn != entry.Spawn))
            throw new InvalidDataException("Saved recording does not match this save slot, map or respawn location.");
        if (!sourceRun.RecordingStopped)
            throw new InvalidDataException("Earlier OBS recording was not finalized. Stop OBS and recover that session first.");
        // A null calibration skips this step; any state other than "applied" needs recoveryConfig
        // to run the calibration.
        if (sourceRun.PictureCalibration is { State: not "applied" })
        {
            if (recoveryConfig is null) throw new InvalidDataException("Earlier recording needs picture calibration recovery before continuing.");
            await PictureClockCalibration.ApplyAsync(sourceRun, recoveryConfig, token);
        }
        // Clips are copied into an array so the checks and later loops all work on the same set.
        var clips = source.SuccessfulClips.ToArray();
        foreach (var clip in clips)
        {
            // A clip cut from a raw run needs that run stopped with every raw file present; a clip
            // with no source run needs a saved file whose revision is current.
            if (clip.SourceRunId is not null)
            {
                var clipSource = IntervalSources.LoadRun(targetRun.OutputDirectory, clip.SourceRunId);
                if (!clipSource.RecordingStopped || IntervalSources.RawPaths(clipSource).Count == 0 || IntervalSources.RawPaths(clipSource).Any(p => !File.Exists(p)))
                    throw new InvalidDataException("Earlier raw recording is missing or unfinished.");
            }
            else if (clip.Path is null || clip.SavedRevision != clip.Revision || !File.Exists(clip.Path))
            {
                throw new InvalidDataException("Earlier 0.1.x clips need recovery before continuing.");
            }
            if (clip.Path is not null)
                MediaExporter.EnsureOwned(Path.Combine(targetRun.OutputDirectory, ".autorecord"), clip.Path);
        }
        // A pending join is resolved both on the owner's stored clip and on this copy, and the
        // owner manifest is saved so the resolution persists. Single throws unless exactly one
        // clip in the owner has this Id.
        foreach (var clip in clips.Where(c => c.PositionJoin?.Pending == true))
        {
            if (clip.SourceRunId is null) continue;
            var owner = clip.SourceRunId == sourceRun.Id ? sourceRun : IntervalSources.LoadRun(targetRun.OutputDirectory, clip.SourceRunId);
            PositionJoinResolver.Resolve(owner.Maps.SelectMany(m => m.SuccessfulClips).Single(c => c.Id == clip.Id), position);
            PositionJoinResolver.Resolve(clip, position);
            JsonFiles.Save(Path.Combine(owner.Directory!, "session.json"), owner);
        }
        // The serialize and deserialize round trip gives the target its own clip objects, so later
        // edits do not touch the source manifest.
        target.PrefixClips = JsonSerializer.Deserialize<List<SavedClip>>(JsonSerializer.Serialize(clips, JsonFiles.Options), JsonFiles.Options);
        target.Collected = new HashSet<string>(source.Collected);
        // Example: a debug resume from a different spawn marks the map partial even when the
        // source was complete up to that point.
        target.Partial = source.Partial || entry.RecordingStartedMidMap || (debugResume && source.ResumeSpawn != entry.Spawn);
        return true;
    }
}
