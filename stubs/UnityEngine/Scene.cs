// Stand-in for Unity's scene manager: scenes are names; the host loads and unloads them, and the
// sceneLoaded / sceneUnloaded events are raised.
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0>(T0 arg0);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene
    {
        public string name { get; internal set; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public static partial class SceneManager
    {
        static Scene active = new Scene { name = "" };
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static Scene GetActiveScene() => active;

        /// <summary>The host's part: ends the current scene and makes <paramref name="sceneName"/> the active one.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            if (old.IsValid()) sceneUnloaded?.Invoke(old);
            active = new Scene { name = sceneName };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
