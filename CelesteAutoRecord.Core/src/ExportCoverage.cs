/*
 * Tracks which published final videos already contain the clips of each recorded map, and uses
 * that to decide when a run's raw recordings can be deleted. CleanupVerified drives the flow: it
 * gets an ExportCoverage from ExportCoverage.Load and calls Trust for the new final and for other
 * maps whose publication can still be proven. It then calls Register to extend those proofs to
 * maps whose clips are contained in a trusted final, and Save to persist changed manifests.
 * CanClean then gates deletion of raw files. BindAsync separately maps each saved clip onto time
 * ranges inside the run's raw files.
 */
using System.Text.Json.Serialization;

namespace CelesteAutoRecord.Core;

internal sealed partial class ExportCoverage
{
    public List<RunManifest> Runs { get; } = [];
    /// <summary>
    /// Loads every run under the output's .autorecord folder, using <paramref name="current"/> in
    /// place of its stored copy. A strict load fails on an unreadable run; otherwise that run is
    /// left out.
    /// </summary>
    public static ExportCoverage Load(string outputDirectory, RunManifest? current, bool strict)
    {
        var coverage = new ExportCoverage();
        if (current != null) coverage.Runs.Add(current);
        var root = Path.Combine(outputDirectory, ".autorecord");
        if (!Directory.Exists(root)) return coverage;
        foreach (var directory in Directory.EnumerateDirectories(root, "*", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint }))
        {
            var id = Path.GetFileName(directory);
            if (!Guid.TryParseExact(id, "N", out _) || id == current?.Id || !File.Exists(Path.Combine(directory, "session.json"))) continue;
            try { coverage.Runs.Add(IntervalSources.LoadRun(outputDirectory, id)); }
            catch (Exception exception) when (!strict && exception is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
        return coverage;
    }
    /// <summary>
    /// Trusted published exports in the order Trust added them; Register uses the first one whose
    /// map covers a source map.
    /// </summary>
    private readonly List<(RunManifest Run, MapRecording Map, VerifiedExport Proof)> finals = [];
    /// <summary>
    /// Keyed by run and map IDs rather than object references, so reloaded manifests of the same
    /// map share one entry.
    /// </summary>
    private readonly Dictionary<(string Run, string Map), VerifiedExport> covered = [];
    /// <summary>
    /// Runs whose map ExportedTo was rewritten; Save writes only these and then clears the set.
    /// </summary>
    private readonly HashSet<RunManifest> changed = [];
    /// <summary>
    /// Both paths are made absolute before comparing, so a relative and an absolute path to the
    /// same file are equal; case is ignored only on Windows.
    /// </summary>
    public static bool Same(string a, string b) => Path.GetFullPath(a).Equals(Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    public void Trust(RunManifest run, MapRecording map, MediaFileStamp? expected = null)
    {
        if (!run.RecordingStopped || !map.Completed || map.FinalPath == null) throw new InvalidDataException("Export is not finalized.");
        MediaExporter.EnsureOwned(Path.Combine(run.OutputDirectory, "Completed"), map.FinalPath);
        // A caller-supplied stamp makes the next check catch any change since that stamp was
        // taken; without one, the file is stamped now.
        var final = expected ?? MediaFileStamp.Read(map.FinalPath);
        if (!final.Matches(map.FinalPath)) throw new IOException("Published video changed before coverage was recorded.");
        var proof = new VerifiedExport(run.Id, map.Id, map.FinalPath, final);
        finals.Add((run, map, proof));
        // A second Trust for the same map replaces this entry but adds another item to finals.
        covered[(run.Id, map.Id)] = proof;
        // The run is marked for saving only when its stored proof differs, so unchanged manifests
        // are not rewritten.
        if (map.ExportedTo != proof) { map.ExportedTo = proof; changed.Add(run); }
    }
    /// <summary>
    /// Holds only if the stored proof names this run and map, points at the same final path and
    /// still matches the file on disk.
    /// </summary>
    public static bool PublishedProof(RunManifest run, MapRecording map) => map.ExportedTo is { } p && p.RunId == run.Id && p.MapId == map.Id && map.Completed && map.FinalPath != null && Same(p.FinalPath, map.FinalPath) && p.File.Matches(map.FinalPath);
    public static bool Covers(MapRecording source, MapRecording final)
    {
        // Sources must share level, route and save slot with the final before any clip is
        // compared.
        if (source.Sid != final.Sid || source.RouteId != final.RouteId || source.SaveSlot != final.SaveSlot) return false;
        var clips = source.SuccessfulClips.ToArray();
        if (clips.Length == 0)
            return source.ManualClips.Count == 0 && source.RouteId != null && (source.Suspended || source.Exited);
        var finished = final.SuccessfulClips.ToArray();
        // Each source clip must be settled and lie inside a final clip with the same IDs: a source
        // clip from 10.0 to 15.0 is covered by 9.5 to 15.2, but not by 10.2 to 15.0.
        return source.ManualClips.Count == 0 && clips.All(c => c.PositionJoin?.Pending != true && finished.Any(f => f.Id == c.Id && f.SourceRunId == c.SourceRunId && f.MapSessionId == c.MapSessionId && f.Start <= c.Start && f.RequestedEnd >= c.RequestedEnd));
    }
    public void Register()
    {
        foreach (var run in Runs.Where(r => r.RecordingStopped))
            foreach (var map in run.Maps)
            {
                // Maps already covered keep that proof, so a directly trusted export wins over an
                // inferred one.
                if (covered.ContainsKey((run.Id, map.Id))) continue;
                // With no match, FirstOrDefault yields a default tuple whose Proof is null.
                var proof = finals.FirstOrDefault(f => Covers(map, f.Map)).Proof;
                if (proof != null) { covered[(run.Id, map.Id)] = proof; if (map.ExportedTo != proof) { map.ExportedTo = proof; changed.Add(run); } }
            }
    }
    public VerifiedExport? Proof(RunManifest run, MapRecording map) => covered.GetValueOrDefault((run.Id, map.Id));
    public bool CanClean(RunManifest source, bool manual)
    {
        if (!source.RecordingStopped || source.Maps.Count == 0) return false;
        foreach (var map in source.Maps)
        {
            // Automatic cleanup refuses any run holding manual clips.
            if (!manual && map.ManualClips.Count > 0) return false;
            // An uncovered map blocks deletion unless it is completed and holds no clips at all.
            if (!covered.ContainsKey((source.Id, map.Id)) && (!map.Completed || map.SuccessfulClips.Any() || map.ManualClips.Count != 0)) return false;
        }
        // Deletion is also blocked while any uncovered map in any loaded run still draws clips
        // from this run, by run ID, by source range or by a path inside its directory; the
        // trailing separator keeps a directory named run1 from matching run10.
        return !Runs.SelectMany(r => r.Maps.Select(m => (Run: r, Map: m))).Any(item => !covered.ContainsKey((item.Run.Id, item.Map.Id)) && item.Map.SuccessfulClips.Concat(item.Map.ManualClips).Any(c => c.SourceRunId == source.Id || c.Sources.Any(s => s.RunId == source.Id) || (c.Path != null && Path.GetFullPath(c.Path).StartsWith(source.Directory + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))));
    }
    public void Save()
    {
        // Proofs are not persisted if any published video changed after it was trusted.
        EnsureUnchanged();
        foreach (var run in changed) JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run);
        changed.Clear();
    }
    public void EnsureUnchanged()
    {
        if (finals.Any(f => !f.Proof.File.Matches(f.Proof.FinalPath))) throw new IOException("Published video changed during material checks.");
    }
    /// <summary>
    /// Follows a map's stored proof to the owning run, loading it when different, and returns the
    /// proof only if that final still proves itself, still points at this same proof, and is either
    /// this map or covers it.
    /// </summary>
    public static VerifiedExport? Resolve(RunManifest run, MapRecording map)
    {
        var proof = map.ExportedTo;
        if (proof == null) return null;
        MediaExporter.EnsureOwned(Path.Combine(run.OutputDirectory, "Completed"), proof.FinalPath);
        var source = proof.RunId == run.Id ? run : IntervalSources.LoadRun(run.OutputDirectory, proof.RunId);
        var final = source.Maps.SingleOrDefault(m => m.Id == proof.MapId);
        return final != null && PublishedProof(source, final) && final.ExportedTo == proof && ((run.Id == source.Id && map.Id == final.Id) || Covers(map, final)) ? proof : null;
    }
}
public static class IntervalSources
{
    public static string RunDirectory(string output, string id)
    {
        // Only 32 hex digit GUIDs are accepted, so the ID cannot carry separators or parent
        // references into the path.
        if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid raw recording ID.");
        return Path.Combine(Path.GetFullPath(output), ".autorecord", id);
    }
    public static RunManifest LoadRun(string output, string id)
    {
        var directory = RunDirectory(output, id);
        MediaExporter.EnsureOwned(Path.Combine(output, ".autorecord"), Path.Combine(directory, "session.json"));
        var run = JsonFiles.ReadManifest(Path.Combine(directory, "session.json"));
        if (run.Id != id) throw new InvalidDataException("Raw recording identity mismatch.");
        // Location fields come from the caller, not from the file's contents.
        run.Directory = directory; run.OutputDirectory = Path.GetFullPath(output); return run;
    }
    public static List<string> RawPaths(RunManifest run)
    {
        var root = Path.Combine(run.Directory, "raw");
        // Relative entries resolve under raw, absolute ones are kept, and each is checked with
        // EnsureOwned against the raw root.
        return run.RawFiles.Select(p => { var path = Path.IsPathFullyQualified(p) ? p : Path.Combine(root, p); MediaExporter.EnsureOwned(root, path); return path; }).ToList();
    }
    /// <summary>
    /// Recursive scan of video files that skips reparse points, ordered by creation time and then
    /// by name.
    /// </summary>
    private static List<string> AllRawPaths(RunManifest run) => Directory.EnumerateFiles(Path.Combine(run.Directory, "raw"), "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false })
        .Where(p => Path.GetExtension(p).ToLowerInvariant() is ".mkv" or ".mp4" or ".mov" or ".flv" or ".ts" or ".avi").OrderBy(File.GetCreationTimeUtc).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    public static List<string> FindRawFiles(RunManifest run)
    {
        var paths = AllRawPaths(run);
        // The first file fixes the run's raw extension, and later files with other extensions are
        // left out.
        if (run.RawExtension == null && paths.Count > 0) run.RawExtension = Path.GetExtension(paths[0]).ToLowerInvariant();
        return paths.Where(p => Path.GetExtension(p).Equals(run.RawExtension, StringComparison.OrdinalIgnoreCase)).Select(p => Path.GetRelativePath(Path.Combine(run.Directory, "raw"), p)).ToList();
    }
    public static async Task BindAsync(RunManifest run, MediaExporter media, CancellationToken token)
    {
        if (run.PictureCalibration is { } calibration && calibration.State != "applied") throw new InvalidDataException("Picture calibration has not succeeded. Raw sources retained.");
        if (!run.RecordingStopped) throw new InvalidOperationException("Cannot bind a live recording.");
        // Builds one continuous timeline: files of 60 and 45 seconds become 0 to 60 and 60 to 105,
        // leaving cursor at 105.
        var indexed = new List<(string Path, double Start, double End, double Frame)>();
        var cursor = 0.0;
        foreach (var raw in RawPaths(run))
        {
            var info = await media.ProbeClosedAsync(run, raw, token);
            indexed.Add((Path.GetRelativePath(Path.Combine(run.Directory, "raw"), raw), cursor, cursor + info.VideoDuration, info.FrameDuration));
            cursor += info.VideoDuration;
        }
        foreach (var clip in run.Maps.SelectMany(m => m.Attempts).Where(a => a.Clip != null).Select(a => a.Clip!))
        {
            if (clip.SourceRunId != run.Id) continue;
            // Up to 0.075 seconds past the recorded total is tolerated.
            if (clip.RequestedEnd > cursor + .075) throw new InvalidDataException("Raw recording does not cover the saved interval. Sources retained.");
            var source = indexed.FirstOrDefault(f => f.End > clip.RequestedEnd + 0.000001);
            // When no file ends after the requested end, the default tuple has Frame 0, so the
            // last file is used.
            if (source.Frame <= 0) source = indexed[^1];
            // End of the frame containing RequestedEnd: with Start 60, a 1/60 second frame and
            // RequestedEnd 70.0, floor(600.03) is 600, so frameEnd is 60 + 601/60 − 0.00051, about
            // 70.01616.
            var frameEnd = source.Start + (Math.Floor((clip.RequestedEnd - source.Start + 0.00051) / source.Frame) + 1) * source.Frame - 0.00051;
            var end = clip.IncludeEndFrame ? Math.Min(cursor, Math.Max(clip.RequestedEnd, frameEnd)) : clip.RequestedEnd;
            // A death time applies only when it lies after the requested end, and then caps it.
            if (clip.DeathLimit is { } death && death > clip.RequestedEnd + 0.000001) end = Math.Min(end, death);
            // Splits the clip into per-file ranges relative to each file's start: a clip from 55
            // to 70 over the files above becomes 55 to 60 and 0 to 10, and slivers of 1 ms or less
            // are dropped.
            clip.Sources = indexed.Where(f => f.End > clip.Start && f.Start < end).Select(f => new SourceRange(run.Id, f.Path, Math.Max(0, clip.Start - f.Start), Math.Min(f.End, end) - f.Start)).Where(s => s.End > s.Start + 0.001).ToList();
        }
    }
    public static void CleanupVerified(RunManifest finalRun, MapRecording finalMap, bool enabled, MediaFileStamp? finalFile = null)
    {
        // A missing final video stops cleanup silently.
        if (finalMap.FinalPath == null || !File.Exists(finalMap.FinalPath)) return;
        var coverage = ExportCoverage.Load(finalRun.OutputDirectory, finalRun, false);
        coverage.Trust(finalRun, finalMap, finalFile);
        foreach (var run in coverage.Runs.Where(r => r.RecordingStopped))
            foreach (var map in run.Maps)
            {
                if (run.Id == finalRun.Id && map.Id == finalMap.Id) continue;
                if (!map.Completed || map.FinalPath == null) continue;
                // Maps whose stored proof still matches are trusted with that stored stamp.
                if (ExportCoverage.PublishedProof(run, map)) { coverage.Trust(run, map, map.ExportedTo!.File); continue; }
                var job = BackgroundProcessing.ReadStatus(Path.Combine(run.Directory, "jobs", map.Id, "job.json"));
                // Otherwise a completed job status counts as proof if its recorded final path and
                // stamp still match.
                if (job != null && job.State == "completed" && job.FinalPath != null && job.FinalFile != null && ExportCoverage.Same(job.FinalPath, map.FinalPath) && job.FinalFile.Matches(map.FinalPath)) coverage.Trust(run, map, job.FinalFile);
            }
        // Coverage is saved even when deletion is disabled.
        coverage.Register(); coverage.Save(); if (!enabled) return;
        // Only schema 2 runs holding the final map itself, or a map it covers, are candidates for
        // deletion.
        foreach (var source in coverage.Runs.Where(r => r.Schema == 2 && r.Maps.Any(m => r.Id == finalRun.Id && m.Id == finalMap.Id || ExportCoverage.Covers(m, finalMap))))
        {
            if (!coverage.CanClean(source, false) || !Directory.Exists(Path.Combine(source.Directory, "raw"))) continue;
            // The final is checked again before each run's files are deleted.
            if (!finalMap.ExportedTo!.File.Matches(finalMap.FinalPath)) throw new IOException("Published video changed before source deletion.");
            // Every raw video file found on disk is deleted, not only those listed in RawFiles.
            foreach (var raw in AllRawPaths(source)) { MediaExporter.EnsureOwned(Path.Combine(source.Directory, "raw"), raw); File.Delete(raw); }
        }
    }
}
public sealed class CleanupBlockedException : Exception { public CleanupBlockedException(string reason) : base(reason) => Reason = reason; public string Reason { get; } }
public sealed record CleanupResult(int Files, long Bytes, int RetainedRuns = 0);
