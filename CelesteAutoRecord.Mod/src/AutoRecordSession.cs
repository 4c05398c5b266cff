/*
 * Holds per-session state: a RouteId set to a new dash-free hex GUID, and an Sid that starts
 * empty.
 */
using Celeste.Mod;
using System;

namespace CelesteAutoRecord.Mod {
    public sealed class AutoRecordSession : EverestModuleSession {
        public string RouteId { get; set; } = Guid.NewGuid().ToString("N");
        public string Sid { get; set; } = "";
    }
}
