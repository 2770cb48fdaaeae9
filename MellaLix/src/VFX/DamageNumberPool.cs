/*
 * Shows short-lived floating text labels at world positions and animates them rising and fading,
 * reusing TextMeshPro objects instead of creating one per hit. Spawn takes a label from the stack,
 * or builds one under this object, colors and sizes it by style, and records an Entry in the
 * active list. Update advances every entry each frame, moves and fades it, then hides it and
 * pushes it back on the stack once its age reaches its duration. Both methods fetch Camera.main
 * lazily so labels can face the camera.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;
using MellaLix.Core;

namespace MellaLix.VFX
{
    public class DamageNumberPool : MonoBehaviour
    {
        /// <summary>
        /// When false, Spawn shows nothing, but labels already active still finish their animation
        /// in Update.
        /// </summary>
        public bool Enabled { get; set; } = true;
        
        private readonly List<Entry> _active = new(64);
        private readonly Stack<TextMeshPro> _pool = new(64);
        private Camera _cam;

        public void Spawn(Vector3 worldPos, string text, DamageNumberStyle style)
        {
            // At most 48 labels are live at once; extra requests are dropped, not queued.
            if (!Enabled || _active.Count >= 48) return;
            if (_cam == null) _cam = Camera.main;

            TextMeshPro tmp;
            if (_pool.Count > 0)
            {
                tmp = _pool.Pop();
            }
            else
            {
                // Setup done here stays on the label through reuse, because a spawn resets only
                // text, size, color and transform.
                var go = new GameObject("DmgNum");
                go.transform.SetParent(transform, false);
                tmp = go.AddComponent<TextMeshPro>();
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.fontStyle = FontStyles.Bold;
                tmp.textWrappingMode = TextWrappingModes.NoWrap;
                tmp.sortingOrder = 50;
            }

            Color color = style switch {
                DamageNumberStyle.Gloom => ArtBible.GloomMagenta,
                DamageNumberStyle.Crit => ArtBible.DoomCyan,
                DamageNumberStyle.Heal => ArtBible.HealthGreen,
                DamageNumberStyle.Gold => ArtBible.GoldCoin,
                _ => ArtBible.UiTextLight
            };

            tmp.text = text;
            // Crit and Gloom labels use size 6.5 and all other styles use 4.8.
            tmp.fontSize = (style == DamageNumberStyle.Crit || style == DamageNumberStyle.Gloom) ? 6.5f : 4.8f;
            tmp.color = color;

            // The start point sits 1.4 units above the hit, with a random offset of up to ±0.5 on
            // x and ±0.3 on z.
            Vector3 jitter = new Vector3(Random.Range(-0.5f, 0.5f), 1.4f, Random.Range(-0.3f, 0.3f));
            Vector3 start = worldPos + jitter;
            tmp.transform.position = start;
            if (_cam != null) tmp.transform.rotation = _cam.transform.rotation;
            tmp.gameObject.SetActive(true);

            _active.Add(new Entry
            {
                Text = tmp,
                StartPos = start,
                Age = 0f,
                Duration = 0.62f,
                BaseColor = color
            });
        }

        private void Update()
        {
            // Unscaled time keeps labels animating and expiring even when Time.timeScale is 0.
            float dt = Time.unscaledDeltaTime;
            if (_cam == null) _cam = Camera.main;

            // The loop runs backwards so RemoveAt(i) does not skip the entry that shifts into slot
            // i.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                var entry = _active[i];
                entry.Age += dt;
                float t = Mathf.Clamp01(entry.Age / entry.Duration);

                entry.Text.transform.position = entry.StartPos + Vector3.up * (Ease.OutCubic(t) * 1.45f);
                if (_cam != null) entry.Text.transform.rotation = _cam.transform.rotation;

                Color c = entry.BaseColor;
                // Alpha stays at 1 for the first 60% of the life, then drops linearly; at t = 0.8
                // it is 1 - 0.2/0.4 = 0.5, and with the 0.62 s duration fading starts at about
                // 0.37 s.
                c.a = t < 0.6f ? 1f : 1f - ((t - 0.6f) / 0.4f);
                entry.Text.color = c;

                if (entry.Age >= entry.Duration)
                {
                    entry.Text.gameObject.SetActive(false);
                    _pool.Push(entry.Text);
                    _active.RemoveAt(i);
                }
                else
                {
                    // Entry is a struct, so the updated copy has to be stored back or Age would
                    // never grow.
                    _active[i] = entry;
                }
            }
        }

        private struct Entry
        {
            public TextMeshPro Text;
            public Vector3 StartPos;
            public float Age;
            public float Duration;
            public Color BaseColor;
        }
    }
}
