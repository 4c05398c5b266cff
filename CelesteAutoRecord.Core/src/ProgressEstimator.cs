/*
 * Maps stage progress into an overall range and estimates the seconds left from how fast the
 * fraction rises.
 */
namespace CelesteAutoRecord.Core;
public sealed class ProgressScope
{
    private readonly Action<double, string> report; private readonly double start, length;
    public ProgressScope(Action<double, string> report, double start = 0, double length = 1)
        => (this.report, this.start, this.length) = (report, start, length);
    /// <summary>
    /// A scope over [0.5, 1] sliced at (0.2, 0.5) covers [0.6, 0.85], so Update(0.5) on the slice
    /// reports 0.725.
    /// </summary>
    public ProgressScope Slice(double from, double size) => new(report, start + length * from, length * size);
    public void Update(double fraction, string stage)
    {
        if (double.IsFinite(fraction)) report(start + length * Math.Clamp(fraction, 0, 1), stage);
    }
    public void Complete(string stage) => Update(1, stage);
}
public sealed class ProgressEstimator
{
    private readonly double started;
    private double fraction;
    private readonly Queue<(double Time, double Fraction)> samples = new();
    private double? smoothedRate;
    public ProgressEstimator(double started) { this.started = started; }
    public double Fraction => fraction;
    public void Observe(double value, double now)
    {
        if (!double.IsFinite(value) || !double.IsFinite(now) || now < started) return;
        // The fraction never falls and stops at 0.99. Samples older than 10 s are dropped, but two
        // are always kept.
        value = Math.Clamp(value, fraction, .99);
        if (value <= fraction) return;
        fraction = value;
        samples.Enqueue((now, value));
        while (samples.Count > 2 && now - samples.Peek().Time > 10) samples.Dequeue();
        var elapsed = now - started;
        if (elapsed < 2 || fraction < .01) return;
        var whole = fraction / elapsed;
        var (oldTime, oldFraction) = samples.Peek();
        var recent = now - oldTime >= 2 ? (fraction - oldFraction) / (now - oldTime) : whole;
        // Mixes 65% whole-run rate with 35% recent rate, then smooths 65/35 with the previous
        // rate. No rate exists before 2 s and 1% progress.
        var blended = whole * .65 + recent * .35;
        smoothedRate = smoothedRate is double old ? old * .65 + blended * .35 : blended;
    }
    public double? Remaining(double now)
    {
        if (smoothedRate is not (> 0 and double rate) || !double.IsFinite(rate)) return null;
        // Time since the last advance, beyond 2 s of grace, is added. At fraction 0.5 and a rate
        // of 0.01/s the estimate is 50 s, or 53 s if progress stalled 5 s ago.
        var quiet = samples.Count == 0 ? 0 : Math.Max(0, now - samples.Last().Time - 2);
        return Math.Clamp((1 - fraction) / rate + quiet, 1, 7 * 24 * 3600);
    }
}
