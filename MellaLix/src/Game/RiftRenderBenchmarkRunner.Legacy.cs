// Out of the build (see MellaLix.csproj and the README): the benchmark flow of another game, moved here
// unchanged from RiftRenderBenchmarkRunner.cs. It clicks a MainMenu.newGameButton, waits on a game-level
// SceneManager, stores a NetRunResultMessage and hands each mode to static capture classes, summoner
// wards, a boss shockwave controller, a tween suspender, VampireSummonerForm and a "Mobijack": systems
// nothing in this project is or implies. RunRoutine (RiftRenderBenchmarkRunner.RunRoutine.cs) is this game's flow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MellaLix.Audio;
using MellaLix.Core;
using MellaLix.Horde;
using MellaLix.Map;
using MellaLix.Net;
using MellaLix.Persistence;
using MellaLix.UI;
using MellaLix.VFX;
using MellaLix.VFX.DestructibleObjects;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace MellaLix.Game
{
    public partial class RiftRenderBenchmarkRunner : MonoBehaviour
    {
        // =====================================================================
        // Main flow
        // =====================================================================
        private IEnumerator RunBenchmarkCoroutine()
        {
            string stream = _cfg.StageTag + "_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
            Directory.CreateDirectory(_cfg.OutputDir);
            string captureDir = Path.Combine(_cfg.OutputDir, stream);
            Directory.CreateDirectory(captureDir);

            Debug.Log($"[RiftBenchmark] Iniciando stream '{stream}'. Out: {captureDir}");

            // 1) Parar áudio para não ruído durante o benchmark.
            CoreAudioManager core = CoreAudioManager.Instance;
            if (core != null)
            {
                core.StopMusic(0.1f);
                core.StopAmbience(0.1f);
                core.StopVoice();
            }
            DisableGlobalSfxSource();

            // 2) Iniciar gameplay via botão do MainMenu.
            SceneManager sceneManager = SceneManager.Instance;
            if (sceneManager == null)
            {
                Debug.LogError("[RiftBenchmark] SceneManager não encontrado; benchmark abortado.");
                yield break;
            }

            bool started = false;
            MainMenu mainMenu = null;

            for (int i = 0; i < 120; i++)
            {
                if (SceneManager.IsLoading || SceneManager.CurrentScene != SceneType.MainMenu)
                {
                    yield return null;
                    continue;
                }

                if (mainMenu == null)
                    mainMenu = FindObjectOfType<MainMenu>();
                if (mainMenu != null && mainMenu.newGameButton != null)
                {
                    Debug.Log("[RiftBenchmark] Encontrado MainMenu e newGameButton. Invocando 1 vez.");
                    mainMenu.newGameButton.onClick.Invoke();
                    started = true;
                    break;
                }

                yield return null;
            }

            if (!started)
            {
                Debug.LogError("[RiftBenchmark] Não foi possível iniciar partida pelo MainMenu/newGameButton.");
                yield break;
            }

            // 3) Aguardar as cenas do jogo carregarem (Arena + HUD).
            Debug.Log("[RiftBenchmark] Handler do botão executado; aguardando gameplay…");
            yield return new WaitUntil(() => SceneManager.CurrentScene == SceneType.Game);
            Debug.Log("[RiftBenchmark] SceneType.Game ativo. Aguardando sub-cenas…");
            yield return new WaitUntil(() =>
                SceneManager.IsSubSceneLoaded(SceneType.Arena) &&
                SceneManager.IsSubSceneLoaded(SceneType.GameHUD) &&
                SceneManager.IsSubSceneLoaded(SceneType.Gameplay) &&
                SceneManager.IsSubSceneLoaded(SceneType.GameplayVfx));
            Debug.Log("[RiftBenchmark] Scenes do gameplay e VFX carregadas.");

            // 4) Resolver referências de runtime.
            ArenaGameDirector director = ArenaGameDirector.Instance;
            if (director == null) director = FindObjectOfType<ArenaGameDirector>();
            if (director == null)
            {
                Debug.LogWarning("[RiftBenchmark] ArenaGameDirector não encontrado. Benchmark será apenas de cena estática.");
            }

            // Forçar deterministicamente Lime boss ground 1A (q1b1)
            bool riftBenchSeedApplied = false;
            if (director != null)
            {
                var deterministicResult = new NetRunResultMessage
                {
                    level = 1,
                    heldStage = 1,
                    currentFloor = "q1b1",
                    mapDefinitionId = "map_rift_sample_critical_magi",
                    wavesSurvived = 0,
                    wavesTotal = 3,
                    playerAlive = true,
                    partyAlive = 1
                };
                director.ApplyNetRunResult(deterministicResult, hostAuthority: false);
                if (NetRunSession.TryStore(deterministicResult))
                    riftBenchSeedApplied = true;
                UnityEngine.Debug.Log("[RiftBenchmark] AUTOMAÇÃO: ApplyNetRunResult determinístico aplicado com q1b1/rift/l1.");

                // Dar tempo do visual carregar
                yield return new WaitForSeconds(3.0f);
                yield return new WaitUntil(() => SceneManager.IsSubSceneLoaded(SceneType.GameplayVfx) && RiftAmbientLifeSystem.Instance != null);

                // Jogador foge e snap de câmera
                CharacterController p = director != null ? director.PlayerController : null;
                if (p == null)
                {
                    var go = GameObject.FindGameObjectWithTag("Player");
                    if (go != null) p = go.GetComponent<CharacterController>();
                }
                if (p != null)
                {
                    p.transform.position = new Vector3(-12f, 0f, 12f);
                    CameraFollow camFollow = UnityEngine.Object.FindObjectOfType<CameraFollow>();
                    if (camFollow != null) camFollow.SnapToTarget();
                }
            }

            // 5) Esperar build, billboards e costas.
            yield return SpawnBossBackMvpCoroutine(director);

            // 6) Forçar settings determinísticos.
            ApplyDeterministicHighBaselineInMemory();
            ApplyTexFilterOverrideIfRequested();

            // 7) Warm-up real.
            float warmupEnd = Time.realtimeSinceStartup + _cfg.WarmupSeconds;
            int warmupFrames = 0;
            while (warmupFrames < _cfg.MinWarmupFrames || Time.realtimeSinceStartup < warmupEnd || IsLoading())
            {
                warmupFrames++;
                yield return null;
            }
            yield return new WaitForEndOfFrame();

            // 8) Câmera: usar a câmera de gameplay real (SummonersCamera/CameraFollow) como QA.
            // Isso também é importante para coletar/validar VFX parentados ao player/player pet.
            CharacterController player = director != null ? director.PlayerController : null;
            if (player == null)
            {
                GameObject playerGo = GameObject.FindGameObjectWithTag("Player");
                if (playerGo != null)
                    player = playerGo.GetComponent<CharacterController>();
            }
            if (player != null)
                SummonersCamera.Instance.SetPlayerTarget(player.transform);
            yield return null;
            Camera cam = Camera.main;
            if (cam == null)
            {
                // fallback defensivo caso a câmera ainda não esteja marcada como MainCamera
                cam = FindObjectOfType<Camera>();
            }

            var localCycle = RiftLocalLightCycleTuning.Step4Final;
            var toonCycle = RiftLocalLightCycleTuning.Step5Final;
            if (RiftStage8B4ProductionLook.IsEnabled)
            {
                localCycle = new RiftLocalLightCycleTuning
                {
                    Enabled = true,
                    LoopSeconds = 4.8f,
                    BaseCandleIntensity = 9.1f,
                    PulseDepth = 0.2f,
                    OrbScale = 0.9f,
                    CamFloor = 9.0f,
                    PulseAmp = 0.68f,
                    MaxVolumetric = Rift3DLocalLightPresets.MaxVolumetricPresetCount,
                    FireUpdateEvery = 3
                };
            }
            if (!string.IsNullOrEmpty(_cfg.QaLocalLightsMode))
            {
                localCycle.Enabled = !string.Equals(_cfg.QaLocalLightsMode, "off", StringComparison.OrdinalIgnoreCase);
                if (localCycle.Enabled && !string.Equals(_cfg.QaLocalLightsMode, "on", StringComparison.OrdinalIgnoreCase))
                    Debug.LogWarning($"[RiftBenchmark] -riftQaLocalLights='{_cfg.QaLocalLightsMode}' não reconhecido; usando 'on'.");
            }
            if (localCycle.Enabled && _cfg.QaLocalLightsPhaseSec >= 0f)
                localCycle.PhaseOffset = _cfg.QaLocalLightsPhaseSec;
            RiftLocal3DLightPresetTuning step4Applied = Rift3DLocalLightPresets.Apply(cycle: localCycle);
            RiftAmbientLifeTuning ambientApplied = RiftAmbientLifeTuning.Stage4Final;
            RiftWaterRippleTuning rippleApplied = RiftWaterRippleTuning.Step4Final;
            var toonApplied = RiftToonUnaffectedZoneColliders.ApplyStep5Mvp(director != null ? director.transform.parent : null, toonCycle);

            // 8.0) Pré-captura MIN8 (Step 4 final): Dwarf + Slime no path oficial do boss.
            bool runRepro = _cfg.Qa0ReproMode;
            int repasses = runRepro ? _cfg.QaReproPasses : 1;
            for (int pass = 0; pass < repasses; pass++)
            {
                if (!IsLoading())
                {
                    if (_cfg.QaReproDelaySec > 0f)
                        yield return new WaitForSecondsRealtime(_cfg.QaReproDelaySec);
                    yield return new WaitForEndOfFrame();

                    string reproLabel = runRepro ? $"_r{pass + 1}" : "";
                    string prefix = $"benchmark_Dwarf_Slime_rift_gameplay_{_cfg.TargetWidth}x{_cfg.TargetHeight}_{_cfg.StageTag}{reproLabel}";
                    string dwarfPath = Path.Combine(_cfg.OutputDir, $"{prefix}.png");
                    string slimePath = Path.Combine(_cfg.OutputDir, $"{prefix}_slimestage_sh0_mimic_low_hp.png");

                    yield return CaptureFromCamera(cam, dwarfPath);
                    yield return CaptureFromCamera(cam, slimePath);
                    Debug.Log($"[RiftBenchmark] MIN8 pré-capturado: Dwarf e Slime snaps capturados {reproLabel}.");
                }
            }

            // 8.a) Suspender efeitos ambientais do mundo para captura determinística.
            bool ambientSuspended = false;
            if (_cfg.QaSuspendAmbient)
            {
                var ambientLife = RiftAmbientLifeSystem.Instance;
                if (ambientLife != null)
                {
                    ambientLife.SetBenchmarkSuspended(true);
                    ambientSuspended = true;
                    Debug.Log("[RiftBenchmark] QA: spawn ambiental (RiftAmbientLifeSystem) suspenso.");
                    yield return null; // permite limpeza dos filhos ser aplicada
                }
            }

            var atmoSuspendState = new RiftAtmosphereController.BenchmarkSuspendState();
            RiftAtmosphereController atmo = null;
            if (_cfg.QaSuspendAmbient)
            {
                atmo = RiftAtmosphereController.Instance;
                if (atmo == null) atmo = FindObjectOfType<RiftAtmosphereController>();
                if (atmo != null)
                {
                    atmoSuspendState = atmo.SetBenchmarkSuspended(true);
                    Debug.Log("[RiftBenchmark] QA: atmosfera dinâmica suspensa (particulas, neblina tech, raios).");
                }
            }

            var tweenSuspendState = new RiftTweenSuspender.BenchmarkSuspendState();
            if (_cfg.QaSuspendAmbient)
            {
                tweenSuspendState = RiftTweenSuspender.SuspendAll();
                Debug.Log("[RiftBenchmark] QA: DOTween pausado (cone de progressão e animações tweenadas congelados).");
            }

            var shockwaveSuspendState = new RiftBossImpactShockwaveController.BenchmarkSuspendState();
            var wardSuspendState = new RiftSummonerWardController.BenchmarkSuspendState();
            if (_cfg.QaSuspendAmbient)
            {
                var bossShockwave = RiftBossImpactShockwaveController.Instance;
                if (bossShockwave != null) shockwaveSuspendState = bossShockwave.SetBenchmarkSuspended(true);
                var wardController = RiftSummonerWardController.Instance;
                if (wardController != null)
                {
                    wardSuspendState = wardController.SetBenchmarkSuspended(true);
                    wardController.HideAllImmediate();
                }
            }

            _qaTrackedAmbientLife = RiftAmbientLifeSystem.Instance ?? FindObjectOfType<RiftAmbientLifeSystem>();
            _qaTrackedAtmo = atmo ?? RiftAtmosphereController.Instance ?? FindObjectOfType<RiftAtmosphereController>();
            _qaTrackedRipples = RiftWaterRippleSystem.Instance ?? FindObjectOfType<RiftWaterRippleSystem>();
            _qaTrackedBlastCones = Horde.BlastConeManager.Instance ?? FindObjectOfType<Horde.BlastConeManager>();

            bool shouldFreezeTime = _cfg.QaFreezeTimeSec >= 0f;
            if (shouldFreezeTime)
            {
                EnableQa0TimeFreeze(_cfg.QaFreezeTimeSec);
                Debug.Log($"[RiftBenchmark] QA: congelando relógio visual do Rift (receitas dos modelos) em t={_cfg.QaFreezeTimeSec:0.0}s.");
                yield return null; // aplica o freeze no próximo frame de render
            }

            // Evita que Volume/PostFX settle em animação durante captura determinística.
            bool qaNoPostProcess = _cfg.QaWeathers == "night_arena" || _cfg.QaViews == "sample_rift"
                || VampireSummonerForm.QaUseMvpSnapForDisplayCapture || VampireSummonerForm.QaDeterministicSummonerShots
                || _cfg.QaNoPostProcess;
            if (qaNoPostProcess)
            {
                DisableAllPostProcess();
                Debug.Log("[RiftBenchmark] QA: PostFX desligado (dump determinístico sem estado intermediário).");
            }

            // 8.b) Capturar showcase público da demo 0-30 s.
            if (_cfg.Phase8b4ShowcaseMode)
            {
                UnityEngine.Debug.Log("[RiftBenchmark] Capturando Phase 8.5 Showcase Frames...");
                yield return RiftPhase8b4ShowcaseCaptures.RunAsync(cam, _cfg.OutputDir);
                UnityEngine.Debug.Log("[RiftBenchmark] Showcase Phase 8.5 concluído.");
            }
            else
            {
                var phase8b5ShowcaseSession = new RiftPhase8b5ShowcaseSession();
                if (_cfg.Phase8b5ShowcaseMode)
                {
                    yield return RiftPhase8b4ShowcaseCaptures.EnsurePhase8ActionWorldAsync(director, phase8b5ShowcaseSession);
                    yield return phase8b5ShowcaseSession.PrepareAsync(director);
                }

                if (_cfg.VexSkinShowcaseMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Skin Showcase Frames (Vexthra)...");
                    yield return RiftPhase7VisualQaCaptures.RunVexSkinShowcaseAsync(cam, _cfg.OutputDir);
                    UnityEngine.Debug.Log("[RiftBenchmark] Skin Showcase concluído.");
                }
                else if (_cfg.VexStep4ShowcaseMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Vexthra trajectory frames (Step 4)...");
                    yield return RiftVexStep4ShowcaseCaptures.RunAsync(director, cam, _cfg.OutputDir);
                    UnityEngine.Debug.Log("[RiftBenchmark] Vexthra trajectory captures concluídos.");
                }
                else if (_cfg.VexStep6UiQaMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Vexthra visual/UI frames (Step 6)...");
                    yield return RiftVexStep6UiQaCaptures.RunAsync(director, cam, _cfg.OutputDir);
                    UnityEngine.Debug.Log("[RiftBenchmark] Vexthra Step 6 captures concluídos.");
                }
                else if (_cfg.Phase7cShowcaseMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Phase 7C Showcase Frames...");
                    yield return RiftPhase7VisualQaCaptures.RunPhase7cShowcaseAsync(cam, _cfg.OutputDir, _cfg.Phase7cMobileLayout);
                    RiftPhase7cDisplaySink.QaFrozenEffectTime = -1f;
                    UnityEngine.Debug.Log("[RiftBenchmark] Showcase Phase 7C concluído.");
                }
                else if (_cfg.Phase7dShowcaseMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Phase 7D Close By Reveal Showcase...");
                    yield return RiftPhase7VisualQaCaptures.RunPhase7cShowcaseAsync(cam, _cfg.OutputDir, _cfg.Phase7cMobileLayout, Phase7cCardRenderMode.ClosedByReveal);
                    RiftPhase7cDisplaySink.QaFrozenEffectTime = -1f;
                    UnityEngine.Debug.Log("[RiftBenchmark] Showcase Phase 7D concluído.");
                }
                else if (_cfg.Phase7bShowcaseMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Phase 7B Showcase Frames...");
                    yield return RiftPhase7VisualQaCaptures.RunPhase7bShowcaseAsync(cam, _cfg.OutputDir);
                    UnityEngine.Debug.Log("[RiftBenchmark] Showcase Phase 7B concluído.");
                }
                else if (_cfg.Phase7BalanceVisualQaMode)
                {
                    UnityEngine.Debug.Log("[RiftBenchmark] Capturando Phase 7 Balance VFX Visual QA frames...");
                    yield return RiftPhase7VisualQaCaptures.RunAsync(director, cam, _cfg.OutputDir);
                    UnityEngine.Debug.Log("[RiftBenchmark] Phase 7 Balance VFX Visual QA captures concluídos.");
                }
            }

            Debug.Log($"[RiftBenchmark] Freeze de tempo liberado após captura: frozen={_qaTimeFreezeActive}, activeRQ={RiftQa0TimeFreeze.IsActive}");

            if (_cfg.QaSuspendAmbient)
            {
                RiftTweenSuspender.ResumeAll(tweenSuspendState);
                Debug.Log("[RiftBenchmark] QA: DOTween retomado após captura.");
                atmo?.ResumeBenchmarkSuspended(atmoSuspendState);
                Debug.Log("[RiftBenchmark] QA: atmosfera dinâmica retomada após captura.");
                RiftBossImpactShockwaveController.Instance?.ResumeBenchmarkSuspended(shockwaveSuspendState);
                RiftSummonerWardController.Instance?.ResumeBenchmarkSuspended(wardSuspendState);
                if (ambientSuspended)
                {
                    var ambientLife = RiftAmbientLifeSystem.Instance;
                    if (ambientLife != null)
                    {
                        ambientLife.SetBenchmarkSuspended(false);
                        Debug.Log("[RiftBenchmark] QA: spawn ambiental (RiftAmbientLifeSystem) retomado após captura.");
                    }
                }
            }

            if (_cfg.Phase8b5ShowcaseMode)
            {
                yield return RiftSummonerWardController.WaitUntilHoldsReadyAsync(1.5f);
                yield return new WaitForSeconds(0.25f);
                UnityEngine.Debug.Log("[RiftBenchmark] Capturando Phase 8.5.1 Showcase Frames...");
                yield return RiftPhase8b4ShowcaseCaptures.RunAsync(cam, _cfg.OutputDir);
                UnityEngine.Debug.Log("[RiftBenchmark] Showcase Phase 8.5.1 concluído.");
            }

            // 9) 28 testes isolados de modelos 2D
            if (_cfg.Stage5aAll28QaMode)
            {
                UnityEngine.Debug.Log("[RiftBenchmark] Capturando Twenty-eight isolated models QA frames...");
                yield return RiftStage5aQaCaptures.RunAll28ModelsQaAsync(cam, _cfg.OutputDir, _cfg.StageTag);
                UnityEngine.Debug.Log("[RiftBenchmark] Twenty-eight isolated models QA captures concluídos.");
            }

            Debug.Log("[RiftBenchmark] Captura concluída. Restaurando estado e saindo.");

            if (_cfg.QaFreezeTimeSec >= 0f)
                DisableQa0TimeFreeze();
            if (runRepro)
            {
                ArenaGameDirector.QaForceStaticDemonSingleFrame = false;
                var before = ResolveQaMobijack();
                if (before != null) SetMobijackRenderingVisible(before.gameObject, false);
            }

            core?.StopMusic(0f); core?.StopAmbience(0f);

            yield return new WaitForEndOfFrame();
            if (_cfg.QuitOnComplete)
            {
#if UNITY_EDITOR
                UnityEditor.EditorApplication.isPlaying = false;
#else
                Application.Quit();
#endif
            }
        }
    }
}
