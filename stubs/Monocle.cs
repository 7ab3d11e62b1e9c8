// Plain stand-in for the engine (Monocle) and the game's Level: a scene holds entities, the
// engine's update reads this frame's input, and EntityList.RenderExcept renders each entity.
// The hooked methods are not inlined, so that a patch always takes.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;

namespace Monocle
{
    public class Engine
    {
        public static Scene Scene { get; set; }
        public static float DeltaTime { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update(GameTime gameTime)
        {
            DeltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            MInput.Update();
        }
    }

    /// <summary>
    /// Next is what the player presses for the coming frame; Current, what this frame reads.
    /// </summary>
    public static class MInput
    {
        public static readonly HashSet<Enum> Next = [];
        public static readonly HashSet<Enum> Current = [];

        internal static void Update()
        {
            Current.Clear();
            Current.UnionWith(Next);
            Next.Clear();
        }
    }

    public class Scene
    {
        public readonly EntityList Entities = new();
    }

    public class EntityList
    {
        private readonly List<Entity> entities = [];

        public void Add(Entity entity) => entities.Add(entity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RenderExcept()
        {
            foreach (var entity in entities)
            {
                entity.Render();
            }
        }
    }

    public class Entity
    {
        public Collider Collider { get; set; }

        public virtual void Render()
        {
        }
    }

    public class Collider;

    public class Hitbox : Collider;

    public static class Draw
    {
        public static SpriteBatch SpriteBatch { get; } = new();
    }
}

namespace Celeste
{
    public class Level : Scene
    {
        public bool Paused { get; set; }
    }
}
