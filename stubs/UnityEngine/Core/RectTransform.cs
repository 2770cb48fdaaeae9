// Stand-in for Unity's RectTransform: anchors, pivot, anchoredPosition, sizeDelta and offsets, with rect and local position computed from the parent's rect.
namespace UnityEngine
{
    /// <summary>
    /// The stored values are Unity's serialized ones (anchors, anchoredPosition, sizeDelta, pivot and
    /// the z of localPosition). The parent rect is the parent RectTransform's rect; a RectTransform with
    /// no parent measures against the screen (0, 0, Screen.width, Screen.height), and one under a plain
    /// Transform against an empty rect at its parent's origin. A root Canvas drives its own
    /// RectTransform to the screen as Unity does (see Canvas).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        private Vector2 m_AnchoredPosition = new Vector2(0f, 0f);
        private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform()
        {
        }

        public Vector2 anchorMin
        {
            get => m_AnchorMin;
            set => m_AnchorMin = value;
        }

        public Vector2 anchorMax
        {
            get => m_AnchorMax;
            set => m_AnchorMax = value;
        }

        public Vector2 anchoredPosition
        {
            get => m_AnchoredPosition;
            set => m_AnchoredPosition = value;
        }

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set => m_SizeDelta = value;
        }

        public Vector2 pivot
        {
            get => m_Pivot;
            set => m_Pivot = value;
        }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(
                m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x,
                m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                Vector2 current = offsetMin;
                float dx = value.x - current.x;
                float dy = value.y - current.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x - dx, m_SizeDelta.y - dy);
                m_AnchoredPosition = new Vector2(
                    m_AnchoredPosition.x + dx * (1f - m_Pivot.x),
                    m_AnchoredPosition.y + dy * (1f - m_Pivot.y));
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(
                m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x),
                m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                Vector2 current = offsetMax;
                float dx = value.x - current.x;
                float dy = value.y - current.y;
                m_SizeDelta = new Vector2(m_SizeDelta.x + dx, m_SizeDelta.y + dy);
                m_AnchoredPosition = new Vector2(
                    m_AnchoredPosition.x + dx * m_Pivot.x,
                    m_AnchoredPosition.y + dy * m_Pivot.y);
            }
        }

        /// <summary>The rectangle in local space (the pivot at the origin).</summary>
        public Rect rect
        {
            get
            {
                Vector2 size = ComputeSize(ParentRect());
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }

        private Vector2 ComputeSize(Rect parentRect)
        {
            return new Vector2(
                parentRect.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x,
                parentRect.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y);
        }

        private Rect ParentRect()
        {
            Transform p = m_Parent;
            if ((object)p == null)
            {
                return new Rect(0f, 0f, Screen.width, Screen.height);
            }

            if (p is RectTransform prt)
            {
                return prt.rect;
            }

            return new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Where anchoredPosition (0,0) puts the pivot, in the parent's local space.</summary>
        private Vector2 AnchorReference()
        {
            Rect pr = ParentRect();
            return new Vector2(
                pr.x + pr.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
                pr.y + pr.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
        }

        internal override Vector3 GetLocalPosition()
        {
            Vector2 r = AnchorReference();
            return new Vector3(r.x + m_AnchoredPosition.x, r.y + m_AnchoredPosition.y, m_LocalPosition.z);
        }

        internal override void SetLocalPosition(Vector3 value)
        {
            Vector2 r = AnchorReference();
            m_AnchoredPosition = new Vector2(value.x - r.x, value.y - r.y);
            m_LocalPosition = new Vector3(0f, 0f, value.z);
        }

        /// <summary>Copies a plain Transform's place when a GameObject's Transform becomes this RectTransform.</summary>
        internal void TakeOver(Transform old)
        {
            m_LocalRotation = old.m_LocalRotation;
            m_LocalScale = old.m_LocalScale;
            m_LocalPosition = new Vector3(0f, 0f, old.m_LocalPosition.z);
        }

        internal void CopyRectFrom(RectTransform src)
        {
            m_AnchorMin = src.m_AnchorMin;
            m_AnchorMax = src.m_AnchorMax;
            m_AnchoredPosition = src.m_AnchoredPosition;
            m_SizeDelta = src.m_SizeDelta;
            m_Pivot = src.m_Pivot;
        }
    }
}
