/*
 * Decides when the tail after completion may end. Without a picture it ends buffer seconds after
 * Started. With a picture it ends once the picture has been ready for buffer seconds across at
 * least two distinct render times.
 */
using System;

namespace CelesteAutoRecord.Mod {
    internal sealed class CompletionTail {
        private readonly double buffer;
        private double? visibleSince;
        private double? lastRendered;
        private int renderedFrames;
        public CompletionTail(double started, double bufferSeconds, bool expectPicture) { buffer=bufferSeconds; Started=started; ExpectPicture=expectPicture; }
        public double Started { get; }
        public bool ExpectPicture { get; private set; }
        public void SkipPicture() => ExpectPicture = false;
        public void PictureRendered(double now, bool ready) {
            // A frame that is not ready restarts the visibility tracking.
            if (!ready) { visibleSince=null; renderedFrames=0; return; }
            visibleSince??=now;
            if (lastRendered!=now) renderedFrames++;
            lastRendered=now;
        }
        /// <summary>
        /// Example: Started 10, buffer 2, no picture. At now 11 this gives null, and at now 12.5 it
        /// gives 12.
        /// </summary>
        public double? ReadyAt(double now)=>!ExpectPicture
            ? (now>=Started+buffer?Started+buffer:null)
            : visibleSince is { } shown && renderedFrames>=2 && lastRendered>=shown+buffer ? lastRendered : null;
        /// <summary>
        /// Clamps now between Started and the cap. For example, Started 10, buffer 2, no picture
        /// and now 15 give 12.
        /// </summary>
        public double FinishEarly(double now)=>Math.Max(Started,Math.Min(now,ExpectPicture ? lastRendered??now : Started+buffer));
    }
}
