/*
 * Holds probed media facts: first timestamp, video duration, frame size and audio tracks.
 */
using System.Text.Json;

namespace CelesteAutoRecord.Core;

public sealed record MediaInfo(double FirstPts, double VideoDuration, int Width, int Height, int AudioTracks);
