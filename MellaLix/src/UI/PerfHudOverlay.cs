/*
 * Shows a debug panel with smoothed frame time and FPS, visible versus total rift chunks, enemy
 * count, and the graphics API and GPU name. F3 or SetVisible toggles it. Build creates the hidden
 * panel and stores the culler and enemy-count callback that Update polls. Update smooths frame
 * time on every frame, even while hidden, but rebuilds the text at most every quarter second while
 * visible.
 */
using UnityEngine;
using TMPro;
using MellaLix.Core;
using MellaLix.VFX;

namespace MellaLix.UI
{
    /// <summary>
    /// Lightweight FPS + culling HUD (F3).
    /// </summary>
    public class PerfHudOverlay : MonoBehaviour
    {
        private GameObject _panel;
        private RectTransform _panelRt;
        private TextMeshProUGUI _label;
        private RiftChunkCuller _culler;
        private System.Func<int> _getEnemyCount;
        private bool _visible;
        private float _smoothDt = 0.016f;
        private float _refreshTimer;
        private string _gpuShort;

        public void Build(Transform parent, RiftChunkCuller culler, System.Func<int> getEnemyCount)
        {
            _culler = culler;
            _getEnemyCount = getEnemyCount;
            // GPU name is cut to its first 30 characters to keep the second line short.
            _gpuShort = SystemInfo.graphicsDeviceName;
            if (!string.IsNullOrEmpty(_gpuShort) && _gpuShort.Length > 30)
                _gpuShort = _gpuShort.Substring(0, 30);

            // A 350 × 56 panel hung from the top-left corner, starting lower on mobile layouts.
            float padTop = UiPlatformProfile.IsMobileLayout ? -138f : -112f;
            _panelRt = UiFactory.CreateOrnatePanel("PerfOverlay", parent,
                UiTheme.FrameHudCornerBadge, new Color(0.92f, 0.9f, 0.96f, 0.90f),
                new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(18f, padTop - 56f), new Vector2(368f, padTop), true);
            _panel = _panelRt.gameObject;

            _label = UiFactory.CreateText("PerfTxt", _panelRt, "", 13.5f, ArtBible.DoomCyan,
                TextAlignmentOptions.Left, FontStyles.Bold);
            _label.rectTransform.offsetMin = new Vector2(14f, 6f);
            _label.rectTransform.offsetMax = new Vector2(-14f, -6f);
            _panel.SetActive(false);
        }

        public void SetVisible(bool visible)
        {
            _visible = visible;
            if (_panel != null)
            {
                _panel.SetActive(_visible);
                if (_visible)
                {
                    // Position is recomputed on every show in case the layout profile changed
                    // since Build.
                    float padTop = UiPlatformProfile.IsMobileLayout ? -138f : -112f;
                    _panelRt.offsetMin = new Vector2(18f, padTop - 56f);
                    _panelRt.offsetMax = new Vector2(368f, padTop);
                }
            }
            // Zeroing the timer makes the next Update refresh the text at once.
            _refreshTimer = 0f;
        }

        private void Update()
        {
            float dt = Time.unscaledDeltaTime;
            // Unscaled time keeps measuring while timeScale is zero. Samples at or below 0.1 ms or
            // at or above 0.5 s are skipped. With factor 0.12, 0.016 moving toward a 0.033 frame
            // becomes about 0.018.
            if (dt > 0.0001f && dt < 0.5f)
                _smoothDt = Mathf.Lerp(_smoothDt, dt, 0.12f);

            if (UnityEngine.InputSystem.Keyboard.current != null &&
                UnityEngine.InputSystem.Keyboard.current.f3Key.wasPressedThisFrame)
            {
                SetVisible(!_visible);
            }

            if (!_visible || _label == null) return;
            _refreshTimer -= dt;
            if (_refreshTimer > 0f) return;
            _refreshTimer = 0.25f;

            float ms = _smoothDt * 1000f;
            // The 0.0005 floor caps the figure at 2000; a smoothed 0.018 s shows about 56 FPS and
            // 18.0 ms.
            int fps = Mathf.RoundToInt(1f / Mathf.Max(0.0005f, _smoothDt));

            // A missing culler or callback shows zeros rather than skipping the line.
            int visC = _culler != null ? _culler.VisibleChunks : 0;
            int totC = _culler != null ? _culler.TotalChunks : 0;
            int enemies = _getEnemyCount != null ? _getEnemyCount() : 0;

            _label.text =
                $"FPS: {fps} ({ms:F1} ms)  |  Rift: {visC}/{totC}  |  Mobs: {enemies}\n" +
                $"{SystemInfo.graphicsDeviceType} • {_gpuShort}";
        }
    }
}
