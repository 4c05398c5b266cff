using System.Diagnostics;
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Tests;

/// <summary>Starts the OBS stand-in on a free loopback port, recording into its own folder.</summary>
public sealed class ObsStandIn : IDisposable
{
    private readonly Process process;
    public string Directory { get; } = TestKit.TempDirectory();
    public RecorderConfig Config { get; }

    public ObsStandIn()
    {
        // Binding port 0 lets the OS pick a free loopback port, which is read and then released so
        // the server can bind it.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Config = new RecorderConfig { ObsPort = port, ObsPassword = "pw", OutputDirectory = Path.Combine(Directory, "out"), TimingMode = "Manual" };
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ObsServer.dll"), "--port", port.ToString(), "--password", "pw", "--directory", Path.Combine(Directory, "obs") })
            start.ArgumentList.Add(arg);
        process = Process.Start(start)!;
        // Reading the first output line waits until the server prints that it is listening, so no
        // test connects before the socket is open.
        if (process.StandardOutput.ReadLine()?.Contains("listening") != true) throw new InvalidOperationException("OBS stand-in did not start.");
    }

    public string SaveConfig(Action<RecorderConfig>? change = null)
    {
        // The JSON round trip gives a separate copy, so the change callback never alters the
        // shared Config.
        var config = JsonSerializerCopy(Config);
        change?.Invoke(config);
        var path = Path.Combine(Directory, Guid.NewGuid().ToString("N") + ".json");
        JsonFiles.Save(path, config);
        return path;
    }

    private static RecorderConfig JsonSerializerCopy(RecorderConfig config) =>
        System.Text.Json.JsonSerializer.Deserialize<RecorderConfig>(System.Text.Json.JsonSerializer.Serialize(config, JsonFiles.Options), JsonFiles.Options)!;

    /// <summary>
    /// Killing the whole process tree also ends any ffmpeg the server started for a recording.
    /// </summary>
    public void Dispose() { process.Kill(true); process.WaitForExit(); }
}

public class ObsTests : IClassFixture<ObsStandIn>
{
    private readonly ObsStandIn obs;
    public ObsTests(ObsStandIn obs) => this.obs = obs;

    [Fact]
    public void DoctorReportsVersionStatusAndReadiness()
    {
        var (code, output, error) = TestKit.Cli("doctor", "--config", obs.SaveConfig());
        Assert.True(code == 0, error);
        Assert.Contains("\"outputActive\":false", output);
        Assert.Contains("Connection and video tools ready", output);
    }

    [Fact]
    public void DoctorFailsInOneLineOnWrongPasswordOrNoServer()
    {
        var wrong = TestKit.Cli("doctor", "--config", obs.SaveConfig(c => c.ObsPassword = "wrong"));
        Assert.Equal((1, "OBS rejected the password."), (wrong.Code, wrong.Error.Trim()));
        // Port 1 serves here as an address where no server listens.
        var none = TestKit.Cli("doctor", "--config", obs.SaveConfig(c => c.ObsPort = 1));
        Assert.Equal(1, none.Code);
        Assert.StartsWith("Cannot connect to OBS at ws://127.0.0.1:1", none.Error.Trim());
    }

    [Fact]
    public async Task RestoreSetsTheOriginalDirectoryAndRefusesWhileRecording()
    {
        var session = Path.Combine(obs.Directory, "session.json");
        var original = Path.Combine(obs.Directory, "original");
        JsonFiles.Save(session, new RunManifest { OriginalObsDirectory = original });
        var config = obs.SaveConfig();
        await using var client = new ObsClient();
        await client.ConnectAsync(obs.Config);
        // The recording is started over a direct client so that the command finds OBS busy; the
        // finally block stops it, since the server is shared and a recording left running would
        // make later StartRecord calls fail.
        await client.RequestAsync("StartRecord");
        try
        {
            var refused = TestKit.Cli("restore-obs-directory", session, "--config", config);
            Assert.Equal((1, "Stop OBS recording before restoring its directory."), (refused.Code, refused.Error.Trim()));
        }
        finally { await client.RequestAsync("StopRecord"); }
        var (code, output, error) = TestKit.Cli("restore-obs-directory", session, "--config", config);
        Assert.True(code == 0, error);
        Assert.Contains("Original OBS recording directory restored.", output);
        // The same open client reads the directory back, showing that the command changed it on
        // the server itself.
        Assert.Equal(original, (await client.RequestAsync("GetRecordDirectory")).GetProperty("recordDirectory").GetString());
    }

    [Fact]
    public void ModHostRecordsAMapIntoACompletedSessionAndAJob()
    {
        var (code, text, error) = TestKit.Run("ModHost.dll", "--config", obs.SaveConfig(), "--settings", Path.Combine(obs.Directory, "settings"));
        Assert.True(code == 0, text + error);
        foreach (var notice in new[] { "ARMED", "STARTED", "SAVED", "MANUAL_SAVED", "COMPLETION_WAIT", "FINISH_CONFIRM", "ENDED", "MERGING", "HEALTHY", "CLEANUP_PARTIAL" })
            Assert.Contains("[hud] " + RecorderText.Get("AUTORECORD_NOTICE_" + notice), text);
        // Every status, stage, notice and menu entry the player sees reads as text, not as a key.
        Assert.DoesNotContain(text.Split('\n'), line => line.StartsWith('[') && line.Contains("AUTORECORD_"));
        Assert.Contains("[host] mode ModeA, keep raw True", text);
        // Single fails the test unless exactly one output line starts with the label; the rest of
        // that line, trimmed, is the printed value.
        string Printed(string label) => text.Split('\n').Single(line => line.StartsWith(label))[label.Length..].Trim();
        var run = JsonFiles.ReadManifest(Printed("Session: "));
        var map = Assert.Single(run.Maps);
        Assert.True(run.RecordingStopped && map.Completed && !map.Partial);
        Assert.Contains("strawberry:a-01:7", map.Collected);
        // One clip up to the death and one from the respawn to the completion.
        var clips = map.SuccessfulClips.ToList();
        Assert.Equal(2, clips.Count);
        // Each clip starts before its requested end, and the second starts no earlier than the
        // first one's end, so the clips neither overlap nor run backwards.
        Assert.True(clips[0].Start < clips[0].RequestedEnd && clips[0].RequestedEnd <= clips[1].Start && clips[1].Start < clips[1].RequestedEnd);
        // Exactly one job must exist in the output folder, and it must be the one the host
        // printed.
        Assert.Equal(BackgroundProcessing.FindJobs(run.OutputDirectory).Single(), Printed("Job: "));
    }
}
