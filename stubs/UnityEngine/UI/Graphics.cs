// Stand-in for UnityEngine.UI graphics (Graphic, Image, Mask), written from the plug-in's calls.
namespace UnityEngine.UI
{
    /// <summary>A coloured UI element; nothing is drawn.</summary>
    public partial class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public enum Type
        {
            Simple = 0
        }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    public partial class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }
}
