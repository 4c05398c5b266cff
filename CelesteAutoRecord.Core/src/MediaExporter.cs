/*
 * Runs ffmpeg and ffprobe as child processes to measure recorded video files and to cut, join and
 * re-encode parts of them into single Matroska files. ProbeAsync reads video geometry, frame rate,
 * packet timing and the audio track count. ExportAsync, CompleteAsync and RenderRangesAsync turn
 * clip times into absolute timestamp intervals, which RenderManyAsync and RenderPiecesAsync encode
 * through a filter graph written to a text file, in batches of 32. MergeAsync and JoinFilesAsync
 * concatenate whole files the same way, and each encode is written under a temporary .part.mkv
 * name, checked by ValidateAsync, then moved into place. The probe cache and the detected
 * filter-script option are instance state shared by all calls.
 */
using System.Text;
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public sealed class MediaExporter
{
    /// <summary>
    /// Supplies the two tool paths and the Crf value used by every encode.
    /// </summary>
    private RecorderConfig config;
    /// <summary>
    /// ProbeAsync results keyed by full path, compared case-insensitively on Windows. Entries are
    /// never removed, so a file that changes after its first probe keeps its old MediaInfo for the
    /// life of this exporter.
    /// </summary>
    private readonly Dictionary<string, MediaInfo> cache;
    /// <summary>
    /// Null until FilterFileOptionAsync first runs, then holds the ffmpeg option name used to pass
    /// a filter graph file.
    /// </summary>
    private string? filterFileOption;

    public MediaExporter(RecorderConfig config) { this.config = config; cache = new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal); }
    /// <summary>
    /// Reads ffmpeg's full help text once. If it lists -filter_complex_script, that option is used,
    /// otherwise the prefixed -/filter_complex form, which also loads the graph from the named
    /// file.
    /// </summary>
    private async Task<string> FilterFileOptionAsync(CancellationToken token) => filterFileOption ??= (await ProcessAsync(config.FfmpegPath, ["-hide_banner", "-h", "full"], token)).Contains("-filter_complex_script", StringComparison.Ordinal) ? "-filter_complex_script" : "-/filter_complex";
    /// <summary>
    /// Six decimals with the invariant culture keep a dot separator in filter arguments on any
    /// locale, so 1.5 becomes "1.500000".
    /// </summary>
    private static string Number(double value) => value.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture);

    public async Task CheckToolsAsync(CancellationToken token = default)
    {
        // ProcessAsync throws on a non-zero exit, so each -version call proves that tool starts
        // and runs.
        await ProcessAsync(config.FfmpegPath, ["-version"], token); await ProcessAsync(config.FfprobePath, ["-version"], token);
        var encoders = await ProcessAsync(config.FfmpegPath, ["-hide_banner", "-encoders"], token);
        // The surrounding spaces make the check match whole encoder names in the listing rather
        // than longer names that contain them.
        if (!encoders.Contains(" libx264 ", StringComparison.Ordinal) || !encoders.Contains(" aac ", StringComparison.Ordinal)) throw new InvalidOperationException("FFmpeg must include the libx264 and AAC encoders. Select the bundled FFmpeg in configuration.");
    }

    public async Task<MediaInfo> ProbeAsync(string path, CancellationToken token = default)
    {
        // A single ffprobe call returns the first video stream's size and frame rate plus every
        // packet's pts and duration as JSON.
        using var doc = JsonDocument.Parse(await ProcessAsync(config.FfprobePath, ["-v", "error", "-show_streams", "-select_streams", "v:0", "-show_packets", "-show_entries", "packet=pts_time,duration_time:stream=width,height,r_frame_rate", "-of", "json", path], token));
        var streams = doc.RootElement.GetProperty("streams"); if (streams.GetArrayLength() == 0) throw new InvalidDataException("No video stream: " + path);
        var stream = streams[0]; var parts = stream.GetProperty("r_frame_rate").GetString()!.Split('/');
        // r_frame_rate is a fraction: "60000/1001" gives about 59.94 fps. A zero denominator is
        // raised to 1, so the numerator is used as is.
        double fps = double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture) / Math.Max(1, double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
        // Sentinels: first stays infinite if no packet carries a pts, and the check below catches
        // that.
        double first = double.PositiveInfinity, end = double.NegativeInfinity;
        foreach (var p in doc.RootElement.GetProperty("packets").EnumerateArray())
            if (p.TryGetProperty("pts_time", out var pt))
            {
                // A packet without a duration falls back to one frame's time, 1/fps.
                double t = double.Parse(pt.GetString()!, System.Globalization.CultureInfo.InvariantCulture); double d = p.TryGetProperty("duration_time", out var dt) ? double.Parse(dt.GetString()!, System.Globalization.CultureInfo.InvariantCulture) : 1 / fps;
                // The span runs from the smallest pts to the largest pts plus duration, so packets
                // stored out of pts order still count. Example: pts 1.0 and 1.05, each 1/60 s
                // long, give first 1.0 and a duration of about 0.0667.
                first = Math.Min(first, t); end = Math.Max(end, t + (d > 0 ? d : 1 / fps));
            }
        if (!double.IsFinite(first) || end <= first) throw new InvalidDataException("Empty video: " + path);
        // A second call lists only the audio streams, and its array length becomes the track
        // count.
        using var audio = JsonDocument.Parse(await ProcessAsync(config.FfprobePath, ["-v", "error", "-select_streams", "a", "-show_entries", "stream=index", "-of", "json", path], token));
        // The last argument is one frame's duration at the probed rate.
        return new(first, end - first, stream.GetProperty("width").GetInt32(), stream.GetProperty("height").GetInt32(), audio.RootElement.GetProperty("streams").GetArrayLength(), 1 / fps);
    }

    /// <summary>
    /// Probes a raw file of a stopped run once and keeps the result in the run's RawMedia, keyed
    /// by the file's name under raw and trusted while the file's stamp still matches. The decode
    /// duration is the container's own duration, when it states one.
    /// </summary>
    public async Task<MediaInfo> ProbeClosedAsync(RunManifest run, string path, CancellationToken token = default)
    {
        // Only stopped runs are probed here, because a live file is still growing.
        if (!run.RecordingStopped) throw new InvalidOperationException("Cannot probe a live recording.");
        // The cache key is the path relative to the run's raw folder.
        var key = Path.GetRelativePath(Path.Combine(run.Directory, "raw"), path);
        // A cached entry is reused only while its stored file stamp still matches the file on
        // disk.
        if (run.RawMedia.TryGetValue(key, out var cached) && cached.File.Matches(path)) return cached.Info;
        // The stamp is taken before probing. If the file changes during the probe, the next call's
        // stamp check fails and the file is probed again.
        var stamp = MediaFileStamp.Read(path);
        var info = await ProbeAsync(path, token);
        // A third ffprobe call reads the container duration. If it is missing or cannot be parsed,
        // DecodeDuration keeps whatever ProbeAsync set.
        using var format = JsonDocument.Parse(await ProcessAsync(config.FfprobePath, ["-v", "error", "-show_entries", "format=duration", "-of", "json", path], token));
        if (format.RootElement.TryGetProperty("format", out var container) && container.TryGetProperty("duration", out var duration)
            && double.TryParse(duration.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var seconds))
            info = info with { DecodeDuration = seconds };
        run.RawMedia[key] = new CachedMediaInfo(stamp, info);
        return info;
    }

    /// <summary>
    /// Request times are seconds on the timeline formed by playing rawFiles back to back. Example:
    /// two 10 s files and a request for 8–13 give FirstPts+8..+10 from the first file and
    /// FirstPts+0..+3 from the second.
    /// </summary>
    public async Task<string> ExportAsync(RunManifest run, ClipRequest request, IReadOnlyList<string> rawFiles, CancellationToken token)
    {
        var pieces = new List<(string Path, MediaInfo Info, double Start, double End)>();
        double consumed = 0;
        foreach (var path in rawFiles)
        {
            // Every raw file must resolve inside the run's raw folder before it is probed.
            MediaExporter.EnsureOwned(Path.Combine(run.Directory, "raw"), path);
            if (!cache.TryGetValue(path, out var info)) cache[path] = info = await ProbeAsync(path, token);
            double wanted0 = Math.Max(request.Start, consumed), wanted1 = Math.Min(request.End, consumed + info.VideoDuration);
            // Overlaps of 1 ms or less are dropped instead of becoming near-empty pieces.
            if (wanted1 > wanted0 + .001) pieces.Add((path, info, info.FirstPts + wanted0 - consumed, info.FirstPts + wanted1 - consumed));
            consumed += info.VideoDuration;
            // Reading stops once the files reach within 2 ms of the requested end.
            if (consumed >= request.End - .002) break;
        }
        // A shortfall of up to 75 ms is tolerated. Anything more, or having no pieces at all,
        // aborts with the raw files left in place.
        if (consumed < request.End - .075 || pieces.Count == 0) throw new InvalidDataException($"Source coverage missing: need {request.End:F3}s, have {consumed:F3}s. Raw recordings retained.");
        // Manual clips go to a Manual folder under the output directory, and all others go to the
        // run's clips folder.
        string folder = request.Clip.Manual ? Path.Combine(run.OutputDirectory, "Manual") : Path.Combine(run.Directory, "clips");
        Directory.CreateDirectory(folder);
        // Ids are cut to their first 8 characters, so an id shorter than that throws here.
        string output = Path.Combine(folder, $"{SafeName(request.Map.Name)}_{request.Map.Id[..8]}_{request.Clip.Id[..8]}_r{request.Revision}.mkv");
        // Uses a single render with no batching. An existing file at this name is validated, not
        // rebuilt.
        await RenderPiecesAsync(run, pieces, output, token);
        return output;
    }

    public async Task<string> CompleteAsync(RunManifest run, MapRecording map, CancellationToken token, string? outputPath = null, ProgressScope? progress = null)
    {
        var pieces = new List<(string Path, MediaInfo Info, double Start, double End)>();
        // Loaded runs, seeded with the current one, so each source run is read from disk at most
        // once.
        var origins = new Dictionary<string, RunManifest> { [run.Id] = run };
        // Runs whose intervals have already been bound. The set makes BindAsync run once per
        // source run.
        var bound = new HashSet<string>(StringComparer.Ordinal);
        if (!map.Completed) throw new InvalidOperationException("Only completed maps are rendered.");
        foreach (var clip in map.SuccessfulClips)
        {
            // Clips with no real length add nothing.
            if (clip.RequestedEnd <= clip.Start + .001) continue;
            // A clip with no SourceRunId is rendered from its saved snapshot file, taken whole,
            // and the snapshot must be at the current revision.
            if (clip.SourceRunId is null)
            {
                if (clip.Path is null || clip.SavedRevision != clip.Revision) throw new InvalidDataException("Missing legacy snapshot. Recover the 0.1.x session first.");
                MediaExporter.EnsureOwned(Path.Combine(run.OutputDirectory, ".autorecord"), clip.Path);
                var i = await ProbeAsync(clip.Path, token); pieces.Add((clip.Path, i, i.FirstPts, i.FirstPts + i.VideoDuration));
                continue;
            }
            if (clip.Sources.Count == 0)
            {
                // A clip with no stored intervals borrows them from its origin run after that
                // run's intervals are bound. Single throws unless the clip id appears exactly once
                // there.
                if (!origins.TryGetValue(clip.SourceRunId, out var origin)) origins[clip.SourceRunId] = origin = IntervalSources.LoadRun(run.OutputDirectory, clip.SourceRunId);
                if (bound.Add(clip.SourceRunId)) await IntervalSources.BindAsync(origin, this, token);
                clip.Sources = origin.Maps.SelectMany(m => m.SuccessfulClips).Single(c => c.Id == clip.Id).Sources;
            }
            double covered = 0;
            foreach (var source in clip.Sources)
            {
                // Each interval must belong to the clip's own source run, name a relative file,
                // and have finite bounds with 0 ≤ Start < End.
                if (source.RunId != clip.SourceRunId || Path.IsPathFullyQualified(source.FileName) || !double.IsFinite(source.Start) || !double.IsFinite(source.End) || source.Start < 0 || source.End <= source.Start) throw new InvalidDataException("Invalid source interval.");
                // Raw files of another run are found under that run's directory, resolved from the
                // output directory.
                string sourceRoot = source.RunId == run.Id ? run.Directory : IntervalSources.RunDirectory(run.OutputDirectory, source.RunId);
                string path = Path.Combine(sourceRoot, "raw", source.FileName);
                MediaExporter.EnsureOwned(Path.Combine(sourceRoot, "raw"), path);
                if (!cache.TryGetValue(path, out var info)) cache[path] = info = await ProbeAsync(path, token);
                // An interval may run up to 75 ms past the probed video. The overrun is cut off
                // and does not count toward coverage.
                if (source.End > info.VideoDuration + .075) throw new InvalidDataException("Source interval extends beyond the raw file.");
                double availableEnd = Math.Min(source.End, info.VideoDuration);
                pieces.Add((path, info, info.FirstPts + source.Start, info.FirstPts + availableEnd));
                covered += availableEnd - source.Start;
            }
            // The summed intervals must be within 75 ms of the clip's requested length. For
            // example, 5.00 s requested and 4.95 s covered passes.
            if (Math.Abs(covered - (clip.RequestedEnd - clip.Start)) > .075) throw new InvalidDataException("Source interval coverage is incomplete. Raw recordings retained.");
        }
        if (pieces.Count == 0) throw new InvalidDataException("No successful intervals to render.");
        // The Completed folder is created even when a custom outputPath points elsewhere.
        Directory.CreateDirectory(Path.Combine(run.OutputDirectory, "Completed"));
        string output = outputPath ?? CompletedPath(run, map);
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // Batch files for long maps go to a per-map merge folder inside the run directory.
        await RenderManyAsync(run, pieces, output, Path.Combine(run.Directory, "merge", map.Id), token, progress);
        return output;
    }

    /// <summary>
    /// The name joins the safe map name, the run's creation time, the first 8 characters of the map
    /// id, and suffixes for user-ended and partial maps.
    /// </summary>
    public static string CompletedPath(RunManifest run, MapRecording map) => Path.Combine(run.OutputDirectory, "Completed", $"{SafeName(map.Name)}_{run.Created:yyyyMMdd_HHmmss}_{map.Id[..8]}{(map.UserFinished ? "_user-ended" : "")}{(map.Partial ? "_partial" : "")}.mkv");

    public async Task RenderRangesAsync(string input, IReadOnlyList<VideoRange> ranges, string output, string scratch, CancellationToken token, ProgressScope? progress = null)
    {
        var info = await ProbeAsync(input, token);
        var pieces = ranges.Select(r => (input, info, r.Start, r.End)).ToList();
        // Ranges are absolute timestamps in the input's own timeline. Each must lie within the
        // probed span, give or take 1 ms, and End must exceed Start.
        if (pieces.Count == 0 || pieces.Any(p => !double.IsFinite(p.Item3) || !double.IsFinite(p.Item4) || p.Item3 < info.FirstPts - .001 || p.Item4 > info.FirstPts + info.VideoDuration + .001 || p.Item4 <= p.Item3)) throw new InvalidDataException("Invalid non-black intervals.");
        Directory.CreateDirectory(scratch);
        // A throwaway manifest whose Directory is the scratch folder, so the graph files are
        // written there.
        await RenderManyAsync(new RunManifest { Directory = scratch }, pieces, output, scratch, token, progress);
    }

    private async Task RenderManyAsync(RunManifest run, List<(string Path, MediaInfo Info, double Start, double End)> pieces, string output, string scratch, CancellationToken token, ProgressScope? progress = null)
    {
        // The tolerance grows with the number of pieces: 60 pieces allow 0.15 + 1 = 1.15 s of
        // drift.
        double expected = pieces.Sum(p => p.End - p.Start);
        double tolerance = .15 + pieces.Count / 60.0;
        // An existing output is only validated, so a finished render is not redone.
        if (File.Exists(output)) { await ValidateAsync(output, expected, token, tolerance, progress); return; }
        // Up to 32 pieces are encoded in one ffmpeg run. Larger lists are encoded 32 at a time
        // into scratch files, and those files are then joined.
        if (pieces.Count <= 32) { await RenderPiecesAsync(run, pieces, output, token, progress?.Slice(0, .9)); }
        else
        {
            var batches = new List<string>(); Directory.CreateDirectory(scratch);
            double cursor = 0;
            foreach (var group in pieces.Chunk(32))
            {
                string path = Path.Combine(scratch, "raw_batch_" + Guid.NewGuid().ToString("N") + ".mkv");
                // Each batch's progress share is its length over the total, scaled into the first
                // 45%. A 30 s batch of 120 s takes 0.1125.
                double share = group.Sum(p => p.End - p.Start) / expected * .45;
                await RenderPiecesAsync(run, group.ToList(), path, token, progress?.Slice(cursor, share));
                cursor += share; batches.Add(path);
            }
            await JoinFilesAsync(batches, output, scratch, token, progress?.Slice(.45, .4));
            await ValidateAsync(output, expected, token, tolerance, progress?.Slice(.85, .05));
            // Each batch file is checked to lie inside scratch before it is deleted.
            foreach (string path in batches) { MediaExporter.EnsureOwned(scratch, path); File.Delete(path); }
        }
        await ValidateAsync(output, expected, token, tolerance, progress?.Slice(.9, .1));
    }

    private async Task RenderPiecesAsync(RunManifest run, List<(string Path, MediaInfo Info, double Start, double End)> pieces, string output, CancellationToken token, ProgressScope? progress = null)
    {
        var baseline = pieces[0].Info;
        // Every piece must match the first piece's width, height and audio track count, because
        // the concat filter needs uniform inputs.
        if (pieces.Any(p => p.Info.Width != baseline.Width || p.Info.Height != baseline.Height || p.Info.AudioTracks != baseline.AudioTracks)) throw new InvalidDataException("OBS video/audio settings changed during recording.");
        double expected = pieces.Sum(p => p.End - p.Start);
        if (File.Exists(output)) { await ValidateAsync(output, expected, token, .15 + pieces.Count / 60.0, progress); return; }
        string temporary = output + "." + Guid.NewGuid().ToString("N") + ".part.mkv";
        // Each piece is its own input. With -seek_timestamp, -ss is an absolute timestamp, and
        // -copyts keeps the original timestamps so the trims below can use absolute values.
        // Seeking starts 1 s early (never below 0): a piece at 12.3–15 opens at 11.3.
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-xerror", "-nostdin", "-n", "-copyts" }; foreach (var p in pieces) args.AddRange(["-seek_timestamp", "1", "-ss", Number(Math.Max(0, p.Start - 1)), "-threads", "1", "-i", p.Path]);
        var filters = new List<string>(); string concatInputs = ""; int tracks = Math.Max(1, baseline.AudioTracks);
        for (int i = 0; i < pieces.Count; i++)
        {
            // The video is trimmed to the piece's absolute span and then rebased to start at zero.
            var p = pieces[i]; filters.Add($"[{i}:v:0]trim=start={Number(p.Start)}:end={Number(p.End)},setpts=PTS-STARTPTS[v{i}]"); concatInputs += $"[v{i}]";
            // Each audio track is trimmed the same way, resampled to 48 kHz, then padded and cut
            // to exactly the video length d, so audio and video stay aligned across the concat.
            for (int a = 0; a < baseline.AudioTracks; a++) { string d = Number(p.End - p.Start); filters.Add($"[{i}:a:{a}]atrim=start={Number(p.Start)}:end={Number(p.End)},asetpts=PTS-STARTPTS,aresample=48000,apad=whole_dur={d},atrim=duration={d}[a{i}_{a}]"); concatInputs += $"[a{i}_{a}]"; }
            // Without audio, a silent stereo stream of the piece's length stands in, so concat
            // always has at least one audio output to pace against.
            if (baseline.AudioTracks == 0) { filters.Add($"anullsrc=r=48000:cl=stereo,atrim=duration={Number(p.End - p.Start)}[clock{i}]"); concatInputs += $"[clock{i}]"; }
        }
        string outs = "[outv]" + string.Concat(Enumerable.Range(0, tracks).Select(a => $"[outa{a}]"));
        filters.Add($"{concatInputs}concat=n={pieces.Count}:v=1:a={tracks}{outs}");
        // That silent output is discarded and is never mapped.
        if (baseline.AudioTracks == 0) filters.Add("[outa0]anullsink");
        // The graph goes to a file rather than the command line. It is deleted only after a
        // successful move.
        string graph = Path.Combine(run.Directory, "graph_" + Guid.NewGuid().ToString("N") + ".txt"); File.WriteAllText(graph, string.Join(';', filters));
        args.AddRange(["-filter_complex_threads", "1", await FilterFileOptionAsync(token), graph, "-map", "[outv]"]);
        for (int i = 0; i < baseline.AudioTracks; i++) args.AddRange(["-map", $"[outa{i}]"]);
        // passthrough keeps each source frame's timestamp instead of forcing a constant rate.
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", config.Crf.ToString(System.Globalization.CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", "-fps_mode", "passthrough", "-threads", "2", "-c:a", "aac", "-b:a", "192k", "-ar", "48000", temporary]);
        await FfmpegAsync(config.FfmpegPath, args, token, expected, progress?.Slice(0, .9), "encoding");
        // The temporary file is validated before it is moved, and the move refuses to overwrite,
        // so only a checked file ever takes the final name.
        await ValidateAsync(temporary, expected, token, .15 + pieces.Count / 60.0, progress?.Slice(.9, .1)); File.Move(temporary, output, false); File.Delete(graph);
    }

    public async Task<string> MergeAsync(RunManifest run, MapRecording map, CancellationToken token)
    {
        var clips = map.SuccessfulClips.ToList();
        // Every successful clip must be saved at its current revision and exist on disk.
        if (!map.Completed || clips.Count == 0 || clips.Any(c => c.SavedRevision != c.Revision || c.Path is null || !File.Exists(c.Path))) throw new InvalidDataException("Map has missing successful clips. Recovery files retained.");
        string folder = Path.Combine(run.OutputDirectory, "Completed"); Directory.CreateDirectory(folder);
        // Unlike CompletedPath, this name has no user-ended suffix.
        string output = Path.Combine(folder, $"{SafeName(map.Name)}_{run.Created:yyyyMMdd_HHmmss}_{map.Id[..8]}{(map.Partial ? "_partial" : "")}.mkv");
        // The expected length is the sum of SavedEnd − Start, with 0.25 s plus 50 ms per clip of
        // tolerance.
        if (File.Exists(output)) { await ValidateAsync(output, clips.Sum(c => c.SavedEnd - c.Start), token, .25 + clips.Count * .05); return output; }
        await JoinFilesAsync(clips.Select(c => c.Path!).ToArray(), output, Path.Combine(run.Directory, "merge", map.Id), token);
        await ValidateAsync(output, clips.Sum(c => c.SavedEnd - c.Start), token, .25 + clips.Count * .05);
        return output;
    }

    private async Task JoinFilesAsync(IReadOnlyList<string> originalSources, string output, string scratch, CancellationToken token, ProgressScope? progress = null)
    {
        Directory.CreateDirectory(scratch);
        IReadOnlyList<string> sources = originalSources;
        // More than 32 files are joined recursively: each group of 32 becomes a batch file, and
        // the batch files are then joined the same way.
        if (sources.Count > 32)
        {
            var batches = new List<string>(); double cursor = 0; var durations = new List<double>();
            // Each source is probed here only to weight its group's share of the first 45% of
            // progress.
            foreach (var source in sources) durations.Add((await ProbeAsync(source, token)).VideoDuration);
            double total = durations.Sum(); int index = 0;
            foreach (var group in sources.Chunk(32))
            {
                string batch = Path.Combine(scratch, "batch_" + Guid.NewGuid().ToString("N") + ".mkv");
                double share = durations.Skip(index).Take(group.Length).Sum() / total * .45;
                await JoinFilesAsync(group, batch, scratch, token, progress?.Slice(cursor, share));
                cursor += share; index += group.Length; batches.Add(batch);
            }
            // With more than 1024 sources there are over 32 batches, so the final join splits them
            // again.
            sources = batches; await JoinFilesAsync(sources, output, scratch, token, progress?.Slice(.45, .55)); return;
        }
        string temporary = output + "." + Guid.NewGuid().ToString("N") + ".part.mkv";
        var args = new List<string> { "-hide_banner", "-loglevel", "error", "-xerror", "-nostdin", "-n", "-copyts" };
        var filters = new List<string>(); string inputs = ""; int tracks = -1; double expected = 0;
        for (int i = 0; i < sources.Count; i++)
        {
            var info = await ProbeAsync(sources[i], token); expected += info.VideoDuration;
            // The first file fixes the track count, and any file with a different count aborts the
            // join.
            if (tracks < 0) tracks = info.AudioTracks; else if (tracks != info.AudioTracks) throw new InvalidDataException("Saved clips have incompatible audio tracks.");
            args.AddRange(["-threads", "1", "-i", sources[i]]);
            // Whole files are used: video is only rebased to zero and is not trimmed.
            filters.Add($"[{i}:v:0]setpts=PTS-STARTPTS[v{i}]"); inputs += $"[v{i}]";
            // Audio is cut to the file's video span, so a longer audio track does not stretch its
            // segment.
            for (int a = 0; a < tracks; a++) { filters.Add($"[{i}:a:{a}]atrim=start={Number(info.FirstPts)}:end={Number(info.FirstPts + info.VideoDuration)},asetpts=PTS-STARTPTS[a{i}_{a}]"); inputs += $"[a{i}_{a}]"; }
            // Silent audio of the file's video length paces the concat when no file has audio.
            if (tracks == 0) { filters.Add($"anullsrc=r=48000:cl=stereo,atrim=duration={Number(info.VideoDuration)}[clock{i}]"); inputs += $"[clock{i}]"; }
        }
        int outputTracks = Math.Max(1, tracks); string outs = "[v]" + string.Concat(Enumerable.Range(0, outputTracks).Select(a => $"[a{a}]"));
        filters.Add($"{inputs}concat=n={sources.Count}:v=1:a={outputTracks}{outs}"); if (tracks == 0) filters.Add("[a0]anullsink");
        string graph = Path.Combine(scratch, "graph_" + Guid.NewGuid().ToString("N") + ".txt"); File.WriteAllText(graph, string.Join(';', filters));
        args.AddRange(["-filter_complex_threads", "1", await FilterFileOptionAsync(token), graph, "-map", "[v]"]); for (int i = 0; i < tracks; i++) args.AddRange(["-map", $"[a{i}]"]);
        args.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-crf", config.Crf.ToString(System.Globalization.CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", "-fps_mode", "passthrough", "-threads", "2", "-c:a", "aac", "-b:a", "192k", "-ar", "48000", temporary]);
        await FfmpegAsync(config.FfmpegPath, args, token, expected, progress?.Slice(0, .9), "encoding");
        // A joined file is held to a tighter 0.1 s tolerance.
        await ValidateAsync(temporary, expected, token, .1, progress?.Slice(.9, .1)); File.Move(temporary, output, false); File.Delete(graph);
    }

    public async Task ValidateAsync(string path, double expected, CancellationToken token, double tolerance = .15, ProgressScope? progress = null)
    {
        var info = await ProbeAsync(path, token);
        // The probed length must be within tolerance of the expected length before the slower
        // decode check runs.
        if (Math.Abs(info.VideoDuration - expected) > tolerance) throw new InvalidDataException($"Export duration mismatch ({info.VideoDuration:F3}s / {expected:F3}s).");
        // Fully decodes every stream into the null muxer. With -xerror, any decode error gives a
        // non-zero exit, and ProcessAsync turns that into an exception.
        await FfmpegAsync(config.FfmpegPath, ["-hide_banner", "-loglevel", "error", "-xerror", "-nostdin", "-threads", "1", "-i", path, "-map", "0", "-f", "null", "-"], token, info.VideoDuration, progress, "verifying");
    }

    public static string SafeName(string value)
    {
        // Windows-reserved characters are added on every platform, so names stay valid when copied
        // between systems.
        var invalid = Path.GetInvalidFileNameChars().Concat("<>:\"/\\|?*\r\n").ToHashSet();
        string safe = new(value.Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        // Spaces and trailing dots are removed, so " Level: 1. " becomes "Level_ 1". An empty
        // result falls back to "map", and names are cut to 70 characters.
        safe = safe.Trim().TrimEnd('.');
        if (string.IsNullOrEmpty(safe)) safe = "map";
        return safe[..Math.Min(safe.Length, 70)];
    }
    /// <summary>
    /// The root gets a trailing separator, so a sibling such as raw2 does not pass as inside raw.
    /// Each folder from the file's parent up to the root, and the file itself, must not be a
    /// reparse point.
    /// </summary>
    public static void EnsureOwned(string root, string path) { var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; if (!Path.GetFullPath(path).StartsWith(rootFull, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)) throw new InvalidDataException("File is outside the managed recording directory."); for (var dir = new FileInfo(Path.GetFullPath(path)).Directory; dir is not null && dir.FullName.Length >= rootFull.TrimEnd(Path.DirectorySeparatorChar).Length; dir = dir.Parent) if (dir.Exists && (dir.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Managed directory must not contain links or junctions."); if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Managed file must not be a link."); }
    /// <summary>FFmpeg progress carries output timestamps: fractional progress is relative to that timeline, not absolute input time.</summary>
    public static async Task<string> FfmpegAsync(string executable, IEnumerable<string> args, CancellationToken token, double duration, ProgressScope? progress, string stage, double timestampOrigin = 0)
    {
        // With progress, ffmpeg writes key=value progress to stderr every 0.5 s. The fraction is
        // the output time minus timestampOrigin over duration, with duration floored at 1 ms.
        progress?.Update(0, stage);
        var output = await ProcessAsync(executable, progress is null ? args : new[] { "-nostats", "-stats_period", "0.5", "-progress", "pipe:2" }.Concat(args), token, progress is null ? null : seconds => progress.Update((seconds - timestampOrigin) / Math.Max(.001, duration), stage));
        progress?.Complete(stage);
        return output;
    }
    public static async Task<string> ProcessAsync(string executable, IEnumerable<string> args, CancellationToken token,
        Action<double>? reportSeconds = null)
    {
        // ArgumentList passes each argument to the process as a separate item, so spaces in paths
        // need no quoting.
        var info = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute=false, CreateNoWindow=true, RedirectStandardOutput=true, RedirectStandardError=true }; foreach (var a in args) info.ArgumentList.Add(a);
        using var process = System.Diagnostics.Process.Start(info) ?? throw new IOException("Unable to start " + executable);
        // Lowering the priority is best effort. Its failure, for example when the process has
        // already exited, is ignored.
        try { process.PriorityClass = System.Diagnostics.ProcessPriorityClass.BelowNormal; } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        // stdout is read at the same time as stderr, so neither pipe can fill and block the child.
        var stdout = process.StandardOutput.ReadToEndAsync(token);
        Exception? progressFailure = null;
        // Without a callback, stderr is read whole and used only for error text.
        Task<string> StderrAsync() => reportSeconds is null ? process.StandardError.ReadToEndAsync(token) : ProgressOnlyAsync();
        async Task<string> ProgressOnlyAsync()
        {
            var raw = new StringBuilder();
            double? seconds = null;
            string? line;
            while ((line = await process.StandardError.ReadLineAsync(token)) is not null)
            {
                int equals = line.IndexOf('=');
                string key = equals <= 0 ? "" : line[..equals];
                // out_time_us is in microseconds: 2500000 becomes 2.5 s.
                if (reportSeconds is not null && key == "out_time_us")
                {
                    if (double.TryParse(line[(equals + 1)..], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out double value)
                        && double.IsFinite(value))
                        seconds = value / 1_000_000.0;
                }
                else if (reportSeconds is not null && key == "progress")
                {
                    // Keep draining FFmpeg after a consumer failure; aborting
                    // the consumer must not leave the child process stalled.
                    if (seconds is double parsed && progressFailure is null)
                    {
                        // The first callback failure is kept, and no further reports are sent,
                        // while reading goes on until the child exits.
                        try { reportSeconds(parsed); }
                        catch (Exception ex) { progressFailure = ex; }
                    }
                }
                else if ((reportSeconds is null || (key != "frame" && key != "speed" && key != "fps"
                    && key != "bitrate" && key != "total_size" && key != "dup_frames"
                    && key != "out_time_ms" && key != "drop_frames" && key != "out_time"
                    && !key.StartsWith("stream_", StringComparison.Ordinal)))
                    && raw.Length < 1500)
                    raw.AppendLine(line);
            }
            // Only non-progress lines are kept, up to about 1500 characters, as text for error
            // messages.
            return raw.ToString();
        }
        var stderr = StderrAsync();
        // On cancellation or a read failure, the whole process tree is killed before the exception
        // is rethrown.
        try { await Task.WhenAll(process.WaitForExitAsync(token), stderr, stdout); }
        catch { if (!process.HasExited) process.Kill(true); throw; }
        string output = await stdout;
        string e = await stderr;
        // A failed run reports the tool's file name, its exit code and up to 1500 characters of
        // stderr.
        if (process.ExitCode != 0) throw new IOException($"{Path.GetFileName(executable)} failed ({process.ExitCode}): {e[..Math.Min(e.Length, 1500)]}");
        // A callback failure is rethrown with its original stack, and only after the child has
        // exited successfully.
        if (progressFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(progressFailure).Throw();
        return output;
    }
}
