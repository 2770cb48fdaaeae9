/*
 * Runs the player program as a separate dotnet process in batch mode, once per benchmark mode, and
 * checks what each run leaves behind. RunPlayer gives every run its own temp root with an empty
 * home folder, collects stdout and stderr into one log, and waits for the process to exit. Ok and
 * AssertExit0 then check the exit code and look for an exception marker in the log, and Ok also
 * parses the mode's JSON report. Pngs lists the images on disk and checks each one's header size.
 * Each test compares report fields and file names with what is on disk. Dispose deletes every root
 * this instance created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using MellaLix.Game;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MellaLix.Tests.Jobs
{
    /// <summary>
    /// Each benchmark mode run from the player program in batch mode (the runner reads the process's command line,
    /// so the player runs as a process of its own), checked on its exit code, its report and its images.
    /// </summary>
    public class BenchmarkModeTests : IDisposable
    {
        /// <summary>
        /// Passed as the -riftBenchmark value; it reappears in report names such as
        /// perf_bench_standalone.json, in B01's stageTag and in the COMPLETE log lines that B10 and
        /// B11 look for.
        /// </summary>
        private const string Tag = "bench";
        // A small screen keeps the PNG writes short; the images must come out at this size.
        private const int ScreenW = 320, ScreenH = 180;

        /// <summary>
        /// Outcome of one player process; Log holds stdout and stderr lines interleaved in the
        /// order they arrived.
        /// </summary>
        private sealed class BenchRun
        {
            public int ExitCode;
            public string OutDir;
            public string Log;
        }

        /// <summary>
        /// Every temp root made by RunPlayer on this instance, for Dispose to delete; xUnit builds
        /// one instance per test, so the list holds a single test's roots.
        /// </summary>
        private readonly List<string> _roots = new List<string>();

        /// <summary>
        /// Runs Player.dll (next to the tests) with -batchmode -riftBenchmark=bench -riftBenchmarkOut=&lt;temp&gt; and the
        /// mode's flags, under a fresh save home, with empty standard input; returns its exit code and output folder.
        /// </summary>
        private BenchRun RunPlayer(params string[] modeArgs)
        {
            // The "N" format gives 32 hex digits without dashes, so each run gets a folder of its
            // own even when tests run in parallel.
            string root = Path.Combine(Path.GetTempPath(), "mellalix_bench_" + Guid.NewGuid().ToString("N"));
            // Recorded before anything is created, so Dispose still tries to remove the root if
            // the run fails part way.
            _roots.Add(root);
            string home = Path.Combine(root, "home");
            // Not created here: the player has to make it, and Ok or Pngs fail when it is missing.
            string outDir = Path.Combine(root, "out");
            Directory.CreateDirectory(home);

            // UseShellExecute must be false for the stream redirection and for the Environment
            // entries set below to take effect.
            var psi = new ProcessStartInfo("dotnet")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = root,
            };
            // Player.dll is resolved in the test assembly's output folder, so the build must copy
            // it there.
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            // The rift flags use name=value form, while the screen size flags take their values as
            // separate arguments; the mode's own flags follow these.
            foreach (string a in new[] { "-batchmode", "-riftBenchmark=" + Tag, "-riftBenchmarkOut=" + outDir,
                         "-screen-width", ScreenW.ToString(), "-screen-height", ScreenH.ToString() })
                psi.ArgumentList.Add(a);
            foreach (string a in modeArgs) psi.ArgumentList.Add(a);
            // Both XDG variables point at the run's empty home folder, so each run gets its own
            // data and config location wherever the player resolves them from these variables.
            psi.Environment["XDG_DATA_HOME"] = home;
            psi.Environment["XDG_CONFIG_HOME"] = home;

            var log = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // The handlers run on pool threads, and stdout and stderr can fire at once, so
                // appends are locked; a null Data marks the end of a stream and is skipped.
                DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
                p.OutputDataReceived += keep;
                p.ErrorDataReceived += keep;
                p.Start();
                // Closing stdin at once gives the player an immediate end of input, so a read from
                // it returns instead of blocking the run.
                p.StandardInput.Close();
                // Async reading drains both pipes while the player runs, so it cannot stall on a
                // full output buffer; these calls must follow Start.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // 120_000 ms is the 120 s limit. On timeout Kill(true) ends the whole process tree
                // and Assert.Fail throws, so nothing below runs for a hung player.
                if (!p.WaitForExit(120_000))
                {
                    p.Kill(true);
                    Assert.Fail("The player did not quit within 120 s:\n" + Tail(log.ToString()));
                }
                // After the timed wait succeeds, this parameterless wait also lets the async
                // readers reach end of stream, so the log is complete before it is copied.
                p.WaitForExit();
                return new BenchRun { ExitCode = p.ExitCode, OutDir = outDir, Log = log.ToString() };
            }
        }

        /// <summary>
        /// Best effort: Directory.Delete's DirectoryNotFoundException is an IOException, so a root
        /// that never got created is ignored, as are locked or protected files.
        /// </summary>
        public void Dispose()
        {
            foreach (string r in _roots)
            {
                try { Directory.Delete(r, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Keeps the last 4000 characters for failure messages; for a 10000-character log that is
        /// characters 6000 through 9999.
        /// </summary>
        private static string Tail(string log) => log.Length > 4000 ? log.Substring(log.Length - 4000) : log;

        /// <summary>
        /// Checks run in order: exit code, exception marker, report existence, then parsing.
        /// JObject.Parse throws if the report is not a JSON object.
        /// </summary>
        private static JObject Ok(BenchRun run, string reportName)
        {
            Assert.True(run.ExitCode == 0, "exit " + run.ExitCode + ":\n" + Tail(run.Log));
            Assert.DoesNotContain("[Exception]", run.Log);
            string path = Path.Combine(run.OutDir, reportName);
            Assert.True(File.Exists(path), reportName + " not written:\n" + Tail(run.Log));
            return JObject.Parse(File.ReadAllText(path));
        }

        /// <summary>
        /// The same two checks as Ok, for modes that write stills only and no report.
        /// </summary>
        private static void AssertExit0(BenchRun run)
        {
            Assert.True(run.ExitCode == 0, "exit " + run.ExitCode + ":\n" + Tail(run.Log));
            Assert.DoesNotContain("[Exception]", run.Log);
        }

        /// <summary>Width and height from the PNG's header.</summary>
        private static (int W, int H) PngSize(string path)
        {
            // A PNG starts with an 8-byte signature and then the IHDR chunk's length and type at
            // bytes 8 to 15, so width and height are big-endian at 16 to 19 and 20 to 23; bytes 00
            // 00 01 40 give 320.
            byte[] b = File.ReadAllBytes(path);
            Assert.True(b.Length > 24 && b[1] == (byte)'P' && b[2] == (byte)'N' && b[3] == (byte)'G', path + " is no PNG");
            int w = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
            int h = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
            return (w, h);
        }

        /// <summary>The PNG names in a folder (relative to it, sorted); each must have the given size.</summary>
        private static List<string> Pngs(string dir, int w = ScreenW, int h = ScreenH, bool recursive = false)
        {
            Assert.True(Directory.Exists(dir), dir + " missing");
            // Paths are made relative with forward slashes, so recursive listings match report
            // entries such as "stills/Combat01.png" on any platform. The ordinal sort keeps the
            // order independent of culture, putting uppercase before lowercase.
            var names = Directory.GetFiles(dir, "*.png", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Select(f => Path.GetRelativePath(dir, f).Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal).ToList();
            // Every listed image, nested ones included, must have the requested size; the default
            // is the 320×180 passed on the command line.
            foreach (string n in names) Assert.Equal((w, h), PngSize(Path.Combine(dir, n)));
            return names;
        }

        /// <summary>
        /// Casts each token to string; a JSON null entry becomes null.
        /// </summary>
        private static string[] Strings(JToken arr) => arr.Select(t => (string)t).ToArray();

        /// <summary>
        /// In ordinal order; B12 and B13 compare the reports' skin lists against this sequence
        /// element by element, so the reports must use the same order.
        /// </summary>
        private static readonly string[] SkinIds = { "vex_classic", "vex_dawnbringer", "vex_empyrean", "vex_stargazer", "vex_surprise_party" };

        [Fact]
        public void B01_DefaultPerfRunMeasuresFramesAndCapturesBookmarks()
        {
            // A short warm-up (0.5 s or 10 frames) and a single 1 s measurement keep the run fast,
            // so the report's repetition and measure fields must echo these values.
            BenchRun run = RunPlayer("-riftWarmupSec=0.5", "-riftWarmupFrames=10", "-riftMeasureSec=1", "-riftRuns=1");
            JObject r = Ok(run, "perf_" + Tag + "_standalone.json");
            Assert.Equal(Tag, (string)r["stageTag"]);
            Assert.Equal(1, (int)r["repetitions"]);
            Assert.Equal(1f, (float)r["measureSecondsPerRun"]);
            Assert.True((int)r["warmupFrames"] >= 10);
            Assert.True((int)r["measuredFrames"] > 0);
            // Frames are 1/60 s of virtual time.
            Assert.InRange((float)r["avgFps"], 59f, 61f);
            // 1000 ms / 60 ≈ 16.67 ms, which the range 16.5–16.8 allows for rounding.
            Assert.InRange((float)r["avgFrameMs"], 16.5f, 16.8f);
            Assert.Equal(ScreenW, (int)r["screenWidth"]);
            Assert.Equal(ScreenH, (int)r["screenHeight"]);
            // Every canonical bookmark plus three motion shots, sorted the way Pngs sorts, so no
            // extra or missing image passes.
            var expected = RiftRenderBenchmarkRunner.CanonicalBookmarks.Select(b => b.Name + ".png")
                .Concat(new[] { "ShotM_Motion_0.png", "ShotM_Motion_1.png", "ShotM_Motion_2.png" })
                .OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(expected, Pngs(run.OutDir));
        }

        [Fact]
        public void B02_Stage4GameplayQaRunsItsFourSequences()
        {
            BenchRun run = RunPlayer("-riftStage4GameplayQa");
            JObject r = Ok(run, "gameplay_qa_report.json");
            // Vex's blast leap and knock-up lift him; his contact shadow stays on the ground.
            Assert.True((int)r["vexAirborneFramesChecked"] > 0);
            Assert.True((float)r["vexMaxAltitudeSeen"] > 0.2f);
            Assert.True((bool)r["vexAirborneShadowGroundedPass"]);
            Assert.True((bool)r["nightModeCaptured"]);
            Assert.True((bool)r["fowHiddenZeroShadowPass"]);
            // warwickLeapSmoothFade, reksaiBaronBurrowFade, deathAndPoolRecycle and largeUnitsSteepRampFade stay false
            // here: the enemy prefabs (with their ContactShadowDisc) aren't shipped, and the shipped nav grid is flat (no
            // terrain slopes).
            Assert.Equal(150, Pngs(Path.Combine(run.OutDir, "seq1_vex_jumps")).Count);
            // Frame counts per sequence folder; each folder's images must also be 320×180.
            Assert.Equal(165, Pngs(Path.Combine(run.OutDir, "seq2_enemies_leap_burrow_death")).Count);
            Assert.Equal(120, Pngs(Path.Combine(run.OutDir, "seq3_ramps_stairs_large_units")).Count);
            Assert.Equal(90, Pngs(Path.Combine(run.OutDir, "seq4_fow_night")).Count);
        }

        [Fact]
        public void B03_Stage5aQaReportsTheRequestedNormalsMode()
        {
            BenchRun run = RunPlayer("-riftStage5aQa", "-riftStage5aNormals=crease45");
            JObject r = Ok(run, "stage5a_qa_report.json");
            Assert.Equal("crease45", (string)r["mode"]);
            Assert.Equal(45f, (float)r["creaseAngleDeg"]);
            Assert.True((bool)r["allOutputNormalsUnitLength"]);
            foreach (string seq in new[] { "seq1_vex_animated", "seq2_minion_animated", "seq3_turret_orbit" })
                Assert.Equal(120, Pngs(Path.Combine(run.OutDir, seq)).Count);
        }

        [Fact]
        public void B04_Stage5aAll28QaRendersOnlyTheFilteredModels()
        {
            // Only 01_Vex and 02_MeleeMinion are rendered, and -riftSkipMotion drops the motion
            // shots.
            BenchRun run = RunPlayer("-riftStage5aAll28Qa", "-riftStage5aModels=01_Vex,02_MeleeMinion", "-riftSkipMotion");
            JObject r = Ok(run, "all28_standalone_stats.json");
            var models = (JArray)r["models"];
            // The total field must equal the array length, so the report cannot claim models it
            // does not list.
            Assert.Equal(models.Count, (int)r["totalRuntimeModels"]);
            // The report still lists every model: player 01, enemies 02-20, towers 21-26, blast cone 27.
            Assert.Equal(Enumerable.Range(1, 27), models.Select(m => (int)m["index"]));
            Assert.Equal("01_Vex", (string)models[0]["modelId"]);
            Assert.Equal("Player", (string)models[0]["category"]);
            Assert.Equal("Enemy", (string)models.Single(m => (string)m["modelId"] == "02_MeleeMinion")["category"]);
            Assert.True((bool)r["allModelsValidUnitNormals"]);
            Assert.Equal("off", (string)r["mode"]);
            // Only the two filtered models get a folder: three views and four poses each.
            Assert.Equal(new[] { "01_Vex", "02_MeleeMinion" },
                Directory.GetDirectories(run.OutDir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // Written in ordinal order because Pngs returns its names sorted.
            var views = new[] { "altlight.png", "anim_attack.png", "anim_death.png", "anim_idle.png", "anim_run.png", "close.png", "moba.png" };
            Assert.Equal(views, Pngs(Path.Combine(run.OutDir, "01_Vex")));
            Assert.Equal(views, Pngs(Path.Combine(run.OutDir, "02_MeleeMinion")));
        }

        [Fact]
        public void B05_Qa0ReproCapturesTheFilteredViews()
        {
            // One pass with no delay, Night weather only and two views, so exactly two images are
            // expected.
            BenchRun run = RunPlayer("-riftQa0Repro", "-riftQaReproPasses=1", "-riftQaReproDelaySec=0",
                "-riftQaWeathers=Night", "-riftQaViews=V03,V11");
            JObject r = Ok(run, "qa0_run_meta.json");
            Assert.Equal(1, (int)r["passes"]);
            Assert.Equal(new[] { "views/Night_V03_GolemBaron_RockChitin.png", "views/Night_V11_RiverBrushBrazier.png" },
                Strings(r["capturedRelativePaths"]));
            Assert.Equal(2, (int)r["totalImagesCaptured"]);
            Assert.Equal(new[] { "Night_V03_GolemBaron_RockChitin.png", "Night_V11_RiverBrushBrazier.png" },
                Pngs(Path.Combine(run.OutDir, "views")));
            // The night views count the local lights the ambient life system lit.
            Assert.True((int)r["v03NightActiveLocalLights"] > 0);
            Assert.True((int)r["v11NightActiveLocalLights"] > 0);
        }

        [Fact]
        public void B06_Phase7bShowcaseListsEveryStillAndSequenceFrame()
        {
            BenchRun run = RunPlayer("-riftPhase7bShowcase");
            JObject r = Ok(run, "phase7b_showcase_meta.json");
            string[] files = Strings(r["capturedFiles"]);
            List<string> onDisk = Pngs(run.OutDir, recursive: true);
            // Both sides are sorted, so every listed file exists and no unlisted PNG exists
            // anywhere under the output folder.
            Assert.Equal(onDisk, files.OrderBy(n => n, StringComparer.Ordinal));
            // Stills are counted by their "stills/" prefix and sequence frames by their "seq_"
            // prefix; both totals must match the disk.
            Assert.Equal(onDisk.Count(n => n.StartsWith("stills/")), (int)r["totalStillsCaptured"]);
            Assert.Equal(onDisk.Count(n => n.StartsWith("seq_")), (int)r["totalSequenceFramesCaptured"]);
            Assert.True((int)r["totalStillsCaptured"] > 0 && (int)r["totalSequenceFramesCaptured"] > 0);
            Assert.Equal(ScreenW, (int)r["screenWidth"]);
        }

        [Fact]
        public void B07_Phase7cShowcaseCapturesItsHudStills()
        {
            BenchRun run = RunPlayer("-riftPhase7cShowcase");
            JObject r = Ok(run, "phase7c_showcase_meta.json");
            string[] files = Strings(r["capturedFiles"]);
            Assert.Equal(18, (int)r["totalStillsCaptured"]);
            // The listing and the disk must match exactly, recursively.
            Assert.Equal(files.OrderBy(n => n, StringComparer.Ordinal), Pngs(run.OutDir, recursive: true));
            Assert.Contains("stills/A1_Hud_MidLane_Normal.png", files);
            Assert.Contains("stills/D5_XRay_ForbiddenEnemyHidden_FoWAndBrush.png", files);
            Assert.False((bool)r["mobileLayout"]);
            Assert.Equal(ScreenW, (int)r["screenWidth"]);
            // Of D5's four enemies, the fog hides the two whose sight line from the player crosses brush 1 of the shipped
            // nav grid; the other two stand in open ground that he sees.
            Assert.Equal(2, (int)r["forbiddenHiddenEnemyRenderersVisible"]);
        }

        [Fact]
        public void B08_Phase7cSingleShotWritesOneStillAndItsMeta()
        {
            BenchRun run = RunPlayer("-riftPhase7cShowcase", "-riftPhase7cSingleShot=Combat01");
            JObject r = Ok(run, "phase7c_meta_Combat01.json");
            // Single-shot mode names its meta after the shot and captures that shot only.
            Assert.Equal(1, (int)r["totalStillsCaptured"]);
            Assert.Equal(new[] { "stills/Combat01.png" }, Strings(r["capturedFiles"]));
            Assert.Equal(new[] { "stills/Combat01.png" }, Pngs(run.OutDir, recursive: true));
            // The full showcase meta must not be written in this mode.
            Assert.False(File.Exists(Path.Combine(run.OutDir, "phase7c_showcase_meta.json")));
        }

        [Fact]
        public void B09_Phase7dShowcaseResizesAndLogsEachShot()
        {
            // -riftWidth and -riftHeight override the 320×180 screen flags, so Pngs is given
            // 640×480 below.
            BenchRun run = RunPlayer("-riftPhase7dShowcase", "-riftWidth=640", "-riftHeight=480");
            JObject r = Ok(run, "phase7d_showcase_meta.json");
            // The showcase sets its own resolution first.
            Assert.Equal(640, (int)r["screenWidth"]);
            Assert.Equal(480, (int)r["screenHeight"]);
            var shots = (JArray)r["shots"];
            Assert.Equal(shots.Count, (int)r["totalStillsCaptured"]);
            Assert.True(shots.Count > 0);
            // Each shot id names one still, and no other still may exist.
            Assert.Equal(shots.Select(s => (string)s["id"] + ".png").OrderBy(n => n, StringComparer.Ordinal),
                Pngs(Path.Combine(run.OutDir, "stills"), 640, 480));
            // Every shot must carry one of these four weather names.
            Assert.All(shots, s => Assert.Contains((string)s["weather"], new[] { "Day", "Dusk", "Night", "Rain" }));
            Assert.Contains("BlueFountainCenter=", (string)r["probeSummary"]);
        }

        [Fact]
        public void B10_Phase8b4ShowcaseCapturesItsEightScenes()
        {
            BenchRun run = RunPlayer("-riftPhase8b4Showcase");
            // No report exists, so the checks rest on exit code, log and file names.
            AssertExit0(run);
            // This mode writes stills only (no report file).
            var expected = new[]
            {
                "C01_Vex_CloseUp", "C03_Vex_VsTerrainBrush", "C04_Minions_Showcase", "C05_Monsters_Showcase",
                "C06_Combat_GameplayCam_Day", "C06_Combat_GameplayCam_Night", "C07_Vex_OccludedXRay_Stencil4", "C08_SettingsUI_GraphicsTab",
            }.Select(n => n + ".png").OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(expected, Pngs(Path.Combine(run.OutDir, "stills")));
            Assert.Contains("[Phase8B4] Showcase COMPLETE '" + Tag + "'", run.Log);
        }

        [Fact]
        public void B11_Phase8b5ShowcaseCapturesItsNineteenStills()
        {
            BenchRun run = RunPlayer("-riftPhase8b5Showcase");
            AssertExit0(run);
            // This mode writes stills only (no report file): B5_01 .. B5_19.
            List<string> stills = Pngs(Path.Combine(run.OutDir, "stills"));
            // Substring(0, 6) takes the "B5_NN_" prefix; D2 pads, so i = 4 gives "B5_04_", and the
            // zero padding makes the ordinal sort follow numeric order. A name shorter than six
            // characters throws here.
            Assert.Equal(Enumerable.Range(1, 19).Select(i => $"B5_{i:D2}_"), stills.Select(n => n.Substring(0, 6)));
            Assert.Contains("B5_04_BlueTurret_GameplayCam_Rain.png", stills);
            Assert.Contains("[Phase8B5] Showcase COMPLETE '" + Tag + "'", run.Log);
        }

        [Fact]
        public void B12_VexSkinShowcaseReportsEverySkinAndSwitchCycle()
        {
            BenchRun run = RunPlayer("-riftVexSkinShowcase");
            JObject r = Ok(run, "skin_showcase_report.json");
            var skins = (JArray)r["skins"];
            Assert.Equal(SkinIds, skins.Select(s => (string)s["skinId"]));
            // appliedOk is false for every skin: the skins' visual profiles (art) aren't shipped.
            var cycles = (JArray)r["switchCycles"];
            Assert.Equal(10, cycles.Count);
            // Ten cycles are two rounds over the five skins; the last entry switches back to
            // vex_classic.
            Assert.Equal(new[] { 1, 1, 1, 1, 1, 2, 2, 2, 2, 2 }, cycles.Select(c => (int)c["cycle"]));
            Assert.Equal("vex_classic", (string)cycles.Last()["skinId"]);
            Assert.Equal(ScreenW, (int)r["width"]);
            Assert.Equal(12f, (float)r["freezeTimeSec"]);
            // 5 skins × 3 views = 15 stills, named skinId_view.png.
            var expected = SkinIds.SelectMany(id => new[] { "FullMoba", "FrontClose", "ShadowClose" }.Select(v => id + "_" + v + ".png"))
                .OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(expected, Pngs(Path.Combine(run.OutDir, "stills")));
        }

        [Fact]
        public void B13_VexStep4ShowcaseStartsAndCleansUpEveryRecall()
        {
            BenchRun run = RunPlayer("-riftVexStep4Showcase");
            JObject r = Ok(run, "step4_vfx_recall_report.json");
            var skins = (JArray)r["skins"];
            Assert.Equal(SkinIds, skins.Select(s => (string)s["skinId"]));
            Assert.All(skins, s =>
            {
                Assert.True((bool)s["recallStartedOk"]);
                Assert.True((bool)s["recallPropHiddenAfterStop"]);
            });
            // recallPropActiveDuringChannel stays false: the recall prop's material (art) isn't shipped.
            var cycles = (JArray)r["switchRecallCycles"];
            Assert.Equal(10, cycles.Count);
            Assert.All(cycles, c => Assert.True((bool)c["recallPropRestored"]));
            // Exactly one recall VFX root must be left after all cycles.
            Assert.Equal(1, (int)r["finalRecallVfxRootCount"]);
            Assert.True((bool)r["finalVanillaParityTheme"]);
            var shots = new[] { "01_PassiveGloom", "02_Q_MistralBolt", "03_W_PersonalSpace", "04_E_LoomingDarkness", "05_R_ShadowSurge", "06_Recall" };
            // 5 skins × 6 shots = 30 stills.
            var expected = SkinIds.SelectMany(id => shots.Select(s => id + "_" + s + ".png")).OrderBy(n => n, StringComparer.Ordinal);
            Assert.Equal(expected, Pngs(Path.Combine(run.OutDir, "stills")));
        }

        [Fact]
        public void B14_VexStep6UiQaPassesTheSkinsGalleryChecks()
        {
            BenchRun run = RunPlayer("-riftVexStep6UiQa");
            JObject r = Ok(run, "step6_ui_qa_report.json");
            Assert.Equal(5, (int)r["cardCount"]);
            Assert.True((bool)r["lockedEquipBlockedForAllFour"]);
            Assert.True((bool)r["redeemSuccess"]);
            Assert.True((bool)r["surpriseEquippedAfterRedeem"]);
            Assert.Equal("Clear 25 waves in a single run", (string)r["empyreanRequirement"]);
            Assert.True((bool)r["passed"]);
            string[] files = Strings(r["capturedFiles"]);
            // Ten captured files, which must be exactly the top-level PNGs.
            Assert.Equal(10, files.Length);
            Assert.Equal(files.OrderBy(n => n, StringComparer.Ordinal), Pngs(run.OutDir));
            // The isolated save used for the session is removed again.
            Assert.False(File.Exists(Path.Combine(run.OutDir, "_isolated_step6_uiqa_skins.json")));
        }

        [Fact]
        public void B15_Phase7VisualQaCapturesItsElevenShots()
        {
            BenchRun run = RunPlayer("-riftPhase7VisualQa");
            AssertExit0(run);
            // This mode writes stills only (no report file).
            var expected = new[]
            {
                "01_bot_river_night_fixed", "02_bot_river_day_fixed", "03_boon_cards_setA", "04_boon_cards_setB",
                "05_vista_bot_se_day", "06_vista_east_wall_day", "07_vista_top_ne_redbase_day", "08_vista_north_rim_day",
                "09_vista_bot_se_dusk", "10_mgs4_threat_ring_day", "11_mgs4_threat_ring_night",
            }.Select(n => n + ".png");
            // Not re-sorted: the two-digit prefixes already put these names in ordinal order, and
            // Assert.Equal compares them in sequence.
            Assert.Equal(expected, Pngs(run.OutDir));
            // The completion line shows the mode ran to its end, since no report confirms it.
            Assert.Contains("[Phase7VisualQa] COMPLETE", run.Log);
        }
    }
}
