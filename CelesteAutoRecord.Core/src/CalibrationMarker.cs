/*
 * Draws and reads a 36×6 black-and-white cell marker that carries a 12-bit id, and uses markers
 * found in a recording's first eight seconds to measure how far the video clock sits from the game
 * clock. ApplyAsync probes the first raw recording. ReadAsync gets frame timestamps from ffprobe
 * and grayscale frames from ffmpeg, and runs Decode on each frame. Apply pairs the decoded ids
 * with the game times stored in the calibration, takes the median offset, rejects unsteady timing,
 * rebases the run and excludes the marker header.
 */
namespace CelesteAutoRecord.Core;
public static class CalibrationMarker
{
    public const int Columns = 36;
    public const int Rows = 6;
    /// <summary>
    /// Builds a 32-bit word from three parts: a fixed top byte, the id in bits 12–23, and a 12-bit
    /// CRC-style remainder in bits 0–11. The remainder comes from shifting the id in MSB first
    /// against a fixed polynomial. Decode uses it to reject words whose remainder does not match
    /// their id.
    /// </summary>
    public static uint Code(int id)
    {
        if (id is< 1 or > 4095) throw new ArgumentOutOfRangeException(nameof(id));
        uint rem = 0x0A53, poly = 0x80F;
        for (int i = 11; i >= 0; i--)
        {
            var bit = ((rem >> 11) ^ (uint)(id >> i)) & 1u;
            rem = (rem << 1 ^ (bit == 1 ? poly : 0u)) & 0xFFFu;
        }
        return 0xAC000000u | ((uint)id << 12) | rem;
    }
    /// <summary>
    /// Gives the colour of cell (x, y). The outer ring is white. In rows 2 and 3, columns 2–33
    /// carry the 32 code bits, with column 2 as bit 31 and column 33 as bit 0. Row 2 is white where
    /// a bit is 1 and row 3 where it is 0; all other cells are black. The != and == compare left to
    /// right, so the test reads (bit set) == (row is 2).
    /// </summary>
    public static bool White(int id, int x, int y) =>
        y is 0 or 5 || x is 0 or 35 ||
        (y is 2 or 3 && x is >= 2 and <= 33 && ((Code(id) >> (33 - x)) & 1u) != 0u == (y == 2));
    /// <summary>
    /// Treats a bright run of at least 144 pixels (four per cell) as the marker's top border and
    /// takes its width / 36 as the cell size. It then samples every cell centre below that run. It
    /// returns the first valid id found, scanning top to bottom and left to right, or null.
    /// </summary>
    public static int? Decode(ReadOnlySpan<byte> gray, int width, int height)
    {
        if (gray.Length != width * height) throw new ArgumentException("Invalid grayscale image.");
        for (int top = 0; top < height - 24; top++)
        for (int left = 0; left < width;)
        {
            if (gray[top * width + left] < 200) { left++; continue; }
            int first = left;
            while (left < width && gray[top * width + left] >= 200) left++;
            int widthRun = left - first;
            if (widthRun < Columns * 4) continue;
            // Example: a 180-pixel run gives 5-pixel cells, so row 2 is sampled at top + 12 and
            // column 0 at first + 2.
            double cell = widthRun / (double)Columns;
            if (top + Rows * cell > height) continue;
            uint value = 0;
            bool ok = true;
            for (int r = 0; r < Rows && ok; r++)
            for (int c = 0; c < Columns; c++)
            {
                int sy = (int)(top + (r + .5) * cell), sx = (int)(first + (c + .5) * cell);
                byte p = gray[sy * width + sx];
                // A mid-gray sample (56–199) means the grid is blurred or misaligned, so the
                // candidate is rejected rather than guessed.
                if (p is > 55 and < 200) { ok = false; break; }
                bool on = p >= 200;
                // Row 2 shifts its bits into value MSB first. Row 3 must show the complement of
                // each bit, so a cell that reads the same in both rows fails.
                if (r is 2 or 3 && c is >= 2 and <= 33)
                {
                    if (r == 2) value = (value << 1) | (on ? 1u : 0);
                    else if (on == ((value >> (33 - c) & 1u) != 0)) ok = false;
                }
                else if (on != (r is 0 or 5 || c is 0 or 35)) ok = false;
            }
            // Comparing the whole word with Code(id) also checks the fixed top byte and the
            // remainder. The id != 0 test comes first because Code throws for 0.
            int id = (int)(value >> 12) & 4095;
            if (ok && id != 0 && value == Code(id)) return id;
        }
        return null;
    }
}
public static class PictureClockCalibration
{
    private const int DecodeWidth = 640;
    public static void Apply(RunManifest run, IEnumerable<MarkerMatch> frames, double frameDuration)
    {
        var calibration = run.PictureCalibration ?? throw new InvalidDataException("Missing picture calibration.");
        if (calibration.State == "applied") return;
        if (!double.IsFinite(calibration.RecordingOffset) || !double.IsFinite(calibration.HeaderEnd) || calibration.Observations.Any(o => o.Id is < 1 or > 4095 || !double.IsFinite(o.GameTime)))
            throw new InvalidDataException("Invalid calibration clock observations.");
        var decoded = frames.ToArray();
        if (decoded.Any(f => !double.IsFinite(f.VideoTime))) throw new InvalidDataException("Invalid calibration video timestamps.");
        var observations = calibration.Observations.ToDictionary(o => o.Id, o => o.GameTime);
        // Keeps only ids that have a recorded game time, and for each id only its earliest frame,
        // since one marker can decode in several consecutive frames.
        var matches = decoded.Where(f => observations.ContainsKey(f.Id)).GroupBy(f => f.Id)
            .Select(g => g.OrderBy(f => f.VideoTime).First()).OrderBy(f => f.VideoTime).ToArray();
        if (matches.Length < 12 || matches[^1].VideoTime - matches[0].VideoTime < .8)
            throw new InvalidDataException("Calibration marker missing or too few frames. Check that OBS captures the entire Celeste window, including its HUD.");
        // Each offset is video time minus game time. The median, which is the upper middle for an
        // even count, resists stray frames.
        var offsets = matches.Select(f => f.VideoTime - observations[f.Id]).Order().ToArray();
        var measured = offsets[offsets.Length / 2];
        var deviations = offsets.Select(o => Math.Abs(o - measured)).Order().ToArray();
        var p95 = deviations[(int)((deviations.Length - 1) * .95)];
        var half = offsets.Length / 2;
        // At 60 fps (a frame of 0.0167 s), p95 may reach 0.025 s, and the lower and upper halves
        // of the sorted offsets may differ in mean by 0.033 s. p95 is taken at index floor((n − 1)
        // × 0.95), which for 12 matches is the second-largest deviation.
        if (!double.IsFinite(measured) || !double.IsFinite(frameDuration) || frameDuration <= 0 || frameDuration > .1 ||
            p95 > Math.Max(.012, frameDuration * 1.5) ||
            Math.Abs(offsets.Take(half).Average() - offsets.Skip(half).Average()) > Math.Max(.018, frameDuration * 2))
            throw new InvalidDataException("Calibration timing is unstable. Check OBS rendering/encoding overload, capture filters and frame rate.");
        var correction = measured - calibration.RecordingOffset;
        if (!double.IsFinite(correction) || Math.Abs(correction) > 2) throw new InvalidDataException("Calibration exceeds the supported 2 second timing range.");
        ClockTailCalibration.Rebase(run, correction);
        // The header end shifts with the correction but never ends before the last decoded frame
        // has finished, so the excluded interval covers every decoded frame.
        calibration.HeaderEnd = Math.Max(calibration.HeaderEnd + correction, decoded.Max(f => f.VideoTime) + frameDuration);
        run.ExcludedIntervals.Add(new(0, calibration.HeaderEnd, "calibration"));
        calibration.MeasuredOffset = measured;
        calibration.CorrectionSeconds = correction;
        calibration.UncertaintySeconds = Math.Max(frameDuration, p95);
        calibration.MatchedFrames = matches.Length;
        calibration.State = "applied";
        run.ClockTailStatus = "picture_calibrated";
    }
    /// <summary>
    /// Does nothing without a calibration or once it is applied. Any failure other than
    /// cancellation marks the calibration failed and rethrows. session.json is saved after success,
    /// failure and cancellation alike.
    /// </summary>
    public static async Task ApplyAsync(RunManifest run, RecorderConfig config, CancellationToken token)
    {
        var calibration = run.PictureCalibration;
        if (calibration == null || calibration.State == "applied") return;
        try
        {
            var source = IntervalSources.RawPaths(run).FirstOrDefault() ?? throw new InvalidDataException("Missing calibration recording.");
            var info = await new MediaExporter(config).ProbeClosedAsync(run, source, token);
            var decoded = await ReadAsync(source, info, config, token);
            Apply(run, decoded, info.FrameDuration);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            calibration.State = "failed";
            calibration.Error = ex.Message;
            throw new InvalidDataException("Automatic picture calibration failed; raw footage retained. " + ex.Message, ex);
        }
        finally { JsonFiles.Save(Path.Combine(run.Directory, "session.json"), run); }
    }
    /// <summary>
    /// ffprobe lists frame timestamps for the first 8 s relative to the first PTS. ffmpeg is then
    /// asked for exactly that many frames, so the nth raw frame pairs with the nth timestamp.
    /// </summary>
    public static async Task<List<MarkerMatch>> ReadAsync(string path, MediaInfo info, RecorderConfig config, CancellationToken token)
    {
        using var doc = System.Text.Json.JsonDocument.Parse(await MediaExporter.ProcessAsync(config.FfprobePath, new[]{"-v","error","-read_intervals","%+8","-select_streams","v:0","-show_frames","-show_entries","frame=best_effort_timestamp_time","-of","json",path}, token));
        var times = doc.RootElement.GetProperty("frames").EnumerateArray().Select(f =>
            double.Parse(f.GetProperty("best_effort_timestamp_time").GetString()!, System.Globalization.CultureInfo.InvariantCulture) - info.FirstPts)
            .Where(t => t < 7.99999).ToArray();
        // Keeps the aspect ratio at 640 wide, rounded to an even number: 1920×1080 gives
        // round(180) × 2 = 360.
        int height = (int)Math.Round(info.Height * DecodeWidth / (double)info.Width / 2) * 2;
        if (height is < 24 or > 2160) throw new InvalidDataException("Unsupported calibration image dimensions.");
        var start = new System.Diagnostics.ProcessStartInfo(config.FfmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        // passthrough stops ffmpeg from duplicating or dropping frames, which would break the
        // frame-to-timestamp pairing.
        foreach (var a in new[] { "-v","error","-i",path,"-frames:v",times.Length.ToString(System.Globalization.CultureInfo.InvariantCulture),"-an","-sn","-vf",$"scale={DecodeWidth}:{height},format=gray","-fps_mode","passthrough","-f","rawvideo","pipe:1" }) start.ArgumentList.Add(a);
        using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Cannot start calibration decoder.");
        using var _ = token.Register(() => { try { process.Kill(true); } catch (InvalidOperationException) { } });
        // stderr is drained concurrently so ffmpeg cannot stall on a full error pipe while stdout
        // is read.
        var error = process.StandardError.ReadToEndAsync(token);
        var image = new byte[DecodeWidth * height];
        var matches = new List<MarkerMatch>();
        int frame = 0;
        try
        {
            for (;;)
            {
                int total = 0;
                while (total < image.Length)
                {
                    int read = await process.StandardOutput.BaseStream.ReadAsync(image.AsMemory(total), token);
                    if (read == 0) break;
                    total += read;
                }
                // End of output on a frame boundary ends the loop. A partial frame, or more frames
                // than timestamps, is an error.
                if (total == 0) break;
                if (total != image.Length || frame >= times.Length) throw new InvalidDataException("Calibration frame timestamps do not match the decoded frames.");
                if (CalibrationMarker.Decode(image, DecodeWidth, height) is int id) matches.Add(new(id, times[frame]));
                frame++;
            }
            await process.WaitForExitAsync(token);
            var stderr = await error;
            if (process.ExitCode != 0 || frame != times.Length) throw new InvalidDataException("Calibration decode failed. " + stderr);
            return matches;
        }
        catch
        {
            // On any failure the decoder tree is killed and awaited without the token, so no
            // ffmpeg process outlives the call.
            if (!process.HasExited)
            {
                process.Kill(true);
                await process.WaitForExitAsync(CancellationToken.None);
            }
            throw;
        }
    }
}
