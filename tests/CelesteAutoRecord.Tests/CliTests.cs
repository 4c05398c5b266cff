/*
 * Runs the command-line tool through TestKit.Cli and checks exit codes, printed text and the files
 * it writes for help, remove-black, inspect and launch-job.
 */
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Tests;

public class CliTests
{
    [Fact]
    public void HelpPrintsUsage()
    {
        var (code, output, _) = TestKit.Cli("help");
        Assert.Equal(0, code);
        Assert.Contains("process-job <job.json>", output);
        Assert.Contains("doctor --config <config.json>", output);
    }

    [Fact]
    public void RemoveBlackCutsTheBlackStretch()
    {
        var directory = TestKit.TempDirectory();
        var input = TestKit.Video(Path.Combine(directory, "in.mkv"), 2, 1, 2);
        var output = Path.Combine(directory, "out.mkv");
        var (code, text, error) = TestKit.Cli("remove-black", input, output);
        Assert.True(code == 0, error);
        Assert.Contains("Black frames removed: 1.0", text);
        // The written file is probed rather than trusting the printed summary, and its video
        // duration must lie within 0.1 s of 4 s.
        Assert.InRange(new MediaExporter(new RecorderConfig()).ProbeAsync(output).Result.VideoDuration, 3.9, 4.1);
    }

    [Fact]
    public void RemoveBlackRefusesSameFileAndAllBlack()
    {
        var directory = TestKit.TempDirectory();
        var input = TestKit.Video(Path.Combine(directory, "in.mkv"), 0, 2);
        var same = TestKit.Cli("remove-black", input, input);
        // This input is also the all-black one, so getting the separate-file message here shows
        // that the same-path check runs before any frame is examined.
        Assert.Equal((1, "Black cleanup needs a separate output file."), (same.Code, same.Error.Trim()));
        var black = TestKit.Cli("remove-black", input, Path.Combine(directory, "out.mkv"));
        Assert.Equal(1, black.Code);
        Assert.Contains("All frames were black", black.Error);
    }

    [Fact]
    public void InspectPrintsEachMapAndRejectsBrokenFiles()
    {
        var directory = TestKit.TempDirectory();
        var run = new RunManifest { Maps = { new MapRecording { Name = "Forsaken City A", Completed = true } } };
        JsonFiles.Save(Path.Combine(directory, "session.json"), run);
        var (code, output, _) = TestKit.Cli("inspect", Path.Combine(directory, "session.json"));
        Assert.Equal(0, code);
        Assert.Contains($"Recording {run.Id}: stopped=False", output);
        Assert.Contains("Forsaken City A: completed=True", output);
        File.WriteAllText(Path.Combine(directory, "broken.json"), "{\"Maps\": [");
        // Both a truncated JSON file and a file that does not exist must give exit code 1 and
        // exactly one line of error output.
        foreach (var file in new[] { "broken.json", "missing.json" })
        {
            var failed = TestKit.Cli("inspect", Path.Combine(directory, file));
            Assert.Equal(1, failed.Code);
            Assert.Single(failed.Error.Trim().Split('\n'));
        }
    }

    [Fact]
    public void LaunchJobWritesBothWrappersOnlyWhenTheToolsAreComplete()
    {
        var output = TestKit.TempDirectory();
        var (run, map) = ProcessingTests.StoppedRun(output);
        var job = BackgroundProcessing.Prepare(run, map, new RecorderConfig { OutputDirectory = output });
        // The apostrophe in the folder name exercises the doubling of single quotes in the
        // PowerShell wrappers checked at the end.
        var tools = Path.Combine(TestKit.TempDirectory(), "it's tools");
        Directory.CreateDirectory(tools);
        var missing = TestKit.Cli("launch-job", job, "--tools", tools);
        Assert.Equal(1, missing.Code);
        Assert.Contains("Background processor is missing", missing.Error);
        // With the tools folder empty the command fails before it writes any wrapper next to the
        // job.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(job)!, "ProcessVideo.ps1")));
        // Empty files stand in for the four tools; Also creates each parent folder, such as
        // runtime and worker, before the write.
        foreach (var file in new[] { "ProcessVideo.ps1", "RemoveBlackFrames.ps1", "runtime/dotnet.exe", "worker/CelesteAutoRecord.Cli.dll" })
            File.WriteAllText(Path.Combine(tools, file).Also(p => Directory.CreateDirectory(Path.GetDirectoryName(p)!)), "");
        // Windows PowerShell is started only after both wrappers are written; it is missing here.
        if (!OperatingSystem.IsWindows()) Assert.Equal(1, TestKit.Cli("launch-job", job, "--tools", tools).Code);
        // Each wrapper uses CRLF line endings, quotes the tool path with any single quote doubled,
        // passes the job path, and exits with the script's exit code.
        foreach (var script in new[] { "ProcessVideo.ps1", "RemoveBlackFrames.ps1" })
            Assert.Equal($"$ErrorActionPreference = 'Stop'\r\n& '{Path.Combine(tools, script).Replace("'", "''")}' -JobPath '{job}'\r\nexit $LASTEXITCODE\r\n",
                File.ReadAllText(Path.Combine(Path.GetDirectoryName(job)!, script)));
    }
}
