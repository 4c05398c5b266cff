// A plain stand-in for the mod loader (Everest) types the mod uses, so the mod compiles and runs
// outside the game. It is not the real loader: it finds, loads and saves nothing; a host creates
// the module, calls LoadSettings/Load/Initialize itself and raises the events through the Raise
// methods below.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FMOD.Studio;
using Microsoft.Xna.Framework.Input;

namespace Celeste.Mod
{
    public abstract class EverestModule
    {
        public EverestModuleMetadata Metadata { get; set; } = new();

        public virtual Type? SettingsType => null;
        public EverestModuleSettings? _Settings { get; set; }

        public virtual Type? SessionType => null;
        public EverestModuleSession? _Session { get; set; }

        public virtual void Load() { }
        public virtual void Initialize() { }
        public virtual void Unload() { }

        /// <summary>Adds nothing; the real loader would add one item per setting.</summary>
        public virtual void CreateModMenuSection(global::Celeste.TextMenu menu, bool inGame, EventInstance snapshot) { }

        /// <summary>
        /// Creates _Settings from SettingsType and gives every unset ButtonBinding property its
        /// DefaultButtonBinding (or an empty binding), so the mod never sees a null binding.
        /// </summary>
        public void LoadSettings()
        {
            if (SettingsType is null) return;
            var settings = (EverestModuleSettings)Activator.CreateInstance(SettingsType)!;
            foreach (var property in SettingsType.GetProperties())
            {
                if (property.PropertyType != typeof(ButtonBinding) || !property.CanWrite || property.GetValue(settings) is not null) continue;
                var binding = new ButtonBinding();
                if (property.GetCustomAttribute<DefaultButtonBindingAttribute>() is { } defaults)
                {
                    binding.Buttons.AddRange(defaults.Buttons);
                    binding.Keys.AddRange(defaults.Keys);
                }
                property.SetValue(settings, binding);
            }
            _Settings = settings;
        }
    }

    public class EverestModuleSettings { }

    public class EverestModuleSession { }

    public class EverestModuleMetadata
    {
        public string Name { get; set; } = "";
        public Version Version { get; set; } = new(1, 0, 0);
        /// <summary>Set when the mod is installed as a folder; empty otherwise.</summary>
        public string PathDirectory { get; set; } = "";
        /// <summary>Set when the mod is installed as a zip; empty otherwise.</summary>
        public string PathArchive { get; set; } = "";
    }

    /// <summary>
    /// The keys and controller buttons bound to one action. The mod checks them through
    /// MInput, so a host presses a binding by adding its keys to MInput.Keyboard.Held (or its
    /// buttons to a pad's Held). Pressed is the game's view of the bound action; ConsumePress
    /// clears it.
    /// </summary>
    public class ButtonBinding
    {
        public List<Buttons> Buttons { get; } = new();
        public List<Keys> Keys { get; } = new();
        public bool Pressed { get; set; }

        public void ConsumePress() => Pressed = false;
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class SettingNameAttribute : Attribute
    {
        public SettingNameAttribute(string name) => Name = name;
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class SettingIgnoreAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class DefaultButtonBindingAttribute : Attribute
    {
        public DefaultButtonBindingAttribute(Buttons[] buttons, Keys[] keys)
        {
            Buttons = buttons;
            Keys = keys;
        }

        public Buttons[] Buttons { get; }
        public Keys[] Keys { get; }
    }

    public enum LogLevel
    {
        Verbose,
        Debug,
        Info,
        Warn,
        Error,
    }

    /// <summary>Writes each line to standard error.</summary>
    public static class Logger
    {
        public static void Log(LogLevel level, string tag, string message) =>
            Console.Error.WriteLine($"({level}) [{tag}] {message}");
    }

    public static class Everest
    {
        /// <summary>Folder where mods keep their settings; a host may point it elsewhere.</summary>
        public static string PathSettings { get; set; } = Path.Combine(Environment.CurrentDirectory, "Saves");

        /// <summary>
        /// Plain static events. Subscribers use += and -=; a host fires one with the matching
        /// Raise method, e.g. Everest.Events.Level.RaiseEnter(session, false).
        /// </summary>
        public static class Events
        {
            // Inside these classes the names Level, Player and Celeste mean the nested classes,
            // so game types are written with global::.
            public static class Level
            {
                public static event Action<global::Celeste.Session, bool>? OnEnter;
                public static event Action<global::Celeste.Level, global::Celeste.Player.IntroTypes, bool>? OnLoadLevel;
                public static event Action<global::Celeste.Level>? OnAfterUpdate;
                public static event Action<global::Celeste.Level>? OnComplete;
                public static event Action<global::Celeste.Level, global::Celeste.LevelExit, global::Celeste.LevelExit.Mode, global::Celeste.Session, global::Celeste.HiresSnow>? OnExit;

                public static void RaiseEnter(global::Celeste.Session session, bool fromSaveData) => OnEnter?.Invoke(session, fromSaveData);
                public static void RaiseLoadLevel(global::Celeste.Level level, global::Celeste.Player.IntroTypes playerIntro, bool isFromLoader) => OnLoadLevel?.Invoke(level, playerIntro, isFromLoader);
                public static void RaiseAfterUpdate(global::Celeste.Level level) => OnAfterUpdate?.Invoke(level);
                public static void RaiseComplete(global::Celeste.Level level) => OnComplete?.Invoke(level);
                public static void RaiseExit(global::Celeste.Level level, global::Celeste.LevelExit exit, global::Celeste.LevelExit.Mode mode, global::Celeste.Session session, global::Celeste.HiresSnow snow) => OnExit?.Invoke(level, exit, mode, session, snow);
            }

            public static class Player
            {
                public static event Action<global::Celeste.Player>? OnSpawn;
                public static event Action<global::Celeste.Player>? OnDie;

                public static void RaiseSpawn(global::Celeste.Player player) => OnSpawn?.Invoke(player);
                public static void RaiseDie(global::Celeste.Player player) => OnDie?.Invoke(player);
            }

            public static class Celeste
            {
                public static event Action<Monocle.Scene?, Monocle.Scene?>? OnSceneTransition;
                public static event Action? OnExiting;

                public static void RaiseSceneTransition(Monocle.Scene? from, Monocle.Scene? to) => OnSceneTransition?.Invoke(from, to);
                public static void RaiseExiting() => OnExiting?.Invoke();
            }
        }
    }
}
