// Stand-in for Unity's UnityEngine.UI layout and canvas components (UGUI package): AspectRatioFitter and
// GridLayoutGroup size their rect transforms at the end of each frame (LateUpdate stands in for the layout
// rebuild before rendering); ScrollRect names its content; CanvasScaler and GraphicRaycaster only mark a canvas.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        [SerializeField] AspectMode m_AspectMode = AspectMode.None;
        [SerializeField] float m_AspectRatio = 1f;

        public AspectMode aspectMode
        {
            get => m_AspectMode;
            set => m_AspectMode = value;
        }

        public float aspectRatio
        {
            get => m_AspectRatio;
            set => m_AspectRatio = value;
        }

        void LateUpdate()
        {
            if (transform is not RectTransform rt || m_AspectRatio <= 0f) return;
            var size = rt.sizeDelta;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    rt.sizeDelta = new Vector2(size.x, size.x / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    rt.sizeDelta = new Vector2(size.y * m_AspectRatio, size.y);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (rt.parent is not RectTransform parent) return;
                    var p = parent.rect.size;
                    float w = p.x, h = p.x / m_AspectRatio;
                    // Fit keeps the whole rect inside the parent; envelope covers the parent.
                    if ((h > p.y) == (m_AspectMode == AspectMode.FitInParent))
                    {
                        h = p.y;
                        w = p.y * m_AspectRatio;
                    }
                    rt.sizeDelta = new Vector2(w, h);
                    break;
            }
        }
    }

    /// <summary>
    /// Lays out the active children in rows of constraintCount cells of cellSize, from the top left, inside the
    /// padding and with the spacing between cells.
    /// </summary>
    public class GridLayoutGroup : UIBehaviour
    {
        [SerializeField] RectOffset m_Padding = new();
        [SerializeField] Vector2 m_CellSize = new(100f, 100f);
        [SerializeField] Vector2 m_Spacing = Vector2.zero;
        [SerializeField] int m_ConstraintCount = 2;

        public RectOffset padding => m_Padding;

        public Vector2 cellSize
        {
            get => m_CellSize;
            set => m_CellSize = value;
        }

        public Vector2 spacing
        {
            get => m_Spacing;
            set => m_Spacing = value;
        }

        public int constraintCount
        {
            get => m_ConstraintCount;
            set => m_ConstraintCount = System.Math.Max(1, value);
        }

        void LateUpdate()
        {
            int index = 0;
            foreach (Transform child in transform)
            {
                if (!child.gameObject.activeSelf || child is not RectTransform rt) continue;
                int column = index % m_ConstraintCount, row = index / m_ConstraintCount;
                rt.sizeDelta = m_CellSize;
                rt.anchoredPosition = new Vector2(m_Padding.left + column * (m_CellSize.x + m_Spacing.x), -(m_Padding.top + row * (m_CellSize.y + m_Spacing.y)));
                index++;
            }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        [SerializeField] RectTransform m_Content;

        public RectTransform content
        {
            get => m_Content;
            set => m_Content = value;
        }
    }

    public class CanvasScaler : UIBehaviour { }

    public class GraphicRaycaster : UIBehaviour { }
}
