// Stand-in for UnityEngine.SceneManagement (UnityEngine.CoreModule).
using System;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene : IEquatable<Scene>
    {
        static int nextHandle = 1;
        readonly int m_Handle;
        readonly string m_Name;
        readonly int m_BuildIndex;
        public Scene(string name, int buildIndex) { m_Handle = nextHandle++; m_Name = name; m_BuildIndex = buildIndex; }
        public int handle => m_Handle;
        public string name => m_Name;
        public string path => m_Name == null ? null : "Assets/Scenes/" + m_Name + ".unity";
        public int buildIndex => m_BuildIndex;
        public bool isLoaded => m_Handle != 0 && (this == SceneManager.activeScene || this == SceneManager.dontDestroyScene);
        public bool IsValid() => m_Handle != 0;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects()
        {
            var me = this;
            return Object.Live.OfType<GameObject>().Where(g => !g.destroyed && g.transform.parent == null && g.scene == me).ToArray();
        }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static partial class SceneManager
    {
        internal static Scene activeScene = new Scene("", -1);
        internal static readonly Scene dontDestroyScene = new Scene("DontDestroyOnLoad", -1);
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => activeScene;
        public static Scene GetSceneAt(int index) => activeScene;
        public static Scene GetSceneByName(string name) => activeScene.name == name ? activeScene : default;
        public static bool SetActiveScene(Scene scene) { activeScene = scene; return true; }
        public static void LoadScene(string sceneName) => Engine.LoadScene(sceneName, -1);
        public static void LoadScene(int sceneBuildIndex) => Engine.LoadScene("Scene" + sceneBuildIndex, sceneBuildIndex);
        public static AsyncOperation LoadSceneAsync(string sceneName) { LoadScene(sceneName); return new AsyncOperation(); }

        internal static void SetLoaded(Scene s) { activeScene = s; }
        internal static void RaiseLoaded(Scene old, Scene s)
        {
            if (old.IsValid() && old.name != "") sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, s);
            sceneLoaded?.Invoke(s, LoadSceneMode.Single);
        }
    }
}
