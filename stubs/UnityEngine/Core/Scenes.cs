// Stand-in for UnityEngine.SceneManagement, written from the plug-in's calls.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    /// <summary>The stored state of one scene: its root objects.</summary>
    internal sealed class SceneData
    {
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

        public bool isLoaded => m_data != null;

        public GameObject[] GetRootGameObjects()
        {
            return m_data == null ? new GameObject[0] : m_data.roots.ToArray();
        }
    }

    /// <summary>
    /// The loaded scenes. One scene is loaded and active from the start; the scene that
    /// DontDestroyOnLoad moves objects to is kept apart and is not counted among the loaded scenes.
    /// </summary>
    public static partial class SceneManager
    {
        private static readonly List<SceneData> s_scenes = new List<SceneData> { new SceneData() };

        internal static readonly SceneData DontDestroyOnLoadScene = new SceneData();

        internal static SceneData ActiveSceneData => s_scenes[0];

        public static int sceneCount => s_scenes.Count;

        public static Scene GetSceneAt(int index)
        {
            return new Scene(s_scenes[index]);
        }
    }
}
