// Stand-in for the Unity engine: scenes and their loading.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1
    }

    public struct Scene
    {
        // 0 is no scene, as for a prefab asset.
        internal int handle;

        public string name { get; internal set; }

        public bool IsValid()
        {
            return handle != 0;
        }
    }

    public static class SceneManager
    {
        private static int _nextHandle = 2;

        internal static readonly Scene DontDestroyScene = new Scene { handle = 1, name = "DontDestroyOnLoad" };

        // Where new objects land.
        internal static Scene Active = new Scene { handle = _nextHandle++, name = "" };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        // A single load destroys every root object not kept by DontDestroyOnLoad; an additive one
        // keeps them all.
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var scene = new Scene { handle = _nextHandle++, name = sceneName };
            if (mode == LoadSceneMode.Single)
            {
                var doomed = Object.Live.OfType<GameObject>()
                    .Where(g => g.transform.parent == null && g._scene.handle != DontDestroyScene.handle).ToList();
                foreach (var go in doomed) Object.Destroy(go);
                Active = scene;
            }
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
