// Stand-in for UnityEngine.SceneManagement, written from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>The stored state of one scene: its name, whether it is loaded, its root objects.</summary>
    internal sealed class SceneData
    {
        internal string name;
        internal bool loaded = true;
        internal readonly List<GameObject> roots = new List<GameObject>();
    }

    /// <summary>A handle on a scene.</summary>
    public partial struct Scene
    {
        private readonly SceneData m_data;

        internal Scene(SceneData data)
        {
            m_data = data;
        }

        public bool isLoaded => m_data != null && m_data.loaded;

        public GameObject[] GetRootGameObjects()
        {
            return m_data == null ? new GameObject[0] : m_data.roots.ToArray();
        }
    }

    /// <summary>
    /// The loaded scenes. One scene, "Main", is loaded and active from the start; the scene that
    /// DontDestroyOnLoad moves objects to is kept apart and is not counted among the loaded scenes.
    /// </summary>
    public static partial class SceneManager
    {
        private static readonly List<SceneData> s_scenes = new List<SceneData> { new SceneData { name = "Main" } };

        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData { name = "DontDestroyOnLoad" };

        internal static SceneData ActiveSceneData => s_scenes[0];

        internal static IEnumerable<SceneData> AllScenes
        {
            get
            {
                foreach (SceneData s in s_scenes)
                    yield return s;
                yield return DontDestroyOnLoadScene;
            }
        }

        public static int sceneCount => s_scenes.Count;

        public static Scene GetSceneAt(int index)
        {
            return new Scene(s_scenes[index]);
        }
    }
}
