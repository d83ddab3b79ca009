// Stand-in for the Unity engine's renderer: shaders, materials, GL lines and the camera. Nothing
// is drawn on a screen; each line is recorded for the frame (Engine.Lines).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }
}

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The built-in shaders that the stand-in renderer has.
        private static readonly string[] BuiltIn = { "Hidden/Internal-Colored" };

        public static Shader Find(string name)
        {
            return BuiltIn.Contains(name) ? new Shader { name = name } : null;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, int> _ints = new Dictionary<string, int>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public int renderQueue { get; set; }

        public void SetInt(string name, int value)
        {
            _ints[name] = value;
        }

        public bool SetPass(int pass)
        {
            return shader != null;
        }
    }

    public static class GL
    {
        public const int LINES = 1;

        private static int _mode = -1;
        private static UnityEngine.Color _color = UnityEngine.Color.white;
        private static Vector3? _lineStart;

        // The stand-in draws in world space and keeps no matrices.
        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void Begin(int mode)
        {
            _mode = mode;
            _lineStart = null;
        }

        public static void Color(UnityEngine.Color c)
        {
            _color = c;
        }

        // In LINES mode each pair of vertices is one line.
        public static void Vertex(Vector3 v)
        {
            if (_mode != LINES) return;
            if (_lineStart == null)
            {
                _lineStart = v;
                return;
            }
            Engine.DrawnLines.Add(new DrawnLine(_color, _lineStart.Value, v));
            _lineStart = null;
        }

        public static void End()
        {
            _mode = -1;
        }
    }

    public static class Screen
    {
        public static int width => 1920;

        public static int height => 1080;
    }

    // One fixed perspective camera looking along +z from where the host places it.
    public sealed class Camera : Behaviour
    {
        private const double FieldOfView = 60;

        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        // Screen pixels from the bottom left; z is the depth, <= 0 behind the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var d = position - transform.position;
            float f = (float)(Screen.height / 2.0 / Math.Tan(FieldOfView * Math.PI / 360));
            return new Vector3(Screen.width / 2f + d.x / d.z * f, Screen.height / 2f + d.y / d.z * f, d.z);
        }
    }
}
