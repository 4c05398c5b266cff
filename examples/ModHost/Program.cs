/*
 * Example host for the mod: does the game's mod loader's part, on the game stand-in (stubs/Game),
 * for one short play of a map. It creates AutoRecordModule as a folder install (its tools/ copied
 * beside this program), loads it, arms recording with the toggle chord, enters a level and raises
 * the loader's events over a few seconds of play, completes the level, finishes the completion wait
 * with the finish chord and exits. It then runs the mod menu's entries and prints the run's
 * session.json and processing job. Every text the HUD draws is printed as "[hud] ...".
 * Usage: dotnet run --project examples/ModHost -- --config c.json [--settings DIR]
 * The config (TimingMode Manual) points at OBS or the OBS stand-in; it is copied to
 * DIR/AutoRecord/config.json, where the mod reads it.
 */
using Celeste;
using Celeste.Mod;
using CelesteAutoRecord.Core;
using CelesteAutoRecord.Mod;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

if (args.Length is not (2 or 4) || args[0] != "--config" || args.Length == 4 && args[2] != "--settings")
{
    Console.Error.WriteLine("Usage: ModHost --config c.json [--settings DIR]");
    return 2;
}
Everest.PathSettings = Path.GetFullPath(args.Length == 4 ? args[3] : Path.Combine(Path.GetTempPath(), "autorecord-host-" + Guid.NewGuid().ToString("N")));
var configPath = Path.Combine(Everest.PathSettings, "AutoRecord", "config.json");
Directory.CreateDirectory(Path.GetDirectoryName(configPath)!);
File.Copy(args[1], configPath, true);
var output = RecorderConfig.Load(configPath).OutputDirectory;

var module = new AutoRecordModule { Metadata = { Name = "AutoRecord", Version = new Version(1, 0, 0), PathDirectory = AppContext.BaseDirectory } };
module.LoadSettings();
module.Settings.ShowNotices = true;
module.Load();
var overworld = new Overworld();
Engine.Scene = overworld;
module.Initialize();

var shown = new HashSet<string>();
var drawn = new HashSet<string>();
ActiveFont.TextDrawn = (text, _) => drawn.Add(text);

// One game frame: the scene updates (the HUD calls the module's Tick), the loader raises
// OnAfterUpdate for a level, and the scene renders; texts that newly appear are printed.
void Frame()
{
    var scene = Engine.Scene!;
    scene.Update();
    if (scene is Level updated) Everest.Events.Level.RaiseAfterUpdate(updated);
    drawn.Clear();
    scene.Render();
    foreach (var text in drawn.Except(shown)) Console.WriteLine("[hud] " + text);
    (shown, drawn) = (drawn, shown);
    Thread.Sleep(16);
}
void Play(double seconds, Action? each = null)
{
    var until = DateTime.UtcNow.AddSeconds(seconds);
    while (DateTime.UtcNow < until) { each?.Invoke(); Frame(); }
}
void Press(string name, ButtonBinding binding)
{
    Console.WriteLine($"[host] press {name} ({string.Join("+", binding.Keys)})");
    MInput.Keyboard.Held.UnionWith(binding.Keys);
    Frame();
    MInput.Keyboard.Held.ExceptWith(binding.Keys);
    Frame();
}
void Wait(string what, Func<bool> done, double seconds = 30)
{
    var until = DateTime.UtcNow.AddSeconds(seconds);
    while (!done())
    {
        if (DateTime.UtcNow > until) throw new TimeoutException("Timed out waiting for " + what + ".");
        Frame();
    }
}

var settings = module.Settings;
Press("toggle", settings.RecordingCombination);
Wait("arming", () => module.Recorder.Status.Armed || module.Recorder.Status.State == "error");

Console.WriteLine("[host] enter map Example/Demo, room a-00");
AreaData.Areas.Add(new AreaData { SID = "Example/Demo", Name = "Demo" });
var session = new Session
{
    Area = new AreaKey(1, AreaMode.Normal, "Example/Demo"),
    MapData = new MapData { Levels = { new LevelData(), new LevelData() } },
    Level = "a-00",
    RespawnPoint = new Vector2(0, 0),
};
Everest.Events.Level.RaiseEnter(session, false);
var level = new Level { Session = session };
var player = new Player { Visible = false };
level.Add(player);
Engine.Scene = level;
Everest.Events.Celeste.RaiseSceneTransition(overworld, level);
Everest.Events.Level.RaiseLoadLevel(level, Player.IntroTypes.None, true);
Everest.Events.Player.RaiseSpawn(player);
// The level stays hidden, as behind a loading screen, until the recording runs.
Wait("recording", () => module.Recorder.Status.Recording);
player.Visible = true;
void Run() => player.Position = new Vector2(player.Position.X + 1, player.Position.Y);
Play(2, Run);

Console.WriteLine("[host] room change to a-01");
session.Level = "a-01";
Everest.Events.Level.RaiseLoadLevel(level, Player.IntroTypes.Transition, false);
Play(1, Run);
Console.WriteLine("[host] checkpoint");
session.RespawnPoint = player.Position;
Play(1, Run);
Console.WriteLine("[host] strawberry");
session.Strawberries.Add(new EntityID("a-01:7"));
Play(1, Run);
Press("manual checkpoint", settings.ManualCheckpointCombination);
Play(1, Run);
Console.WriteLine("[host] death");
player.Dead = true;
Everest.Events.Player.RaiseDie(player);
Play(0.5);
Console.WriteLine("[host] respawn");
player.Dead = false;
player.Position = session.RespawnPoint!.Value;
Everest.Events.Level.RaiseLoadLevel(level, Player.IntroTypes.Respawn, false);
Everest.Events.Player.RaiseSpawn(player);
Play(1.5, Run);

Console.WriteLine("[host] complete");
Everest.Events.Level.RaiseComplete(level);
Play(0.5);
// The first press asks to confirm; the second ends the completion wait.
Press("finish", settings.FinishCombination);
Press("finish", settings.FinishCombination);
var exit = new LevelExit();
Engine.Scene = exit;
Everest.Events.Celeste.RaiseSceneTransition(level, exit);
Everest.Events.Level.RaiseExit(level, exit, LevelExit.Mode.Completed, session, new HiresSnow());
Wait("the recording to close", () => !module.Recorder.Status.Recording && module.Recorder.Status.State != "stopping");
Play(0.5);
Engine.Scene = overworld;
Everest.Events.Celeste.RaiseSceneTransition(exit, overworld);
Play(0.5);

var menu = new TextMenu();
module.CreateModMenuSection(menu, false, new EventInstance());
foreach (var item in menu.Items)
{
    switch (item)
    {
        case TextMenu.Slider mode:
            Console.WriteLine($"[menu] {mode.Label}: {mode.Values(1 - mode.Index)}");
            mode.OnValueChange?.Invoke(1 - mode.Index);
            break;
        case TextMenu.OnOff keep:
            Console.WriteLine($"[menu] {keep.Label}: {(keep.Index == 0 ? "on" : "off")}");
            keep.OnValueChange?.Invoke(keep.Index == 0);
            break;
        case TextMenu.Button button when button.Label != RecorderText.Get("AUTORECORD_OPEN_OUTPUT"):
            Console.WriteLine($"[menu] {button.Label}{(button.Disabled ? " (disabled)" : "")}");
            if (!button.Disabled) button.OnPressed?.Invoke();
            break;
    }
    Play(1);
}
Console.WriteLine($"[host] mode {settings.Mode}, keep raw {!RecorderConfig.Load(configPath).CleanRawAfterExport}");

Everest.Events.Celeste.RaiseExiting();
module.Unload();
var sessions = Directory.GetFiles(Path.Combine(output, ".autorecord"), "session.json", SearchOption.AllDirectories);
foreach (var file in sessions) Console.WriteLine("Session: " + file);
var jobs = BackgroundProcessing.FindJobs(output).ToList();
foreach (var job in jobs) Console.WriteLine("Job: " + job);
return jobs.Count > 0 ? 0 : 1;
