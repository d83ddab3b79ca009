// Stand-in for the Unity engine's immediate-mode GUI. Nothing is shown; each label is recorded
// for the frame (Engine.Labels), with its place and colour.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, string text)
        {
            Engine.DrawnLabels.Add(new DrawnLabel(position, text, color));
        }
    }

    // Lays labels out top to bottom in the current area.
    public static class GUILayout
    {
        private const float LineHeight = 20f;
        private static readonly Stack<Rect> Areas = new Stack<Rect>();
        private static float _cursorY;

        public static void BeginArea(Rect screenRect)
        {
            Areas.Push(screenRect);
            _cursorY = screenRect.y;
        }

        public static void EndArea()
        {
            Areas.Pop();
        }

        public static void BeginVertical(string style)
        {
        }

        public static void EndVertical()
        {
        }

        public static void Label(string text)
        {
            var area = Areas.Count > 0 ? Areas.Peek() : new Rect(0, 0, Screen.width, Screen.height);
            GUI.Label(new Rect(area.x, _cursorY, area.width, LineHeight), text);
            _cursorY += LineHeight;
        }

        public static void Space(float pixels)
        {
            _cursorY += pixels;
        }
    }
}
