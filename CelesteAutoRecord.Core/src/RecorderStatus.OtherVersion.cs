namespace CelesteAutoRecord.Core;

/// <summary>
/// Current product status.
/// </summary>
public sealed record RecorderStatus(bool Armed, bool Recording, string State,
    int PendingJobs = 0, ProcessingView Processing = null);
