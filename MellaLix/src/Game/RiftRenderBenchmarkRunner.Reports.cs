/*
 * Declares the serializable report shapes that the benchmark runner's QA and showcase modes fill
 * in and write out as JSON metadata. They are nested inside the partial runner class and hold
 * plain public fields with no logic. SkinShowcaseReport and Step4ShowcaseReport each pair a
 * per-skin entry list with a per-cycle sample list, and Phase7dShowcaseMetadata carries an array
 * of per-shot telemetry. List fields start as empty lists, while array fields stay null until a
 * caller assigns them. Because the fields are public members of [Serializable] classes, a
 * field-based serializer such as Unity's JsonUtility uses each field name as its JSON key, so
 * renaming a field changes the keys in the written reports.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        /// <summary>qa0_run_meta.json: the QA-0 repro run's settings, suspension state, probes and captures.</summary>
        [Serializable]
        public class Qa0ReproMetadata
        {
            public string stageTag;
            public string unityVersion;
            public string gpuName;
            public string graphicsApi;
            public int screenWidth;
            public int screenHeight;
            public bool srpBatcherEnabled;
            public bool postProcessingEnabled;
            public bool qaFreezeTimeEnabled;
            public float qaFreezeTimeSec;
            public bool qaSuspendAmbientRequested;
            public bool ambientLifeSuspended;
            public int ambientParticleSystemsStopped;
            public string qaLocalLightsMode;
            public float qaLocalLightsPhaseSec;
            public int maxShaderLightsPreserved;
            /// <summary>
            /// The v03/v09/v11 fields are probe values recorded under those view tags and stored as
            /// separate flat fields, not in a keyed collection. A new view therefore needs its own
            /// field.
            /// </summary>
            public int v03NightActiveLocalLights;
            public int v09NightActiveLocalLights;
            public int v11NightActiveLocalLights;
            public float v11NightLight0IntensitySum;
            public bool waterRipplesSuspended;
            public bool blastConesSuspended;
            public int blastConesScaleNormalized;
            public int blastConesAnimFrozen;
            public int blastConesAnimatorFrozen;
            public bool atmosphereUpdateSuspended;
            /// <summary>
            /// The viewer X and Z pair is a ground-plane position in the same xz form the runner's
            /// helpers use for viewerXZ. The brush fields hold whatever the fog-of-war probe read
            /// at capture time.
            /// </summary>
            public float v08FowViewerX;
            public float v08FowViewerZ;
            public int v08LastViewerBrush;
            public bool v08Brush7HasMpb;
            public float v11FowViewerX;
            public float v11FowViewerZ;
            public int v11LastViewerBrush;
            public bool v11Brush7HasMpb;
            public bool disableFowClearedBrushState;
            public bool stealthVerifyExecuted;
            public int stealthInsideBrushId;
            public bool stealthInsideBrush7HasMpb;
            public int stealthRestoredBrushId;
            public bool stealthRestoredBrush7HasMpb;
            /// <summary>
            /// passes and delayBetweenPassesSec mirror the repro loop settings. With one pass, the
            /// delay is recorded but no pause happens between passes.
            /// </summary>
            public int passes;
            public float delayBetweenPassesSec;
            public float bootTimeAtFreezeSec;
            public int totalImagesCaptured;
            /// <summary>
            /// This array stays null unless the run assigns it, so readers of this metadata must
            /// expect a missing or null entry when nothing was recorded.
            /// </summary>
            public string[] capturedRelativePaths;
        }

        /// <summary>step6_ui_qa_report.json: the menu, skins gallery, redeem and HUD checks.</summary>
        [Serializable]
        public class Step6UiQaReport
        {
            public int cardCount;
            public bool mainMenuHiddenWhenSkinsOpen;
            public bool showcaseSuspendedWhenSkinsOpen;
            public string empyreanRequirement;
            public string empyreanProgress;
            public string surpriseLockedRequirement;
            public string dawnbringerRequirement;
            public string stargazerRequirement;
            public bool lockedEquipBlockedForAllFour;
            public bool redeemSuccess;
            public bool surpriseEquippedAfterRedeem;
            public int finalLazyVisuals;
            public int finalLazyVfx;
            public int finalLazyAudio;
            public bool passed;
            /// <summary>
            /// The list is created with the object, so capture code can append file names without a
            /// null check, and a report with no captures serializes as an empty list.
            /// </summary>
            public List<string> capturedFiles = new List<string>();
        }

        /// <summary>skin_showcase_report.json: one entry per skin, the switch cycles and the final counts.</summary>
        [Serializable]
        public class SkinShowcaseReport
        {
            public string stageTag;
            public float freezeTimeSec;
            public int width;
            public int height;
            public bool srpBatcherEnabled;
            /// <summary>
            /// skins gets one SkinShowcaseEntryReport per skin. switchCycles holds the repeated
            /// switch samples, so a memory drift can be read across cycles.
            /// </summary>
            public List<SkinShowcaseEntryReport> skins = new List<SkinShowcaseEntryReport>();
            public List<SkinSwitchCycleSample> switchCycles = new List<SkinSwitchCycleSample>();
            public int finalLoadedLazyVisuals;
            public int finalTrackedNormalRenderers;
            public int finalCachedNormalMeshes;
            /// <summary>
            /// Byte totals are long because an int stops at 2,147,483,647, which is about 2 GiB,
            /// and allocated bytes can pass that.
            /// </summary>
            public long finalManagedBytes;
            public long finalUnityAllocatedBytes;
        }

        /// <summary>
        /// One row in SkinShowcaseReport.skins. It holds the counts and memory read right after a
        /// single skin was applied.
        /// </summary>
        [Serializable]
        public class SkinShowcaseEntryReport
        {
            public string skinId;
            public bool appliedOk;
            public string mountedSkinId;
            public int submeshCount;
            public int unknownSubmeshes;
            public int animationClipCount;
            public int missingCriticalClips;
            public bool toonInkingTagged;
            public int loadedLazyVisuals;
            public int trackedNormalRenderers;
            public long managedBytes;
            public long unityAllocatedBytes;
        }

        /// <summary>
        /// One row in SkinShowcaseReport.switchCycles. cycle is the pass number and skinId is the
        /// skin that pass switched to.
        /// </summary>
        [Serializable]
        public class SkinSwitchCycleSample
        {
            public int cycle;
            public string skinId;
            public int loadedLazyVisuals;
            public int trackedNormalRenderers;
            public int cachedNormalMeshes;
            public long managedBytes;
            public long unityAllocatedBytes;
        }

        /// <summary>step4_vfx_recall_report.json: one entry per skin, the switch/recall cycles and the final counts.</summary>
        [Serializable]
        public class Step4ShowcaseReport
        {
            public string stageTag;
            public int width;
            public int height;
            public bool srpBatcherEnabled;
            /// <summary>
            /// skins holds Step4SkinShowcaseEntry rows and switchRecallCycles holds
            /// Step4SwitchRecallSample rows. Both start empty.
            /// </summary>
            public List<Step4SkinShowcaseEntry> skins = new List<Step4SkinShowcaseEntry>();
            public List<Step4SwitchRecallSample> switchRecallCycles = new List<Step4SwitchRecallSample>();
            public int finalLoadedLazyVisuals;
            public int finalLoadedLazyVfx;
            public int finalRecallVfxRootCount;
            public bool finalVanillaParityTheme;
            public long finalManagedBytes;
            public long finalUnityAllocatedBytes;
        }

        /// <summary>
        /// One row in Step4ShowcaseReport.skins. The three recall flags record whether the recall
        /// started and whether its prop was shown during the channel and hidden after the stop.
        /// </summary>
        [Serializable]
        public class Step4SkinShowcaseEntry
        {
            public string skinId;
            public bool appliedOk;
            public bool isVanillaTheme;
            public bool recallStartedOk;
            public bool recallPropActiveDuringChannel;
            public bool recallPropHiddenAfterStop;
            public int loadedLazyVisuals;
            public int loadedLazyVfx;
            public long managedBytes;
            public long unityAllocatedBytes;
        }

        /// <summary>
        /// One row in Step4ShowcaseReport.switchRecallCycles. It records whether the recall prop
        /// was active and then restored on that cycle.
        /// </summary>
        [Serializable]
        public class Step4SwitchRecallSample
        {
            public int cycle;
            public string skinId;
            public bool recallPropActive;
            public bool recallPropRestored;
            public int recallVfxRootCount;
            public int loadedLazyVisuals;
            public int loadedLazyVfx;
            public long managedBytes;
            public long unityAllocatedBytes;
        }

        /// <summary>phase7b_showcase_meta.json.</summary>
        [Serializable]
        public class Phase7bShowcaseMetadata
        {
            public string stageTag;
            public int screenWidth;
            public int screenHeight;
            public bool srpBatcherEnabled;
            public int totalStillsCaptured;
            public int totalSequenceFramesCaptured;
            /// <summary>
            /// Render counters here are double, in Phase7cShowcaseMetadata they are long, and in
            /// Phase7dShotTelemetry they are float. Code that compares these reports must convert
            /// between the types.
            /// </summary>
            public double combatSceneDrawCalls;
            public double combatSceneSetPassCalls;
            public double combatSceneBatches;
            public double combatSceneTriangles;
            public string[] capturedFiles;
        }

        /// <summary>phase7c_showcase_meta.json (and phase7c_meta_&lt;shot&gt;.json for a single shot).</summary>
        [Serializable]
        public class Phase7cShowcaseMetadata
        {
            public string stageTag;
            public int screenWidth;
            public int screenHeight;
            public bool mobileLayout;
            public bool srpBatcherEnabled;
            public int totalStillsCaptured;
            public long hudCombatDrawCalls;
            public long hudCombatSetPassCalls;
            public long hudCombatTriangles;
            /// <summary>
            /// A double allows a fractional per-frame figure that an integer field would truncate.
            /// </summary>
            public double uiUpdateGcBytesPerFrame;
            public int forbiddenHiddenEnemyRenderersVisible;
            public string[] capturedFiles;
        }

        /// <summary>phase7d_showcase_meta.json.</summary>
        [Serializable]
        public class Phase7dShowcaseMetadata
        {
            public string stageTag;
            public int screenWidth;
            public int screenHeight;
            public bool srpBatcherEnabled;
            public int totalStillsCaptured;
            public string probeSummary;
            /// <summary>
            /// Null until assigned. It holds one Phase7dShotTelemetry per shot, and its length is
            /// separate from totalStillsCaptured.
            /// </summary>
            public Phase7dShotTelemetry[] shots;
        }

        /// <summary>
        /// One shot in Phase7dShowcaseMetadata.shots, identified by id and the weather it was
        /// captured under.
        /// </summary>
        [Serializable]
        public class Phase7dShotTelemetry
        {
            public string id;
            public string weather;
            /// <summary>
            /// These counts are float. A float holds whole numbers exactly only up to 16,777,216,
            /// so a triangle count above that is stored rounded.
            /// </summary>
            public float drawCalls;
            public float setPassCalls;
            public float triangles;
            public int activeLocalLights;
        }
    }
}
