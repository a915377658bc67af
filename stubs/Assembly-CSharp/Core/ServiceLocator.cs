// Stand-in for the game's ServiceLocator, written from the plug-in's calls: every service is a component
// on the ServiceLocator object or one of its children.
using UnityEngine;

public partial class ServiceLocator : MonoBehaviour
{
    private static ServiceLocator s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    /// <summary>The first T among the components of the ServiceLocator object and its children, or null.</summary>
    public static T GetService<T>()
    {
        if (s_instance == null)
            return default(T);
        return s_instance.GetComponentInChildren<T>(true);
    }
}
