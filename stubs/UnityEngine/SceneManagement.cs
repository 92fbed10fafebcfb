// Stand-in for Unity's SceneManager (UnityEngine.SceneManagement): the host names the scenes (its build settings)
// and builds each one's objects; a load is carried out at the end of the frame, as Unity's is.
using System;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; }
        public int buildIndex { get; }

        internal Scene(string name, int buildIndex)
        {
            this.name = name;
            this.buildIndex = buildIndex;
        }
    }

    public static class SceneManager
    {
        private static Scene active = new Scene(null, -1);
        private static Scene? pending;
        private static bool hooked;

        /// <summary>Stand-in only: the build settings' scenes, by build index (set by the host).</summary>
        public static string[] sceneNames = new string[0];

        /// <summary>Stand-in only: builds a scene's objects (set by the host).</summary>
        public static Action<Scene> builder;

        public static Scene GetActiveScene() => active;

        public static void LoadScene(string sceneName)
        {
            int index = Array.IndexOf(sceneNames, sceneName);
            if (index < 0)
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            else
                Load(index);
        }

        public static void LoadScene(int sceneBuildIndex)
        {
            if (sceneBuildIndex < 0 || sceneBuildIndex >= sceneNames.Length)
                Debug.LogError($"Cannot load scene: Invalid scene build index {sceneBuildIndex}: no scene with that index in the build settings.");
            else
                Load(sceneBuildIndex);
        }

        private static void Load(int index)
        {
            pending = new Scene(sceneNames[index], index);
            if (hooked) return;
            hooked = true;
            PlayerLoop.FrameEnded += Finish;
        }

        // The old scene's objects end, then the new scene's are made.
        private static void Finish()
        {
            if (pending == null) return;
            active = pending.Value;
            pending = null;
            PlayerLoop.DestroyAll();
            builder?.Invoke(active);
        }
    }
}
