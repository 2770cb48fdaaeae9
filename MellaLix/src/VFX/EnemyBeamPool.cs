/*
 * Draws one beam per owner id as a flat ground ribbon, a two-point line, and muzzle and impact
 * orbs, with each set of objects reused through a stack of rigs. A caller keeps a beam alive by
 * calling ShowOrUpdateBeam every frame. Each call resets the rig's KeepAlive to 0.14 s. Update
 * counts KeepAlive down, fades the rig over its last 0.12 s, emits sparks at the end point, and
 * pools the rig once it reaches zero. Awake builds the materials, meshes and the spark emitter
 * once for all rigs to share, and OnDestroy destroys them. Per-rig colors go through one reused
 * MaterialPropertyBlock.
 */
using UnityEngine;
using System.Collections.Generic;
using MellaLix.Core;

namespace MellaLix.VFX
{
    public class EnemyBeamPool : MonoBehaviour
    {
        /// <summary>
        /// Live rigs keyed by the caller's owner id, so each owner has at most one beam.
        /// </summary>
        private readonly Dictionary<int, BeamRig> _active = new(8);
        private readonly Stack<BeamRig> _pool = new(8);
        /// <summary>
        /// Ids that expire during the Update loop are gathered here and removed after it, so
        /// _active is never changed while it is enumerated.
        /// </summary>
        private readonly List<int> _removeList = new(8);

        private Material _beamMat;
        private Material _orbMat;
        private Material _sparkMat;
        private Texture2D _glowTex;
        private Mesh _ribbonMesh;
        private Mesh _orbMesh;
        private ParticleSystem _sparkPs;
        private MaterialPropertyBlock _mpb;

        private static readonly int PropHeadFade = Shader.PropertyToID("_HeadFade");

        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();

            // Init materials
            _beamMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexInkTrail", "MellaLix/VexInkTrail", "Universal Render Pipeline/Unlit");
            // Queues 3012, 3014 and 3016 draw beam geometry first, then orbs, then sparks.
            _beamMat.renderQueue = 3012;

            _orbMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexShadowProj", "MellaLix/VexShadowProjectile", "Universal Render Pipeline/Unlit");
            _orbMat.renderQueue = 3014;

            _ribbonMesh = BuildForwardBeamQuad();
            _orbMesh = VexVfxFactory.BuildIcosphere(subdivisions: 2, radius: 0.5f, name: "EnemyBeamOrb");

            _glowTex = VexVfxFactory.BuildGlowTexture(48);
            _sparkMat = VexVfxFactory.CreateParticleMaterial(_glowTex, additive: true, new Color(3.2f, 3.2f, 3.2f, 1f), renderQueue: 3016);
            // One particle system serves every rig; sparks are placed by Emit calls in Update.
            _sparkPs = VexVfxFactory.CreateEmitter(transform, "EnemyBeamSparks", _sparkMat, true, 160, 1f, 0f, 0.25f, 2.5f);
            _sparkPs.Play(true);
        }

        private void OnDestroy()
        {
            VexVfxFactory.SafeDestroy(_beamMat);
            VexVfxFactory.SafeDestroy(_orbMat);
            VexVfxFactory.SafeDestroy(_sparkMat);
            VexVfxFactory.SafeDestroy(_glowTex);
            VexVfxFactory.SafeDestroy(_ribbonMesh);
            VexVfxFactory.SafeDestroy(_orbMesh);
        }

        /// <summary>
        /// Hides every live rig and returns it to the pool, and also clears sparks already in
        /// flight.
        /// </summary>
        public void ClearAll()
        {
            foreach (var kvp in _active)
            {
                ReturnRig(kvp.Value);
            }
            _active.Clear();
            _sparkPs?.Clear();
        }

        public void ShowOrUpdateBeam(int ownerId, Vector3 origin, Vector3 end, float width, EnemyVfxTheme theme)
        {
            // Only the first call for an id rents a rig; later calls update that same rig.
            if (!_active.TryGetValue(ownerId, out var rig))
            {
                rig = RentRig();
                _active[ownerId] = rig;
            }

            Vector3 delta = end - origin;
            // The length is clamped to at least 0.4, which keeps the division safe; if origin
            // equals end, delta is zero, dir becomes zero and the ribbon is still 0.4 long.
            float len = Mathf.Max(0.4f, delta.magnitude);
            Vector3 dir = delta / len;
            Vector3 horizDir = new Vector3(dir.x, 0f, dir.z);
            // A vertical or zero-length beam has no horizontal direction, and LookRotation would
            // get a zero vector, so the ribbon points along world forward instead.
            if (horizDir.sqrMagnitude < 0.0001f) horizDir = Vector3.forward;
            horizDir.Normalize();

            rig.Theme = theme;
            rig.Width = Mathf.Max(0.6f, width);
            // The next ShowOrUpdateBeam must arrive within 0.14 s. At 60 fps the first Update
            // leaves about 0.123, which is still full alpha because the fade window is 0.12.
            rig.KeepAlive = 0.14f; // Linger window to prevent flicker
            rig.EndPos = end;

            rig.Root.gameObject.SetActive(true);

            // Ground ribbon
            rig.Ribbon.position = origin;
            rig.Ribbon.rotation = Quaternion.LookRotation(horizDir, Vector3.up);
            
            // Width pulses ±12% at 32 radians per second; a rig width of 1 swings between 0.88 and
            // 1.12.
            float ribbonWidth = rig.Width * (1f + 0.12f * Mathf.Sin(Time.time * 32f));
            // The quad runs 1 unit along +Z from its pivot, so Z scale len makes it reach the end
            // distance. It always lies flat, and its length is the full 3D distance.
            rig.Ribbon.localScale = new Vector3(ribbonWidth * 1.45f, 1f, len);

            // Visual core line
            rig.CoreLine.startWidth = ribbonWidth * 0.40f;
            rig.CoreLine.endWidth = ribbonWidth * 0.30f;
            rig.CoreLine.SetPosition(0, origin);
            rig.CoreLine.SetPosition(1, end);

            // Orbs
            rig.MuzzleOrb.position = origin;
            rig.MuzzleOrb.localScale = Vector3.one * (ribbonWidth * 0.52f);

            rig.ImpactOrb.position = end;
            rig.ImpactOrb.localScale = Vector3.one * (ribbonWidth * 0.65f);

            // Full alpha here; the next Update replaces it with the value faded by KeepAlive.
            ApplyBeamColors(rig, 1f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // Scaled time with an early return at zero means beams neither fade nor expire while
            // the game is paused.
            if (dt <= 0f || _active.Count == 0) return;

            _removeList.Clear();
            foreach (var kvp in _active)
            {
                var rig = kvp.Value;
                rig.KeepAlive -= dt;

                if (rig.KeepAlive <= 0f)
                {
                    _removeList.Add(kvp.Key);
                    continue;
                }

                // Alpha scales with the time left; KeepAlive 0.06 gives 0.06 / 0.12 = 0.5.
                float alpha = Mathf.Clamp01(rig.KeepAlive / 0.12f);
                ApplyBeamColors(rig, alpha);

                // Sparks
                rig.SparkTimer -= dt;
                // A burst of three sparks every 0.035 s, but only while alpha is above 0.5, which
                // means more than 0.06 s of KeepAlive is left.
                if (rig.SparkTimer <= 0f && alpha > 0.5f && _sparkPs != null)
                {
                    rig.SparkTimer = 0.035f;
                    var palette = EnemyVfxThemePalette.Get(rig.Theme);
                    for (int i = 0; i < 3; i++)
                    {
                        Vector3 n = Random.onUnitSphere;
                        // The vertical part is remapped into 0.25 to 0.95, so every spark leaves
                        // the impact point upward.
                        n.y = Mathf.Abs(n.y) * 0.70f + 0.25f;

                        var emit = new ParticleSystem.EmitParams
                        {
                            position = rig.EndPos,
                            velocity = n.normalized * Random.Range(4.5f, 9.5f),
                            startSize = Random.Range(0.08f, 0.16f),
                            startLifetime = Random.Range(0.14f, 0.28f),
                            startColor = Color.Lerp(palette.Rim, Color.white, Random.Range(0.15f, 0.6f)),
                            applyShapeToPosition = false
                        };
                        _sparkPs.Emit(emit, 1);
                    }
                }
            }

            for (int i = 0; i < _removeList.Count; i++)
            {
                int id = _removeList[i];
                // Expired rigs are returned only after the enumeration above has finished.
                ReturnRig(_active[id]);
                _active.Remove(id);
            }
        }

        /// <summary>
        /// The shared block is cleared before each part so values set for one renderer do not carry
        /// into the next.
        /// </summary>
        private void ApplyBeamColors(BeamRig rig, float alpha)
        {
            var pal = EnemyVfxThemePalette.Get(rig.Theme);
            _mpb.Clear();

            // 1. Ribbon
            _mpb.SetColor(VexShaderProps.CoreColor, pal.Core);
            _mpb.SetColor(VexShaderProps.EdgeColor, pal.Rim);
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, 5.8f);
            _mpb.SetFloat(VexShaderProps.EdgeWidth, 0.36f);
            _mpb.SetFloat(VexShaderProps.Breakup, 0.22f);
            _mpb.SetFloat(PropHeadFade, 0.015f);
            _mpb.SetFloat(VexShaderProps.Alpha, alpha);
            rig.RibbonRend.SetPropertyBlock(_mpb);

            // 2. CoreLine
            _mpb.Clear();
            // The line core is the palette secondary with red at 90%, green at 65% and a fixed
            // alpha of 0.85.
            _mpb.SetColor(VexShaderProps.CoreColor, new Color(pal.Secondary.r * 0.9f, pal.Secondary.g * 0.65f, pal.Secondary.b * 1.0f, 0.85f));
            _mpb.SetColor(VexShaderProps.EdgeColor, Color.Lerp(pal.Secondary, Color.white, 0.45f));
            _mpb.SetFloat(VexShaderProps.EdgeIntensity, 6.4f);
            _mpb.SetFloat(VexShaderProps.EdgeWidth, 0.52f);
            _mpb.SetFloat(VexShaderProps.Breakup, 0.14f);
            _mpb.SetFloat(PropHeadFade, 0.010f);
            _mpb.SetFloat(VexShaderProps.Alpha, alpha);
            rig.CoreLine.SetPropertyBlock(_mpb);

            // 3. Orbs
            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor, pal.Core);
            _mpb.SetColor(VexShaderProps.RimColor, pal.Rim);
            _mpb.SetColor(VexShaderProps.SecondaryColor, pal.Secondary);
            _mpb.SetFloat(VexShaderProps.RimIntensity, 4.6f);
            _mpb.SetFloat(VexShaderProps.Flash, 0f);
            _mpb.SetFloat(VexShaderProps.Alpha, alpha);
            // Both orbs get identical values from the same block.
            rig.MuzzleRend.SetPropertyBlock(_mpb);
            rig.ImpactRend.SetPropertyBlock(_mpb);
        }

        private BeamRig RentRig()
        {
            // A pooled rig keeps its old fields, but ShowOrUpdateBeam overwrites each of them
            // except SparkTimer.
            if (_pool.Count > 0) return _pool.Pop();

            var rigGo = new GameObject("EnemyBeamRig");
            rigGo.transform.SetParent(transform, false);

            // Ribbon
            var ribbonGo = new GameObject("BeamRibbon");
            ribbonGo.transform.SetParent(rigGo.transform, false);
            var meshFilter = ribbonGo.AddComponent<MeshFilter>();
            meshFilter.sharedMesh = _ribbonMesh;
            var ribbonRend = ribbonGo.AddComponent<MeshRenderer>();
            ribbonRend.sharedMaterial = _beamMat;
            ribbonRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ribbonRend.receiveShadows = false;

            // Core Line
            var lineGo = new GameObject("BeamCoreLine");
            lineGo.transform.SetParent(rigGo.transform, false);
            var lr = lineGo.AddComponent<LineRenderer>();
            // The line shares the ribbon's material; the two look different only through their
            // property blocks.
            lr.sharedMaterial = _beamMat;
            // World space lets SetPosition take origin and end directly, whatever the rig's
            // transform is.
            lr.useWorldSpace = true;
            lr.positionCount = 2;
            lr.numCapVertices = 4;
            lr.textureMode = LineTextureMode.Stretch;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.startColor = Color.white;
            lr.endColor = Color.white;

            // Orbs
            var muzzle = CreateOrb("MuzzleFlare", rigGo.transform, out var muzzleRend);
            var impact = CreateOrb("ImpactFlare", rigGo.transform, out var impactRend);

            return new BeamRig
            {
                Root = rigGo.transform,
                Ribbon = ribbonGo.transform,
                RibbonRend = ribbonRend,
                CoreLine = lr,
                MuzzleOrb = muzzle,
                MuzzleRend = muzzleRend,
                ImpactOrb = impact,
                ImpactRend = impactRend
            };
        }

        private Transform CreateOrb(string name, Transform parent, out Renderer rend)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _orbMesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _orbMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            rend = r;
            return go.transform;
        }

        private void ReturnRig(BeamRig rig)
        {
            // A rig whose root object was destroyed is dropped instead of pooled.
            if (rig == null || rig.Root == null) return;
            rig.Root.gameObject.SetActive(false);
            _pool.Push(rig);
        }

        /// <summary>
        /// A class, unlike DamageNumberPool's Entry struct, so changes made through kvp.Value in
        /// Update persist without writing back.
        /// </summary>
        private class BeamRig
        {
            public Transform Root;
            public Transform Ribbon;
            public Renderer RibbonRend;
            public LineRenderer CoreLine;
            public Transform MuzzleOrb;
            public Renderer MuzzleRend;
            public Transform ImpactOrb;
            public Renderer ImpactRend;
            public EnemyVfxTheme Theme;
            public float Width;
            public float KeepAlive;
            public float SparkTimer;
            public Vector3 EndPos;
        }

        /// <summary>
        /// The pivot is at the back edge of the quad, at the beam origin. U runs along the length
        /// and V across the width. The triangles wind clockwise seen from above, so the face points
        /// up like the normals.
        /// </summary>
        private static Mesh BuildForwardBeamQuad()
        {
            var mesh = new Mesh { name = "ProcEnemyBeamQuad" };
            // Flat horizontal quad: X width, Y = 0, length along Z
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0f, 0f),
                new Vector3(0.5f, 0f, 0f),
                new Vector3(0.5f, 0f, 1f),
                new Vector3(-0.5f, 0f, 1f)
            };
            mesh.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f),
                new Vector2(1f, 0f)
            };
            mesh.colors = new[] { Color.white, Color.white, Color.white, Color.white };
            mesh.normals = new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up };
            mesh.triangles = new[] { 0, 3, 2, 0, 2, 1 };
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
