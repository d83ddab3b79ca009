// Stand-in for the Unity engine's player loop, for the host (example/, tests/): hold keys, run one
// frame, read what it drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public readonly struct DrawnLine
    {
        public readonly Color color;
        public readonly Vector3 from;
        public readonly Vector3 to;

        public DrawnLine(Color color, Vector3 from, Vector3 to)
        {
            this.color = color;
            this.from = from;
            this.to = to;
        }
    }

    public readonly struct DrawnLabel
    {
        public readonly Rect position;
        public readonly string text;
        public readonly Color color;

        public DrawnLabel(Rect position, string text, Color color)
        {
            this.position = position;
            this.text = text;
            this.color = color;
        }
    }

    public static class Engine
    {
        private static HashSet<KeyCode> _heldNext = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> HeldNow = new HashSet<KeyCode>();
        internal static HashSet<KeyCode> HeldBefore = new HashSet<KeyCode>();
        internal static readonly List<DrawnLine> DrawnLines = new List<DrawnLine>();
        internal static readonly List<DrawnLabel> DrawnLabels = new List<DrawnLabel>();

        // Lines that GL drew in the last frame.
        public static IReadOnlyList<DrawnLine> Lines => DrawnLines;

        // Labels that OnGUI drew in the last frame.
        public static IReadOnlyList<DrawnLabel> Labels => DrawnLabels;

        // The keys are held down during the next frame.
        public static void Hold(params KeyCode[] keys)
        {
            _heldNext.UnionWith(keys);
        }

        // Advances the time, then calls Update, OnRenderObject and OnGUI on every enabled
        // behaviour of an active object.
        public static void RunFrame(float seconds)
        {
            HeldBefore = HeldNow;
            HeldNow = _heldNext;
            _heldNext = new HashSet<KeyCode>();
            Time.time += seconds;
            DrawnLines.Clear();
            DrawnLabels.Clear();
            foreach (var message in new[] { "Update", "OnRenderObject", "OnGUI" })
            {
                foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList())
                {
                    if (b != null && b.enabled && b.gameObject.activeInHierarchy) Invoke(b, message);
                }
            }
        }

        // Calls a message method, private ones included, as the engine does.
        internal static void Invoke(Object target, string message)
        {
            var method = target.GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(target, null);
        }
    }
}
