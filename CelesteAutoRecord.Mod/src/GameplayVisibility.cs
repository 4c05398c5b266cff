/*
 * CanStart checks that the player is alive, visible and past the respawn intro, the level is not
 * frozen or paused, and any wipe is fully in. VisibleStartGate waits until that has held for two
 * updates and the delay has passed.
 */
using Celeste;

namespace CelesteAutoRecord.Mod {
    internal static class GameplayVisibility {
        public static bool CanStart(Level level, Player? player)
            => player != null && !player.Dead && player.Visible &&
               player.StateMachine?.State != Player.StIntroRespawn &&
               !level.FrozenOrPaused &&
               (level.Wipe is not {} w || (w.WipeIn && (w.Completed || w.Percent >= 1)));
    }

    internal sealed class VisibleStartGate {
        private int updates; private double? visibleSince;
        public double? FirstVisibleAt => visibleSince;
        public double StartTime(int delayMs) => visibleSince is { } since ? since + delayMs / 1000.0
            : throw new System.InvalidOperationException("No visible start.");
        public void Reset() { visibleSince = null; updates = 0; }
        public bool Ready(bool visible, double now, int delayMs) {
            if (!visible) { Reset(); return false; }
            visibleSince ??= now;
            // Example: a 500 ms delay, first visible at 3.0. The gate is ready on the second or
            // later update at 3.5 or after, and any invisible update restarts it.
            return ++updates >= 2 && now - visibleSince.Value >= delayMs / 1000.0;
        }
    }
}
