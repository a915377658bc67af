// Stand-in for UnityEngine.Canvas, RenderMode and the UI canvas helpers, written from the plug-in's calls.
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1
    }

    /// <summary>A canvas; a root canvas's RectTransform covers the screen. Nothing is drawn.</summary>
    public partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }

        /// <summary>Layout is not computed by the stand-in, so there is nothing to update.</summary>
        public static void ForceUpdateCanvases()
        {
        }
    }

    /// <summary>Only passed along as the pointer's camera (null for an overlay canvas).</summary>
    public partial class Camera : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public partial class CanvasScaler : MonoBehaviour
    {
    }

    public partial class GraphicRaycaster : MonoBehaviour
    {
    }
}
