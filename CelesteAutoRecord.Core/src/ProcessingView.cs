/*
 * Summarizes job statuses as one view of the job being processed, or null when there are no jobs.
 * The delayed flag comes from update timestamps compared with now, and it hides the remaining-time
 * estimate.
 */
namespace CelesteAutoRecord.Core;

public sealed record ProcessingView(
    string State,
    string Stage,
    string MapName,
    double? Fraction,
    double? RemainingSeconds,
    double ElapsedSeconds,
    int QueuedJobs,
    bool Delayed);

public static class ProcessingViews
{
    public static ProcessingView? Create(IEnumerable<ProcessingStatus> states, int totalJobs, DateTimeOffset now)
    {
        if (totalJobs <= 0)
        {
            return null;
        }

        // Finished jobs are skipped; active jobs sort before waiting or pending ones, and ties go
        // to the earliest ProcessStarted.
        var current = states
            .Where(s => s.State is not ("completed" or "failed"))
            .OrderBy(s => s.State is "waiting" or "pending" ? 1 : 0)
            .ThenBy(s => s.ProcessStarted)
            .FirstOrDefault();
        if (current is null)
        {
            // totalJobs is at least 1 here, so the queued count is never negative.
            return new("pending", "preparing", "", null, null, 0, totalJobs - 1, false);
        }

        var waiting = current.State is "waiting" or "pending";
        // A job is delayed after 5 silent seconds, or after 20 seconds without a progress update
        // once its fraction is positive.
        var delayed = !waiting && ((now - current.Updated).TotalSeconds > 5
            || current.Fraction is > 0 && (now - current.ProgressUpdated).TotalSeconds > 20);
        // A raw fraction of 1.0 shows as 0.99, and NaN or infinity becomes null.
        double? fraction = waiting ? null
            : current.Fraction is { } raw && double.IsFinite(raw) ? Math.Clamp(raw, 0, 0.99) : null;
        double? remaining = waiting || delayed ? null
            : current.EstimatedRemainingSeconds is { } seconds && double.IsFinite(seconds) && seconds > 0 ? seconds : null;
        return new(
            current.State,
            current.Stage,
            current.MapName,
            fraction,
            remaining,
            Math.Max(0, current.ElapsedSeconds),
            Math.Max(0, totalJobs - 1),
            delayed);
    }
}
