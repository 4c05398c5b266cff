/*
 * Immutable record pairing a run and file with a Start-to-End span.
 */
namespace CelesteAutoRecord.Core;

public sealed record SourceRange(string RunId, string FileName, double Start, double End);
