/*
 * Plain stand-in for the game engine's UnityEngine types that the mod uses: Rect and Vector2 as
 * plain value structs. Nothing is painted; Verse/UI.cs records what a page draws.
 */
namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public override string ToString() => $"({x:0},{y:0} {width:0}x{height:0})";
    }
}
