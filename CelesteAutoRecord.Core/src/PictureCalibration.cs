/*
 * Picture calibration: the game shows numbered markers at the start of a recording and notes the
 * game time of each; PictureClockCalibration later finds them in the video (MarkerMatch) and
 * measures the offset between the two clocks.
 */
namespace CelesteAutoRecord.Core;

/// <summary>Marker Id shown at GameTime, drawn at RenderedTime.</summary>
public sealed record MarkerObservation(int Id, double GameTime, double RenderedTime);

/// <summary>Marker Id decoded from the frame at VideoTime.</summary>
public sealed record MarkerMatch(int Id, double VideoTime);

public sealed class PictureCalibration
{
    /// <summary>"pending" until applied, then "applied", or "failed" with Error.</summary>
    public string State { get; set; } = "pending";
    public double RecordingOffset { get; set; }
    public double HeaderEnd { get; set; }
    public List<MarkerObservation> Observations { get; set; } = new();
    public double? MeasuredOffset { get; set; }
    public double? CorrectionSeconds { get; set; }
    public double? UncertaintySeconds { get; set; }
    public int MatchedFrames { get; set; }
    public string? Error { get; set; }
}

/// <summary>The in-game marker overlay the recorder drives during automatic timing.</summary>
public interface ICaptureCalibrationDisplay
{
    void Begin();
    IReadOnlyList<MarkerObservation> Snapshot();
    void HideMarker();
    double? CleanFrameTime { get; }
    void End();
}
