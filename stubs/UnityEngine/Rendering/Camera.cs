// Stand-in for Unity's Camera: settings kept as values; world/screen/viewport conversions are real perspective math (Unity conventions).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A camera. Nothing is rendered. Conventions as in Unity: the camera looks down +z of its transform,
    /// camera space is right-handed (looks down -z), screen pixels start bottom-left, viewport is 0..1 and a
    /// point's z in screen space is its distance in front of the camera in world units. The view covers the
    /// whole target (targetTexture, else the screen).
    /// </summary>
    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();
        private float _aspect = -1f;

        public Camera()
        {
            s_cameras.Add(this);
        }

        /// <summary>The first enabled camera (in creation order) on an active GameObject tagged MainCamera; null if none.</summary>
        public static Camera main
        {
            get
            {
                s_cameras.RemoveAll(c => c == null);
                foreach (var c in s_cameras)
                    if (c.isActiveAndEnabled && c.gameObject.activeInHierarchy && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }

        private float PixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float PixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        /// <summary>Width/height of the target unless set explicitly.</summary>
        public float aspect
        {
            get
            {
                if (_aspect > 0f) return _aspect;
                return PixelHeight > 0f ? PixelWidth / PixelHeight : 1f;
            }
            set => _aspect = value;
        }

        /// <summary>World to camera space (right-handed: the camera looks down -z). The transform's scale is ignored, as in Unity.</summary>
        private Matrix4x4 WorldToCamera =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        private Matrix4x4 Projection => Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        /// <summary>Pixels from the bottom-left of the target; z = distance in front of the camera (negative behind it).</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToCamera.MultiplyPoint3x4(position);
            Vector4 clip = Projection * new Vector4(v.x, v.y, v.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-20f;
            return new Vector3((clip.x / w + 1f) * 0.5f * PixelWidth, (clip.y / w + 1f) * 0.5f * PixelHeight, -v.z);
        }

        /// <summary>Ray from the camera's near plane through the viewport point (x, y in 0..1).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            // Invert the projection for the point on the near plane, then go back to world space.
            Vector4 n = Projection.inverse * new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, -1f, 1f);
            Vector3 onNear = new Vector3(n.x / n.w, n.y / n.w, n.z / n.w);
            Vector3 origin = WorldToCamera.inverse.MultiplyPoint3x4(onNear);
            return new Ray(origin, origin - transform.position);
        }

        /// <summary>Ray from the near plane through the screen pixel (z ignored).</summary>
        public Ray ScreenPointToRay(Vector3 position)
        {
            float w = PixelWidth, h = PixelHeight;
            return ViewportPointToRay(new Vector3(w != 0f ? position.x / w : 0f, h != 0f ? position.y / h : 0f, 0f));
        }
    }
}
