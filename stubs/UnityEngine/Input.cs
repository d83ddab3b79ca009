// Stand-in for the Unity engine: key codes, key state and game time.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308
    }

    public static class Input
    {
        // Held during this frame.
        public static bool GetKey(KeyCode key)
        {
            return Engine.HeldNow.Contains(key);
        }

        // Went down in this frame: held now, not in the frame before.
        public static bool GetKeyDown(KeyCode key)
        {
            return Engine.HeldNow.Contains(key) && !Engine.HeldBefore.Contains(key);
        }
    }

    public static class Time
    {
        // Seconds since the start, at the beginning of this frame.
        public static float time { get; internal set; }
    }
}
