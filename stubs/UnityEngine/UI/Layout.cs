// Stand-in for Unity's uGUI layout components (layout groups, LayoutElement, ContentSizeFitter, AspectRatioFitter, RectOffset, TextAnchor): their settings are kept, no layout pass runs.
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Left, right, top and bottom padding in pixels.</summary>
    public class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }

        public int right { get; set; }

        public int top { get; set; }

        public int bottom { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }
}

namespace UnityEngine.UI
{
    /// <summary>
    /// These keep settings only. No layout pass runs here, so children keep whatever size and
    /// position they are given, while Unity's layout groups set them during layout rebuilds.
    /// </summary>
    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();

        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }

        public bool childForceExpandWidth { get; set; } = true;

        public bool childForceExpandHeight { get; set; } = true;

        public bool childControlWidth { get; set; } = true;

        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    /// <summary>Size wishes of one child of a layout group (-1 = not set).</summary>
    public class LayoutElement : UIBehaviour
    {
        public float minHeight { get; set; } = -1f;

        public float preferredHeight { get; set; } = -1f;

        public float flexibleWidth { get; set; } = -1f;

        public float flexibleHeight { get; set; } = -1f;
    }

    /// <summary>
    /// Like AspectRatioFitter below, this never resizes its RectTransform here, unlike Unity's
    /// fitters.
    /// </summary>
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            MinSize,
            PreferredSize,
        }

        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode
        {
            None,
            WidthControlsHeight,
            HeightControlsWidth,
            FitInParent,
            EnvelopeParent,
        }

        public AspectMode aspectMode { get; set; }

        public float aspectRatio { get; set; } = 1f;
    }
}
