using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.Player;
using MellaLix.UI;
using MellaLix.VFX;
using UnityEngine;

namespace MellaLix.Game
{
    /// <summary>
    /// Scene references the showcase and QA coroutines hand to their staging helpers (RiftRenderBenchmarkRunner.MetricsAndStaging.cs) by ref,
    /// plus the two lane-pressure helpers that had no body anywhere.
    /// </summary>
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        private struct GameplayQaContext
        {
            public ArenaGameDirector director;
            public ArenaMapData mapData;
            public RiftAtmosphereController atmo;
            public RiftAmbientLifeSystem ambientLife;
            public RiftFogOfWarRenderer fow;
            public VfxPoolManager vfx;
            public VexStatusVfxRig statusRig;
        }

        private struct HudCaptureContext
        {
            public ArenaGameDirector director;
            public ArenaMapData mapData;
            public RiftAtmosphereController atmo;
            public RiftAmbientLifeSystem ambientLife;
            public RiftFogOfWarRenderer fow;
            public VfxPoolManager vfx;
            public VexStatusVfxRig statusRig;
            public Camera cam;
            public GameplayHUD hud;
            public TouchControlsUI touchUi;
            public BoonSelectionUI boonUi;
        }

        private struct WalkthroughContext
        {
            public ArenaGameDirector director;
            public ArenaMapData mapData;
            public RiftAtmosphereController atmo;
            public RiftFogOfWarRenderer fow;
            public Camera cam;
            public Vector3 gameCamOffset;
        }

        /// <summary>Normals mode, the per-model rows and the run's cold-build totals; filterSet null lets every model through.</summary>
        private struct All28QaContext
        {
            public GlbNormalReconstructionMode mode;
            public float creaseDeg;
            public List<All28RuntimeModelStats> modelStats;
            public double totalBuildMs;
            public double maxBuildMs;
            public long totalSrcBytes;
            public long totalClonedBytes;
            public long totalNormBytes;
            public long peakAlloc;
            public bool allValid;
            public HashSet<string> filterSet;
        }

        /// <summary>SpawnGameplayEnemy at the walkable point nearest xz, as MenuCombatShowcase places its pack.</summary>
        private static EnemySimAgent SpawnPlacementCheckedLanePressure(EnemyArchetypeId arch, Vector2 xz, Vector2 facing, EliteModifier elite, float shieldOverride, float gloom, ref GameplayQaContext ctx)
        {
            if (ctx.mapData != null) xz = ctx.mapData.ResolveNearestWalkable(xz, EnemyArchetypeDefinition.CreatePreset(arch).Radius + 0.3f);
            return SpawnGameplayEnemy(arch, xz, facing, elite, shieldOverride, gloom, ref ctx);
        }

        /// <summary>Removes every enemy and its view, then syncs the (now empty) views around viewerXZ.</summary>
        private static void ClearAllLanePressure(Vector2 viewerXZ, ref GameplayQaContext ctx)
        {
            ctx.director.Horde.StartNewRun();
            SyncGameplayEnemyViews(viewerXZ, ref ctx);
        }
    }
}
