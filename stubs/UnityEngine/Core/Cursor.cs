// Stand-in for Unity's Cursor: SetCursor keeps the texture and hotspot (there is no pointer to draw).
namespace UnityEngine
{
    public enum CursorMode
    {
        Auto = 0,
        ForceSoftware = 1,
    }

    public static class Cursor
    {
        internal static Texture2D s_Texture;
        internal static Vector2 s_Hotspot;

        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
        {
            s_Texture = texture;
            s_Hotspot = hotspot;
        }

        internal static void Reset()
        {
            s_Texture = null;
            s_Hotspot = new Vector2(0f, 0f);
        }
    }
}
