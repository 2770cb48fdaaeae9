// Stand-in for Unity's Camera: settings kept as values; view/projection matrices and world/screen/viewport conversions are real math (Unity conventions).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A camera. Nothing is rendered. Conventions as in Unity: the camera looks down +z of its transform,
    /// camera space is right-handed (looks down -z), screen pixels start bottom-left, viewport is 0..1 and a
    /// point's z in screen/viewport space is its distance in front of the camera in world units.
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
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowDynamicResolution { get; set; }

        /// <summary>Normalized viewport rectangle on the target.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        private float TargetWidth => targetTexture != null ? targetTexture.width : Screen.width;
        private float TargetHeight => targetTexture != null ? targetTexture.height : Screen.height;

        private Rect PixelRect => new Rect(rect.x * TargetWidth, rect.y * TargetHeight, rect.width * TargetWidth, rect.height * TargetHeight);

        public int pixelWidth => (int)System.Math.Round(PixelRect.width);
        public int pixelHeight => (int)System.Math.Round(PixelRect.height);

        /// <summary>Width/height of the pixel rect unless set explicitly.</summary>
        public float aspect
        {
            get
            {
                if (_aspect > 0f) return _aspect;
                Rect r = PixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set => _aspect = value;
        }

        /// <summary>World to camera space (right-handed: the camera looks down -z). Scale of the transform is ignored.</summary>
        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;

        /// <summary>OpenGL-style projection from the perspective or orthographic settings.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float a = aspect;
                if (orthographic)
                {
                    float h = orthographicSize, w = h * a;
                    return Matrix4x4.Ortho(-w, w, -h, h, nearClipPlane, farClipPlane);
                }
                return Matrix4x4.Perspective(fieldOfView, a, nearClipPlane, farClipPlane);
            }
        }

        /// <summary>x,y in 0..1 across the camera's rect; z = distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(v.x, v.y, v.z, 1f);
            float w = clip.w != 0f ? clip.w : 1e-20f;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -v.z);
        }

        /// <summary>Pixels from the bottom-left of the target; z = distance in front of the camera.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 vp = WorldToViewportPoint(position);
            Rect r = PixelRect;
            return new Vector3(r.x + vp.x * r.width, r.y + vp.y * r.height, vp.z);
        }

        /// <summary>The world point at viewport (x, y) and distance z in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            return cameraToWorldMatrix.MultiplyPoint3x4(ViewportToCameraPoint(position.x, position.y, position.z));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 vp = ScreenToViewport(position);
            return ViewportToWorldPoint(new Vector3(vp.x, vp.y, position.z));
        }

        /// <summary>Ray from the near plane through the viewport point (parallel to forward when orthographic).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 dir = orthographic ? transform.rotation * Vector3.forward : origin - transform.position;
            return new Ray(origin, dir);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewport(position));

        private Vector3 ScreenToViewport(Vector3 p)
        {
            Rect r = PixelRect;
            return new Vector3(r.width != 0f ? (p.x - r.x) / r.width : 0f, r.height != 0f ? (p.y - r.y) / r.height : 0f, p.z);
        }

        /// <summary>Camera-space point (z negative in front) for a viewport point at a distance, by inverting the projection.</summary>
        private Vector3 ViewportToCameraPoint(float vx, float vy, float distance)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            Vector4 n = inv * new Vector4(vx * 2f - 1f, vy * 2f - 1f, -1f, 1f);
            Vector3 onNear = new Vector3(n.x / n.w, n.y / n.w, n.z / n.w);
            if (orthographic) return new Vector3(onNear.x, onNear.y, -distance);
            float s = onNear.z != 0f ? distance / -onNear.z : 0f;
            return onNear * s;
        }
    }
}
