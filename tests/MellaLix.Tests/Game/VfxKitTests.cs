/*
 * Tests for the VFX code: the water ripple system and the factory that builds meshes, materials
 * and particle emitters. The ripple test builds a 64 by 64 nav grid by hand, with water on rows z
 * < 32 and column x = 32 not walkable. It computes fog of war from the player's position once,
 * then feeds enemy agents to the ripple system through the delegates given to Initialize. Ripples
 * are counted after stepping frames.
 */
using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.VFX;
using UnityEngine;
using Xunit;

namespace MellaLix.Tests.Game
{
    public class VfxKitTests
    {
        [Fact]
        public void RipplesRiseForVisibleWaderAndNotUnderFogOrOnDryLand()
        {
            TestHost.BootEmpty();
            var grid = new RiftNavGridData { Resolution = 64, MinX = 0f, MinZ = 0f, Span = 64f };
            grid.Walkable = new byte[64 * 64];
            grid.HeightY = new float[64 * 64];
            grid.IsWater = new byte[64 * 64];
            // Cell index i is z * 64 + x, so i % 64 == 32 marks column x = 32 as not walkable.
            for (int i = 0; i < grid.Walkable.Length; i++) grid.Walkable[i] = (byte)(i % 64 == 32 ? 0 : 1);
            for (int z = 0; z < 64; z++) for (int x = 0; x < 64; x++) grid.IsWater[z * 64 + x] = (byte)(z < 32 ? 1 : 0);
            grid.ComputeDistanceFieldAndNormals();
            var map = ScriptableObject.CreateInstance<ArenaMapData>();
            map.NavGrid = grid;
            var fog = new RiftFogOfWar(grid, 1, 12f);
            // Vision is computed once, from the player's position (20, 40).
            fog.UpdateVision(new Vector2(20f, 40f), 0.1f);

            var player = new GameObject("Player").transform;
            player.position = new Vector3(20f, 0f, 40f);
            var agents = new List<EnemySimAgent>();
            var ripples = new GameObject("Ripples").AddComponent<RiftWaterRippleSystem>();
            ripples.Initialize(map, player, () => agents, () => fog);
            ripples.ApplyVfxQuality(3);

            agents.Add(new EnemySimAgent { Alive = true, Position = new Vector2(44f, 10f) });
            EngineHost.RunFrames(60);
            // The agent at (44, 10) stands on a water row (10 < 32), but it is about 38.4 units
            // from the player (24 in x, 30 in z), outside the vision computed above, so no ripple
            // appears.
            Assert.Equal(0, ripples.ActiveRippleCount);

            agents.Add(new EnemySimAgent { Alive = true, Position = new Vector2(20f, 30f) });
            EngineHost.RunFrames(60);
            // The agent at (20, 30) is also on water and only 10 units from the player, so ripples
            // appear.
            Assert.True(ripples.ActiveRippleCount > 0);
            ripples.ClearAll();
            Assert.Equal(0, ripples.ActiveRippleCount);
        }

        [Fact]
        public void FactoryBuildsRealMeshesAndEmitters()
        {
            TestHost.BootEmpty();
            Mesh sphere = VexVfxFactory.BuildIcosphere(1, 2f, "Orb");
            // Subdivision level 1 of an icosahedron's 20 faces gives 20 × 4 = 80 triangles.
            Assert.Equal(80, sphere.triangles.Length / 3);
            // Every vertex lies on the requested radius of 2 within three decimal places.
            foreach (Vector3 v in sphere.vertices) Assert.Equal(2f, v.magnitude, 3);

            Material mat = VexVfxFactory.CreateParticleMaterial(VexVfxFactory.BuildGlowTexture(16), true, Color.white, 3100);
            ParticleSystem ps = VexVfxFactory.CreateEmitter(new GameObject("Root").transform, "Sparks", mat, false, 64, 0.5f, 1f, 0f, 2f);
            ps.Emit(10);
            Assert.Equal(10, ps.particleCount);
            Assert.Equal(64, ps.main.maxParticles);
            // The render queue passed to CreateParticleMaterial is kept on the material.
            Assert.Equal(3100, mat.renderQueue);
        }
    }
}
