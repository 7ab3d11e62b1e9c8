/*
 * Squashes and stretches each entity's drawn sprites by editing the SpriteBatch vertex buffer in
 * place. Load checks by reflection that the private vertex layout is as expected, then installs an
 * IL hook on EntityList.RenderExcept. The hook calls BeginEntity just before an entity's Render
 * and EndEntity just after it. BeginEntity pushes the batch and its sprite count onto a shared
 * stack, and EndEntity pops that entry. EndEntity then rescales only the sprites added in between,
 * using CompressionMath for the factors. Every Begin pushes an entry, even when it skips, so each
 * End's pop stays paired with its own Begin.
 */
using MonoMod.Cil;
using MonoMod.RuntimeDetour;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework.Graphics;
using Mono.Cecil.Cil;
using Monocle;
using MonoMod.RuntimeDetour.HookGen;
using System.Collections;

namespace Celeste.Mod.FriendsWine;

internal static class EntityCompressionRenderer
{
    private static readonly BindingFlags PrivateInstance = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly FieldInfo SpriteCountField = typeof(SpriteBatch).GetField("numSprites", PrivateInstance)!;
    private static readonly FieldInfo VerticesField = typeof(SpriteBatch).GetField("vertexInfo", PrivateInstance)!;
    private static readonly FieldInfo SortModeField = typeof(SpriteBatch).GetField("sortMode", PrivateInstance)!;
    /// <summary>
    /// Holds one entry per entity render in progress; a null batch means this entity should be left
    /// unscaled.
    /// </summary>
    private static readonly Stack<(SpriteBatch? Batch, int Count)> Captures = [];

    private static int stride;
    private static int[] positionOffsets = [];
    private static bool supported;

    internal static void Load()
    {
        // If the check fails, the hook is still installed, but BeginEntity skips every entity.
        supported = DiscoverLayout();
        if (!supported)
        {
            Logger.Log(LogLevel.Error, nameof(FriendsWineModule), "FNA SpriteBatch vertex layout is unsupported; visual compression is disabled.");
        }

        IL.Monocle.EntityList.RenderExcept += HookRenderExcept;
    }

    internal static void Unload()
    {
        IL.Monocle.EntityList.RenderExcept -= HookRenderExcept;
        // Clears any entries left unpaired, so a later reload does not start from stale counts.
        Captures.Clear();
    }

    /// <summary>
    /// Reads the vertex element type's stride and four Position field offsets. It accepts only a
    /// 96-byte sprite made of four 24-byte vertices, each with its position at the start of the
    /// vertex.
    /// </summary>
    private static bool DiscoverLayout()
    {
        if (SpriteCountField is null || VerticesField is null || SortModeField is null)
        {
            return false;
        }

        try
        {
            var vertexType = VerticesField.FieldType.GetElementType();
            var realStrideField = vertexType?.GetField("RealStride", BindingFlags.Public | BindingFlags.Static);
            if (realStrideField is null)
            {
                return false;
            }

            stride = (int)realStrideField.GetRawConstantValue()!;
            positionOffsets = new int[4];
            for (var i = 0; i < positionOffsets.Length; i++)
            {
                positionOffsets[i] = Marshal.OffsetOf(vertexType!, $"Position{i}").ToInt32();
            }

            return stride == 96 &&
                   positionOffsets[0] == 0 &&
                   positionOffsets[1] == 24 &&
                   positionOffsets[2] == 48 &&
                   positionOffsets[3] == 72;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void HookRenderExcept(ILContext il)
    {
        var cursor = new ILCursor(il);
        if (!cursor.TryGotoNext(ins => ins.MatchCallvirt<Entity>("Render")))
        {
            Logger.Log(LogLevel.Error, nameof(FriendsWineModule), "Could not hook EntityList.RenderExcept; visual compression is disabled.");
            supported = false;
            return;
        }

        // Duplicates the entity reference so BeginEntity consumes the copy and the original is
        // still on the stack for the Render call.
        cursor.Emit(OpCodes.Dup);
        cursor.EmitDelegate<Action<Entity>>(BeginEntity);

        // Render returns nothing, so EndEntity needs no stack value here.
        cursor.GotoNext(MoveType.After, ins => ins.MatchCallvirt<Entity>("Render"));
        cursor.EmitDelegate<Action>(EndEntity);
    }

    private static void BeginEntity(Entity entity)
    {
        // Entities without a collider and scenes other than a Level are drawn normally.
        if (!supported || !FriendsWineModule.EffectEnabled || entity.Collider is null || Engine.Scene is not Level)
        {
            Captures.Push((null, 0));
            return;
        }

        var batch = Draw.SpriteBatch;
        // The sprites counted between Begin and End are taken to be exactly this entity's only
        // when the batch is in Deferred mode, so every other mode is skipped.
        if ((SpriteSortMode)SortModeField.GetValue(batch)! != SpriteSortMode.Deferred)
        {
            Captures.Push((null, 0));
            return;
        }

        Captures.Push((batch, (int)SpriteCountField.GetValue(batch)!));
    }

    private static void EndEntity()
    {
        var (batch, start) = Captures.Pop();
        if (batch is null)
        {
            return;
        }

        var end = (int)SpriteCountField.GetValue(batch)!;
        // A count that did not grow means nothing was drawn, or the batch was flushed and its
        // count reset during Render.
        if (end <= start)
        {
            return;
        }

        var vertices = (Array?)VerticesField.GetValue(batch);
        // Guards against writing past the buffer if the count exceeds the array length.
        if (vertices is null || end > vertices.Length)
        {
            return;
        }

        var (width, height) = CompressionMath.Scale(FriendsWineModule.ElapsedSeconds);
        ScaleVertices(vertices, start, end, width, height);
    }

    /// <summary>
    /// First finds the horizontal extent and the largest Y over all four corners of every sprite in
    /// the range. Then it scales X about the horizontal center and Y away from the largest-Y edge,
    /// so that edge stays in place. For example, X from 10 to 30 gives a center of 20, and with
    /// width 0.7264 the corner at 10 moves to 12.736.
    /// </summary>
    private static unsafe void ScaleVertices(Array vertices, int first, int last, float width, float height)
    {
        // The array is pinned so its address stays fixed while raw pointers walk it.
        var handle = GCHandle.Alloc(vertices, GCHandleType.Pinned);
        try
        {
            var bytes = (byte*)handle.AddrOfPinnedObject();
            var minX = float.PositiveInfinity;
            var maxX = float.NegativeInfinity;
            var maxY = float.NegativeInfinity;

            for (var i = first; i < last; i++)
            {
                var vertex = bytes + i * stride;
                foreach (var offset in positionOffsets)
                {
                    var position = (float*)(vertex + offset);
                    minX = Math.Min(minX, *position);
                    maxX = Math.Max(maxX, *position);
                    // position[1] is the Y component that follows X in each vertex position.
                    maxY = Math.Max(maxY, position[1]);
                }
            }

            // A NaN or infinite coordinate would spread into every scaled vertex, so the batch is
            // left untouched.
            if (!float.IsFinite(minX) || !float.IsFinite(maxX) || !float.IsFinite(maxY))
            {
                return;
            }

            var centerX = (minX + maxX) * 0.5f;
            for (var i = first; i < last; i++)
            {
                var vertex = bytes + i * stride;
                foreach (var offset in positionOffsets)
                {
                    var position = (float*)(vertex + offset);
                    position[0] = centerX + (position[0] - centerX) * width;
                    position[1] = maxY + (position[1] - maxY) * height;
                }
            }
        }
        finally
        {
            handle.Free();
        }
    }
}
