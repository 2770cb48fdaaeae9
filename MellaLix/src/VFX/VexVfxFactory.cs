using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace MellaLix.VFX
{
    /// <summary>
    /// Procedural VFX toolkit shared by the combat, recall, enemy and pool code. Authored assets
    /// are loaded from Resources when present; textures, meshes and materials are generated when
    /// they are not. Everything returned here is a new object owned by the caller, except a
    /// texture that LoadTextureOrFallback reports as not owned.
    /// </summary>
    public static class VexVfxFactory
    {
        private const string ShaderParticlesUnlit = "Universal Render Pipeline/Particles/Unlit";
        private const string ShaderUnlit = "Universal Render Pipeline/Unlit";
        /// <summary>
        /// Always present in a Unity player, so a material can be built even when every named
        /// shader was stripped.
        /// </summary>
        private const string ShaderLastResort = "Hidden/InternalErrorShader";

        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");

        // ---------- Materials ----------

        /// <summary>
        /// A copy of the authored material at <paramref name="resourcesPath"/>, else a material on
        /// <paramref name="shaderName"/>, else one on <paramref name="fallbackShader"/>. The result is
        /// always a new instance, so callers may edit it and destroy it with SafeDestroy. Use
        /// IsVexShader to learn which shader was resolved.
        /// </summary>
        public static Material CreateMaterial(string resourcesPath, string shaderName, string fallbackShader)
        {
            Material src = string.IsNullOrEmpty(resourcesPath) ? null : Resources.Load<Material>(resourcesPath);
            if (src != null)
            {
                return new Material(src) { name = src.name + "_Runtime" };
            }

            Shader shader = FindShader(shaderName);
            if (shader == null) shader = FindShader(fallbackShader);
            if (shader == null) shader = FindShader(ShaderUnlit);
            if (shader == null) shader = FindShader(ShaderLastResort);
            return new Material(shader) { name = "Runtime_" + (shader != null ? shader.name : "Missing") };
        }

        /// <summary>True when the material exists and runs exactly the named shader.</summary>
        public static bool IsVexShader(Material material, string shaderName)
        {
            if (material == null || string.IsNullOrEmpty(shaderName)) return false;
            Shader shader = material.shader;
            return shader != null && string.Equals(shader.name, shaderName, StringComparison.Ordinal);
        }

        /// <summary>
        /// A URP particle material on <paramref name="texture"/>. Additive materials blend
        /// SrcAlpha/One so overlapping sparks brighten; the others blend SrcAlpha/OneMinusSrcAlpha
        /// so dark ink can cover what is behind it. Tint channels above 1 give HDR brightness.
        /// </summary>
        public static Material CreateParticleMaterial(Texture2D texture, bool additive, Color tint, int renderQueue)
        {
            Shader shader = FindShader(ShaderParticlesUnlit);
            if (shader == null) shader = FindShader(ShaderUnlit);
            if (shader == null) shader = FindShader(ShaderLastResort);

            var m = new Material(shader) { name = additive ? "Runtime_VexParticleAdditive" : "Runtime_VexParticleAlpha" };
            if (texture != null) m.SetTexture(PropBaseMap, texture);
            m.SetColor(PropBaseColor, tint);

            // Surface and blend floats only drive the inspector. A material built in code also needs
            // the blend factors, render type tag and keywords set directly, as URP's own GUI does.
            // URP blend modes are Alpha 0, Premultiply 1, Additive 2 and Multiply 3.
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", additive ? 2f : 0f);
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_SrcBlendAlpha", (float)BlendMode.One);
            m.SetFloat("_DstBlendAlpha", additive ? (float)BlendMode.One : (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            m.SetFloat("_Cull", (float)CullMode.Off);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.DisableKeyword("_ALPHAMODULATE_ON");
            m.renderQueue = renderQueue;
            return m;
        }

        // ---------- Textures ----------

        /// <summary>
        /// The texture at <paramref name="resourcesPath"/>, shared and not owned, else the result
        /// of <paramref name="fallback"/>, which the caller owns and must destroy.
        /// </summary>
        public static Texture2D LoadTextureOrFallback(string resourcesPath, Func<Texture2D> fallback, out bool ownsTexture)
        {
            Texture2D tex = string.IsNullOrEmpty(resourcesPath) ? null : Resources.Load<Texture2D>(resourcesPath);
            if (tex != null)
            {
                ownsTexture = false;
                return tex;
            }

            tex = fallback != null ? fallback() : null;
            ownsTexture = tex != null;
            return tex;
        }

        /// <summary>
        /// White soft glow: a tight core plus a faint wide halo, transparent at the edge circle
        /// and in the corners. Coordinates are normalised so the centre is 0 and the edge
        /// midpoints are ±1.
        /// </summary>
        public static Texture2D BuildGlowTexture(int size)
        {
            size = Mathf.Max(2, size);
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "VexGlowTex" };
            tex.wrapMode = TextureWrapMode.Clamp;
            float c = (size - 1) * 0.5f;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Tight soft-core + faint outer glow (no flat white disc). At r 0 it clamps to
                    // 1, and at r 0.5 it is about 0.095 + 0.10 ≈ 0.20.
                    float core = Mathf.Pow(Mathf.Clamp01(1f - r), 3.4f);
                    float halo = Mathf.Pow(Mathf.Clamp01(1f - r), 1.45f) * 0.28f;
                    float a = Mathf.Clamp01(core + halo);
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Ragged ink splat: a noise-warped blob with a few satellite droplets. The colour is
        /// near white with a slight mottle, so the particle colour sets the ink hue and the alpha
        /// carries the shape.
        /// </summary>
        public static Texture2D BuildInkBlotTexture(int size)
        {
            size = Mathf.Max(2, size);
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "VexInkBlotTex" };
            tex.wrapMode = TextureWrapMode.Clamp;
            float c = (size - 1) * 0.5f;
            var px = new Color[size * size];

            // Fixed droplet layout (angle in radians, distance from centre, radius), so every build
            // gives the same texture.
            Vector3[] drops =
            {
                new Vector3(0.6f, 0.78f, 0.085f),
                new Vector3(2.3f, 0.72f, 0.065f),
                new Vector3(3.9f, 0.80f, 0.055f),
                new Vector3(5.2f, 0.70f, 0.075f),
            };

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float ang = Mathf.Atan2(dy, dx);
                    float ax = Mathf.Cos(ang);
                    float ay = Mathf.Sin(ang);

                    // The edge radius wanders around 0.56 with two bands of noise sampled on the
                    // unit circle, so the outline closes without a seam.
                    float low = Mathf.PerlinNoise(ax * 1.3f + 3.1f, ay * 1.3f + 7.7f);
                    float high = Mathf.PerlinNoise(ax * 3.7f + 11.2f, ay * 3.7f + 1.9f);
                    float edge = 0.56f + (low - 0.5f) * 0.30f + (high - 0.5f) * 0.12f;
                    float blob = Mathf.Clamp01((edge - r) * 9f);

                    float drop = 0f;
                    for (int i = 0; i < drops.Length; i++)
                    {
                        float ddx = dx - Mathf.Cos(drops[i].x) * drops[i].y;
                        float ddy = dy - Mathf.Sin(drops[i].x) * drops[i].y;
                        float dr = Mathf.Sqrt(ddx * ddx + ddy * ddy);
                        drop = Mathf.Max(drop, Mathf.Clamp01((drops[i].z - dr) * 28f));
                    }

                    float a = Mathf.Clamp01(Mathf.Max(blob, drop));
                    // Interior mottle keeps the blot from reading as a flat disc.
                    float mottle = Mathf.PerlinNoise(dx * 4.2f + 5.3f, dy * 4.2f + 9.6f);
                    a *= Mathf.Lerp(0.78f, 1f, mottle);
                    // Outside the unit circle nothing is drawn, so corners stay clear.
                    if (r >= 1f) a = 0f;
                    float v = Mathf.Lerp(0.82f, 1f, mottle);
                    px[y * size + x] = new Color(v, v, v, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Horizontal beam strip, 128 × 32: u runs along the beam and v across it. Alpha peaks on
        /// the centre row with a hot core and a soft halo, and tapers over the first and last 8%
        /// of the length.
        /// </summary>
        public static Texture2D BuildBeamTexture()
        {
            const int width = 128;
            const int height = 32;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false) { name = "VexBeamTex" };
            tex.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[width * height];
            float cy = (height - 1) * 0.5f;
            for (int y = 0; y < height; y++)
            {
                // 0 on the centre row, 1 on the top and bottom rows.
                float across = Mathf.Abs(y - cy) / cy;
                float core = Mathf.Pow(Mathf.Clamp01(1f - across / 0.35f), 2f);
                float halo = Mathf.Pow(Mathf.Clamp01(1f - across), 2.2f) * 0.55f;
                float profile = Mathf.Clamp01(core + halo);
                for (int x = 0; x < width; x++)
                {
                    float u = x / (float)(width - 1);
                    float taper = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(Mathf.Min(u, 1f - u) / 0.08f));
                    float a = profile * taper;
                    // The core is white and the halo keeps a little less green, so tinted beams
                    // stay saturated at the edges.
                    float g = Mathf.Lerp(0.85f, 1f, core);
                    px[y * width + x] = new Color(1f, g, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        // ---------- Particle emitters ----------

        /// <summary>
        /// A child particle system under <paramref name="parent"/>, stopped and not playing on
        /// awake. It simulates in world space with emission rate 0, so particles come from Emit
        /// calls or from rates the caller sets. Start values are defaults for plain Emit(count);
        /// EmitParams override them per particle. Stretched emitters render as stretched
        /// billboards scaled by velocity.
        /// </summary>
        public static ParticleSystem CreateEmitter(Transform parent, string name, Material material,
            bool stretched, int maxParticles, float startSize, float startLifetime, float gravity, float speed)
        {
            var go = new GameObject(string.IsNullOrEmpty(name) ? "VexEmitter" : name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;

            var ps = go.AddComponent<ParticleSystem>();
            // A new system may already be playing; main module edits such as duration need it
            // stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.maxParticles = Mathf.Max(1, maxParticles);
            main.startSize = Mathf.Max(0f, startSize);
            // A zero lifetime would kill plain Emit(count) particles at once, so it is floored.
            main.startLifetime = Mathf.Max(0.05f, startLifetime);
            main.startSpeed = speed;
            main.gravityModifier = gravity;
            main.startColor = Color.white;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 0f;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.1f;

            // Every particle fades out over the last 40% of its life instead of popping.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var fade = new Gradient();
            fade.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(fade);

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) renderer = go.AddComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            if (stretched)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;
                renderer.velocityScale = 0.02f;
                renderer.lengthScale = 1.2f;
            }
            else
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
                renderer.velocityScale = 0f;
                renderer.lengthScale = 1f;
            }
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return ps;
        }

        // ---------- Meshes ----------

        /// <summary>
        /// Icosahedron subdivided <paramref name="subdivisions"/> times (clamped to 0–6 so indices
        /// fit 16 bits) with every vertex pushed out to <paramref name="radius"/>. UVs are a
        /// spherical projection.
        /// </summary>
        public static Mesh BuildIcosphere(int subdivisions, float radius, string name)
        {
            subdivisions = Mathf.Clamp(subdivisions, 0, 6);
            float t = (1f + Mathf.Sqrt(5f)) * 0.5f;
            var verts = new List<Vector3>
            {
                new Vector3(-1f, t, 0f), new Vector3(1f, t, 0f), new Vector3(-1f, -t, 0f), new Vector3(1f, -t, 0f),
                new Vector3(0f, -1f, t), new Vector3(0f, 1f, t), new Vector3(0f, -1f, -t), new Vector3(0f, 1f, -t),
                new Vector3(t, 0f, -1f), new Vector3(t, 0f, 1f), new Vector3(-t, 0f, -1f), new Vector3(-t, 0f, 1f),
            };
            for (int i = 0; i < verts.Count; i++) verts[i] = verts[i].normalized;

            var faces = new List<int>
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };

            var midCache = new Dictionary<long, int>();
            for (int s = 0; s < subdivisions; s++)
            {
                var next = new List<int>(faces.Count * 4);
                midCache.Clear();
                for (int f = 0; f < faces.Count; f += 3)
                {
                    int a = faces[f];
                    int b = faces[f + 1];
                    int c = faces[f + 2];
                    int ab = Midpoint(verts, midCache, a, b);
                    int bc = Midpoint(verts, midCache, b, c);
                    int ca = Midpoint(verts, midCache, c, a);
                    next.Add(a); next.Add(ab); next.Add(ca);
                    next.Add(b); next.Add(bc); next.Add(ab);
                    next.Add(c); next.Add(ca); next.Add(bc);
                    next.Add(ab); next.Add(bc); next.Add(ca);
                }
                faces = next;
            }

            var v = new Vector3[verts.Count];
            var uv = new Vector2[verts.Count];
            for (int i = 0; i < verts.Count; i++)
            {
                Vector3 n = verts[i];
                v[i] = n * radius;
                uv[i] = new Vector2(
                    0.5f + Mathf.Atan2(n.z, n.x) / (2f * Mathf.PI),
                    0.5f + Mathf.Asin(Mathf.Clamp(n.y, -1f, 1f)) / Mathf.PI);
            }

            // The sphere is centred on the origin, so each face should point away from it.
            var tris = new List<int>(faces.Count);
            for (int f = 0; f < faces.Count; f += 3)
            {
                int a = faces[f];
                int b = faces[f + 1];
                int c = faces[f + 2];
                AddTriangle(tris, v, a, b, c, (v[a] + v[b] + v[c]) / 3f);
            }

            return FinishMesh(name, v, uv, tris);
        }

        /// <summary>
        /// Teardrop body of revolution along Z with its widest ring of <paramref name="radius"/> at
        /// the origin. The rounded head reaches <paramref name="headLength"/> forward along +Z, so
        /// the head leads; the tail tapers over <paramref name="tailLength"/> back along -Z to a
        /// flat cap of <paramref name="tailRadius"/>.
        /// </summary>
        public static Mesh BuildTeardrop(float headLength, float tailLength, float radius, float tailRadius, string name)
        {
            const int segments = 18;
            const int headRings = 8;
            const int tailRings = 10;
            headLength = Mathf.Max(0.001f, headLength);
            tailLength = Mathf.Max(0.001f, tailLength);
            radius = Mathf.Max(0.001f, radius);
            tailRadius = Mathf.Clamp(tailRadius, 0f, radius);
            float total = headLength + tailLength;

            // Profile rings from the nose back to the tail: z and radius. The nose itself is a
            // single tip vertex; the head follows an ellipse and the tail a cosine shoulder.
            var ringZ = new List<float>();
            var ringR = new List<float>();
            for (int i = 1; i <= headRings; i++)
            {
                float s = 1f - i / (float)headRings; // 1 near the nose → 0 at the widest ring
                ringZ.Add(headLength * s);
                ringR.Add(radius * Mathf.Sqrt(Mathf.Max(0f, 1f - s * s)));
            }
            for (int i = 1; i <= tailRings; i++)
            {
                float s = i / (float)tailRings; // 0 at the widest ring → 1 at the tail cap
                ringZ.Add(-tailLength * s);
                ringR.Add(Mathf.Lerp(tailRadius, radius, Mathf.Cos(s * Mathf.PI * 0.5f)));
            }

            int ringCount = ringZ.Count;
            int cols = segments + 1;
            var v = new Vector3[2 + ringCount * cols + cols];
            var uv = new Vector2[v.Length];
            int nose = 0;
            v[nose] = new Vector3(0f, 0f, headLength);
            uv[nose] = new Vector2(0.5f, 1f);
            for (int r = 0; r < ringCount; r++)
            {
                float vCoord = (ringZ[r] + tailLength) / total;
                for (int j = 0; j < cols; j++)
                {
                    float a = j / (float)segments * Mathf.PI * 2f;
                    v[1 + r * cols + j] = new Vector3(Mathf.Cos(a) * ringR[r], Mathf.Sin(a) * ringR[r], ringZ[r]);
                    uv[1 + r * cols + j] = new Vector2(j / (float)segments, vCoord);
                }
            }
            // The flat tail cap gets its own ring so its normals face straight back.
            int capRing = 1 + ringCount * cols;
            int capCentre = capRing + cols;
            for (int j = 0; j < cols; j++)
            {
                v[capRing + j] = v[1 + (ringCount - 1) * cols + j];
                float a = j / (float)segments * Mathf.PI * 2f;
                uv[capRing + j] = new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f);
            }
            v[capCentre] = new Vector3(0f, 0f, -tailLength);
            uv[capCentre] = new Vector2(0.5f, 0.5f);

            // The body is convex, so every face points away from the centre of the widest ring.
            Vector3 inside = Vector3.zero;
            var tris = new List<int>();
            for (int j = 0; j < segments; j++)
            {
                int a = 1 + j;
                int b = 1 + j + 1;
                AddTriangle(tris, v, nose, a, b, (v[nose] + v[a] + v[b]) / 3f - inside);
            }
            for (int r = 0; r < ringCount - 1; r++)
            {
                for (int j = 0; j < segments; j++)
                {
                    int a = 1 + r * cols + j;
                    int b = a + 1;
                    int c = a + cols;
                    int d = c + 1;
                    Vector3 centre = (v[a] + v[b] + v[c] + v[d]) * 0.25f - inside;
                    AddTriangle(tris, v, a, c, b, centre);
                    AddTriangle(tris, v, b, c, d, centre);
                }
            }
            if (tailRadius > 0f)
            {
                for (int j = 0; j < segments; j++)
                {
                    AddTriangle(tris, v, capCentre, capRing + j, capRing + j + 1, Vector3.back);
                }
            }

            return FinishMesh(name, v, uv, tris);
        }

        /// <summary>
        /// Crescent blade over <paramref name="sweepDeg"/> centred on +Z, with its arc centre at the
        /// origin and its outer edge at <paramref name="radius"/>. The width follows a lens
        /// envelope, nearly a point at the tips and <paramref name="width"/> at the crest, and the
        /// cross-section is a blade: sharp outer and inner edges with a spine raised and lowered by
        /// half of <paramref name="thickness"/>. Top and bottom faces make it visible from both
        /// sides with real normals. UV u runs along the sweep, v from the inner (0) to the outer
        /// (1) edge.
        /// </summary>
        public static Mesh BuildCrescentBlade(float sweepDeg, float radius, float width, float thickness, string name)
        {
            sweepDeg = Mathf.Clamp(sweepDeg, 1f, 359f);
            radius = Mathf.Max(0.001f, radius);
            width = Mathf.Clamp(width, 0.001f, radius);
            // About 10° per segment: 14 segments for the 144° combat slash.
            int segments = Mathf.Max(6, Mathf.CeilToInt(sweepDeg / 144f * 14f - 0.001f));
            float tipWidth = Mathf.Min(0.05f, width * 0.5f);
            float halfSweep = sweepDeg * 0.5f;

            // Per segment: top outer, top spine, top inner, bottom outer, bottom spine, bottom inner.
            const int perStep = 6;
            var v = new Vector3[(segments + 1) * perStep];
            var uv = new Vector2[v.Length];
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float rad = Mathf.Lerp(-halfSweep, halfSweep, t) * Mathf.Deg2Rad;
                // Lens envelope: tips taper nearly to a point, crest is thickest.
                float lens = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)), 0.72f);
                float w = Mathf.Lerp(tipWidth, width, lens);
                float outer = radius;
                float inner = radius - w;
                float spine = inner + w * 0.5f;
                float h = thickness * 0.5f * Mathf.Lerp(0.2f, 1f, lens);
                float sin = Mathf.Sin(rad);
                float cos = Mathf.Cos(rad);
                int b = i * perStep;
                // Sin drives x and cos drives z, so the arc is centred on +Z.
                v[b] = new Vector3(sin * outer, 0f, cos * outer);
                v[b + 1] = new Vector3(sin * spine, h, cos * spine);
                v[b + 2] = new Vector3(sin * inner, 0f, cos * inner);
                v[b + 3] = v[b];
                v[b + 4] = new Vector3(sin * spine, -h, cos * spine);
                v[b + 5] = v[b + 2];
                uv[b] = new Vector2(t, 1f);
                uv[b + 1] = new Vector2(t, 0.5f);
                uv[b + 2] = new Vector2(t, 0f);
                uv[b + 3] = new Vector2(t, 1f);
                uv[b + 4] = new Vector2(t, 0.5f);
                uv[b + 5] = new Vector2(t, 0f);
            }

            var tris = new List<int>(segments * 24);
            for (int i = 0; i < segments; i++)
            {
                int b = i * perStep;
                int n = b + perStep;
                // Two strips per side: outer→spine and spine→inner.
                for (int k = 0; k < 2; k++)
                {
                    AddTriangle(tris, v, b + k, n + k, b + k + 1, Vector3.up);
                    AddTriangle(tris, v, b + k + 1, n + k, n + k + 1, Vector3.up);
                    AddTriangle(tris, v, b + 3 + k, n + 3 + k, b + 4 + k, Vector3.down);
                    AddTriangle(tris, v, b + 4 + k, n + 3 + k, n + 4 + k, Vector3.down);
                }
            }

            return FinishMesh(name, v, uv, tris);
        }

        /// <summary>
        /// Flat gloom sigil in the XZ plane facing +Y: a ring band from <paramref name="innerR"/>
        /// to <paramref name="outerR"/> whose outer edge rises into eight rune points, with a thin
        /// inner band. UV u runs around the ring, v from the inner (0) to the outer (1) edge.
        /// </summary>
        public static Mesh BuildGloomSigilMesh(float innerR, float outerR, string name)
        {
            const int segments = 64;
            const int points = 8;
            innerR = Mathf.Max(0f, innerR);
            outerR = Mathf.Max(innerR + 0.001f, outerR);
            float band = outerR - innerR;
            // Rows across the band: inner edge, inner band rim, main band start, outer edge.
            float[] rowFrac = { 0f, 0.16f, 0.26f, 1f };
            int rows = rowFrac.Length;
            int cols = segments + 1;
            var v = new Vector3[rows * cols];
            var uv = new Vector2[v.Length];
            for (int j = 0; j < cols; j++)
            {
                float u = j / (float)segments;
                float a = u * Mathf.PI * 2f;
                // Eight sharp rune points: the outer edge sits at 84% of the band between points
                // and reaches the full outer radius at each point.
                float spike = Mathf.Pow(Mathf.Abs(Mathf.Cos(a * points * 0.5f)), 6f);
                float outerEdge = innerR + band * Mathf.Lerp(0.84f, 1f, spike);
                for (int r = 0; r < rows; r++)
                {
                    float rr = r == rows - 1 ? outerEdge : innerR + band * rowFrac[r];
                    v[r * cols + j] = new Vector3(Mathf.Cos(a) * rr, 0f, Mathf.Sin(a) * rr);
                    uv[r * cols + j] = new Vector2(u, (rr - innerR) / band);
                }
            }

            var tris = new List<int>();
            for (int r = 0; r < rows - 1; r++)
            {
                // The gap between the inner band and the main band is left open, so the sigil
                // reads as two rings instead of one flat disc.
                if (r == 1) continue;
                for (int j = 0; j < segments; j++)
                {
                    int a = r * cols + j;
                    int b = a + 1;
                    int c = a + cols;
                    int d = c + 1;
                    AddTriangle(tris, v, a, c, b, Vector3.up);
                    AddTriangle(tris, v, b, c, d, Vector3.up);
                }
            }

            return FinishMesh(name, v, uv, tris);
        }

        /// <summary>
        /// Open tube for volumetric aura ribbons: <paramref name="rings"/> sides around the Y axis
        /// and <paramref name="horizontalSegments"/> bands stacked over <paramref name="height"/>,
        /// widening from <paramref name="baseRadius"/> at y 0 to <paramref name="topRadius"/> at the
        /// top. UV u runs around, v up.
        /// </summary>
        public static Mesh BuildAuraRibbonMesh(float baseRadius, float topRadius, float height, int rings, int horizontalSegments, string meshName)
        {
            int sides = Mathf.Max(3, rings);
            int bands = Mathf.Max(1, horizontalSegments);
            int cols = sides + 1;
            int rows = bands + 1;
            var v = new Vector3[rows * cols];
            var uv = new Vector2[v.Length];
            for (int r = 0; r < rows; r++)
            {
                float t = r / (float)bands;
                float rad = Mathf.Lerp(baseRadius, topRadius, t);
                float y = height * t;
                for (int j = 0; j < cols; j++)
                {
                    float u = j / (float)sides;
                    float a = u * Mathf.PI * 2f;
                    v[r * cols + j] = new Vector3(Mathf.Cos(a) * rad, y, Mathf.Sin(a) * rad);
                    uv[r * cols + j] = new Vector2(u, t);
                }
            }

            var tris = new List<int>(bands * sides * 6);
            for (int r = 0; r < bands; r++)
            {
                for (int j = 0; j < sides; j++)
                {
                    int a = r * cols + j;
                    int b = a + 1;
                    int c = a + cols;
                    int d = c + 1;
                    Vector3 centre = (v[a] + v[b] + v[c] + v[d]) * 0.25f;
                    Vector3 outward = new Vector3(centre.x, 0f, centre.z);
                    AddTriangle(tris, v, a, c, b, outward);
                    AddTriangle(tris, v, b, c, d, outward);
                }
            }

            return FinishMesh(meshName, v, uv, tris);
        }

        // ---------- Lifetime ----------

        /// <summary>
        /// Destroys a runtime object; null is ignored. Destroy is deferred and only valid in play
        /// mode, so DestroyImmediate covers edit-mode teardown.
        /// </summary>
        public static void SafeDestroy(Object obj)
        {
            if (obj == null) return;
            if (Application.isPlaying)
                Object.Destroy(obj);
            else
                Object.DestroyImmediate(obj);
        }

        // ---------- Helpers ----------

        private static Shader FindShader(string shaderName)
        {
            return string.IsNullOrEmpty(shaderName) ? null : Shader.Find(shaderName);
        }

        /// <summary>
        /// Adds a triangle wound so its face normal points along <paramref name="outward"/>. Unity
        /// treats clockwise triangles as front faces, and Cross(b - a, c - a) points to the front.
        /// </summary>
        private static void AddTriangle(List<int> tris, Vector3[] v, int a, int b, int c, Vector3 outward)
        {
            Vector3 n = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
            if (Vector3.Dot(n, outward) < 0f)
            {
                int tmp = b;
                b = c;
                c = tmp;
            }
            tris.Add(a);
            tris.Add(b);
            tris.Add(c);
        }

        private static int Midpoint(List<Vector3> verts, Dictionary<long, int> cache, int a, int b)
        {
            long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
            if (cache.TryGetValue(key, out int idx)) return idx;
            idx = verts.Count;
            verts.Add(((verts[a] + verts[b]) * 0.5f).normalized);
            cache.Add(key, idx);
            return idx;
        }

        private static Mesh FinishMesh(string name, Vector3[] verts, Vector2[] uvs, List<int> tris)
        {
            var mesh = new Mesh { name = string.IsNullOrEmpty(name) ? "ProcVexMesh" : name };
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris.ToArray();
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
