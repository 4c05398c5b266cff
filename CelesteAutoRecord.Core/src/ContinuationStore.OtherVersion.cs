/*
 * Records which earlier run and map last recorded a route, then uses that record to carry a
 * suspended map's successful clips into a new map recording. Publish writes a small pointer file
 * under .autorecord/routes, named by route ID. ImportAsync reads that pointer back and finds the
 * source session manifest. It checks that the source map and all of its clip media still fit the
 * entry being resumed, and only then copies the clips into the target. A missing pointer or a
 * non-resuming entry returns false, while any mismatch throws.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public static class ContinuationStore
{
    /// <summary>
    /// RunId is declared non-nullable, but a stored file can still leave it null; Manifest is read
    /// only in that case, and Publish never sets it.
    /// </summary>
    private sealed record Pointer(string RunId, string MapId, string? Manifest = null);

    private static string PointerPath(string output, string routeId)
    {
        // The route ID must be a 32-hex-digit GUID without hyphens, or the method throws before
        // any path is built.
        if (!Guid.TryParseExact(routeId, "N", out _)) throw new InvalidDataException("Invalid recording route ID.");
        return Path.Combine(output, ".autorecord", "routes", routeId + ".json");
    }
    public static void Publish(RunManifest run, MapRecording map)
    {
        // Maps without a RouteId publish nothing, and later maps on the same route target the same
        // file.
        if (map.RouteId is not null) JsonFiles.Save(PointerPath(run.OutputDirectory, map.RouteId), new Pointer(run.Id, map.Id));
    }
    public static Task<bool> ImportAsync(RunManifest targetRun, MapRecording target, MapInfo entry, CancellationToken token, RecorderConfig? recoveryConfig = null)
    {
        token.ThrowIfCancellationRequested();
        if (!entry.Resuming || entry.RouteId is null) return Task.FromResult(false);
        string path = PointerPath(targetRun.OutputDirectory, entry.RouteId);
        if (!File.Exists(path)) return Task.FromResult(false);
        // A file holding the JSON literal null throws here instead of returning false.
        Pointer p = JsonSerializer.Deserialize<Pointer>(File.ReadAllText(path), JsonFiles.Options) ?? throw new InvalidDataException("Empty saved recording route.");
        string manifest = p.RunId is null ? p.Manifest ?? throw new InvalidDataException("Missing saved recording source.") : Path.Combine(IntervalSources.RunDirectory(targetRun.OutputDirectory, p.RunId), "session.json");
        MediaExporter.EnsureOwned(Path.Combine(targetRun.OutputDirectory, ".autorecord"), manifest);
        RunManifest source = JsonFiles.ReadManifest(manifest); source.Directory = Path.GetDirectoryName(manifest)!;
        // Single throws if the pointed-to map ID is absent or appears more than once.
        MapRecording sourceMap = source.Maps.Single(m => m.Id == p.MapId);
        bool debugResume = entry.DebugResumeFrom is not null;
        // A debug resume must match the suspended debug key, and a normal resume must match the
        // respawn point.
        if (sourceMap.RouteId != entry.RouteId || sourceMap.SaveSlot != entry.SaveSlot || sourceMap.Sid != entry.Sid || !sourceMap.Suspended || sourceMap.Completed ||
            debugResume && (!sourceMap.DebugSuspended || sourceMap.Key != entry.DebugResumeFrom) ||
            !debugResume && sourceMap.ResumeSpawn != entry.Spawn) throw new InvalidDataException("Saved recording does not match this save slot, map or respawn location.");
        if (!source.RecordingStopped) throw new InvalidDataException("Earlier OBS recording was not finalized. Stop OBS and recover that session first.");
        SavedClip[] imported = sourceMap.SuccessfulClips.ToArray();
        foreach (SavedClip clip in imported)
        {
            if (clip.SourceRunId is not null)
            {
                RunManifest s = IntervalSources.LoadRun(targetRun.OutputDirectory, clip.SourceRunId);
                // Clips cut from raw recordings need their source run stopped, with at least one
                // listed raw file, all of them present.
                if (!s.RecordingStopped || IntervalSources.RawPaths(s).Count == 0 || IntervalSources.RawPaths(s).Any(p => !File.Exists(p))) throw new InvalidDataException("Earlier raw recording is missing or unfinished.");
            }
            else if (clip.Path is null || clip.SavedRevision != clip.Revision || !File.Exists(clip.Path))
                throw new InvalidDataException("Earlier 0.1.x clips need recovery before continuing.");
            if (clip.Path is not null) MediaExporter.EnsureOwned(Path.Combine(targetRun.OutputDirectory, ".autorecord"), clip.Path);
        }
        // The serialize-and-deserialize round trip gives the target its own clip objects, so later
        // edits do not touch the source manifest's objects.
        target.PrefixClips = JsonSerializer.Deserialize<List<SavedClip>>(JsonSerializer.Serialize(imported, JsonFiles.Options), JsonFiles.Options)!;
        target.Collected = [.. sourceMap.Collected];
        // A debug resume from a different spawn also marks the result partial.
        target.Partial = sourceMap.Partial || entry.RecordingStartedMidMap || debugResume && sourceMap.ResumeSpawn != entry.Spawn;
        return Task.FromResult(true);
    }
}
