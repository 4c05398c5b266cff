using System;
using System.Reflection;

namespace CelesteAutoRecord.Mod {
    /// <summary>
    /// Whether a practice tool holds a saved state, read by reflection so the mod needs no
    /// reference to that tool; without the tool it is always false.
    /// </summary>
    internal static class SpeedrunState {
        private const string StateManagerType = "Celeste.Mod.SpeedrunTool.SaveLoad.StateManager";
        /// <summary>
        /// Looked up once, on first use during play, when every mod is already loaded; a miss is
        /// kept as null.
        /// </summary>
        private static readonly Lazy<Func<bool>?> probe = new(FindProbe);

        /// <summary>
        /// Any failure while reading counts as no save, so a changed tool never breaks recording.
        /// </summary>
        public static bool HasSave {
            get {
                try { return probe.Value?.Invoke() ?? false; }
                catch (Exception) { return false; }
            }
        }

        private static Func<bool>? FindProbe() {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                var type = assembly.GetType(StateManagerType, false);
                if (type is null) continue;
                var instance = type.GetProperty("Instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                var saved = type.GetProperty("IsSaved", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (instance is null || saved?.PropertyType != typeof(bool)) return null;
                return () => instance.GetValue(null) is { } manager && saved.GetValue(manager) is true;
            }
            return null;
        }
    }
}
