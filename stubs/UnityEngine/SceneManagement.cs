// Stand-in for UnityEngine.SceneManagement: the active scene's name and handle (set by the stand-in).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct SceneHandle : IEquatable<SceneHandle>
    {
        private readonly int m_value;
        private SceneHandle(int value) { m_value = value; }

        public static explicit operator SceneHandle(int value) => new SceneHandle(value);
        public static explicit operator int(SceneHandle handle) => handle.m_value;
        public static bool operator ==(SceneHandle a, SceneHandle b) => a.m_value == b.m_value;
        public static bool operator !=(SceneHandle a, SceneHandle b) => a.m_value != b.m_value;
        public bool Equals(SceneHandle other) => m_value == other.m_value;
        public override bool Equals(object obj) => obj is SceneHandle h && Equals(h);
        public override int GetHashCode() => m_value;
        public override string ToString() => m_value.ToString();
    }

    public struct Scene : IEquatable<Scene>
    {
        internal Scene(string name, int handle, int buildIndex)
        {
            this.name = name;
            m_handle = handle;
            this.buildIndex = buildIndex;
        }

        private readonly int m_handle;

        public string name { get; }
        public SceneHandle handle => (SceneHandle)m_handle;
        public int buildIndex { get; }

        public bool Equals(Scene other) => m_handle == other.m_handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => m_handle;
    }

    public static class SceneManager
    {
        private const string DefaultScene = "SampleScene";
        private static Scene s_active = new Scene(DefaultScene, 1, 0);
        private static int s_nextHandle = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene() => s_active;

        // Stand-in only: names the active scene (a new handle), raising activeSceneChanged and sceneLoaded.
        public static void SetActiveSceneName(string name)
        {
            var old = s_active;
            s_active = new Scene(name, ++s_nextHandle, old.buildIndex + 1);
            sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, s_active);
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }

        // Destroys the scene's objects (not those kept with DontDestroyOnLoad) and names the new scene.
        public static void LoadScene(string sceneName)
        {
            // The load is done at once here, where Unity finishes LoadScene in the next frame, so
            // the old objects are already gone and the new name active when the call returns.
            foreach (var go in Engine.SceneObjectsSnapshot())
                if (go.m_transform.m_parent == null && !go.m_dontDestroyOnLoad) Object.DestroyImmediate(go);
            SetActiveSceneName(sceneName);
        }

        internal static void ResetScene()
        {
            s_nextHandle = 1;
            s_active = new Scene(DefaultScene, 1, 0);
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
