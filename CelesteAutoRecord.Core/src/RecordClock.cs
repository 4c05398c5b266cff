/*
 * Exposes a monotonic clock in seconds by dividing Stopwatch ticks by their frequency; the origin
 * is arbitrary, so only differences between readings are meaningful.
 */
namespace CelesteAutoRecord.Core;

public static class RecordClock
{
    // Why Stopwatch: on Windows CLR, Environment.TickCount64 has only ~16ms
    // resolution and was collapsing consecutive file events to the same time.
    // Stopwatch is QPC-backed and sub-microsecond on every platform. Seconds.
    public static double Now => System.Diagnostics.Stopwatch.GetTimestamp() /
                                (double)System.Diagnostics.Stopwatch.Frequency;
}
