/*
 * Spawns gold coins and XP orbs as pooled, collider-free primitives and moves them by hand each
 * frame instead of through physics. SpawnDrops feeds SpawnOne, which pops or creates a view,
 * launches it upward on a random horizontal heading and appends an Orb record to _active. Update
 * then moves each record through a short gravity burst, an idle bob, and a seek toward a point 0.7
 * above the player. On pickup it invokes OnGoldCollected or OnXpCollected and pushes the view back
 * onto its pool. Initialize must run first, because Update returns at once while _player is null.
 * SetWorldContext is optional and only adds terrain height and fog-of-war checks.
 */
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;

namespace MellaLix.Progression
{
    /// <summary>
    /// Lightweight world pickups: burst of physics arcs, then seek and vacuum to Vex within ~8.5m.
    /// </summary>
    public class PickupManager : MonoBehaviour
    {
        /// <summary>
        /// Per-drop state stored by value in _active, so every change is made on a copy and written
        /// back with _active[i] = o. Pos is the simulated position, copied onto View each frame.
        /// </summary>
        private struct Orb
        {
            public Transform View;
            public Vector3 Pos;
            public Vector3 Vel;
            public bool IsGold;
            public int Value;
            public float Age;
            public bool Vacuumed;
        }

        private readonly List<Orb> _active = new List<Orb>(256);
        /// <summary>
        /// Inactive views are kept in separate pools per kind, since coins and orbs use different
        /// meshes, scales and materials.
        /// </summary>
        private readonly Stack<Transform> _goldPool = new Stack<Transform>(128);
        private readonly Stack<Transform> _xpPool = new Stack<Transform>(128);

        private Material _goldMat;
        private Material _xpMat;
        private Transform _player;
        private RunTimeController _timeController;
        private ArenaMapData _mapData;
        private RiftFogOfWar _fow;

        /// <summary>
        /// Invoked with the drop's Value on pickup, and also immediately when a drop is refused at
        /// the cap.
        /// </summary>
        public System.Action<int> OnGoldCollected;
        public System.Action<int> OnXpCollected;

        public void SetWorldContext(ArenaMapData mapData, RiftFogOfWar fow)
        {
            _mapData = mapData;
            _fow = fow;
        }

        /// <summary>
        /// Creates one instanced unlit material per kind, shared by every view of that kind;
        /// OnDestroy releases both.
        /// </summary>
        public void Initialize(Transform player, RunTimeController timeController)
        {
            _player = player;
            _timeController = timeController;
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit");
            _goldMat = new Material(unlit);
            _goldMat.SetColor("_BaseColor", ArtBible.GoldCoin);
            _goldMat.enableInstancing = true;
            _xpMat = new Material(unlit);
            _xpMat.SetColor("_BaseColor", ArtBible.XpOrb);
            _xpMat.enableInstancing = true;
        }

        private void OnDestroy()
        {
            if (_goldMat != null) Destroy(_goldMat);
            if (_xpMat != null) Destroy(_xpMat);
        }

        /// <summary>Return all live coins/orbs to their pools without paying them out.</summary>
        public void ClearAll()
        {
            for (int i = 0; i < _active.Count; i++)
                ReturnOrb(_active[i]);
            _active.Clear();
        }

        public void SpawnDrops(Vector3 worldPos, int gold, int xp)
        {
            if (gold > 0) SpawnOne(worldPos, true, gold);
            if (xp > 0) SpawnOne(worldPos, false, xp);
        }

        /// <summary>Death Bell: mark all live coins/orbs as vacuumed so they magnet to the player.</summary>
        public void VacuumAllToPlayer()
        {
            // Vacuumed drops skip the burst phase, ignore the 8.5 m seek range and stay visible
            // under fog.
            for (int i = 0; i < _active.Count; i++)
            {
                Orb o = _active[i];
                o.Vacuumed = true;
                _active[i] = o;
            }
        }

        private void SpawnOne(Vector3 pos, bool isGold, int value)
        {
            // At 320 live drops nothing is spawned; the value is paid out at once so the player
            // still receives it.
            if (_active.Count >= 320)
            {
                if (isGold) OnGoldCollected?.Invoke(value);
                else OnXpCollected?.Invoke(value);
                return;
            }

            Stack<Transform> pool = isGold ? _goldPool : _xpPool;
            Transform t;
            if (pool.Count > 0)
                t = pool.Pop();
            else
            {
                GameObject go = GameObject.CreatePrimitive(isGold ? PrimitiveType.Cylinder : PrimitiveType.Sphere);
                go.name = isGold ? "GoldCoin" : "XpOrb";
                // The collider is removed because pickup is decided by distance in Update, not by
                // physics contact.
                Destroy(go.GetComponent<Collider>());
                go.GetComponent<Renderer>().sharedMaterial = isGold ? _goldMat : _xpMat;
                go.transform.SetParent(transform, false);
                t = go.transform;
            }

            // Coins become flat discs (a cylinder squashed to 0.08 height) and orbs small spheres;
            // scale is reset on every reuse.
            t.localScale = isGold ? new Vector3(0.42f, 0.08f, 0.42f) : Vector3.one * 0.34f;
            float ang = Random.Range(0f, Mathf.PI * 2f);
            float spd = Random.Range(2f, 4.5f);
            // Launch velocity is a random horizontal direction at speed 2 to 4.5 plus a fixed 4.2
            // upward.
            Vector3 vel = new Vector3(Mathf.Cos(ang) * spd, 4.2f, Mathf.Sin(ang) * spd);
            // Starts 0.55 above sampled terrain, or above the given y when no map is set.
            float sy = _mapData != null ? _mapData.SampleHeight(new Vector2(pos.x, pos.z)) : pos.y;
            Vector3 startPos = new Vector3(pos.x, sy + 0.55f, pos.z);
            t.position = startPos;

            // Hidden at spawn if the drop point is not visible in the fog of war; Update rechecks
            // this every frame.
            bool fowOn = _fow == null || _fow.IsWorldPosVisible(new Vector2(pos.x, pos.z), 0f);
            t.gameObject.SetActive(fowOn);

            _active.Add(new Orb
            {
                View = t,
                Pos = startPos,
                Vel = vel,
                IsGold = isGold,
                Value = value,
                Age = 0f,
                Vacuumed = false
            });
        }

        private void Update()
        {
            if (_player == null) return;
            if (_timeController != null && _timeController.IsPaused) return;

            float dt = Time.deltaTime;
            Vector3 vex = _player.position + Vector3.up * 0.7f;

            // Walks backwards so that RemoveAt(i) on pickup leaves the lower, not yet visited
            // indices unchanged.
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                Orb o = _active[i];
                o.Age += dt;
                // Without map data the ground is taken as y = 0.
                float sy = _mapData != null ? _mapData.SampleHeight(new Vector2(o.Pos.x, o.Pos.z)) : 0f;

                // For the first 0.28 s a non-vacuumed drop flies under gravity 18. With vy 4.2 it
                // peaks near 0.23 s and is falling at about -0.84 when the burst ends.
                bool burst = o.Age < 0.28f && !o.Vacuumed;
                if (burst)
                {
                    o.Vel.y -= 18f * dt;
                    o.Pos += o.Vel * dt;
                    // Hitting the floor at 0.45 above ground clamps the height and keeps a quarter
                    // of the velocity.
                    if (o.Pos.y < sy + 0.45f)
                    {
                        o.Pos.y = sy + 0.45f;
                        o.Vel *= 0.25f;
                    }
                }
                else
                {
                    Vector3 toP = vex - o.Pos;
                    float dist2 = toP.sqrMagnitude;
                    if (dist2 <= 1.5625f) // 1.25² — collect radius
                    {
                        if (o.IsGold) OnGoldCollected?.Invoke(o.Value);
                        else OnXpCollected?.Invoke(o.Value);
                        ReturnOrb(o);
                        _active.RemoveAt(i);
                        continue;
                    }
                    // 72.25 is 8.5 squared. Within 8.5 m the drop seeks at 17 units per second,
                    // and vacuumed drops seek at 26 from any range. Otherwise the drop hovers 0.45
                    // above ground, bobbing by 0.12 with a phase offset by its index so neighbours
                    // do not move in step.
                    if (o.Vacuumed || dist2 <= 72.25f)
                    {
                        float sp = o.Vacuumed ? 26f : 17f;
                        o.Pos += toP.normalized * (sp * dt);
                    }
                    else
                        o.Pos.y = sy + 0.45f + Mathf.Sin(Time.time * 4.5f + i) * 0.12f;
                }

                // Vacuumed drops stay visible regardless of fog.
                bool visible = _fow == null || o.Vacuumed || _fow.IsWorldPosVisible(new Vector2(o.Pos.x, o.Pos.z), 0f);
                if (o.View.gameObject.activeSelf != visible)
                    o.View.gameObject.SetActive(visible);

                o.View.position = o.Pos;
                // Spins 180 degrees per second around world up.
                o.View.Rotate(0f, 180f * dt, 0f, Space.World);
                _active[i] = o;
            }
        }

        /// <summary>
        /// A null View, meaning a destroyed object, is skipped instead of pooled.
        /// </summary>
        private void ReturnOrb(Orb o)
        {
            if (o.View == null) return;
            o.View.gameObject.SetActive(false);
            (o.IsGold ? _goldPool : _xpPool).Push(o.View);
        }
    }
}
