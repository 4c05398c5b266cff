/*
 * Picks the position sample nearest the respawn point after a death and uses its time to extend a
 * saved clip. RespawnTarget chooses the target. Resolve scans the samples buffered on the clip's
 * PositionJoin between the judgment time and SearchEnd. Seal closes a join without a match. Both
 * record an outcome and discard the buffered samples.
 */
namespace CelesteAutoRecord.Core;
public sealed class PositionJoin
{
    public double JudgmentTime { get; set; }
    public double? DeathTime { get; set; }
    public double? SearchEnd { get; set; }
    public bool Pending { get; set; }
    public int SampleCount { get; set; }
    public List<PositionSample> Samples { get; set; } = new();
    public PlayerPosition? Target { get; set; }
    public PositionSample? Selected { get; set; }
    public double? Distance { get; set; }
    public string Outcome { get; set; } = "awaiting_death";
}
public static class PositionJoinResolver
{
    /// <summary>
    /// Prefers the map's explicit position and falls back to the legacy position only when there is
    /// no point id. Otherwise it parses the id as invariant-culture "x,y" in the map's room:
    /// "12.5,-40" gives (12.5, −40), while a malformed id gives null.
    /// </summary>
    public static PlayerPosition? RespawnTarget(MapInfo map, PlayerPosition? legacyPosition)
    {
        if (map.RespawnPosition != null) return map.RespawnPosition;
        if (map.RespawnPointId == null) return legacyPosition;
        var parts = map.RespawnPointId.Split(',');
        return parts.Length == 2 && double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
            double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
            ? new(x, y, map.Room) : null;
    }
    public static bool Valid(PlayerPosition? position) => position != null && double.IsFinite(position.X) && double.IsFinite(position.Y);
    public static bool Resolve(SavedClip clip, PlayerPosition? target)
    {
        var join = clip.PositionJoin;
        // Only a pending join with a search end is resolved; otherwise it returns false and
        // changes nothing.
        if (join is not { Pending: true, SearchEnd: { } searchEnd }) return false;
        join.Target = Valid(target) ? target : null;
        PositionSample? selected = null;
        double bestSquared = double.PositiveInfinity;
        if (Valid(target)) foreach (var sample in join.Samples)
        {
            if (!double.IsFinite(sample.Time) || sample.Time < join.JudgmentTime || sample.Time > searchEnd || !Valid(sample.Position) || sample.Position!.Room != target!.Room) continue;
            double dx = sample.Position.X - target.X, dy = sample.Position.Y - target.Y, squared = dx * dx + dy * dy;
            // Compares squared distances, so only one square root is needed. Ties go to the
            // earlier sample: two samples 3 units away at 4 s and 5 s pick 4 s.
            if (double.IsFinite(squared) && (squared < bestSquared || squared == bestSquared && (selected == null || sample.Time < selected.Time)))
            { bestSquared = squared; selected = sample; }
        }
        join.Pending = false;
        join.Selected = selected;
        join.Distance = selected == null ? null : Math.Sqrt(bestSquared);
        join.Outcome = selected != null ? "matched" : Valid(target) ? "no_same_room_sample" : "no_position";
        join.SampleCount = join.Samples.Count;
        join.Samples.Clear();
        if (selected != null)
        {
            // RequestedEnd only grows, to the later of the judgment time and the selected sample's
            // time.
            clip.RequestedEnd = Math.Max(clip.RequestedEnd, Math.Max(join.JudgmentTime, selected.Time));
            clip.Revision++; clip.Sources.Clear();
        }
        return true;
    }
    /// <summary>
    /// Closes a join with the given outcome without choosing a sample. A null clip or join is
    /// ignored, and Selected and Distance are left as they were.
    /// </summary>
    public static void Seal(SavedClip clip, string outcome)
    {
        var join = clip?.PositionJoin;
        if (join == null) return;
        join.Pending = false;
        join.Outcome = outcome;
        join.SampleCount = join.Samples.Count;
        join.Samples.Clear();
    }
}
