// Plain stand-in for FNA: the game time, the input enums and the sprite batch whose private
// fields the mod reads. End hands the quads to Screen, which stands in for the screen.
using System.Numerics;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework
{
    public class GameTime(TimeSpan totalGameTime, TimeSpan elapsedGameTime)
    {
        public TimeSpan TotalGameTime { get; } = totalGameTime;
        public TimeSpan ElapsedGameTime { get; } = elapsedGameTime;
    }
}

namespace Microsoft.Xna.Framework.Input
{
    public enum Keys { F7 = 118, F8 }

    public enum Buttons { RightStick = 128 }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SpriteSortMode { Deferred, Immediate }

    [StructLayout(LayoutKind.Sequential)]
    internal struct VertexPositionColorTexture4
    {
        public const int RealStride = 96;

        public Vector3 Position0;
        public uint Color0;
        public Vector2 TextureCoordinate0;
        public Vector3 Position1;
        public uint Color1;
        public Vector2 TextureCoordinate1;
        public Vector3 Position2;
        public uint Color2;
        public Vector2 TextureCoordinate2;
        public Vector3 Position3;
        public uint Color3;
        public Vector2 TextureCoordinate3;
    }

    public class SpriteBatch
    {
        private VertexPositionColorTexture4[] vertexInfo = new VertexPositionColorTexture4[2048];
        private int numSprites;
        private SpriteSortMode sortMode;

        public readonly List<Vector3[]> Screen = []; // each quad's corners, top left first

        /// <summary>
        /// sortMode is stored but not read, so End lists quads in Draw order, whereas FNA draws
        /// each sprite at once in Immediate mode.
        /// </summary>
        public void Begin(SpriteSortMode sortMode)
        {
            this.sortMode = sortMode;
        }

        public void Draw(float x, float y, float width, float height)
        {
            // FNA flushes a full batch, but here a 2049th Draw before End throws.
            vertexInfo[numSprites++] = new VertexPositionColorTexture4
            {
                Position0 = new Vector3(x, y, 0f),
                Position1 = new Vector3(x + width, y, 0f),
                Position2 = new Vector3(x, y + height, 0f),
                Position3 = new Vector3(x + width, y + height, 0f)
            };
        }

        public void End()
        {
            foreach (var quad in vertexInfo.AsSpan(0, numSprites))
            {
                Screen.Add([quad.Position0, quad.Position1, quad.Position2, quad.Position3]);
            }

            numSprites = 0;
        }
    }
}
