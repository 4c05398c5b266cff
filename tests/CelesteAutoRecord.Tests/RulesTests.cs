/*
 * Unit tests for rules the recorder applies in-process: config loading and validation, segment
 * timing in SegmentLedger and PositionJoinResolver, room checkpoint gating, and black-interval
 * arithmetic. Further tests cover calibration markers, path ownership, OBS authentication and
 * continuation import. Most ledger tests start a map at 10 s and feed GameEvents in time order,
 * with each event's time also passed as the apply time. They then read the clips of the current
 * MapRecording.
 */
using CelesteAutoRecord.Core;

namespace CelesteAutoRecord.Tests;

public class ConfigTests
{
    [Fact]
    public void LoadResetsOnlyExactOldProfilesAndKeepsNewFiles()
    {
        var directory = TestKit.TempDirectory();
        var path = Path.Combine(directory, "config.json");
        // This file has no TimingProfileVersion and holds exactly the old timing values, so Load
        // resets every one of them to the new defaults.
        File.WriteAllText(path, $$"""{"OutputDirectory": "{{directory}}", "TimingMode": "Manual", "RespawnDelayMs": 120, "DeathGuardMs": 50, "BlackPixelThreshold": 0.02, "BlackPictureThreshold": 0.995}""");
        var old = RecorderConfig.Load(path);
        Assert.Equal(("Automatic", 0, 0, .05, .975), (old.TimingMode, old.RespawnDelayMs, old.DeathGuardMs, old.BlackPixelThreshold, old.BlackPictureThreshold));
        // Only some of the old values match here, so Load resets nothing: 90, .02 and .99 are
        // kept.
        File.WriteAllText(path, $$"""{"OutputDirectory": "{{directory}}", "RespawnDelayMs": 90, "BlackPixelThreshold": 0.02, "BlackPictureThreshold": 0.99}""");
        var kept = RecorderConfig.Load(path);
        Assert.Equal((90, .02, .99), (kept.RespawnDelayMs, kept.BlackPixelThreshold, kept.BlackPictureThreshold));
        // With TimingProfileVersion 2, even an exact old profile (Manual, 120) is left alone.
        File.WriteAllText(path, $$"""{"OutputDirectory": "{{directory}}", "TimingProfileVersion": 2, "TimingMode": "Manual", "RespawnDelayMs": 120}""");
        var current = RecorderConfig.Load(path);
        Assert.Equal(("Manual", 120), (current.TimingMode, current.RespawnDelayMs));
    }

    /// <summary>
    /// Each row sets a single key to a value that Load must reject with ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("TimingMode", "\"Sometimes\"")]
    [InlineData("ObsHost", "\"192.0.2.1\"")]
    [InlineData("ObsPort", "0")]
    [InlineData("OutputDirectory", "\"relative/dir\"")]
    [InlineData("Crf", "31")]
    [InlineData("PostRollSeconds", "\"NaN\"")]
    [InlineData("DeathGuardMs", "501")]
    [InlineData("CompletionBufferMs", "5001")]
    [InlineData("TelescopeCameraTolerancePixels", "33")]
    [InlineData("BlackPictureThreshold", "0.89")]
    public void LoadRejectsOutOfRangeSettings(string key, string value)
    {
        var directory = TestKit.TempDirectory();
        var path = Path.Combine(directory, "config.json");
        // TimingProfileVersion 2 keeps the old-profile reset from touching the file before
        // validation.
        File.WriteAllText(path, $$"""{"OutputDirectory": "{{directory}}", "TimingProfileVersion": 2, "{{key}}": {{value}}}""");
        Assert.Throws<ArgumentException>(() => RecorderConfig.Load(path));
    }

    [Fact]
    public void ManualOffsetAppliesOnlyInManualTiming()
    {
        // A capture offset counts only when TimingMode is Manual.
        Assert.Equal(0, new RecorderConfig { CaptureOffsetMs = 40 }.EffectiveCaptureOffsetMs);
        Assert.Equal(40, new RecorderConfig { CaptureOffsetMs = 40, TimingMode = "Manual" }.EffectiveCaptureOffsetMs);
    }
}

public class SegmentTimingTests
{
    private static readonly MapInfo Map = ProcessingTests.Map();

    /// <summary>
    /// The map starts at 10 s. The 0.05 makes each death end its clip 0.05 s early, and join turns
    /// on position joining.
    /// </summary>
    private static (RunManifest Run, SegmentLedger Ledger) Ledger(bool join = false)
    {
        var run = new RunManifest();
        var ledger = new SegmentLedger(run, 1.0, 0.05, join, true);
        ledger.Apply(new GameEvent(GameEventKind.MapStart, Map, 10), 10);
        return (run, ledger);
    }

    private static void Apply(SegmentLedger ledger, GameEventKind kind, double time, MapInfo? map = null, PlayerPosition? position = null) =>
        ledger.Apply(new GameEvent(kind, map ?? Map, time, null, position), time);

    [Fact]
    public void PostRollIsConfirmedByAdvanceAndCutByDeath()
    {
        var (_, ledger) = Ledger();
        // A checkpoint at 12 first ends the clip request at 12.
        Apply(ledger, GameEventKind.Checkpoint, 12, Map with { Spawn = "b" });
        Assert.Equal(12, ledger.Current!.Attempts[0].Clip!.RequestedEnd);
        // The Advance at 13.025 confirms the post-roll, but the end stops at 12 + 1.0 = 13, not
        // 13.025.
        Apply(ledger, GameEventKind.Advance, 13.025);
        Assert.Equal(13, ledger.Current.Attempts[0].Clip!.RequestedEnd);
        Apply(ledger, GameEventKind.Checkpoint, 20, Map with { Spawn = "c" });
        // A death 0.5 s after the checkpoint cuts the post-roll. The end becomes 20.5 − 0.05 =
        // 20.45, and the same value is recorded as DeathLimit.
        Apply(ledger, GameEventKind.Death, 20.5);
        var clip = ledger.Current.Attempts[0].Clip!;
        Assert.Equal((10, 20.45, 20.45), (clip.Start, clip.RequestedEnd, clip.DeathLimit));
        Apply(ledger, GameEventKind.Respawn, 21, Map with { Spawn = "c" });
        // This death at 22 ends the attempt that began with the respawn at 21, so that attempt
        // yields no successful clip.
        Apply(ledger, GameEventKind.Death, 22);
        Apply(ledger, GameEventKind.Respawn, 23, Map with { Spawn = "c" });
        Apply(ledger, GameEventKind.Complete, 30);
        Assert.True(ledger.Current.Completed);
        Assert.False(ledger.Current.Partial);
        // Only 10–20.45 and 23–30 are kept; the 21–22 attempt is absent.
        Assert.Equal(new[] { (10.0, 20.45), (23.0, 30.0) }, ledger.Current.SuccessfulClips.Select(c => (c.Start, c.RequestedEnd)));
    }

    [Fact]
    public void RespawnAwayFromTheLastCheckpointMarksThePartial()
    {
        var (_, ledger) = Ledger();
        Apply(ledger, GameEventKind.Death, 11);
        // The spawn differs from the last checkpoint spawn "a-00:0,0", which makes the map
        // partial.
        Apply(ledger, GameEventKind.Respawn, 12, Map with { Spawn = "elsewhere" });
        Assert.True(ledger.Current!.Partial);
    }

    [Fact]
    public void PositionJoinEndsTheClipNearestTheRespawnPoint()
    {
        var (_, ledger) = Ledger(join: true);
        var checkpoint = Map with { Spawn = "a-00:40,0", RespawnPointId = "40,0", Room = "a-00" };
        Apply(ledger, GameEventKind.Checkpoint, 12, checkpoint);
        // Distances to the respawn point 40,0 are 20 here, 1 at 13.0, and 0.5 at 13.2. The sample
        // at 13.2, however, is in room a-01.
        Apply(ledger, GameEventKind.Sample, 12.5, checkpoint, new PlayerPosition(60, 0, "a-00"));
        Apply(ledger, GameEventKind.Sample, 13.0, checkpoint, new PlayerPosition(41, 0, "a-00"));
        Apply(ledger, GameEventKind.Sample, 13.2, checkpoint, new PlayerPosition(40.5, 0, "a-01"));
        Apply(ledger, GameEventKind.Death, 14);
        var clip = ledger.Current!.Attempts[0].Clip!;
        // At the death the join is still pending, and the end stays at the checkpoint time 12.
        Assert.True(clip.PositionJoin!.Pending);
        Assert.Equal(12, clip.RequestedEnd);
        Apply(ledger, GameEventKind.Respawn, 15, checkpoint);
        // The respawn resolves the join to the nearest sample in the same room, at 13.0 with
        // distance 1. The closer sample in a-01 is passed over.
        Assert.Equal(("matched", 13.0, 1.0), (clip.PositionJoin.Outcome, clip.RequestedEnd, clip.PositionJoin.Distance));
    }

    [Fact]
    public void JoinWithoutASameRoomSampleKeepsTheJudgmentEnd()
    {
        // PositionJoinResolver is driven directly here, with one pending join whose only sample
        // lies in another room.
        var clip = new SavedClip { Start = 0, RequestedEnd = 5, PositionJoin = new PositionJoin { JudgmentTime = 5, SearchEnd = 9, Pending = true } };
        clip.PositionJoin.Samples.Add(new PositionSample(6, new PlayerPosition(0, 0, "other")));
        // The first Resolve returns true. The end stays at JudgmentTime 5 and Revision stays 0.
        Assert.True(PositionJoinResolver.Resolve(clip, new PlayerPosition(0, 0, "room")));
        Assert.Equal(("no_same_room_sample", 5.0, 0), (clip.PositionJoin.Outcome, clip.RequestedEnd, clip.Revision));
        // A second Resolve on the same clip returns false.
        Assert.False(PositionJoinResolver.Resolve(clip, new PlayerPosition(0, 0, "room")));
        // RespawnTarget reads "x,y" from RespawnPointId and takes the room from the map; "none"
        // yields null.
        Assert.Equal(new PlayerPosition(12.5, -40, "r"), PositionJoinResolver.RespawnTarget(Map with { RespawnPointId = "12.5,-40", Room = "r" }, null));
        Assert.Null(PositionJoinResolver.RespawnTarget(Map with { RespawnPointId = "none" }, null));
    }

    [Fact]
    public void TelescopeTimeIsExcludedAndClosedAtTheEnd()
    {
        var (run, ledger) = Ledger();
        Apply(ledger, GameEventKind.TelescopeStart, 11);
        Apply(ledger, GameEventKind.TelescopeEnd, 12);
        // This telescope start never gets an end event; CloseAllExclusions(15) closes it at 15.
        Apply(ledger, GameEventKind.TelescopeStart, 14);
        ledger.CloseAllExclusions(15);
        Assert.Equal(new[] { new ExcludedInterval(11, 12), new ExcludedInterval(14, 15) }, run.ExcludedIntervals);
    }

    [Fact]
    public void QuickRoomReturnDowngradesTheCheckpoint()
    {
        var gate = new RoomCheckpointGate();
        var room0 = Map with { Room = "a-00" };
        gate.Push(new GameEvent(GameEventKind.MapStart, room0, 0));
        // A checkpoint on entering a-01 is held back rather than released at once.
        Assert.Empty(gate.Push(new GameEvent(GameEventKind.Checkpoint, Map with { Room = "a-01", Spawn = "a-01:0,0" }, 10)));
        // Returning to a-00 0.5 s later releases both held checkpoints as plain RoomChange events
        // and counts 2 as suppressed.
        var released = gate.Push(new GameEvent(GameEventKind.Checkpoint, room0 with { Spawn = "a-00:0,0" }, 10.5));
        Assert.Equal(new[] { ("a-01", GameEventKind.RoomChange), ("a-00", GameEventKind.RoomChange) }, released.Select(e => (e.Map.Room, e.Kind)));
        Assert.Equal(2, gate.Suppressed);
        // A stay longer than 1.5 s keeps the checkpoint.
        Assert.Empty(gate.Push(new GameEvent(GameEventKind.Checkpoint, Map with { Room = "a-01", Spawn = "a-01:0,0" }, 20)));
        // Expire(22) releases the checkpoint held since 20 unchanged.
        Assert.Equal(GameEventKind.Checkpoint, gate.Expire(22).Single().Kind);
    }
}

public class MediaRuleTests
{
    [Fact]
    public void BlackIntervalsMergeSubtractAndParse()
    {
        // [1,2] and [1.5,3] overlap, and the 0.0000005 s gap before [3.0000005,4] is closed, so
        // all three merge into [1,4].
        Assert.Equal(new[] { new VideoRange(1, 4) }, BlackFrameCleaner.Union([new(1, 2), new(3.0000005, 4), new(1.5, 3)]));
        // [2,3] splits the range in two, and [9.9995,12] trims its end to 9.9995.
        Assert.Equal(new[] { new VideoRange(0, 2), new VideoRange(3, 9.9995) },
            BlackFrameCleaner.Subtract(new(0, 10), [new(2, 3), new(9.9995, 12)]));
        // A black range covering the whole span leaves nothing.
        Assert.Empty(BlackFrameCleaner.Subtract(new(0, 1), [new(-1, 2)]));
        var metadata = "frame:0    pts:2500000 pts_time:2.5\nlavfi.black_start=2.5\nframe:1    pts:3000000 pts_time:3\nlavfi.black_end=3\nframe:2    pts:4000000 pts_time:4\nlavfi.black_start=4\n";
        // Each lavfi.black_start pairs with the next lavfi.black_end. The start at 4 has no end
        // and is closed at the given duration 6.
        Assert.Equal(new[] { new VideoRange(2.5, 3), new VideoRange(4, 6) }, BlackFrameCleaner.Parse(metadata, 6));
    }

    [Fact]
    public void MarkerCodesRoundTripThroughAPicture()
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => CalibrationMarker.Code(0));
        Assert.NotEqual(CalibrationMarker.Code(1) & 0xFFF, CalibrationMarker.Code(2) & 0xFFF);
        const int width = 200, height = 40;
        // Draws the marker for 1234 as 36×6 cells of 5×5 pixels, placed 10 pixels from the left
        // and 4 from the top of a 200×40 grey picture.
        var picture = new byte[width * height];
        for (var y = 0; y < 6 * 5; y++) for (var x = 0; x < 36 * 5; x++)
            picture[(y + 4) * width + x + 10] = CalibrationMarker.White(1234, x / 5, y / 5) ? (byte)255 : (byte)0;
        Assert.Equal(1234, CalibrationMarker.Decode(picture, width, height));
        // Inverts the cell in column 2, row 2, so Decode returns null instead of another code.
        for (var y = 0; y < 5; y++) for (var x = 0; x < 5; x++) picture[(4 + 10 + y) * width + 10 + 10 + x] ^= 255;
        Assert.Null(CalibrationMarker.Decode(picture, width, height));
    }

    [Fact]
    public void EnsureOwnedRefusesPathsOutsideTheRootAndLinks()
    {
        var root = TestKit.TempDirectory();
        // A path inside the root passes, even though the file does not exist.
        MediaExporter.EnsureOwned(root, Path.Combine(root, "raw", "a.mkv"));
        // raw2 shares the prefix "raw" but lies outside raw, so it is refused.
        Assert.Throws<InvalidDataException>(() => MediaExporter.EnsureOwned(Path.Combine(root, "raw"), Path.Combine(root, "raw2", "a.mkv")));
        Assert.Throws<InvalidDataException>(() => MediaExporter.EnsureOwned(root, Path.Combine(root, "..", "a.mkv")));
        Directory.CreateSymbolicLink(Path.Combine(root, "link"), Path.GetTempPath());
        // The link lies inside the root but points to the temp directory, and a path through it is
        // refused.
        Assert.Throws<InvalidDataException>(() => MediaExporter.EnsureOwned(root, Path.Combine(root, "link", "a.mkv")));
    }

    [Fact]
    public void ObsAuthenticationFollowsTheProtocol()
    {
        // base64(sha256(base64(sha256("secret" + "salt")) + "challenge")), worked out with a shell.
        Assert.Equal(Expected("secret", "salt", "challenge"), ObsClient.Authentication("secret", "salt", "challenge"));
        // Swapping salt and challenge changes the result, so the argument order matters.
        Assert.NotEqual(ObsClient.Authentication("secret", "salt", "challenge"), ObsClient.Authentication("secret", "challenge", "salt"));
        static string Expected(string password, string salt, string challenge)
        {
            static string Run(string text)
            {
                // printf %s adds no newline, and the text arrives as $0, so the shell does not
                // read it as code.
                var start = new System.Diagnostics.ProcessStartInfo("sh", ["-c", "printf %s \"$0\" | openssl dgst -sha256 -binary | base64", text]) { RedirectStandardOutput = true };
                using var process = System.Diagnostics.Process.Start(start)!;
                return process.StandardOutput.ReadToEnd().Trim();
            }
            // Hashes password + salt first, then hashes that base64 text followed by the
            // challenge.
            return Run(Run(password + salt) + challenge);
        }
    }
}

public class ContinuationTests
{
    [Fact]
    public async Task ImportRefusesWhatCannotContinueAndCopiesWhatCan()
    {
        var output = TestKit.TempDirectory();
        var source = new RunManifest { OutputDirectory = output };
        source.Directory = IntervalSources.RunDirectory(output, source.Id);
        var ledger = new SegmentLedger(source, 1.0, 0, false, true);
        var map = ProcessingTests.Map();
        ledger.Apply(new GameEvent(GameEventKind.MapStart, map, 0), 0);
        ledger.Apply(new GameEvent(GameEventKind.Collectible, map, 1, "strawberry:a-00:1"), 1);
        // The map ends by save and quit at 2 s, after a strawberry was collected at 1 s.
        ledger.Apply(new GameEvent(GameEventKind.SaveAndQuit, map, 2), 2);
        var session = Path.Combine(source.Directory, "session.json");
        JsonFiles.Save(session, source);
        // A different key with Resuming set marks this entry as a continuation of the same route.
        var entry = map with { Key = "key-2", Resuming = true };
        var target = new MapRecording();
        // Every import gets a fresh manifest but writes into the same target.
        Task<bool> Import(MapInfo info) => ContinuationStore.ImportAsync(new RunManifest { OutputDirectory = output }, target, info, default);
        async Task Refused(MapInfo info, string message) => Assert.Contains(message, (await Assert.ThrowsAsync<InvalidDataException>(() => Import(info))).Message);

        // Nothing has been published for the route yet, so the import returns false without
        // throwing.
        Assert.False(await Import(entry));
        ContinuationStore.Publish(source, ledger.Current!);
        await Refused(entry with { RouteId = "../routes" }, "Invalid recording route ID.");
        await Refused(entry with { Spawn = "a-02:0,0" }, "does not match");
        await Refused(entry with { SaveSlot = 3 }, "does not match");
        // The source run is not stopped yet, so the import is refused.
        await Refused(entry, "not finalized");
        source.RecordingStopped = true;
        JsonFiles.Save(session, source);
        await Refused(entry, "Earlier raw recording is missing");
        // An empty file at raw/capture.mkv is enough to pass the raw check.
        File.WriteAllText(Path.Combine(source.Directory, "raw", "capture.mkv").Also(p => Directory.CreateDirectory(Path.GetDirectoryName(p)!)), "");
        source.RawFiles = IntervalSources.FindRawFiles(source);
        JsonFiles.Save(session, source);
        Assert.True(await Import(entry));
        // The prefix clip keeps the Id of the source's successful clip, and the strawberry is
        // carried over.
        Assert.Equal(ledger.Current!.SuccessfulClips.Single().Id, target.PrefixClips.Single().Id);
        Assert.Contains("strawberry:a-00:1", target.Collected);
    }
}
