using System.Diagnostics;

namespace CelesteAutoRecord.Tests;

/// <summary>Runs the built command-line tool and makes small videos with ffmpeg.</summary>
internal static class TestKit
{
    public static (int Code, string Out, string Error) Cli(params string[] args) => Run("CelesteAutoRecord.Cli.dll", args);

    /// <summary>Runs a program built beside the tests, such as the mod's example host.</summary>
    public static (int Code, string Out, string Error) Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "autorecord-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A 320x180 video with audio: picture seconds, then black seconds, then picture seconds.</summary>
    public static string Video(string path, double before, double black = 0, double after = 0)
    {
        var parts = new List<string>();
        var args = new List<string> { "-v", "error", "-y" };
        void Add(string source, double seconds)
        {
            if (seconds <= 0) return;
            args.AddRange(["-f", "lavfi", "-i", $"{source}{(source.EndsWith(':') ? "" : "=")}size=320x180:rate=30:duration={seconds.ToString(System.Globalization.CultureInfo.InvariantCulture)}"]);
            parts.Add($"[{parts.Count}:v]");
        }
        Add("testsrc2", before); Add("color=c=black:", black); Add("testsrc2", after);
        var total = (before + black + after).ToString(System.Globalization.CultureInfo.InvariantCulture);
        args.AddRange(["-f", "lavfi", "-i", $"sine=duration={total}:sample_rate=48000",
            "-filter_complex", $"{string.Concat(parts)}concat=n={parts.Count}:v=1:a=0[v]", "-map", "[v]", "-map", $"{parts.Count}:a",
            "-c:v", "libx264", "-preset", "ultrafast", "-pix_fmt", "yuv420p", "-c:a", "aac", path]);
        var start = new ProcessStartInfo("ffmpeg") { RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(error);
        return path;
    }
}
