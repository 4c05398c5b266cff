/*
 * Shows a numbered calibration marker while active and records each marker frame drawn, with its
 * update and render times. Begin clears earlier observations and shows the marker. While active,
 * Update freezes the current Level and restores its earlier Frozen value once calibration ends or
 * the scene changes. After HideMarker, the first Render stamps CleanFrameTime. A lock guards the
 * observation list, and the flags and cleanFrame use volatile access so other threads can read
 * them.
 */
using Celeste;
using CelesteAutoRecord.Core;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections.Generic;

namespace CelesteAutoRecord.Mod {
    internal sealed class CaptureCalibrationDisplay : ICaptureCalibrationDisplay {
        private readonly object gate = new();
        private readonly List<MarkerObservation> observations = new();

        private volatile bool active;
        private volatile bool markerVisible;
        private double updateTime;
        private double cleanFrame = double.NaN;
        private Level? held;
        private bool wasFrozen;

        public bool Active => active;

        public void Begin() {
            lock (gate) { observations.Clear(); System.Threading.Volatile.Write(ref cleanFrame, double.NaN); markerVisible = true; active = true; }
        }

        public IReadOnlyList<MarkerObservation> Snapshot() {
            lock (gate) return observations.ToArray();
        }

        public void End() => active = false;
        public void GameUpdated(double time) => updateTime = time;
        public void HideMarker() => markerVisible = false;

        public double? CleanFrameTime
        {
            get { var value = System.Threading.Volatile.Read(in cleanFrame); return double.IsNaN(value) ? null : value; }
        }

        public void Update(Scene scene) {
            // Outside a Level, the update time is stamped from RecordClock on every Update.
            if (scene is not Level) GameUpdated(RecordClock.Now);
            // Puts back the Frozen value saved when this level was first held. This happens when
            // calibration has ended or a different scene is updating.
            if (held != null && (!active || held != scene)) { held.Frozen = wasFrozen; held = null; }
            if (active && scene is Level level) {
                // Saves the original Frozen value only once per held level, so re-freezing on
                // later updates does not overwrite it.
                if (held == null) { held = level; wasFrozen = level.Frozen; }
                level.Frozen = true;
            }
        }

        public void Render() {
            if (!active) return;
            // Once the marker is hidden, only the first render sets the clean frame time. It stays
            // fixed until Begin resets it to NaN.
            if (!markerVisible) { if (CleanFrameTime == null) System.Threading.Volatile.Write(ref cleanFrame, RecordClock.Now); return; }
            var displayed = MarkerRendered(RecordClock.Now);
            // Nothing is drawn when MarkerRendered declines, for example when 4095 observations
            // are already stored.
            if (displayed is not { } index) return;
            Draw.Rect(200, 380, 1520, 320, Color.Black);
            for (var y = 0; y < CalibrationMarker.Rows; y++) for (var x = 0; x < CalibrationMarker.Columns; x++) if (CalibrationMarker.White(index, x, y)) Draw.Rect(240 + x * 40, 420 + y * 40, 40, 40, Color.White);
            ActiveFont.DrawOutline(RecorderText.Get("AUTORECORD_CALIBRATING"), new Vector2(960, 330), new Vector2(.5f, .5f), Vector2.One * .65f, Color.White, 2, Color.Black);
        }

        internal int? MarkerRendered(double rendered) {
            lock (gate) {
                // Observation numbers run from 1 to at most 4095. Inactive or hidden states add
                // nothing and return null.
                if (!active || !markerVisible || observations.Count >= 4095) return null;
                var n = observations.Count + 1;
                // Uses the last update time when it is positive and otherwise the render time. For
                // example, with updateTime 0 both stored times equal rendered.
                observations.Add(new MarkerObservation(n, updateTime > 0 ? updateTime : rendered, rendered));
                return n;
            }
        }
    }
}
