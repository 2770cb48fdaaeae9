using UnityEngine;

namespace MellaLix.UI
{
    /// <summary>
    /// Fits the RectTransform it sits on to Screen.safeArea (notches, rounded corners), and refits
    /// when the screen size or the safe area changes.
    /// </summary>
    public class SafeAreaFitter : MonoBehaviour
    {
        private RectTransform _rt;
        private Rect _lastSafeArea;
        private Vector2Int _lastScreen;

        private void OnEnable()
        {
            _lastScreen = new Vector2Int(-1, -1);
            Apply();
        }

        private void Update()
        {
            if (Screen.safeArea == _lastSafeArea && Screen.width == _lastScreen.x && Screen.height == _lastScreen.y)
                return;
            Apply();
        }

        public void Apply()
        {
            if (_rt == null) _rt = GetComponent<RectTransform>();
            if (_rt == null) return;

            Rect safe = Screen.safeArea;
            _lastSafeArea = safe;
            _lastScreen = new Vector2Int(Screen.width, Screen.height);
            if (Screen.width <= 0 || Screen.height <= 0)
                return;

            // Anchors in screen fractions, so the rect follows the canvas whatever its scale.
            _rt.anchorMin = new Vector2(safe.xMin / Screen.width, safe.yMin / Screen.height);
            _rt.anchorMax = new Vector2(safe.xMax / Screen.width, safe.yMax / Screen.height);
            _rt.offsetMin = Vector2.zero;
            _rt.offsetMax = Vector2.zero;
        }
    }
}
