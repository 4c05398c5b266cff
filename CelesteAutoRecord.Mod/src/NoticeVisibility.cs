/*
 * Filters which notices are drawn. ShouldRender passes every notice when minimal or showNotices is
 * on. Otherwise it passes only a fixed set of keys plus keys starting with cleanup_. Anything
 * passed must also satisfy ShouldShow, which in minimal mode keeps only errors and a listed set of
 * keys.
 */
using System;
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Mod {
    internal static class NoticeVisibility {
        public static bool ShouldRender(Notice notice, bool minimal, bool showNotices) {
            var full = minimal || showNotices;
            if (!full) full = notice.Key is "finish_confirm" or "manual_hint" or "manual_saved" or "cleanup_done" or "manual_unavailable" or "recording_protected" or "practice_paused" or "practice_resumed";
            // Example: both flags off and key cleanup_partial. It passes the prefix test, then
            // ShouldShow is true because minimal is off.
            return (full || notice.Key.StartsWith("cleanup_", StringComparison.Ordinal)) && ShouldShow(notice, minimal);
        }

        public static bool ShouldShow(Notice notice, bool minimal)
            => !minimal || notice.Error || notice.Key is "armed" or "ended" or "error" or "started" or "stopped" or "merging" or "partial" or "completed" or "completed_partial" or "calibration_check" or "completed_user" or "resume_missing" or "finish_confirm" or "calibrating" or "manual_hint" or "calibrated" or "not_recording" or "external_stop" or "export_failed" or "resume_failed" or "debug_resumed" or "connection_lost" or "respawn_changed" or "debug_suspended" or "completion_wait" or "practice_paused" or "cleanup_partial" or "setup_needed" or "manual_saved" or "cleanup_done" or "cleanup_deferred" or "practice_resumed" or "finish_unavailable" or "manual_unavailable" or "recording_protected";
    }
}
