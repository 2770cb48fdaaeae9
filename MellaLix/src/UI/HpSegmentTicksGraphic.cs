/*
 * Draws thin vertical tick marks across a UI rect to split an HP bar into even chunks, with every
 * Nth tick drawn as a wider, darker, full-height major mark. Configure sets the spacing and
 * widths, and SetMaxHp supplies the scale. Both mark the mesh dirty so that OnPopulateMesh
 * rebuilds one quad per tick from the current values.
 */
using UnityEngine;
using UnityEngine.UI;

namespace MellaLix.UI
{
    /// <summary>Vertical separator strokes under bars (simple readable “chunks”), no outline emulation.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public class HpSegmentTicksGraphic : MaskableGraphic
    {
        [SerializeField] private float _maxHp = 580f;
        [SerializeField] private float _hpPerMinorTick = 100f;
        [SerializeField] private int _minorPerMajor = 10;
        [SerializeField] private float _minorWidthPx = 1.25f;
        [SerializeField] private float _majorWidthPx = 2.35f;
        [SerializeField] private Color _minorColor = new Color(0.03f, 0.02f, 0.05f, 0.62f);
        [SerializeField] private Color _majorColor = new Color(0.02f, 0.01f, 0.04f, 0.9f);
        /// <summary>
        /// A value of -1 can never equal a real key, so the first SetMaxHp call always applies.
        /// </summary>
        private int _lastTickKey = -1;

        protected override void Awake()
        {
            base.Awake();
            raycastTarget = false;
        }

        public void Configure(float hpPerMinorTick, int minorPerMajor, float minorWidthPx = 1.25f, float majorWidthPx = 2.35f)
        {
            // Each setting has a floor: at least 25 HP per minor tick, at least 2 minors per
            // major, and a major mark never thinner than a minor one.
            _hpPerMinorTick = Mathf.Max(25f, hpPerMinorTick);
            _minorPerMajor = Mathf.Max(2, minorPerMajor);
            _minorWidthPx = Mathf.Max(0.75f, minorWidthPx);
            _majorWidthPx = Mathf.Max(_minorWidthPx, majorWidthPx);
            // Clearing the key makes the next SetMaxHp apply even if its value is unchanged.
            _lastTickKey = -1;
            SetVerticesDirty();
        }

        public void SetMaxHp(float maxHp)
        {
            var hp = Mathf.Max(100f, maxHp);
            // Halving and rounding ignores changes of under about 2 HP. For example, 580 and 580.8
            // both give the key 290.
            var key = Mathf.RoundToInt(hp * 0.5f);
            if (key == _lastTickKey)
                return;
            _lastTickKey = key;
            _maxHp = hp;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            var r = GetPixelAdjustedRect();
            if (r.width <= 4f || r.height <= 2f || _maxHp <= _hpPerMinorTick)
                return;

            var minorStep = _hpPerMinorTick;
            // Keep mesh size sane at very high max HP
            while (_maxHp / minorStep > 24f)
                minorStep *= 2f;

            // Subtracting 0.5 leaves out a tick that lands exactly on max. For example, 580 HP at
            // 100 per tick gives 5 marks, at 100 to 500.
            var marks = Mathf.FloorToInt((_maxHp - 0.5f) / minorStep);
            if (marks <= 0)
                return;

            for (var i = 1; i <= marks; i++)
            {
                var norm = (i * minorStep) / _maxHp;
                // Ticks within 1.5% of either end are skipped so they do not crowd the bar's
                // edges.
                if (norm <= 0.015f || norm >= 0.985f)
                    continue;

                var major = i % _minorPerMajor == 0;
                var halfW = (major ? _majorWidthPx : _minorWidthPx) * 0.5f;
                var cx = r.xMin + r.width * norm;
                // Major ticks span the full height. Minor ticks run only from 34% up to the top.
                var stubTop = major ? r.yMin : r.yMin + r.height * 0.34f;
                var y0 = stubTop;
                var y1 = r.yMax;
                Color32 col = major ? _majorColor : _minorColor;
                AddQuad(vh, cx - halfW, y0, cx + halfW, y1, col);
            }
        }

        private static void AddQuad(VertexHelper vh, float x0, float y0, float x1, float y1, Color32 col)
        {
            // The four corners go bottom-left, top-left, top-right, bottom-right from this base
            // index, and two triangles fill the quad.
            var start = vh.currentVertCount;
            var v = UIVertex.simpleVert;
            v.color = col;
            v.position = new Vector3(x0, y0);
            vh.AddVert(v);
            v.position = new Vector3(x0, y1);
            vh.AddVert(v);
            v.position = new Vector3(x1, y1);
            vh.AddVert(v);
            v.position = new Vector3(x1, y0);
            vh.AddVert(v);
            vh.AddTriangle(start, start + 1, start + 2);
            vh.AddTriangle(start + 2, start + 3, start);
        }
    }
}
