// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility: canvas settings, the root canvas sized to the screen, screen/rect conversions.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay = 0,
        ScreenSpaceCamera = 1,
        WorldSpace = 2,
    }

    /// <summary>
    /// A root canvas that is not world-space drives its RectTransform as Unity's overlay canvas does:
    /// sized to the screen divided by scaleFactor, scaled by scaleFactor and centred on the screen, so
    /// world x/y of its contents are screen pixels. (ScreenSpaceCamera is treated as overlay; the game
    /// only makes overlay canvases.)
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> s_All = new List<Canvas>();
        private static int s_NextOrder;

        private RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
        private float _scaleFactor = 1f;

        public Canvas()
        {
            creationOrder = s_NextOrder++;
            s_All.Add(this);
            UnityEngine.UI.UiFrameUpdate.EnsureHooked();
        }

        internal static void ResetRegistry()
        {
            s_All.Clear();
        }

        private void OnEnable()
        {
            UpdateRootRect();
        }

        internal int creationOrder { get; }

        public RenderMode renderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                UpdateRootRect();
            }
        }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public bool pixelPerfect { get; set; }

        /// <summary>Kept; a screen-space canvas is always laid out over the screen as an overlay canvas is.</summary>
        public Camera worldCamera { get; set; }

        /// <summary>Screen pixels per canvas unit (set by a CanvasScaler on the root canvas).</summary>
        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = Mathf.Max(0.0001f, value);
                UpdateRootRect();
            }
        }

        /// <summary>No enabled Canvas above this one.</summary>
        public bool isRootCanvas => FindParentCanvas() == null;

        /// <summary>The topmost enabled Canvas from this one up (this one when it is the root).</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                Canvas parent = FindParentCanvas();
                while (parent != null)
                {
                    root = parent;
                    parent = parent.FindParentCanvas();
                }

                return root;
            }
        }

        /// <summary>The live canvases in creation order.</summary>
        internal static List<Canvas> allCanvases
        {
            get
            {
                s_All.RemoveAll(c => c == null);
                return s_All;
            }
        }

        private Canvas FindParentCanvas()
        {
            Transform t = transform != null ? transform.parent : null;
            while (t != null)
            {
                Canvas c = t.GetComponent<Canvas>();
                if (c != null && c.enabled)
                {
                    return c;
                }

                t = t.parent;
            }

            return null;
        }

        /// <summary>
        /// Sizes and places the RectTransform of a root screen-space canvas for the current screen and
        /// scale factor; nested and world-space canvases are left alone. Called when the canvas settings
        /// change and once a frame for every canvas.
        /// </summary>
        internal void UpdateRootRect()
        {
            if (this == null || gameObject == null || _renderMode == RenderMode.WorldSpace || !isRootCanvas)
            {
                return;
            }

            if (!(transform is RectTransform rt))
            {
                return;
            }

            float sf = _scaleFactor;
            float w = Screen.width;
            float h = Screen.height;
            var size = new Vector2(w / sf, h / sf);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;

            var scale = new Vector3(sf, sf, sf);
            if (rt.localScale != scale) rt.localScale = scale;
            var pos = new Vector3(w * 0.5f, h * 0.5f, 0f);
            if (rt.position != pos) rt.position = pos;
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
        }
    }

    /// <summary>Alpha, interactable and raycast blocking for a subtree; read by Selectables and the UI raycast.</summary>
    [DisallowMultipleComponent]
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;

        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>The draw side of a UI Graphic; here it keeps the mesh size the Graphic last built.</summary>
    [DisallowMultipleComponent]
    public sealed class CanvasRenderer : Component
    {
        /// <summary>Vertices and indices of the last mesh the Graphic on this object built.</summary>
        internal int vertexCount;
        internal int indexCount;
    }

    /// <summary>Screen point / RectTransform conversions. A null camera means an overlay canvas (world x/y are screen pixels).</summary>
    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
            {
                return false;
            }

            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null)
            {
                return false;
            }

            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && rect.rect.Contains(local);
        }

        /// <summary>Where the ray through the screen point meets the rect's plane.</summary>
        internal static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null)
            {
                return false;
            }

            Vector3 origin;
            Vector3 dir;
            if (cam != null)
            {
                Ray ray = cam.ScreenPointToRay(new Vector3(screenPoint.x, screenPoint.y, 0f));
                origin = ray.origin;
                dir = ray.direction;
            }
            else
            {
                origin = new Vector3(screenPoint.x, screenPoint.y, -100f);
                dir = new Vector3(0f, 0f, 1f);
            }

            Vector3 normal = rect.rotation * new Vector3(0f, 0f, -1f);
            float denom = Vector3.Dot(dir, normal);
            if (Mathf.Abs(denom) < 1e-6f)
            {
                return false;
            }

            float t = Vector3.Dot(rect.position - origin, normal) / denom;
            if (cam != null && t < 0f)
            {
                return false;
            }

            worldPoint = origin + dir * t;
            return true;
        }

        /// <summary>Screen pixels of a world point; a null camera means an overlay canvas.</summary>
        internal static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null)
            {
                return new Vector2(worldPoint.x, worldPoint.y);
            }

            Vector3 s = cam.WorldToScreenPoint(worldPoint);
            return new Vector2(s.x, s.y);
        }
    }
}
