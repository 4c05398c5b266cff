using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace CelesteAutoRecord.Mod {
    internal sealed class RecordingChord {
        private bool held;

        /// <summary>
        /// True only on the update where the chord becomes fully held: every key down, or the
        /// controller chord held. Holding it on gives false until it is released and pressed
        /// again. A binding with no keys never completes on the keyboard.
        /// </summary>
        public bool Pressed(IReadOnlyCollection<Keys> keys, Func<Keys, bool> isDown, bool controllerHeld) {
            var now = keys.Count > 0 && keys.All(isDown) || controllerHeld;
            var pressed = now && !held;
            held = now;
            return pressed;
        }
    }
}
