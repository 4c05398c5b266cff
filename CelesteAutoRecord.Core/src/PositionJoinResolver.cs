/*
 * Resolves, for a saved clip, which buffered position sample lies nearest to a respawn target
 * after a judgment time, and closes the clip's join. RespawnTarget picks the target from the map's
 * respawn position, or else a parsed "x,y" respawn id in the map's room, or else the legacy
 * position. Resolve works only on a pending join with a search end. It keeps the nearest same-room
 * sample in the time window, records the outcome, and empties the sample buffer. On a match it can
 * extend the clip's end. Seal closes a join with a caller-given outcome and no matching.
 */
using System.Globalization;

namespace CelesteAutoRecord.Core;

public sealed class PositionJoin
{
    public double JudgmentTime { get; set; }
    public double? DeathTime { get; set; }
    public double? SearchEnd { get; set; }
    public List<PositionSample> Samples { get; set; } = [];
    public bool Pending { get; set; }
    /// <summary>
    /// Resolve sets this to "matched", "no_same_room_sample" or "no_position", while Seal stores
    /// whatever the caller passes.
    /// </summary>
    public string Outcome { get; set; } = "awaiting_death";
    public int SampleCount { get; set; }
    public PlayerPosition? Target { get; set; }
    public PositionSample? Selected { get; set; }
    public double? Distance { get; set; }
}

public static class PositionJoinResolver
{
    public static PlayerPosition? RespawnTarget(MapInfo map, PlayerPosition? legacyPosition)
    {
        if (map.RespawnPosition is not null)
            return map.RespawnPosition;
        if (map.RespawnPointId is null)
            return legacyPosition;
        // For example, "12.5,-3" gives (12.5, -3) in map.Room, while "12.5" or a non-numeric part
        // gives null rather than the legacy position.
        string[] parts = map.RespawnPointId.Split(',');
        return parts.Length == 2
            && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
            && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
            ? new(x, y, map.Room)
            : null;
    }

    public static bool Valid(PlayerPosition? position) =>
        position is not null && double.IsFinite(position.X) && double.IsFinite(position.Y);

    public static bool Resolve(SavedClip clip, PlayerPosition? target)
    {
        PositionJoin? join = clip.PositionJoin;
        // Resolve clears Pending, so a join resolves at most once and later calls return false.
        if (join is not { Pending: true, SearchEnd: double searchEnd })
            return false;
        join.Target = Valid(target) ? target : null;
        PositionSample? selected = default;
        double bestDistance = double.PositiveInfinity;
        if (Valid(target))
        {
            foreach (PositionSample sample in join.Samples)
            {
                if (!double.IsFinite(sample.Time) || sample.Time < join.JudgmentTime || sample.Time > searchEnd
                    || !Valid(sample.Position) || sample.Position.Room != target!.Room)
                    continue;
                double dx = sample.Position.X - target.X, dy = sample.Position.Y - target.Y;
                // Comparing squared distances skips a square root for each sample, and the root is
                // taken once for the winner.
                double candidate = dx * dx + dy * dy;
                if (!double.IsFinite(candidate))
                    continue;
                // Ties go to the earlier sample, so equal distances at times 5.0 and 4.2 select
                // 4.2.
                if (candidate < bestDistance
                    || candidate == bestDistance && (selected is null || sample.Time < selected.Time))
                {
                    bestDistance = candidate;
                    selected = sample;
                }
            }
        }
        join.Pending = false;
        join.Selected = selected;
        join.Distance = selected is null ? null : Math.Sqrt(bestDistance);
        join.Outcome = (selected is null ? Valid(target) ? "no_same_room_sample" : "no_position" : "matched");
        join.SampleCount = join.Samples.Count;
        join.Samples.Clear();
        if (selected is not null)
        {
            // The end never moves earlier, so an end of 10 with a sample at 12 becomes 12.
            clip.RequestedEnd = Math.Max(clip.RequestedEnd, Math.Max(join.JudgmentTime, selected.Time));
            clip.Revision++;
            clip.Sources.Clear();
        }
        return true;
    }

    public static void Seal(SavedClip clip, string outcome)
    {
        // A null clip also returns without effect.
        PositionJoin? join = clip?.PositionJoin;
        if (join is null)
            return;
        join.Pending = false;
        join.Outcome = outcome;
        join.SampleCount = join.Samples.Count;
        join.Samples.Clear();
    }
}
