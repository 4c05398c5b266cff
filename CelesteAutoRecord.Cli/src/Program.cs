/*
 * Runs a command-line tool whose first argument picks a command. The process-job and launch-job
 * commands are handled before any config is loaded. Every other command loads the recorder config,
 * applies any --ffmpeg or --ffprobe override, and then dispatches in the switch. Any exception is
 * caught at the end, its message goes to standard error, and the exit code is 1; success returns
 * 0.
 */
using CelesteAutoRecord.Core;
using System.Text.Json;

// With no arguments, or "help" or "--help" first, the usage text is printed and the program exits
// with 0.
if (args.Length == 0 || args[0] is "help" or "--help")
{
    Console.WriteLine("""
CelesteAutoRecord
  process-job <job.json>
  launch-job <job.json> --tools <directory>
  remove-black <input> <output>
  inspect <session.json>
  recover <session.json> --config <config.json> [--recording-stopped]
  restore-obs-directory <session.json> --config <config.json>
  doctor --config <config.json>
Optional: --ffmpeg <path> --ffprobe <path>
""");
    return 0;
}
try
{
    // These two commands return before config loading, so they run without a config.json.
    if (args[0] == "process-job")
    {
        if (args.Length != 2) throw new ArgumentException("Specify job.json.");
        return await BackgroundProcessing.RunAsync(args[1], Console.WriteLine);
    }
    if (args[0] == "launch-job")
    {
        if (args.Length < 2) throw new ArgumentException("Specify job.json and --tools <directory>.");
        // Both paths are made absolute here. Arg throws if --tools is the last argument, and the
        // ?? throws if --tools is absent.
        BackgroundProcessing.Launch(Path.GetFullPath(args[1]), Path.GetFullPath(Arg("--tools") ?? throw new ArgumentException("Missing --tools.")));
        return 0;
    }
    // Without --config, config.json is read from the executable's directory. The tools directory
    // passed is a "tools" folder one level above that directory.
    var config = RecorderConfig.Load(Arg("--config") ?? Path.Combine(AppContext.BaseDirectory, "config.json"), Path.Combine(AppContext.BaseDirectory, "..", "tools"));
    // The overrides are applied after loading, so command-line paths win over the config file.
    if (Arg("--ffmpeg") is { } ffmpeg) config.FfmpegPath = ffmpeg;
    if (Arg("--ffprobe") is { } ffprobe) config.FfprobePath = ffprobe;
    switch (args[0])
    {
        case "remove-black":
            if (args.Length < 3) throw new ArgumentException("Specify input and a separate output file.");
            // The scratch directory sits next to the output file. It takes a GUID in N format (32
            // hex digits, no hyphens), so separate runs get distinct names.
            var temporaryDirectory = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[2]))!, $".black-clean-{Guid.NewGuid():N}");
            var cleanup = await new BlackFrameCleaner(config).CleanAsync(args[1], args[2], temporaryDirectory);
            Console.WriteLine($"Black frames removed: {cleanup.RemovedSeconds:F3}s. Final: {cleanup.FinalSeconds:F3}s. {args[2]}");
            break;

    case "inspect":
            if (args.Length < 2) throw new ArgumentException("Specify session.json.");
            var manifest = JsonFiles.ReadManifest(args[1]);
            Console.WriteLine($"Recording {manifest.Id}: stopped={manifest.RecordingStopped}, errors={manifest.HadError}");
            foreach (var map in manifest.Maps)
            {
                Console.WriteLine($"{map.Name}: completed={map.Completed}, partial={map.Partial}, suspended={map.Suspended}, successful clips={map.SuccessfulClips.Count()}, continued clips={map.PrefixClips.Count}, manual backups={map.ManualClips.Count}\n  {map.FinalPath}");
            }
            break;

        case "recover":
            if (args.Length < 2) throw new ArgumentException("Specify session.json.");
            // The flag is matched anywhere in args, not only at a fixed position.
            await Recovery.RecoverAsync(args[1], config, args.Contains("--recording-stopped"), Console.WriteLine);
            break;

        case "doctor":
            await new MediaExporter(config).CheckToolsAsync();
            var obs = new ObsClient();
            // The failure is held rather than thrown at once, so the OBS connection is disposed
            // first. ExceptionDispatchInfo then rethrows it with its original stack trace, and the
            // outer catch reports it.
            Exception? doctorFailure = null;
            try
            {
                await obs.ConnectAsync(config);
                Console.WriteLine("OBS " + (await obs.RequestAsync("GetVersion")).GetProperty("obsVersion").GetString());
                Console.WriteLine(await obs.RequestAsync("GetRecordStatus"));
            }
            catch (Exception exception) { doctorFailure = exception; }
            if (obs is not null) await obs.DisposeAsync();
            if (doctorFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(doctorFailure).Throw();
            Console.WriteLine("Connection and video tools ready. No recording settings were changed.");
            break;

        case "restore-obs-directory":
            if (args.Length < 2) throw new ArgumentException("Specify session.json.");
            var restoreDirectory = JsonFiles.ReadManifest(args[1]).OriginalObsDirectory;
            // A relative or blank directory is rejected before any OBS connection is opened.
            if (string.IsNullOrWhiteSpace(restoreDirectory) || !Path.IsPathFullyQualified(restoreDirectory))
                throw new InvalidDataException("No valid original OBS directory in this manifest.");
            var obsClient = new ObsClient();
            Exception? restoreFailure = null;
            try
            {
                await obsClient.ConnectAsync(config);
                var status = await obsClient.RequestAsync("GetRecordStatus");
                // The record status is checked before SetRecordDirectory, so the directory is
                // never changed during an active recording.
                if (status.GetProperty("outputActive").GetBoolean()) throw new InvalidOperationException("Stop OBS recording before restoring its directory.");
                await obsClient.RequestAsync("SetRecordDirectory", new { recordDirectory = restoreDirectory });
            }
            catch (Exception exception) { restoreFailure = exception; }
            if (obsClient is not null) await obsClient.DisposeAsync();
            if (restoreFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(restoreFailure).Throw();
            Console.WriteLine("Original OBS recording directory restored.");
            break;

        default:
            throw new ArgumentException("Unknown command; run with --help.");
    }
    return 0;
}
catch (Exception exception)
{
    // Only the message is printed, not the stack trace.
    Console.Error.WriteLine(exception.Message);
    return 1;
}

// Finds the first occurrence of the option name and returns the argument after it. For example,
// "recover s.json --config c.json" finds "--config" at index 2 and returns "c.json". It returns
// null when the option is absent and throws when the option has no following value.
string? Arg(string name)
{
    var index = Array.IndexOf(args, name);
    if (index < 0) return null;
    if (index + 1 >= args.Length) throw new ArgumentException("Missing value: " + name);
    return args[index + 1];
}
