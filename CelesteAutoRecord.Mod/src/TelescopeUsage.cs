using System;
using System.Linq;
using Celeste;
using Microsoft.Xna.Framework;

namespace CelesteAutoRecord.Mod {
    internal sealed class TelescopeUsage {
        /// <summary>
        /// Camera position on the last update before the player stopped being under control; null
        /// after Reset until the next update.
        /// </summary>
        private Vector2? baseline;
        private bool active;

        public void Reset() { baseline = null; active = false; }

        /// <summary>
        /// True while a telescope is in use: the player is held in the dummy state in a room with a
        /// lookout, and the camera has moved more than the tolerance (game pixels) from where it
        /// was when control was taken. Walking up to the lookout, or the moment before the view
        /// moves, still counts as play. Once on, it stays on until the player has control again.
        /// </summary>
        public bool Update(Level level, Player player, double tolerancePixels) {
            var camera = level.Camera.Position;
            var looking = player.StateMachine?.State == Player.StDummy && level.Entities.OfType<Lookout>().Any();
            if (!looking) { baseline = camera; active = false; return false; }
            var start = baseline ??= camera;
            if (!active) {
                double dx = camera.X - start.X, dy = camera.Y - start.Y;
                active = Math.Sqrt(dx * dx + dy * dy) > tolerancePixels;
            }
            return active;
        }
    }
}
