/*
 * Tracks which recorded maps are backed by a verified published video, so cleanup can tell whether
 * a run's material may be deleted. Trust records finalized maps with a file stamp. Register then
 * extends each proof to maps of stopped runs whose clips a trusted final fully contains. CanClean
 * reads the resulting coverage. Save rechecks every trusted video before writing session.json for
 * runs whose ExportedTo changed, and Resolve revalidates a stored proof against the run it names.
 */
using System.IO;

namespace CelesteAutoRecord.Core;

internal sealed class ExportCoverage {
    public List<RunManifest> Runs { get; } = new();
    /// <summary>
    /// Finals are kept in Trust order. Register scans them in that order, so the earliest matching
    /// final wins.
    /// </summary>
    private readonly List<(RunManifest Run, MapRecording Map, VerifiedExport Proof)> finals = new();
    private readonly Dictionary<(string Run, string Map), VerifiedExport> covered = new();
    private readonly HashSet<RunManifest> changed = new();
    /// <summary>
    /// Both sides are made absolute first. The comparison ignores case only on Windows.
    /// </summary>
    public static bool Same(string a, string b) => Path.GetFullPath(a).Equals(Path.GetFullPath(b), OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    public void Trust(RunManifest run, MapRecording map, MediaFileStamp expected = null) {
        if (!run.RecordingStopped || !map.Completed || map.FinalPath == null) throw new InvalidDataException("Export is not finalized.");
        MediaExporter.EnsureOwned(Path.Combine(run.OutputDirectory, "Completed"), map.FinalPath);
        // Without an expected stamp, the file is stamped now, so the following Matches check only
        // catches a change between these two lines.
        var file = expected ?? MediaFileStamp.Read(map.FinalPath);
        if (!file.Matches(map.FinalPath)) throw new IOException("Published video changed before coverage was recorded.");
        var proof = new VerifiedExport(run.Id, map.Id, map.FinalPath, file);
        // Trusting the same run and map twice appends another final but overwrites the covered
        // entry.
        finals.Add((run, map, proof)); covered[(run.Id, map.Id)] = proof;
        if (map.ExportedTo != proof) { map.ExportedTo = proof; changed.Add(run); }
    }
    public static bool PublishedProof(RunManifest run, MapRecording map) {
        var proof = map.ExportedTo;
        return proof != null && proof.RunId == run.Id && proof.MapId == map.Id
            && map.Completed && map.FinalPath != null && Same(proof.FinalPath, map.FinalPath) && proof.File.Matches(map.FinalPath);
    }
    public static bool Covers(MapRecording source, MapRecording final) {
        if (source.Sid != final.Sid || source.RouteId != final.RouteId || source.SaveSlot != final.SaveSlot) return false;
        var clips = source.SuccessfulClips.ToArray();
        // A map with no successful clips counts as covered only if it has no manual clips, has a
        // route and was suspended or exited.
        if (clips.Length == 0) return source.ManualClips.Count == 0 && source.RouteId != null && (source.Suspended || source.Exited);
        var finished = final.SuccessfulClips.ToArray();
        // Each clip needs a final clip with the same ids whose span contains it. For example, a
        // source clip 10 to 20 is covered by a final clip 5 to 25 but not by one 12 to 25.
        return source.ManualClips.Count == 0 && clips.All(c => c.PositionJoin?.Pending != true &&
            finished.Any(f => f.Id == c.Id && f.SourceRunId == c.SourceRunId && f.MapSessionId == c.MapSessionId && f.Start <= c.Start && f.RequestedEnd >= c.RequestedEnd));
    }
    public void Register() {
        foreach (var run in Runs.Where(r => r.RecordingStopped))
            foreach (var map in run.Maps) {
                if (covered.ContainsKey((run.Id, map.Id))) continue;
                // When nothing matches, FirstOrDefault yields a default tuple, so Proof is null.
                var proof = finals.FirstOrDefault(f => Covers(map, f.Map)).Proof;
                if (proof == null) continue;
                covered[(run.Id, map.Id)] = proof;
                if (map.ExportedTo != proof) { map.ExportedTo = proof; changed.Add(run); }
            }
    }
    public VerifiedExport Proof(RunManifest run, MapRecording map) => covered.GetValueOrDefault((run.Id, map.Id));
    public bool CanClean(RunManifest source, bool manual) {
        if (!source.RecordingStopped || source.Maps.Count == 0) return false;
        foreach (var map in source.Maps) {
            if (!manual && map.ManualClips.Count > 0) return false;
            if (covered.ContainsKey((source.Id, map.Id))) continue;
            // An uncovered map is tolerated only when it completed with no clips at all.
            if (!map.Completed || map.SuccessfulClips.Any() || map.ManualClips.Count != 0) return false;
        }
        // Cleanup is also refused while any uncovered map in any run still references this run by
        // clip run id, by source, or by a path under its directory.
        return !Runs.SelectMany(r => r.Maps.Select(m => (r, m))).Any(item => !covered.ContainsKey((item.r.Id, item.m.Id))
            && item.m.SuccessfulClips.Concat(item.m.ManualClips).Any(c => c.SourceRunId == source.Id || c.Sources.Any(s => s.RunId == source.Id) || (c.Path != null && Path.GetFullPath(c.Path).StartsWith(source.Directory + Path.DirectorySeparatorChar, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))));
    }
    /// <summary>
    /// Changed is cleared only after every save succeeds, so a failed write leaves the runs
    /// pending.
    /// </summary>
    public void Save() { EnsureUnchanged(); foreach (var run in changed) JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run); changed.Clear(); }
    public void EnsureUnchanged() { if (finals.Any(f => !f.Proof.File.Matches(f.Proof.FinalPath))) throw new IOException("Published video changed during material checks."); }
    public static VerifiedExport Resolve(RunManifest run, MapRecording map) {
        var proof = map.ExportedTo; if (proof == null) return null;
        MediaExporter.EnsureOwned(Path.Combine(run.OutputDirectory, "Completed"), proof.FinalPath);
        var source = proof.RunId == run.Id ? run : IntervalSources.LoadRun(run.OutputDirectory, proof.RunId);
        var final = source.Maps.SingleOrDefault(m => m.Id == proof.MapId);
        // The proof is returned for the exporting map itself or for a map its final covers.
        return final != null && PublishedProof(source, final) && final.ExportedTo == proof && ((run.Id == source.Id && map.Id == final.Id) || Covers(map, final)) ? proof : null;
    }
}
public sealed class CleanupBlockedException : Exception { public CleanupBlockedException(string reason) : base(reason) => Reason = reason; public string Reason { get; } }
public sealed record CleanupResult(int Files, long Bytes, int RetainedRuns = 0);
