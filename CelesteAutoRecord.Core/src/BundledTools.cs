/*
 * Unpacks the archive's tools/ entries into a destination folder, keeping only anything under
 * runtime/ or worker/, a fixed set of top-level executables and scripts, and top-level DLLs. Each
 * kept entry is written to a temporary file and then moved over its target. Entries whose existing
 * file already has the same length are skipped.
 */
using System.IO.Compression;

namespace CelesteAutoRecord.Core;

public static class BundledTools
{
    public static void Extract(string archivePath, string destination)
    {
        Directory.CreateDirectory(destination);
        using var archive = ZipFile.OpenRead(archivePath);
        foreach (var entry in archive.Entries)
        {
            // Backslashes become slashes so entries stored with Windows separators still match the
            // tools/ prefix and the segment checks.
            var name = entry.FullName.Replace('\\', '/');
            if (!name.StartsWith("tools/", StringComparison.OrdinalIgnoreCase)) continue;
            var relative = name["tools/".Length..];
            var hostOwned = relative.StartsWith("runtime/", StringComparison.Ordinal) ||
                relative.StartsWith("worker/", StringComparison.Ordinal);
            // Rejects empty names, folder entries and any segment that is empty, ".", ".." or
            // holds a colon; outside runtime/ and worker/, a name with a slash is rejected, and a
            // top-level name passes only if it is listed or ends in .dll.
            if (relative.Length == 0 || relative.EndsWith('/') || relative.Split('/').Any(p => p is "" or "." or ".." || p.Contains(':')) ||
                (!hostOwned && (relative.Contains('/') || relative is not ("ffmpeg.exe" or "ffprobe.exe" or "Configure.ps1" or "Setup.ps1" or "ProcessVideo.ps1" or "RemoveBlackFrames.ps1") &&
                    !relative.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)))) continue;
            var target = Path.Combine(destination, relative);
            MediaExporter.EnsureOwned(destination, target);
            // Only the length is compared, so a changed file of the same size is not replaced.
            if (File.Exists(target) && new FileInfo(target).Length == entry.Length) continue;
            var temporary = target + ".extract.tmp";
            MediaExporter.EnsureOwned(destination, temporary);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An interrupted extraction leaves a .extract.tmp file rather than a truncated target.
            entry.ExtractToFile(temporary, overwrite: true);
            File.Move(temporary, target, overwrite: true);
        }
    }
}
