/*
 * Sizes the backdrop panels from the parent's height: the artwork width is height × ArchAspect.
 * The left segment is pinned to the left edge and the right segment to the right edge. A middle
 * panel fills the gap between them, and the content frame spans one artwork width from the left.
 * The portrait is placed as a point-anchored disc. Layout reruns on Configure, on OnEnable and
 * whenever the parent size moves by more than 0.5px, then reports the artwork width and canvas
 * size to the callback. UiMaxWidthFitter centres a rect at a fraction of its parent, with its
 * width capped.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MellaLix.UI
{
    /// <summary>
    /// Lays out the immersive arch backdrop: textured panels stacked in one fitter,
    /// with the party astrolabe portrait centered on the very same artwork metrics
    /// (16:9 artwork scaled to the canvas height).
    /// </summary>
    public class UiArchBackdropFitter : MonoBehaviour
    {
        /// <summary>Left arch UV end / right arch UV start.</summary>
        public const float LeftUvSplit = 0.45f;
        public const float RightUvStart = 0.94f;
        /// <summary>
        /// At a height of 1080 this gives an artwork width of 1920; 0.45 of that (864px) is the
        /// left segment and 1 - 0.94 (115.2px) is the right one.
        /// </summary>
        public const float ArchAspect = 1.7777778f;

        /// <summary>
        /// Astrolabe center in arch space (normalized anchor units).
        /// </summary>
        public const float AstrolabeNormX = 0.2526f;
        public const float AstrolabeNormY = 0.8083f;
        /// <summary>Disc diameter as height-relative units.</summary>
        public const float AstrolabeDiamNormH = 0.15555556f;

        /// <summary>
        /// Overwritten by each Apply; the defaults hold only until the first layout.
        /// </summary>
        public float ArchWidth { get; private set; } = 1920f;
        public float ArchHeight { get; private set; } = 1080f;

        private RectTransform _parentRt;
        private RectTransform _leftArchRt, _midArchRt, _rightArchRt, _portraitRt, _contentFrameRt;
        private System.Action<float, float, float> _onLayoutUpdated;
        private Vector2 _lastParentSize;

        public RectTransform ContentFrame => _contentFrameRt;

        /// <summary>Width of the right stone buttress foot; the centered content
        /// frame stays clear of it.</summary>
        public float RightPillarWidth => ArchWidth * (1f - RightUvStart);

        /// <summary>
        /// The short overload passes no middle panel and no content frame, so those two branches of
        /// Apply are skipped.
        /// </summary>
        public void Configure(RectTransform parentRt, RectTransform leftArchRt,
            RectTransform rightArchRt, RectTransform portraitRt,
            System.Action<float, float, float> onLayoutUpdated)
        {
            Configure(parentRt, leftArchRt, null, rightArchRt, portraitRt, null, onLayoutUpdated);
        }

        public void Configure(RectTransform parentRt,
            RectTransform leftArchRt, RectTransform midArchRt, RectTransform rightArchRt,
            RectTransform portraitRt, RectTransform contentFrameRt,
            System.Action<float, float, float> onLayoutUpdated)
        {
            _parentRt = parentRt;
            _leftArchRt = leftArchRt;
            _midArchRt = midArchRt;
            _rightArchRt = rightArchRt;
            _portraitRt = portraitRt;
            _contentFrameRt = contentFrameRt;
            _onLayoutUpdated = onLayoutUpdated;
            // Marks the cached size as invalid before forcing a layout.
            _lastParentSize = new Vector2(-1f, -1f);
            Apply();
        }

        private void OnEnable()
        {
            _lastParentSize = new Vector2(-1f, -1f);
            Apply();
        }

        private void Update()
        {
            // The squared threshold 0.25 equals a 0.5px change, so sub-pixel jitter does not
            // trigger a relayout.
            if (_parentRt == null || (_parentRt.rect.size - _lastParentSize).sqrMagnitude <= 0.25f)
                return;
            Apply();
        }

        public void Apply()
        {
            if (_parentRt == null)
                return;

            float canvasWidth = _parentRt.rect.width;
            float canvasHeight = _parentRt.rect.height;
            // A parent under 10px in either axis, such as one not yet laid out, is treated as
            // 1920×1080.
            if (canvasWidth < 10f || canvasHeight < 10f)
            {
                canvasWidth = 1920f;
                canvasHeight = 1080f;
            }
            // The value stored is the size actually used, which is the fallback size when the
            // fallback applied.
            _lastParentSize = new Vector2(canvasWidth, canvasHeight);

            float archW = canvasHeight * ArchAspect;
            ArchWidth = archW;
            ArchHeight = canvasHeight;

            float leftW = archW * LeftUvSplit;
            float rightW = archW * (1f - RightUvStart);

            if (_leftArchRt != null)
            {
                _leftArchRt.anchorMin = new Vector2(0f, 0f);
                _leftArchRt.anchorMax = new Vector2(0f, 1f);
                _leftArchRt.pivot = new Vector2(0f, 0.5f);
                _leftArchRt.anchoredPosition = Vector2.zero;
                // Anchors spanning the full height with a y sizeDelta of 0 make the segment full
                // height; only the width is set.
                _leftArchRt.sizeDelta = new Vector2(leftW, 0f);
            }

            // Plain panel between the segments; fully covered where the segments meet.
            float midW = Mathf.Max(0f, canvasWidth - leftW - rightW);
            // Example: on a 2400×1080 canvas, midW = 2400 - 864 - 115.2 = 1420.8. On a 4:3 canvas
            // of 1440×1080 it is 460.8. The panel disappears once the canvas is narrower than
            // 979.2px at that height.
            if (_midArchRt != null)
            {
                bool midVisible = midW > 0.5f;
                // SetActive is called only when the visibility actually changes.
                if (_midArchRt.gameObject.activeSelf != midVisible)
                    _midArchRt.gameObject.SetActive(midVisible);
                _midArchRt.anchorMin = new Vector2(0f, 0f);
                _midArchRt.anchorMax = new Vector2(0f, 1f);
                _midArchRt.pivot = new Vector2(0f, 0.5f);
                // Starting half a pixel early and adding 1px of width overlaps each neighbour by
                // 0.5px, so no seam shows between the panels.
                _midArchRt.anchoredPosition = new Vector2(leftW - 0.5f, 0f);
                _midArchRt.sizeDelta = new Vector2(midW + 1f, 0f);
            }

            if (_rightArchRt != null)
            {
                // The right segment is re-enabled on every Apply if something has disabled it.
                if (!_rightArchRt.gameObject.activeSelf)
                    _rightArchRt.gameObject.SetActive(true);
                _rightArchRt.anchorMin = new Vector2(1f, 0f);
                _rightArchRt.anchorMax = new Vector2(1f, 1f);
                _rightArchRt.pivot = new Vector2(1f, 0.5f);
                _rightArchRt.anchoredPosition = Vector2.zero;
                _rightArchRt.sizeDelta = new Vector2(rightW, 0f);
            }

            if (_contentFrameRt != null)
            {
                _contentFrameRt.anchorMin = new Vector2(0f, 0f);
                _contentFrameRt.anchorMax = new Vector2(0f, 1f);
                _contentFrameRt.pivot = new Vector2(0f, 0.5f);
                _contentFrameRt.anchoredPosition = Vector2.zero;
                // The frame is exactly one artwork width from the left edge; on a canvas wider
                // than the artwork, the area to its right lies outside it.
                _contentFrameRt.sizeDelta = new Vector2(archW, 0f);
            }

            if (_portraitRt != null)
            {
                // The frame's anchor space matches the artwork only when the portrait is a direct
                // child of the content frame; in any other parent a different x anchor is used.
                bool centered = _contentFrameRt != null && _portraitRt.parent == _contentFrameRt;
                float normX = centered ? AstrolabeNormX : 0.5613333333333333f;
                _portraitRt.anchorMin = new Vector2(normX, AstrolabeNormY);
                _portraitRt.anchorMax = new Vector2(normX, AstrolabeNormY);
                _portraitRt.pivot = new Vector2(0.5f, 0.5f);
                _portraitRt.anchoredPosition = Vector2.zero;
                // Because the anchor is a single point, sizeDelta is the absolute size: 0.15555556
                // × 1080 gives a 168px disc.
                float diam = AstrolabeDiamNormH * canvasHeight;
                _portraitRt.sizeDelta = new Vector2(diam, diam);
            }

            // The callback runs on every Apply, including the first one made from Configure.
            _onLayoutUpdated?.Invoke(archW, canvasWidth, canvasHeight);
        }
    }

    /// <summary>
    /// Caps a RectTransform's width at a fraction of its (animated) parent —
    /// e.g. centers the campaign content frame at ~89% of the arch width with
    /// a 1740px ceiling.
    /// </summary>
    public class UiMaxWidthFitter : MonoBehaviour
    {
        /// <summary>
        /// Defaults used until Configure; Apply does nothing until Configure has set _rt.
        /// </summary>
        private float _widthFraction = 0.89f;
        private float _heightFraction = 0.88f;
        private float _maxWidth = 1740f;
        private RectTransform _rt;
        private RectTransform _parentRt;
        private Vector2 _lastSize;

        public void Configure(RectTransform rt, float widthFraction, float heightFraction, float maxWidth)
        {
            _rt = rt;
            // The parent is captured once here; later reparenting is not followed.
            _parentRt = rt != null ? rt.parent as RectTransform : null;
            _widthFraction = widthFraction;
            _heightFraction = heightFraction;
            _maxWidth = maxWidth;
            _lastSize = new Vector2(-1f, -1f);
            Apply();
        }

        private void OnEnable()
        {
            _lastSize = new Vector2(-1f, -1f);
            Apply();
        }

        private void Update()
        {
            // Size polling in Update is what tracks a parent whose size is animated.
            if (_parentRt == null || (_parentRt.rect.size - _lastSize).sqrMagnitude <= 0.25f)
                return;
            Apply();
        }

        public void Apply()
        {
            if (_rt == null || _parentRt == null)
                return;

            float canvasWidth = _parentRt.rect.width;
            float canvasHeight = _parentRt.rect.height;
            if (canvasWidth < 10f || canvasHeight < 10f)
            {
                canvasWidth = 1920f;
                canvasHeight = 1080f;
            }
            _lastSize = new Vector2(canvasWidth, canvasHeight);

            // At a parent width of 1920: 1920 × 0.89 = 1708.8, under the 1740 cap. At 2400: 2136,
            // clamped to 1740. The height at 1080 is 950.4.
            float width = Mathf.Min(canvasWidth * _widthFraction, _maxWidth);
            float height = canvasHeight * _heightFraction;
            _rt.anchorMin = new Vector2(0.5f, 0.5f);
            _rt.anchorMax = new Vector2(0.5f, 0.5f);
            _rt.pivot = new Vector2(0.5f, 0.5f);
            _rt.anchoredPosition = Vector2.zero;
            _rt.sizeDelta = new Vector2(width, height);
        }
    }
}
