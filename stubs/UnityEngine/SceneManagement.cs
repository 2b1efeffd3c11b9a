// Stand-in for UnityEngine.SceneManagement (UnityEngine.CoreModule).

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        static int nextHandle = 1;
        readonly int m_Handle;
        readonly string m_Name;
        public Scene(string name) { m_Handle = nextHandle++; m_Name = name; }
        public string name => m_Name;
        /// <summary>
        /// Any constructed scene counts valid; Unity asks the engine.
        /// </summary>
        public bool IsValid() => m_Handle != 0;
    }

    public static partial class SceneManager
    {
        internal static Scene activeScene = new Scene("");
        internal static readonly Scene dontDestroyScene = new Scene("DontDestroyOnLoad");
    }
}
