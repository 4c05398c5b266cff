/*
 * Finds and checks a run's raw recording files under the output's .autorecord/<run id>/raw folder,
 * places saved clip intervals onto those files and deletes raw media once finished output covers
 * it. LoadRun reads and checks a run's session.json, and RawPaths resolves the files listed in the
 * manifest. FindRawFiles scans the disk instead and keeps one extension. BindAsync probes each
 * file's duration to lay the files end to end on one timeline, and only works on a stopped
 * recording. CleanupVerified deletes raw files only when it is enabled and the final output file
 * exists.
 */
namespace CelesteAutoRecord.Core;

public static class IntervalSources
{
    /// <summary>
    /// Rejects any ID that is not a hyphen-free GUID, and makes the output path absolute.
    /// </summary>
    public static string RunDirectory(string output, string id)
    { if (!Guid.TryParseExact(id, "N", out _)) throw new InvalidDataException("Invalid raw recording ID."); return Path.Combine(Path.GetFullPath(output), ".autorecord", id); }
    public static RunManifest LoadRun(string output, string id)
    {
        string d = RunDirectory(output, id); MediaExporter.EnsureOwned(Path.Combine(output, ".autorecord"), Path.Combine(d, "session.json"));
        RunManifest r = JsonFiles.ReadManifest(Path.Combine(d, "session.json"));
        // The stored ID must equal the requested one, and the directories are then set from the
        // arguments rather than from the file.
        if (r.Id != id) throw new InvalidDataException("Raw recording identity mismatch."); r.Directory = d; r.OutputDirectory = Path.GetFullPath(output); return r;
    }
    public static List<string> RawPaths(RunManifest run)
    {
        string root = Path.Combine(run.Directory, "raw");
        // Relative entries are joined to the raw folder and absolute ones are kept, and each is
        // checked against that root.
        return run.RawFiles.Select(p => { string f = Path.IsPathFullyQualified(p) ? p : Path.Combine(root, p); MediaExporter.EnsureOwned(root, f); return f; }).ToList();
    }
    private static List<string> AllRawPaths(RunManifest run)
    {
        string raw = Path.Combine(run.Directory, "raw");
        // Subfolders are searched and reparse points skipped, and inaccessible entries raise
        // errors instead of being ignored.
        EnumerationOptions options = new() { RecurseSubdirectories = true, AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        return Directory.EnumerateFiles(raw, "*", options)
            .Where(p => Path.GetExtension(p).ToLowerInvariant() is ".mkv" or ".mp4" or ".mov" or ".flv" or ".ts" or ".avi")
            .OrderBy(File.GetCreationTimeUtc).ThenBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
    }
    public static List<string> FindRawFiles(RunManifest run)
    {
        List<string> files = AllRawPaths(run);
        // When RawExtension is unset, the first file decides it; with a.mkv sorted before b.mp4,
        // only .mkv files are returned, as paths relative to raw.
        if (run.RawExtension is null && files.Count > 0) run.RawExtension = Path.GetExtension(files[0]).ToLowerInvariant();
        return files.Where(p => Path.GetExtension(p).Equals(run.RawExtension, StringComparison.OrdinalIgnoreCase))
            .Select(p => Path.GetRelativePath(Path.Combine(run.Directory, "raw"), p)).ToList();
    }
    public static async Task BindAsync(RunManifest run, MediaExporter media, CancellationToken token)
    {
        if (!run.RecordingStopped) throw new InvalidOperationException("Cannot bind a live recording.");
        List<(string path,double s,double e)> indexed = []; double cursor = 0;
        // The cursor adds up durations: files of 10 s and 5 s cover 0 to 10 and 10 to 15, and the
        // cursor ends at 15.
        foreach (string path in RawPaths(run)) { MediaInfo m = await media.ProbeAsync(path, token); indexed.Add((Path.GetRelativePath(Path.Combine(run.Directory, "raw"), path), cursor, cursor + m.VideoDuration)); cursor += m.VideoDuration; }
        foreach (SavedClip clip in run.Maps.SelectMany(m => m.Attempts).Where(a => a.Clip is not null).Select(a => a.Clip!))
            if (clip.SourceRunId == run.Id)
            {
                // OBS finalization/duration variance is below one-frame marker tolerance.
                if (clip.RequestedEnd > cursor + .075) throw new InvalidDataException("Raw recording does not cover the saved interval. Sources retained.");
                // With the files above, a clip from 8 to 12 gives 8 to 10 in the first file and 0
                // to 2 in the second, and pieces of 1 ms or less are dropped.
                clip.Sources = indexed.Where(f => f.e > clip.Start && f.s < clip.RequestedEnd)
                    .Select(f => new SourceRange(run.Id, f.path, Math.Max(0, clip.Start - f.s), Math.Min(f.e, clip.RequestedEnd) - f.s)).Where(s => s.End > s.Start + .001).ToList();
            }
    }
    public static void CleanupVerified(RunManifest finalRun, MapRecording finalMap, bool enabled)
    {
        if (!enabled || finalRun.HadError || finalMap.FinalPath is null || !File.Exists(finalMap.FinalPath)) return;
        SavedClip[] finalIntervals = finalMap.SuccessfulClips.ToArray();
        // Clips with no SourceRunId have no raw source and are skipped, and each source run is
        // handled once.
        foreach (string sid in finalIntervals.Select(c => c.SourceRunId).Where(id => id is not null).Cast<string>().Distinct())
        {
            // The run being finalized is used from memory, while the others are read from disk.
            RunManifest r = sid == finalRun.Id ? finalRun : LoadRun(finalRun.OutputDirectory, sid);
            // Delete all source data only after every source map and this exact
            // output interval are proven covered; formatting/finalization errors
            // before this point retain the complete source tree.
            if (r.RecordingStopped && !r.HadError && r.Schema == 2 && r.Maps.All(map => map.ManualClips.Count == 0 && (map.FinalPath is not null && File.Exists(map.FinalPath) || map.Sid == finalMap.Sid && map.RouteId == finalMap.RouteId && map.SaveSlot == finalMap.SaveSlot &&
                map.SuccessfulClips.All(c => finalIntervals.Any(f => f.Id == c.Id && f.Start <= c.Start && f.RequestedEnd >= c.RequestedEnd)))))
                foreach (string raw in AllRawPaths(r)) { MediaExporter.EnsureOwned(Path.Combine(r.Directory, "raw"), raw); File.Delete(raw); }
        }
    }
}
