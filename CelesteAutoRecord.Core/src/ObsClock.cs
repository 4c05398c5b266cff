/*
 * Estimates the offset from the recorder's clock to OBS's media clock. Each sample pairs the
 * midpoint of a GetRecordStatus round trip with the media time OBS reported; the quickest round
 * trips are the most exact, so the estimate is the median offset of the quicker half.
 */
namespace CelesteAutoRecord.Core;

public sealed record ObsClockSample(double Time, double MediaTime, double RoundTrip);

public static class ObsClock
{
    /// <summary>Largest change one resync may make, so the timeline never jumps.</summary>
    private const double MaxStep = .010;

    public static double EstimateOrDefault(IEnumerable<ObsClockSample> samples, double fallback)
    {
        var offsets = samples
            .Where(s => double.IsFinite(s.Time) && double.IsFinite(s.MediaTime) && double.IsFinite(s.RoundTrip) && s.RoundTrip >= 0 && s.MediaTime > 0)
            .OrderBy(s => s.RoundTrip).ToArray();
        if (offsets.Length == 0) return fallback;
        var best = offsets.Take(Math.Max(1, (offsets.Length + 1) / 2)).Select(s => s.MediaTime - s.Time).Order().ToArray();
        return best[best.Length / 2];
    }

    public static double Adjust(double current, double estimate) =>
        double.IsFinite(estimate) ? current + Math.Clamp(estimate - current, -MaxStep, MaxStep) : current;
}
