/*
 * Immutable snapshot of the recorder's state, with pending jobs defaulting to zero.
 */
namespace CelesteAutoRecord.Core;

public sealed record RecorderStatus(
    bool Armed,
    bool Recording,
    string State,
    int PendingJobs = 0,
    ProcessingView? Processing = null);
