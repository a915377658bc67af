// Stand-in for UnityEngine.RectTransform and RectTransformUtility, written from the plug-in's calls.
namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle: anchors in the parent's rect, a pivot and a size delta.
    /// No scale or rotation: positions are plain offsets.
    /// </summary>
    public partial class RectTransform : Transform
    {
        /// <summary>Size of the screen that a root canvas covers.</summary>
        private static readonly Vector2 ScreenSize = new Vector2(1920f, 1080f);

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; } = new Vector2(0f, 0f);

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get
            {
                return new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x,
                    anchoredPosition.y - sizeDelta.y * pivot.y);
            }
            set
            {
                Vector2 old = offsetMin;
                float dx = value.x - old.x, dy = value.y - old.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x),
                    anchoredPosition.y + dy * (1f - pivot.y));
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get
            {
                return new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x),
                    anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            }
            set
            {
                Vector2 old = offsetMax;
                float dx = value.x - old.x, dy = value.y - old.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x,
                    anchoredPosition.y + dy * pivot.y);
            }
        }

        /// <summary>The rectangle in local space, measured from the pivot.</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = Size();
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>A root canvas covers the screen; anything else follows its anchors.</summary>
        private bool IsScreenRoot()
        {
            return !(parent is RectTransform) && GetComponent<Canvas>() != null;
        }

        private Vector2 ParentSize()
        {
            RectTransform p = parent as RectTransform;
            return p != null ? p.Size() : ScreenSize;
        }

        private Vector2 Size()
        {
            if (IsScreenRoot())
                return ScreenSize;
            Vector2 p = ParentSize();
            return new Vector2(p.x * (anchorMax.x - anchorMin.x) + sizeDelta.x,
                p.y * (anchorMax.y - anchorMin.y) + sizeDelta.y);
        }

        /// <summary>Screen position of the pivot (screen origin bottom-left).</summary>
        internal Vector2 ScreenPivot()
        {
            Vector2 size = Size();
            if (IsScreenRoot())
                return new Vector2(pivot.x * size.x, pivot.y * size.y);
            // The parent's rect and pivot on screen; without a RectTransform parent, the screen.
            RectTransform p = parent as RectTransform;
            Rect pr = p != null ? p.rect : new Rect(0f, 0f, ScreenSize.x, ScreenSize.y);
            Vector2 pp = p != null ? p.ScreenPivot() : new Vector2(0f, 0f);
            // Lower-left corner of this rect in the parent's local space, then the pivot.
            float minX = pr.x + pr.width * anchorMin.x + offsetMin.x;
            float minY = pr.y + pr.height * anchorMin.y + offsetMin.y;
            return new Vector2(pp.x + minX + size.x * pivot.x, pp.y + minY + size.y * pivot.y);
        }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>Maps a screen point into the rect's local space (origin at its pivot).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam,
            out Vector2 localPoint)
        {
            Vector2 pivot = rect.ScreenPivot();
            localPoint = new Vector2(screenPoint.x - pivot.x, screenPoint.y - pivot.y);
            return true;
        }
    }

    [System.Serializable]
    public partial class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum TextAnchor
    {
        UpperCenter = 1
    }
}
