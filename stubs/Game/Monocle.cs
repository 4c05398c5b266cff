// A plain stand-in for the engine (Monocle) types the mod uses, so the mod compiles and runs
// outside the game. It is not the real engine: scenes only hold entities and renderers, Update
// and Render just walk them, and drawing does nothing.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>Plainly settable; setting it raises no event (a host raises
        /// Everest.Events.Celeste.RaiseSceneTransition itself).</summary>
        public static Scene? Scene { get; set; }

        public static Matrix ScreenMatrix { get; set; } = Matrix.Identity;
    }

    public class Scene
    {
        public Scene()
        {
            Entities = new EntityList(this);
            Tracker = new Tracker(this);
        }

        public EntityList Entities { get; }
        public RendererList RendererList { get; } = new();
        public Tracker Tracker { get; }

        public void Add(Entity entity) => Entities.Add(entity);
        public void Add(Renderer renderer) => RendererList.Renderers.Add(renderer);
        public void Remove(Renderer renderer) => RendererList.Renderers.Remove(renderer);

        /// <summary>Moves pending entities in, then updates every entity once.</summary>
        public virtual void Update()
        {
            Entities.UpdateLists();
            foreach (var entity in Entities.ToArray()) entity.Update();
        }

        /// <summary>Calls each renderer once.</summary>
        public virtual void Render()
        {
            foreach (var renderer in RendererList.Renderers.ToArray()) renderer.Render(this);
        }
    }

    /// <summary>Enumerates the entities already in the scene; newly added ones wait in ToAdd until
    /// UpdateLists (which Scene.Update calls first).</summary>
    public class EntityList : IEnumerable<Entity>
    {
        private readonly Scene scene;
        private readonly List<Entity> entities = new();
        private readonly List<Entity> toAdd = new();

        public EntityList(Scene scene) => this.scene = scene;

        public IReadOnlyList<Entity> ToAdd => toAdd;

        public void Add(Entity entity)
        {
            entity.Scene = scene;
            toAdd.Add(entity);
        }

        public void Remove(Entity entity)
        {
            entities.Remove(entity);
            toAdd.Remove(entity);
            if (entity.Scene == scene) entity.Scene = null;
        }

        public void UpdateLists()
        {
            entities.AddRange(toAdd);
            toAdd.Clear();
        }

        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Entity
    {
        /// <summary>Set by Scene.Add, cleared by RemoveSelf.</summary>
        public Scene? Scene { get; set; }
        public bool Visible { get; set; } = true;
        public Vector2 Position { get; set; }
        public int Tag { get; set; }

        public virtual void Update() { }
        public virtual void Render() { }
        public void RemoveSelf() => Scene?.Entities.Remove(this);
    }

    public abstract class Renderer
    {
        public virtual void Render(Scene scene) { }
    }

    public class RendererList
    {
        public List<Renderer> Renderers { get; } = new();
    }

    public class Tracker
    {
        private readonly Scene scene;

        public Tracker(Scene scene) => this.scene = scene;

        /// <summary>The first entity of that type in the scene (not counting ones still in ToAdd).</summary>
        public T? GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    }

    public class StateMachine
    {
        public int State { get; set; }
    }

    public class Camera
    {
        public Vector2 Position { get; set; }
    }

    /// <summary>A host presses a key or button by adding it to Held and releases it by removing it.</summary>
    public static class MInput
    {
        public static KeyboardData Keyboard { get; } = new();
        public static GamePadData[] GamePads { get; } = { new(), new(), new(), new() };
    }

    public class KeyboardData
    {
        public HashSet<Keys> Held { get; } = new();
        public bool Check(Keys key) => Held.Contains(key);
    }

    public class GamePadData
    {
        public HashSet<Buttons> Held { get; } = new();
        public bool Check(Buttons button) => Held.Contains(button);
    }

    /// <summary>Drawing does nothing.</summary>
    public static class Draw
    {
        public static SpriteBatch SpriteBatch { get; set; } = new();

        public static void Rect(float x, float y, float width, float height, Color color) { }
    }
}
