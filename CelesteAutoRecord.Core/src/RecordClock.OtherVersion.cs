/*
 * Reads the high-resolution stopwatch timestamp as seconds, as a double.
 */
using System.Diagnostics;

namespace CelesteAutoRecord.Core;

public static class RecordClock
{
    public static double Now => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;
}
