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
        Assert.InRange(new MediaExporter(new RecorderConfig()).ProbeAsync(output).Result.VideoDuration, 3.9, 4.1);
    }

    [Fact]
    public void RemoveBlackRefusesSameFileAndAllBlack()
    {
        var directory = TestKit.TempDirectory();
        var input = TestKit.Video(Path.Combine(directory, "in.mkv"), 0, 2);
        var same = TestKit.Cli("remove-black", input, input);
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
        foreach (var file in new[] { "broken.json", "missing.json" })
        {
            var failed = TestKit.Cli("inspect", Path.Combine(directory, file));
            Assert.Equal(1, failed.Code);
            Assert.Single(failed.Error.Trim().Split('\n'));
        }
    }
}
