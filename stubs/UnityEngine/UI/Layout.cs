// Stand-in for UnityEngine.UI scrolling and layout (ScrollRect, layout groups, LayoutRebuilder), written from the plug-in's calls.
namespace UnityEngine.UI
{
    /// <summary>Stores its settings; nothing scrolls.</summary>
    public partial class ScrollRect : MonoBehaviour
    {
        public enum MovementType
        {
            Clamped = 2
        }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// This stub names only Clamped, so the default movementType of 0 has no member here;
        /// Unity's ScrollRect also has Unrestricted and Elastic and starts as Elastic.
        /// </summary>
        public MovementType movementType { get; set; }
        public float elasticity { get; set; } = 0.1f;
        public float scrollSensitivity { get; set; } = 1f;
        public float verticalNormalizedPosition { get; set; }
    }

    /// <summary>Layout settings are stored; the stand-in lays nothing out.</summary>
    public partial class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
    }

    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        /// <summary>
        /// This stub has no flexibleHeight, which Unity's LayoutElement has.
        /// </summary>
        public float flexibleWidth { get; set; } = -1f;
    }

    public partial class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained = 0,
            PreferredSize = 2
        }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>No layout is computed, so there is nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
