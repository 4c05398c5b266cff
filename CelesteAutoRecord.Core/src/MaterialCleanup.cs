/*
 * Deletes leftover recording material under the output directory's .autorecord folder, but only
 * for runs whose completed maps have a proven final video. Exclusive locks on a global processing
 * lock and on each job's worker lock make a running job fail the whole call as busy; every lock is
 * released in the finally block. Each completed map's final file is trusted through a published
 * proof, a matching completed job status, or a fresh probe and validation. Coverage is registered
 * and saved, job statuses are rewritten as completed, and deletion starts only after
 * coverage.EnsureUnchanged passes.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public static class MaterialCleanup
{
    public static async Task<CleanupResult> ClearAsync(RecorderConfig config)
    {
        string root = Path.Combine(Path.GetFullPath(config.OutputDirectory), ".autorecord");
        if (!Directory.Exists(root))
            return new CleanupResult(0, 0, 0);
        // Holds every stream opened by Lock so the finally block can dispose them even when a
        // CleanupBlockedException aborts cleanup partway.
        var locks = new List<FileStream>();
        try
        {
            // FileShare.None makes the open fail with IOException while another process holds the
            // file, which Lock reports as "busy".
            Lock(Path.Combine(root, "processing.lock"));
            // Keyed by run and map id; Dictionary.Add throws if two job files claim the same pair.
            var jobs = new Dictionary<(string Run, string Map), (string File, ProcessingStatus? Status)>();
            foreach (string file in BackgroundProcessing.FindJobs(config.OutputDirectory))
            {
                Lock(Path.Combine(Path.GetDirectoryName(file)!, "worker.lock"));
                var job = JsonSerializer.Deserialize<ProcessingJob>(File.ReadAllText(file), JsonFiles.Options)
                          ?? throw new CleanupBlockedException("unsafe");
                string canonical = Path.Combine(IntervalSources.RunDirectory(config.OutputDirectory, job.RunId), "jobs", job.MapId, "job.json");
                // A job with another schema, a map id not in 32-hex-digit "N" form, a
                // non-canonical path or another output directory stops the whole cleanup rather
                // than being skipped.
                if (job.Schema != 1 || !Guid.TryParseExact(job.MapId, "N", out _) ||
                    !ExportCoverage.Same(file, canonical) ||
                    !ExportCoverage.Same(job.OutputDirectory, config.OutputDirectory)) throw new CleanupBlockedException("unsafe");
                jobs.Add((job.RunId, job.MapId), (file, BackgroundProcessing.ReadStatus(file)));
            }
            var coverage = ExportCoverage.Load(config.OutputDirectory, null, true);
            foreach (var prepared in coverage.Runs) IntervalSources.RawPaths(prepared);
            var media = new MediaExporter(config);
            foreach (var run in coverage.Runs.Where(r => r.RecordingStopped))
            foreach (var map in run.Maps.Where(m => m.Completed && m.FinalPath != null))
            {
                string final = map.FinalPath!;
                MediaExporter.EnsureOwned(Path.Combine(config.OutputDirectory, "Completed"), final);
                if (!File.Exists(final)) continue;
                // The stamp (length and write time) is taken before probing, so it is the state
                // that gets trusted at the end of the probe branch.
                MediaFileStamp file = MediaFileStamp.Read(final);
                // Evidence is tried in order: published proof, then the job's status, then a probe
                // only for maps with no job at all; a map whose job status does not match stays
                // untrusted and is not probed.
                if (ExportCoverage.PublishedProof(run, map)) coverage.Trust(run, map, map.ExportedTo!.File);
                else if (jobs.TryGetValue((run.Id, map.Id), out var durable)) {
                    var status = durable.Status;
                    if (status != null && status.State == "completed" &&
                        status.FinalPath != null && status.FinalFile != null &&
                        ExportCoverage.Same(status.FinalPath, final) && status.FinalFile.Matches(final))
                        coverage.Trust(run, map, status.FinalFile);
                }
                else try {
                    // IO, access or invalid-data failures while probing or validating leave the
                    // map untrusted; any other exception propagates.
                    MediaInfo probed = await media.ProbeAsync(final, CancellationToken.None);
                    await media.ValidateAsync(final, probed.VideoDuration, CancellationToken.None);
                    coverage.Trust(run, map, file);
                } catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) {
                }
            }
            coverage.Register();
            // Case-insensitive on Windows so one file reached under two casings is counted and
            // deleted once.
            var files = new HashSet<string>(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // Counts runs that have candidate files but fail CanClean; runs with nothing to delete
            // are not counted.
            int retained = 0;
            foreach (var run in coverage.Runs)
            {
                var candidate = new HashSet<string>(files.Comparer);
                Collect(Path.Combine(run.Directory, "raw"), false, candidate);
                Collect(Path.Combine(run.Directory, "clips"), false, candidate);
                // In jobs and merge only media files and graph_/concat_ text files are taken, so
                // files such as job.json stay.
                Collect(Path.Combine(run.Directory, "jobs"), true, candidate);
                Collect(Path.Combine(run.Directory, "merge"), true, candidate);
                if (candidate.Count != 0)
                {
                    // A run's candidates are added all together or not at all.
                    if (coverage.CanClean(run, true)) files.UnionWith(candidate);
                    else retained++;
                }
            }
            coverage.Save();
            foreach (var run in coverage.Runs)
            foreach (var map in run.Maps)
            {
                var proof = coverage.Proof(run, map);
                if (proof == null || !jobs.TryGetValue((run.Id, map.Id), out var durable))
                    continue;
                var status = durable.Status ?? new ProcessingStatus();
                // MediaFileStamp is a record, so == compares length and write ticks; an already
                // matching status is not rewritten.
                if (status.State == "completed" && status.FinalFile == proof.File &&
                    status.FinalPath == proof.FinalPath) continue;
                status.State = "completed";
                status.Stage = "cleanup";
                status.Fraction = 1;
                status.Error = "";
                status.FinalPath = proof.FinalPath;
                status.FinalFile = proof.File;
                // This probe is not caught, so a failure here aborts cleanup before any file is
                // deleted.
                MediaInfo probed = await media.ProbeAsync(proof.FinalPath, CancellationToken.None);
                status.FinalSeconds = probed.VideoDuration;
                status.Updated = DateTimeOffset.UtcNow;
                status.EstimatedRemainingSeconds = 0;
                JsonFiles.Save(BackgroundProcessing.StatusPath(durable.File), status);
            }
            coverage.EnsureUnchanged();
            // Every path is checked before the first delete, so one failed check leaves all files
            // in place.
            foreach (string address in files) MediaExporter.EnsureOwned(root, address);
            long bytes = 0;
            int removed = 0;
            foreach (string address in files)
            {
                var info = new FileInfo(address);
                // Files gone since collection are skipped; bytes adds each length read just before
                // its deletion.
                if (!info.Exists) continue;
                bytes += info.Length;
                File.Delete(address);
                removed++;
            }
            return new CleanupResult(removed, bytes, retained);
        }
        finally
        {
            foreach (var item in locks) item.Dispose();
        }

        void Lock(string path)
        {
            MediaExporter.EnsureOwned(root, path);
            try { locks.Add(new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
            catch (IOException) { throw new CleanupBlockedException("busy"); }
        }

        void Collect(string directory, bool onlyIntermediate, HashSet<string> target)
        {
            if (!Directory.Exists(directory)) return;
            // Ownership of a directory is checked through a sentinel path inside it, and each
            // entry is checked this way before its kind is known.
            MediaExporter.EnsureOwned(root, Path.Combine(directory, ".ownership-check"));
            foreach (string address in Directory.EnumerateFileSystemEntries(directory))
            {
                MediaExporter.EnsureOwned(root, Path.Combine(address, ".ownership-check"));
                if (Directory.Exists(address)) Collect(address, onlyIntermediate, target);
                else
                {
                    MediaExporter.EnsureOwned(root, address);
                    string extension = Path.GetExtension(address).ToLowerInvariant();
                    // The extension is lowercased first, so ".MP4" matches too.
                    bool media = !onlyIntermediate || extension is ".mkv" or ".mp4" or ".mov" or ".avi" or ".wav" or ".aac" or ".flv" or ".ts";
                    if (media || (extension == ".txt" && (Path.GetFileName(address).StartsWith("graph_", StringComparison.Ordinal) ||
                                                          Path.GetFileName(address).StartsWith("concat_", StringComparison.Ordinal)))) target.Add(address);
                }
            }
        }
    }
}
