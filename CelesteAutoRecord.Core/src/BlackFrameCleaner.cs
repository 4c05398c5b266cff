/*
 * Finds black stretches in a video with FFmpeg's blackdetect filter and produces a copy with those
 * stretches cut out. Detection decodes a time range and parses the printed frame metadata into
 * black intervals. Union and Subtract then turn those intervals into the ranges to keep.
 * CleanAsync chains probe, detection, subtraction and rendering (or a plain copy when nothing is
 * black), and rejects the result if its duration does not match.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace CelesteAutoRecord.Core;
/// <summary>
/// Times in seconds, on the video's own timestamp scale.
/// </summary>
public sealed record VideoRange(double Start, double End);
public sealed record BlackCleanupResult(double OriginalSeconds, double FinalSeconds, double RemovedSeconds, int RemovedIntervals);
public sealed class BlackFrameCleaner
{
    private readonly RecorderConfig config;
    /// <summary>
    /// When true, Filter loosens the black thresholds for lossy encodes.
    /// </summary>
    private readonly bool encodingSafety;
    public BlackFrameCleaner(RecorderConfig config, bool encodingSafety = false) { this.config = config; this.encodingSafety = encodingSafety; }
    public async Task<List<VideoRange>> DetectAsync(string input, CancellationToken token, ProgressScope? progress = null)
    {
        var info = await new MediaExporter(config).ProbeAsync(input, token);
        return await DetectRangeAsync(input, info, new(info.FirstPts, info.FirstPts + info.VideoDuration), token, progress);
    }
    /// <summary>
    /// Builds the FFmpeg filter chain. settb makes timestamps whole microseconds, and
    /// metadata=print writes each frame's black markers to stdout for Parse.
    /// </summary>
    internal static string Filter(RecorderConfig config, bool encodingSafety = false)
    {
        // Loosening applies only with the safety flag and Crf above zero. Example: pixel 0.1
        // becomes 0.10456…, capped at 0.2; picture 0.98 becomes 0.979, floored at 0.9.
        var loosen = encodingSafety && config.Crf > 0;
        var pixel = loosen ? Math.Min(.2, config.BlackPixelThreshold + 0.0045662100456621) : config.BlackPixelThreshold;
        var picture = loosen ? Math.Max(.9, config.BlackPictureThreshold - .001) : config.BlackPictureThreshold;
        return string.Create(CultureInfo.InvariantCulture,
            $"settb=expr=1/1000000,blackdetect=d=0:pix_th={pixel}:" +
            $"pic_th={picture},metadata=mode=print:file=-:direct=1");
    }
    public async Task<List<VideoRange>> DetectRangeAsync(string input, MediaInfo info,
        VideoRange range, CancellationToken token, ProgressScope? progress = null)
    {
        // The range must lie within the stream, with 1 ms of slack, and must have positive length.
        if (range.Start < info.FirstPts - .001 || range.End > info.FirstPts +
            info.VideoDuration + .001 || range.End <= range.Start)
        {
            throw new InvalidDataException("Invalid black-detection interval.");
        }
        // Seeking starts up to one second early (never below 0) and -copyts keeps absolute times,
        // so trim can cut exactly at range.Start; the length adds one frame past End.
        var decodeStart = Math.Max(0, range.Start - 1);
        var result = await MediaExporter.FfmpegAsync(config.FfmpegPath,
            ["-hide_banner", "-loglevel", "error", "-xerror", "-nostdin",
             "-copyts", "-seek_timestamp", "1",
             "-ss", Number(decodeStart), "-t",
             Number(range.End - decodeStart + info.FrameDuration),
             "-threads", "1", "-i", input,
             "-map", "0:v:0", "-an", "-vf", string.Concat(
                $"trim=start={Number(range.Start)}:end={Number(range.End)},",
                Filter(config, encodingSafety)),
             "-fps_mode", "passthrough",
             "-enc_time_base:v", "1:1000000", "-f", "null", "-"],
            token, range.End - range.Start, progress, "scanning_black", range.Start);
        // An interval still open when output ends is closed at range.End.
        return Parse(result, range.End);
    }
    /// <summary>
    /// A frame line sets the current time from its microsecond pts: 2500000 gives 2.5 s. A later
    /// black_start or black_end uses that frame time, and falls back to the printed value only
    /// before any frame line. An end with no open start is dropped, and a second start replaces the
    /// first.
    /// </summary>
    internal static List<VideoRange> Parse(string metadata, double end)
    {
        var ranges = new List<VideoRange>();
        double? start = null, displayTime = null;
        foreach (Match match in Regex.Matches(metadata,
            @"frame:\d+\s+pts:\s*(-?\d+)\s+pts_time:[^\r\n]+|lavfi\.black_(start|end)=([-+0-9.eE]+)"))
        {
            if (match.Groups[1].Success)
            {
                displayTime = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture) / 1000000d;
                continue;
            }
            var timestamp = displayTime ?? double.Parse(match.Groups[3].Value,
                CultureInfo.InvariantCulture);
            if (!double.IsFinite(timestamp))
            {
                throw new InvalidDataException("Invalid black-frame timestamp.");
            }
            if (match.Groups[2].Value == "start") { start = timestamp; continue; }
            if (start is null) { continue; }
            ranges.Add(new(start.Value, timestamp));
            start = null;
        }
        if (start is not null) { ranges.Add(new(start.Value, end)); }
        return ranges;
    }
    /// <summary>
    /// Sorts by start and merges overlapping or touching ranges within 1e-6 s: (1,2), (1.5,3),
    /// (3.0000005,4) become (1,4).
    /// </summary>
    public static List<VideoRange> Union(IEnumerable<VideoRange> ranges)
    {
        var result = new List<VideoRange>();
        foreach (var range in ranges.OrderBy(r => r.Start))
        {
            if (result.Count > 0 && range.Start <= result[^1].End + 1e-6)
            {
                result[^1] = new(result[^1].Start, Math.Max(result[^1].End, range.End));
            }
            else
            {
                result.Add(range);
            }
        }
        return result;
    }
    /// <summary>
    /// Walks the merged holes with a cursor and keeps the gaps between them, dropping gaps of 1 ms
    /// or less. Example: range (0,10) with holes (2,3) and (9.9995,12) gives (0,2) and (3,9.9995).
    /// </summary>
    public static List<VideoRange> Subtract(VideoRange range, IEnumerable<VideoRange> black)
    {
        var result = new List<VideoRange>(); var cursor = range.Start;
        foreach (var hole in Union(black))
        {
            if (hole.End <= cursor || hole.Start >= range.End) { continue; }
            var start = Math.Max(cursor, hole.Start);
            if (start > cursor + .001) { result.Add(new(cursor, start)); }
            cursor = Math.Min(range.End, hole.End);
        }
        if (range.End > cursor + .001) { result.Add(new(cursor, range.End)); }
        return result;
    }
    public async Task<BlackCleanupResult> CleanAsync(string input, string output,
        string scratch, CancellationToken token = default, ProgressScope? progress = null)
    {
        // Paths are compared fully resolved, ignoring case on Windows, so the input is never
        // overwritten in place.
        if (Path.GetFullPath(input).Equals(Path.GetFullPath(output),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
        {
            throw new ArgumentException("Black cleanup needs a separate output file.");
        }
        var media = new MediaExporter(config);
        var info = await media.ProbeAsync(input, token);
        // Detection always uses the loosened thresholds and takes the first progress slice.
        var black = await new BlackFrameCleaner(config, true).DetectRangeAsync(
            input, info, new(info.FirstPts, info.FirstPts + info.VideoDuration),
            token, progress?.Slice(0, .2));
        var ranges = Subtract(new(info.FirstPts, info.FirstPts + info.VideoDuration), black);
        if (ranges.Count == 0)
        {
            throw new InvalidDataException(
                "All frames were black. Original videos retained; check the OBS capture source.");
        }
        var expected = ranges.Sum(r => r.End - r.Start);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        if (black.Count == 0)
        {
            // An output that already exists is kept rather than copied over, but is still
            // validated.
            if (!File.Exists(output)) { File.Copy(input, output); }
            await media.ValidateAsync(output, info.VideoDuration, token, .15, progress?.Slice(.2, .8));
        }
        else
        {
            await media.RenderRangesAsync(input, ranges, output, scratch, token,
                progress?.Slice(.2, .8));
        }
        var cleaned = await media.ProbeAsync(output, token);
        // Tolerance grows with the number of cuts: 3 kept ranges allow 0.05 + 3/60 = 0.1 s.
        if (Math.Abs(cleaned.VideoDuration - expected) > .05 + ranges.Count / 60d)
        {
            throw new InvalidDataException("Black cleanup duration mismatch.");
        }
        // RemovedIntervals counts the detected intervals before merging.
        return new(info.VideoDuration, cleaned.VideoDuration,
            Math.Max(0, info.VideoDuration - cleaned.VideoDuration), black.Count);
    }
    /// <summary>
    /// Fixed six decimals with a dot separator, whatever the culture: 4 gives "4.000000".
    /// </summary>
    internal static string Number(double value) => value.ToString("0.000000", CultureInfo.InvariantCulture);
}
