// Stand-in for Unity's uGUI Graphic, MaskableGraphic, Image and RawImage: colour, raycast target, material, and meshes rebuilt through OnPopulateMesh when dirty.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// A drawable UI element. SetVerticesDirty / SetAllDirty (also done on enable) queue it; once a
    /// frame (UiFrameUpdate.Run) every queued Graphic that is still active gets OnPopulateMesh with a
    /// cleared VertexHelper, and the result's size is kept on its CanvasRenderer.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [RequireComponent(typeof(CanvasRenderer))]
    [DisallowMultipleComponent]
    public abstract class Graphic : UIBehaviour
    {
        private static Material s_DefaultMaterial;
        private static Texture2D s_WhiteTexture;

        private Color _color = Color.white;
        private Material _material;
        private bool _vertsDirty;
        private bool _materialDirty;

        private static Material defaultGraphicMaterial
        {
            get
            {
                if (s_DefaultMaterial == null)
                {
                    s_DefaultMaterial = new Material(Shader.Find("UI/Default"));
                }

                return s_DefaultMaterial;
            }
        }

        /// <summary>Unity's 4x4 white texture, used when a graphic has no texture of its own.</summary>
        internal static Texture2D whiteTexture
        {
            get
            {
                if (s_WhiteTexture == null)
                {
                    s_WhiteTexture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    var pixels = new Color[16];
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        pixels[i] = Color.white;
                    }

                    s_WhiteTexture.SetPixels(pixels);
                    s_WhiteTexture.Apply();
                }

                return s_WhiteTexture;
            }
        }

        /// <summary>The texture drawn: the white texture for a plain Graphic.</summary>
        public virtual Texture mainTexture => whiteTexture;

        public virtual Color color
        {
            get => _color;
            set
            {
                if (_color == value)
                {
                    return;
                }

                _color = value;
                SetVerticesDirty();
            }
        }

        /// <summary>
        /// This is a plain flag in this stub. Unity's setter also registers or unregisters the
        /// graphic for raycasts with the GraphicRegistry.
        /// </summary>
        public bool raycastTarget { get; set; } = true;

        /// <summary>The assigned material, or the shared default UI material when none is assigned.</summary>
        public virtual Material material
        {
            get => _material != null ? _material : defaultGraphicMaterial;
            set
            {
                if (_material == value)
                {
                    return;
                }

                _material = value;
                SetMaterialDirty();
            }
        }

        public CanvasRenderer canvasRenderer
        {
            get
            {
                CanvasRenderer cr = GetComponent<CanvasRenderer>();
                if (cr == null)
                {
                    cr = gameObject.AddComponent<CanvasRenderer>();
                }

                return cr;
            }
        }

        public RectTransform rectTransform => transform as RectTransform;

        internal bool isDirty => _vertsDirty || _materialDirty;

        protected override void OnEnable()
        {
            base.OnEnable();
            SetAllDirty();
        }

        public virtual void SetAllDirty()
        {
            SetVerticesDirty();
            SetMaterialDirty();
        }

        public virtual void SetVerticesDirty()
        {
            if (!IsActive())
            {
                return;
            }

            _vertsDirty = true;
            UiFrameUpdate.QueueRebuild(this);
        }

        public virtual void SetMaterialDirty()
        {
            if (!IsActive())
            {
                return;
            }

            _materialDirty = true;
            UiFrameUpdate.QueueRebuild(this);
        }

        /// <summary>The rect in local space (pixel snapping is not modelled).</summary>
        public Rect GetPixelAdjustedRect()
        {
            RectTransform rt = rectTransform;
            return rt != null ? rt.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            AddQuad(vh, r.xMin, r.yMin, r.xMax, r.yMax, color);
        }

        internal static void AddQuad(VertexHelper vh, float x0, float y0, float x1, float y1, Color32 c)
        {
            vh.Clear();
            vh.AddVert(new Vector3(x0, y0, 0f), c, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(x0, y1, 0f), c, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(x1, y1, 0f), c, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(x1, y0, 0f), c, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        /// <summary>Runs the queued rebuild: a fresh VertexHelper through OnPopulateMesh.</summary>
        internal void Rebuild(VertexHelper vh)
        {
            // Here a rebuild only stores the vertex and index counts on the CanvasRenderer, and a
            // material change just clears its flag. Unity's Graphic rebuild hands the mesh,
            // material and texture to the CanvasRenderer.
            if (_vertsDirty)
            {
                vh.Clear();
                OnPopulateMesh(vh);
                CanvasRenderer cr = canvasRenderer;
                cr.vertexCount = vh.currentVertCount;
                cr.indexCount = vh.currentIndexCount;
            }

            _vertsDirty = false;
            _materialDirty = false;
        }
    }

    /// <summary>A Graphic that a Mask or RectMask2D can clip.</summary>
    public abstract class MaskableGraphic : Graphic
    {
        /// <summary>
        /// This is a plain flag here. In Unity, changing it also recalculates clipping and the
        /// stencil and marks the material dirty.
        /// </summary>
        public bool maskable { get; set; } = true;
    }

    /// <summary>A sprite image; the fill and slicing settings are kept and a horizontal/vertical fill shortens the quad.</summary>
    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Sliced,
            Tiled,
            Filled,
        }

        public enum FillMethod
        {
            Horizontal,
            Vertical,
            Radial90,
            Radial180,
            Radial360,
        }

        public enum OriginHorizontal
        {
            Left,
            Right,
        }

        public enum Origin360
        {
            Bottom,
            Right,
            Top,
            Left,
        }

        private Sprite _sprite;
        private Type _type = Type.Simple;
        private FillMethod _fillMethod = FillMethod.Radial360;
        private float _fillAmount = 1f;
        private int _fillOrigin;
        private bool _fillClockwise = true;
        private bool _preserveAspect;
        private float _pixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => _sprite;
            set
            {
                if (_sprite == value)
                {
                    return;
                }

                _sprite = value;
                SetAllDirty();
            }
        }

        public Type type
        {
            get => _type;
            set
            {
                if (_type == value)
                {
                    return;
                }

                _type = value;
                SetVerticesDirty();
            }
        }

        public FillMethod fillMethod
        {
            get => _fillMethod;
            set
            {
                if (_fillMethod == value)
                {
                    return;
                }

                _fillMethod = value;
                SetVerticesDirty();
                _fillOrigin = 0;
            }
        }

        /// <summary>0..1 (clamped).</summary>
        public float fillAmount
        {
            get => _fillAmount;
            set
            {
                float v = Mathf.Clamp01(value);
                if (_fillAmount == v)
                {
                    return;
                }

                _fillAmount = v;
                SetVerticesDirty();
            }
        }

        public int fillOrigin
        {
            get => _fillOrigin;
            set
            {
                if (_fillOrigin == value)
                {
                    return;
                }

                _fillOrigin = value;
                SetVerticesDirty();
            }
        }

        public bool fillClockwise
        {
            get => _fillClockwise;
            set
            {
                if (_fillClockwise == value)
                {
                    return;
                }

                _fillClockwise = value;
                SetVerticesDirty();
            }
        }

        public bool preserveAspect
        {
            get => _preserveAspect;
            set
            {
                if (_preserveAspect == value)
                {
                    return;
                }

                _preserveAspect = value;
                SetVerticesDirty();
            }
        }

        public float pixelsPerUnitMultiplier
        {
            get => _pixelsPerUnitMultiplier;
            set => _pixelsPerUnitMultiplier = Mathf.Max(0.01f, value);
        }

        /// <summary>The sprite's texture, else the white texture.</summary>
        public override Texture mainTexture => _sprite != null && _sprite.texture != null ? _sprite.texture : whiteTexture;

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            float x0 = r.xMin;
            float y0 = r.yMin;
            float x1 = r.xMax;
            float y1 = r.yMax;
            // Only horizontal and vertical fills change the shape here: they move one edge and
            // leave the UVs at 0..1. Sliced, Tiled, radial fills and preserveAspect all fall
            // through to one full quad, while Unity's Image builds its own mesh for each and uses
            // the sprite's UVs. Example: width 200, fillAmount 0.25 and fillOrigin 1 give x0 = x1
            // - 50.
            if (_type == Type.Filled && _fillMethod == FillMethod.Horizontal)
            {
                if (_fillOrigin == 1)
                {
                    x0 = x1 - r.width * _fillAmount;
                }
                else
                {
                    x1 = x0 + r.width * _fillAmount;
                }
            }
            else if (_type == Type.Filled && _fillMethod == FillMethod.Vertical)
            {
                if (_fillOrigin == 1)
                {
                    y0 = y1 - r.height * _fillAmount;
                }
                else
                {
                    y1 = y0 + r.height * _fillAmount;
                }
            }

            if (_type == Type.Filled && _fillAmount <= 0f)
            {
                vh.Clear();
                return;
            }

            AddQuad(vh, x0, y0, x1, y1, color);
        }
    }

    /// <summary>A texture drawn over the rect (the skins preview); texture and UV rect kept.</summary>
    public class RawImage : MaskableGraphic
    {
        /// <summary>
        /// No UV rect is applied: the mesh is the base Graphic's quad with UVs 0..1, while Unity's
        /// RawImage maps its uvRect onto the quad.
        /// </summary>
        private Texture _texture;

        public Texture texture
        {
            get => _texture;
            set
            {
                if (_texture == value)
                {
                    return;
                }

                _texture = value;
                SetMaterialDirty();
            }
        }

        /// <summary>The texture, else the white texture.</summary>
        public override Texture mainTexture => _texture != null ? _texture : whiteTexture;
    }
}
