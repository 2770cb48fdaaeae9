// Stand-in for Unity's UI raycast (GraphicRaycaster + EventSystem.RaycastAll): which Graphics lie under a screen point, topmost first.
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    internal struct UiRaycastHit
    {
        public GameObject gameObject;
        public Graphic graphic;
        public Camera camera;
        public int sortingOrder;
        public int renderOrder;
        public int depth;
    }

    /// <summary>
    /// A Graphic is hit when it is active and enabled, a raycastTarget, its nearest canvas has an
    /// enabled GraphicRaycaster, the point lies in its rect, and on the way up to its canvas no
    /// Mask/RectMask2D excludes the point and no CanvasGroup has blocksRaycasts off. Hits are ordered
    /// by canvas sorting order, then root canvas creation order, then drawing order (later siblings and
    /// children on top), topmost first.
    /// </summary>
    internal static class UiRaycast
    {
        /// <summary>A fresh list of the hits at screenPoint, topmost first.</summary>
        internal static List<UiRaycastHit> RaycastAll(Vector2 screenPoint)
        {
            var hits = new List<UiRaycastHit>();

            List<Canvas> canvases = Canvas.allCanvases;
            for (int i = 0; i < canvases.Count; i++)
            {
                Canvas root = canvases[i];
                if (!root.isActiveAndEnabled || !root.isRootCanvas)
                {
                    continue;
                }

                int depth = 0;
                Walk(root.transform, root, root, screenPoint, hits, ref depth);
            }

            hits.Sort((a, b) =>
            {
                if (a.sortingOrder != b.sortingOrder) return b.sortingOrder.CompareTo(a.sortingOrder);
                if (a.renderOrder != b.renderOrder) return b.renderOrder.CompareTo(a.renderOrder);
                return b.depth.CompareTo(a.depth);
            });
            return hits;
        }

        private static void Walk(Transform t, Canvas root, Canvas current, Vector2 point, List<UiRaycastHit> hits, ref int depth)
        {
            GameObject go = t.gameObject;
            if (!go.activeSelf)
            {
                return;
            }

            Canvas own = t.GetComponent<Canvas>();
            if (own != null && own.enabled)
            {
                current = own;
            }

            Graphic g = t.GetComponent<Graphic>();
            if (g != null && g.enabled)
            {
                int d = depth++;
                if (g.raycastTarget && HasRaycaster(current))
                {
                    Camera cam = EventCamera(current);
                    if (RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point, cam) && PassesFilters(t, point, cam))
                    {
                        hits.Add(new UiRaycastHit
                        {
                            gameObject = go,
                            graphic = g,
                            camera = cam,
                            sortingOrder = current.overrideSorting || current == root ? current.sortingOrder : root.sortingOrder,
                            renderOrder = root.creationOrder,
                            depth = d,
                        });
                    }
                }
            }

            int n = t.childCount;
            for (int i = 0; i < n; i++)
            {
                Walk(t.GetChild(i), root, current, point, hits, ref depth);
            }
        }

        private static bool HasRaycaster(Canvas canvas)
        {
            GraphicRaycaster r = canvas.GetComponent<GraphicRaycaster>();
            return r != null && r.enabled;
        }

        /// <summary>Masks and CanvasGroups from the graphic up to (and including) the first overriding canvas.</summary>
        private static bool PassesFilters(Transform t, Vector2 point, Camera cam)
        {
            bool ignoreParentGroups = false;
            while (t != null)
            {
                bool stop = false;
                Component[] comps = t.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component c = comps[i];
                    if (c is Canvas canvas && canvas.enabled && canvas.overrideSorting)
                    {
                        stop = true;
                    }
                    else if (c is Mask mask && mask.enabled)
                    {
                        if (!RectTransformUtility.RectangleContainsScreenPoint(mask.rectTransform, point, cam))
                        {
                            return false;
                        }
                    }
                    else if (c is RectMask2D rm && rm.enabled)
                    {
                        if (!RectTransformUtility.RectangleContainsScreenPoint(rm.rectTransform, point, cam))
                        {
                            return false;
                        }
                    }
                    else if (c is CanvasGroup group && group.enabled && !ignoreParentGroups)
                    {
                        if (!group.blocksRaycasts)
                        {
                            return false;
                        }

                        if (group.ignoreParentGroups)
                        {
                            ignoreParentGroups = true;
                        }
                    }
                }

                if (stop)
                {
                    break;
                }

                t = t.parent;
            }

            return true;
        }

        /// <summary>The camera events on this canvas use: null for screen-space canvases (laid out as overlay).</summary>
        internal static Camera EventCamera(Canvas canvas)
        {
            Canvas root = canvas.rootCanvas;
            if (root.renderMode != RenderMode.WorldSpace)
            {
                return null;
            }

            return root.worldCamera != null ? root.worldCamera : Camera.main;
        }

        internal static Camera EventCameraOf(GameObject go)
        {
            Canvas c = go.GetComponentInParent<Canvas>();
            return c != null ? EventCamera(c) : null;
        }

        /// <summary>Screen position of the centre of the object's rect (or of its transform).</summary>
        internal static Vector2 ScreenCenterOf(GameObject go)
        {
            Camera cam = EventCameraOf(go);
            Vector3 world = go.transform is RectTransform rt ? rt.TransformPoint(rt.rect.center) : go.transform.position;
            return RectTransformUtility.WorldToScreenPoint(cam, world);
        }
    }
}
