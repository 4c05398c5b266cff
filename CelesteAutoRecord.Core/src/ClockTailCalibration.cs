/*
 * Corrects a run's recorded timestamps once the recording's real duration is known. Apply acts
 * only while the status is "pending". It measures how far the duration differs from the stop time
 * plus offset, then either marks the tail unreliable or shifts the run's timestamps by that amount
 * through Rebase and records the correction.
 */
namespace CelesteAutoRecord.Core;

public static class ClockTailCalibration
{
    public static bool Apply(RunManifest run, double duration, double stopGameTime, double recordingOffset, double roundTrip)
    {
        if (run.ClockTailStatus != "pending") return false;
        // Example: duration 100.3, stopGameTime 95 and offset 5 give a correction of 0.3, so
        // timestamps move 0.3 seconds later.
        var correction = duration - (stopGameTime + recordingOffset);
        // Non-finite values, a non-positive duration, a round trip outside 0 to 0.1, or a
        // correction larger than 0.75 either way mark the tail unreliable. Later calls then return
        // false at the status check.
        if (!double.IsFinite(correction) || !double.IsFinite(duration) || duration <= 0 ||
            !double.IsFinite(roundTrip) || roundTrip < 0 || roundTrip > .1 ||
            Math.Abs(correction) > .75)
        {
            run.ClockTailStatus = "unreliable_tail";
            return false;
        }
        Rebase(run, correction);
        run.ClockTailCorrectionSeconds = correction;
        run.ClockTailStatus = "calibrated";
        return true;
    }

    public static void Rebase(RunManifest run, double shift)
    {
        // Results are clamped at zero: with a shift of -0.4, a time of 0.2 becomes 0 rather than
        // -0.2.
        double Shift(double time) => Math.Max(0, time + shift);
        double? ShiftNullable(double? time) => time.HasValue ? Shift(time.Value) : null;

        foreach (var map in run.Maps)
        {
            foreach (var attempt in map.Attempts)
            {
                attempt.Start = Shift(attempt.Start);
                attempt.PendingEnd = ShiftNullable(attempt.PendingEnd);
                attempt.ConfirmedEnd = ShiftNullable(attempt.ConfirmedEnd);
                if (attempt.Approach is { } approach)
                {
                    approach.UpdatedAt = Shift(approach.UpdatedAt);
                    approach.ReachedAt = ShiftNullable(approach.ReachedAt);
                }
                for (var index = 0; index < attempt.PendingPositions.Count; index++)
                    attempt.PendingPositions[index] = attempt.PendingPositions[index] with { Time = Shift(attempt.PendingPositions[index].Time) };
                ShiftClip(attempt.Clip);
            }
            foreach (var clip in map.ManualClips) ShiftClip(clip);
        }
        // Excluded intervals use the same clamp, so an interval that falls wholly before zero
        // collapses to 0 to 0.
        for (var index = 0; index < run.ExcludedIntervals.Count; index++)
        {
            var interval = run.ExcludedIntervals[index];
            run.ExcludedIntervals[index] = interval with { Start = Shift(interval.Start), End = Shift(interval.End) };
        }
        void ShiftClip(SavedClip clip)
        {
            // A null clip, or a clip whose SourceRunId is not this run's Id, is left unchanged.
            if (clip is null || clip.SourceRunId != run.Id) return;
            clip.Start = Shift(clip.Start);
            clip.RequestedEnd = Shift(clip.RequestedEnd);
            clip.SavedEnd = Shift(clip.SavedEnd);
            clip.DeathLimit = ShiftNullable(clip.DeathLimit);
            clip.Sources.Clear();
            if (clip.PositionJoin is not { } join) return;
            join.JudgmentTime = Shift(join.JudgmentTime);
            join.DeathTime = ShiftNullable(join.DeathTime);
            join.SearchEnd = ShiftNullable(join.SearchEnd);
            for (var index = 0; index < join.Samples.Count; index++)
                join.Samples[index] = join.Samples[index] with { Time = Shift(join.Samples[index].Time) };
            if (join.Selected is { } sample) join.Selected = sample with { Time = Shift(sample.Time) };
        }
    }
}
