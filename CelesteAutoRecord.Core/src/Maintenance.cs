/*
 * Deletes recorded material under the output directory's .autorecord folder, but only for runs
 * whose finished exports can be vouched for. ClearAsync holds exclusive locks, checks every
 * background job, and gathers trust evidence for completed maps into an ExportCoverage. It then
 * uses Collect to gather candidate files per run, rewrites job statuses to match proven exports,
 * and deletes last. MediaFileStamp pairs a file's length with its last write time to detect later
 * changes.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public static class MaterialCleanup
{
    /// <summary>
    /// Returns deleted file count, their summed bytes and runs kept back; zeros when .autorecord is
    /// absent.
    /// </summary>
    public static async Task<CleanupResult> ClearAsync(RecorderConfig config)
    {
        string root=Path.Combine(Path.GetFullPath(config.OutputDirectory), ".autorecord"); if(!Directory.Exists(root)) return new(0,0,0);
        // Lock files open with FileShare.None and stay open until the finally block, so any other
        // holder makes cleanup stop with busy.
        var locks=new List<FileStream>();void Lock(string p){MediaExporter.EnsureOwned(root,p);try{locks.Add(new FileStream(p,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None));}catch(IOException){throw new CleanupBlockedException("busy");}}
        try
        {
            Lock(Path.Combine(root,"processing.lock"));var jobs=new Dictionary<(string Run,string Map),(string Path,ProcessingStatus Status)>();
            // Any job without schema 1, an N-format GUID MapId, the job.json path derived from its
            // own run and map, or this output directory aborts cleanup; a repeated run and map
            // pair makes Add throw.
            foreach(var job in BackgroundProcessing.FindJobs(config.OutputDirectory)){Lock(Path.Combine(Path.GetDirectoryName(job)!,"worker.lock"));var j=JsonSerializer.Deserialize<ProcessingJob>(File.ReadAllText(job),JsonFiles.Options)??throw new CleanupBlockedException("unsafe");var owner=Path.Combine(IntervalSources.RunDirectory(config.OutputDirectory,j.RunId),"jobs",j.MapId,"job.json");if(j.Schema!=1||!Guid.TryParseExact(j.MapId,"N",out _)||!ExportCoverage.Same(job,owner)||!ExportCoverage.Same(j.OutputDirectory,config.OutputDirectory))throw new CleanupBlockedException("unsafe");jobs.Add((j.RunId,j.MapId),(job,BackgroundProcessing.ReadStatus(job)));}
            var coverage=ExportCoverage.Load(config.OutputDirectory,null,true);foreach(var run in coverage.Runs)IntervalSources.RawPaths(run);var media=new MediaExporter(config);
            foreach(var run in coverage.Runs.Where(r=>r.RecordingStopped))foreach(var map in run.Maps.Where(m=>m.Completed&&m.FinalPath is not null))
            {
                // The stamp is taken before probing, so the trusted stamp is the file's state at
                // validation.
                string path=map.FinalPath!;MediaExporter.EnsureOwned(Path.Combine(config.OutputDirectory,"Completed"),path);if(!File.Exists(path))continue;MediaFileStamp stamp=MediaFileStamp.Read(path);
                // Trust comes from the first source that applies: published proof, a completed job
                // status whose stamp still matches, or a successful probe; listed probe failures
                // leave the map untrusted without failing cleanup.
                if(ExportCoverage.PublishedProof(run,map))coverage.Trust(run,map,map.ExportedTo!.File);
                else if(jobs.TryGetValue((run.Id,map.Id),out var owned)){if(owned.Status is{State:"completed",FinalPath:not null,FinalFile:not null}&&ExportCoverage.Same(owned.Status.FinalPath,path)&&owned.Status.FinalFile.Matches(path))coverage.Trust(run,map,owned.Status.FinalFile);}
                else try{var media0=await media.ProbeAsync(path);await media.ValidateAsync(path,media0.VideoDuration);coverage.Trust(run,map,stamp);}catch(Exception ex) when(ex is IOException or UnauthorizedAccessException or InvalidDataException){}
            }
            // Names compare case-insensitively only on Windows.
            coverage.Register();var files=new HashSet<string>(OperatingSystem.IsWindows()?StringComparer.OrdinalIgnoreCase:StringComparer.Ordinal);int retained=0;
            // raw and clips are taken whole, jobs and merge only for intermediates; a run with
            // nothing to delete is skipped, and one CanClean refuses adds one to retained.
            foreach(var run in coverage.Runs){var target=new HashSet<string>(files.Comparer);Collect(root,Path.Combine(run.Directory,"raw"),false,target);Collect(root,Path.Combine(run.Directory,"clips"),false,target);Collect(root,Path.Combine(run.Directory,"jobs"),true,target);Collect(root,Path.Combine(run.Directory,"merge"),true,target);if(target.Count==0)continue;if(coverage.CanClean(run,true))files.UnionWith(target);else retained++;}
            coverage.Save();
            // Statuses already matching the proof are left alone; otherwise they become completed,
            // with FinalSeconds probed from the final file.
            foreach(var run in coverage.Runs)foreach(var map in run.Maps){var proof=coverage.Proof(run,map);if(proof is null||!jobs.TryGetValue((run.Id,map.Id),out var job))continue;var status=job.Status??new();if(status.State=="completed"&&status.FinalFile==proof.File&&status.FinalPath==proof.FinalPath)continue;status.State="completed";status.Stage="cleanup";status.Fraction=1;status.Error="";status.FinalPath=proof.FinalPath;status.FinalFile=proof.File;var media0=await media.ProbeAsync(proof.FinalPath);status.FinalSeconds=media0.VideoDuration;status.Updated=DateTimeOffset.UtcNow;status.EstimatedRemainingSeconds=0;JsonFiles.Save(BackgroundProcessing.StatusPath(job.Path),status);}
            // Ownership is checked again after all awaits and writes, just before deleting.
            coverage.EnsureUnchanged();foreach(var p in files)MediaExporter.EnsureOwned(root,p);
            // Files gone since collection are skipped, so count and bytes cover only actual
            // deletions.
            long bytes=0;int count=0;foreach(var path in files){var info=new FileInfo(path);if(!info.Exists)continue;bytes+=info.Length;File.Delete(path);count++;}
            return new(count,bytes,retained);
        }finally{foreach(var stream in locks)stream.Dispose();}
    }
    private static void Collect(string root,string directory,bool onlyIntermediate,HashSet<string> target)
    {
        if(!Directory.Exists(directory))return;
        MediaExporter.EnsureOwned(root,Path.Combine(directory,".ownership-check"));
        foreach(string path in Directory.EnumerateFileSystemEntries(directory))
        {
            MediaExporter.EnsureOwned(root,Path.Combine(path,".ownership-check"));
            if(Directory.Exists(path))Collect(root,path,onlyIntermediate,target);
            else
            {
                MediaExporter.EnsureOwned(root,path);
                string ext=Path.GetExtension(path).ToLowerInvariant();
                // With onlyIntermediate set, merge/concat_1.txt is kept but job.json is not.
                bool intermediate=!onlyIntermediate||ext is ".mkv" or ".mp4" or ".mov" or ".avi" or ".wav" or ".aac" or ".flv" or ".ts"||ext==".txt"&&(Path.GetFileName(path).StartsWith("graph_",StringComparison.Ordinal)||Path.GetFileName(path).StartsWith("concat_",StringComparison.Ordinal));
                if(intermediate)target.Add(path);
            }
        }
    }
}
public sealed record MediaFileStamp(long Length,long LastWriteUtcTicks)
{
    public static MediaFileStamp Read(string path){var info=new FileInfo(path);if(!info.Exists)throw new FileNotFoundException("Recording source is missing.",path);return new(info.Length,info.LastWriteTimeUtc.Ticks);}
    /// <summary>
    /// Record equality needs both the same length and the same tick; a missing file gives false,
    /// not Read's exception.
    /// </summary>
    public bool Matches(string path)=>File.Exists(path)&&this==Read(path);
}
public sealed record CachedMediaInfo(MediaFileStamp File,MediaInfo Info);
public sealed record CompletedExport(string Path,BlackCleanupResult Cleanup);
