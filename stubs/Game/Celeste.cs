// A plain stand-in for the game (Celeste) types the mod uses, so the mod compiles and runs outside
// the game. It is not the real game: there is no game logic, only the members the mod reads and
// writes, plainly settable so a host can build a level, a player and a session by hand.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste
{
    public class Level : Scene
    {
        public Level() => Add(new HudRenderer());

        public Session Session { get; set; } = new();
        public bool Frozen { get; set; }
        public bool Paused { get; set; }
        public bool FrozenOrPaused => Frozen || Paused;
        public bool Transitioning { get; set; }
        /// <summary>Null when no screen wipe is running.</summary>
        public ScreenWipe? Wipe { get; set; }
        public Camera Camera { get; set; } = new();
    }

    public class ScreenWipe
    {
        public bool WipeIn { get; set; }
        public bool Completed { get; set; }
        public float Percent { get; set; }
    }

    public class Player : Entity
    {
        // The numbers carry no meaning beyond being distinct; 0 is ordinary play.
        public const int StDummy = 1;
        public const int StIntroRespawn = 2;

        public enum IntroTypes
        {
            None,
            Respawn,
            Transition,
        }

        public bool Dead { get; set; }
        public StateMachine StateMachine { get; set; } = new();
    }

    /// <summary>A telescope the player can look through.</summary>
    public class Lookout : Entity { }

    public class Session
    {
        public AreaKey Area { get; set; }
        public MapData MapData { get; set; } = new();
        /// <summary>Name of the current room.</summary>
        public string Level { get; set; } = "";
        public Vector2? RespawnPoint { get; set; }
        public bool StartedFromBeginning { get; set; } = true;
        public HashSet<EntityID> Strawberries { get; set; } = new();
        public HashSet<EntityID> Keys { get; set; } = new();
        public bool Cassette { get; set; }
        public bool HeartGem { get; set; }
        public bool[] SummitGems { get; set; } = Array.Empty<bool>();
    }

    public readonly record struct EntityID(string Key);

    public enum AreaMode
    {
        Normal,
        BSide,
        CSide,
    }

    public struct AreaKey
    {
        public AreaKey(int id, AreaMode mode, string sid)
        {
            ID = id;
            Mode = mode;
            SID = sid;
        }

        public int ID { get; set; }
        public AreaMode Mode { get; set; }
        public string SID { get; set; }
    }

    public class AreaData
    {
        /// <summary>A host registers each map it uses here; Get finds it by SID.</summary>
        public static List<AreaData> Areas { get; } = new();

        public string SID { get; set; } = "";
        public string Name { get; set; } = "";
        public MapMeta? Meta { get; set; }
        public string? CompleteScreenName { get; set; }

        public static AreaData Get(AreaKey area) =>
            Areas.FirstOrDefault(data => data.SID == area.SID)
            ?? throw new KeyNotFoundException($"No AreaData registered for '{area.SID}'.");

        public static AreaData Get(Session session) => Get(session.Area);
    }

    public class MapMeta
    {
        public MapMetaCompleteScreen? CompleteScreen { get; set; }
    }

    public class MapMetaCompleteScreen
    {
        public string? Atlas { get; set; }
    }

    public class MapData
    {
        public List<LevelData> Levels { get; set; } = new();
    }

    public class LevelData
    {
        public List<EntityData> Entities { get; set; } = new();
        public List<EntityData> Triggers { get; set; } = new();
    }

    public class EntityData
    {
        public string Name { get; set; } = "";
    }

    public class SaveData
    {
        public static SaveData? Instance { get; set; }

        public int FileSlot { get; set; }
    }

    /// <summary>The end screen of a map. The mod reads complete, finishedSlide and fadeAlpha by
    /// reflection; they stay private here too, so a host sets them by reflection as well.</summary>
    public class AreaComplete : Scene
    {
        private CompleteRenderer complete;
        private bool finishedSlide;

        public AreaComplete(Session session)
        {
            Session = session;
            complete = new CompleteRenderer();
            Add(complete);
        }

        public Session Session { get; }
    }

    /// <summary>Draws nothing; Render only calls RenderPostUI.</summary>
    public class CompleteRenderer : Renderer
    {
        private float fadeAlpha;

        public Action? RenderPostUI;

        public override void Render(Scene scene) => RenderPostUI?.Invoke();
    }

    public class LevelExit : Scene
    {
        public enum Mode
        {
            SaveAndQuit,
            GiveUp,
            Completed,
            CompletedInterlude,
        }
    }

    public class LevelLoader : Scene { }

    public class LevelEnter : Scene { }

    public class Overworld : Scene
    {
        public Overworld() => Add(new HudRenderer());
    }

    public class HiresSnow { }

    /// <summary>Tag bits; only HUD has an effect here (HudRenderer draws HUD-tagged entities).</summary>
    public static class Tags
    {
        public const int HUD = 1 << 0;
        public const int Global = 1 << 1;
        public const int PauseUpdate = 1 << 2;
        public const int FrozenUpdate = 1 << 3;
        public const int TransitionUpdate = 1 << 4;
    }

    /// <summary>Renders the scene's HUD-tagged entities; Level and Overworld have one, the end
    /// screen and the exit scene do not.</summary>
    public class HudRenderer : Renderer
    {
        public override void Render(Scene scene)
        {
            foreach (var entity in scene.Entities.ToArray())
                if ((entity.Tag & Tags.HUD) != 0 && entity.Visible) entity.Render();
        }
    }

    public static class Dialog
    {
        /// <summary>Returns the name unchanged; there is no dialog file.</summary>
        public static string Clean(string name) => name;
    }

    /// <summary>Draws nothing. TextDrawn lets a host see the text that would have been drawn.</summary>
    public static class ActiveFont
    {
        public static Action<string, Vector2>? TextDrawn;

        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor) =>
            TextDrawn?.Invoke(text, position);
    }

    public static class GFX
    {
        /// <summary>Null unless a host loads one.</summary>
        public static XmlDocument? CompleteScreensXml { get; set; }
    }
}

namespace Celeste.Editor
{
    public class MapEditor : Scene { }
}
