using System;
using System.Collections.Generic;
using System.Globalization;
using Celeste;
using CelesteAutoRecord.Core;
using Microsoft.Xna.Framework;
using Monocle;

namespace CelesteAutoRecord.Mod {
    /// <summary>
    /// One per scene (AttachHud): drives the module every update and draws the calibration
    /// marker, the recorder status and recent notices in the top-left corner.
    /// </summary>
    internal sealed class RecorderHud : Entity {
        private const double NoticeSeconds = 4;
        private const double ErrorSeconds = 8;
        private const int MaxNotices = 4;
        private const float LineHeight = 40;
        private readonly AutoRecordModule module;
        /// <summary>
        /// Oldest first, each with the clock time it disappears at.
        /// </summary>
        private readonly List<(Notice Notice, double Until)> shown = new();

        public RecorderHud(AutoRecordModule module) {
            this.module = module;
            // Keeps updating while paused, frozen (calibration freezes the level) and during room
            // transitions, and survives room loads, so hotkeys and calibration never stall.
            Tag = Tags.HUD | Tags.Global | Tags.PauseUpdate | Tags.FrozenUpdate | Tags.TransitionUpdate;
        }

        public override void Update() {
            base.Update();
            module.Tick();
            var now = RecordClock.Now;
            var settings = module.Settings;
            while (module.TryTakeNotice(out var notice)) {
                if (NoticeVisibility.ShouldRender(notice, settings.MinimalDisplay, settings.ShowNotices))
                    shown.Add((notice, now + (notice.Error ? ErrorSeconds : NoticeSeconds)));
            }
            // Hiding drops what is on screen as well, matching the module dropping its queue.
            if (module.HideRecordingInfo) shown.Clear();
            shown.RemoveAll(entry => entry.Until <= now);
            if (shown.Count > MaxNotices) shown.RemoveRange(0, shown.Count - MaxNotices);
        }

        public override void Render() {
            // The marker is drawn even while info is hidden: the recording is measured from it.
            module.Calibration.Render();
            if (module.HideRecordingInfo) return;
            var settings = module.Settings;
            var status = module.Recorder.Status;
            var y = 40f;
            if (settings.ShowStatus) {
                // Idle shows nothing; any other state (waiting, recording, stopping ...) is shown.
                if (status.State != "idle") Line(RecorderText.Get("AUTORECORD_STATUS_" + status.State.ToUpperInvariant()), ref y, Color.White);
                if (status.Processing is { } view) {
                    var text = Describe(view);
                    Line(text.Fraction is { } fraction ? text.Heading + " " + Percent(fraction) : text.Heading, ref y, Color.White);
                    if (!settings.MinimalDisplay && text.Detail.Length > 0) Line(text.Detail, ref y, Color.White);
                }
            }
            foreach (var (notice, _) in shown) Line(NoticeText(notice), ref y, notice.Error ? Color.Red : Color.White);
        }

        /// <summary>
        /// Heading counts the jobs waiting behind the current one; detail names the map and stage,
        /// plus the remaining time when known.
        /// </summary>
        private static ProcessingDisplayText Describe(ProcessingView view) {
            var heading = RecorderText.Get("AUTORECORD_PROCESSING");
            if (view.QueuedJobs > 0) heading += " (+" + view.QueuedJobs.ToString(CultureInfo.InvariantCulture) + ")";
            var detail = RecorderText.Get("AUTORECORD_STAGE_" + view.Stage.ToUpperInvariant());
            if (!string.IsNullOrEmpty(view.MapName)) detail = view.MapName + " - " + detail;
            if (view.RemainingSeconds is { } left) detail += " ~" + Math.Ceiling(left).ToString(CultureInfo.InvariantCulture) + "s";
            return new ProcessingDisplayText(heading, detail, view.Fraction);
        }

        /// <summary>
        /// For example a manual_saved notice of 12.34 seconds reads "(text) (12.3s)", and a detail
        /// is appended after a colon.
        /// </summary>
        private static string NoticeText(Notice notice) {
            var text = RecorderText.Get("AUTORECORD_NOTICE_" + notice.Key.ToUpperInvariant());
            if (notice.Seconds > 0) text += " (" + notice.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + "s)";
            if (!string.IsNullOrEmpty(notice.Detail)) text += ": " + notice.Detail;
            return text;
        }

        private static string Percent(double fraction) => Math.Floor(fraction * 100).ToString(CultureInfo.InvariantCulture) + "%";

        private static void Line(string text, ref float y, Color color) {
            ActiveFont.DrawOutline(text, new Vector2(40, y), new Vector2(0, 0), Vector2.One * .6f, color, 2, Color.Black);
            y += LineHeight;
        }
    }
}
