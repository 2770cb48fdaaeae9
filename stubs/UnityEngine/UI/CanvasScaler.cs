// Stand-in for Unity's CanvasScaler and GraphicRaycaster: the root canvas's scale factor from the screen size, and which canvases take pointer raycasts.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Sets the scale factor of the root canvas on its GameObject: 1 for the constant modes, or
    /// ScaleWithScreenSize from the reference resolution (match width/height in log space, expand or
    /// shrink). Applied when a setting changes and every frame.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    [DisallowMultipleComponent]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize,
            ConstantPhysicalSize,
        }

        public enum ScreenMatchMode
        {
            MatchWidthOrHeight = 0,
            Expand = 1,
            Shrink = 2,
        }

        private ScaleMode _uiScaleMode = ScaleMode.ConstantPixelSize;
        private Vector2 _referenceResolution = new Vector2(800f, 600f);
        private ScreenMatchMode _screenMatchMode = ScreenMatchMode.MatchWidthOrHeight;
        private float _matchWidthOrHeight;

        public ScaleMode uiScaleMode
        {
            get => _uiScaleMode;
            set { _uiScaleMode = value; Apply(); }
        }

        public Vector2 referenceResolution
        {
            get => _referenceResolution;
            set { _referenceResolution = value; Apply(); }
        }

        public ScreenMatchMode screenMatchMode
        {
            get => _screenMatchMode;
            set { _screenMatchMode = value; Apply(); }
        }

        public float matchWidthOrHeight
        {
            get => _matchWidthOrHeight;
            set { _matchWidthOrHeight = Mathf.Clamp01(value); Apply(); }
        }


        protected override void OnEnable()
        {
            base.OnEnable();
            Apply();
        }

        protected override void OnDisable()
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas != null && canvas.isRootCanvas)
            {
                canvas.scaleFactor = 1f;
            }

            base.OnDisable();
        }

        internal void Apply()
        {
            if (this == null || !isActiveAndEnabled)
            {
                return;
            }

            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isRootCanvas || canvas.renderMode == RenderMode.WorldSpace)
            {
                return;
            }

            float factor;
            switch (_uiScaleMode)
            {
                case ScaleMode.ScaleWithScreenSize:
                    factor = ScreenSizeFactor();
                    break;
                // In this stub, both ConstantPixelSize and ConstantPhysicalSize give a factor of
                // 1, and no scale factor can be set by the user. In Unity, ConstantPixelSize uses
                // the CanvasScaler's own scaleFactor setting, and ConstantPhysicalSize works the
                // factor out from the screen DPI.
                default:
                    factor = 1f;
                    break;
            }

            if (canvas.scaleFactor != factor)
            {
                canvas.scaleFactor = factor;
            }
        }

        private float ScreenSizeFactor()
        {
            float w = Screen.width;
            float h = Screen.height;
            float rw = Mathf.Max(1f, _referenceResolution.x);
            float rh = Mathf.Max(1f, _referenceResolution.y);
            switch (_screenMatchMode)
            {
                case ScreenMatchMode.Expand:
                    return Mathf.Min(w / rw, h / rh);
                case ScreenMatchMode.Shrink:
                    return Mathf.Max(w / rw, h / rh);
                default:
                    float logW = Mathf.Log(w / rw, 2f);
                    float logH = Mathf.Log(h / rh, 2f);
                    return Mathf.Pow(2f, Mathf.Lerp(logW, logH, _matchWidthOrHeight));
            }
        }
    }

    /// <summary>Marks a canvas whose Graphics take pointer raycasts (see UiRaycast).</summary>
    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : UIBehaviour
    {
    }
}
