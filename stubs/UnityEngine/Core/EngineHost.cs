// Stand-in only (no Unity counterpart): the host's side of the engine, used by the player program and tests: Boot with a scene table, run frames, quit state, roots, log hooks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// The scenes the game can load, in build order (index 0 is loaded by Boot). Each scene is a name
    /// and an action that creates its root GameObjects.
    /// <code>new SceneTable { { "MainMenu", BuildMenu }, { "Arena_SummonersRift", BuildArena } }</code>
    /// </summary>
    public sealed class SceneTable : IEnumerable<KeyValuePair<string, Action>>
    {
        private readonly List<KeyValuePair<string, Action>> m_Scenes = new List<KeyValuePair<string, Action>>();

        public void Add(string name, Action build)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A scene needs a name.", nameof(name));
            }

            m_Scenes.Add(new KeyValuePair<string, Action>(name, build));
        }

        public int Count => m_Scenes.Count;

        public IEnumerator<KeyValuePair<string, Action>> GetEnumerator() => m_Scenes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => m_Scenes.GetEnumerator();
    }

    public static class EngineHost
    {
        private static readonly Dictionary<Assembly, List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>> s_InitMethods =
            new Dictionary<Assembly, List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>>();

        private static string[] s_Args = Array.Empty<string>();
        private static bool s_Booted;

        /// <summary>Raised by Boot after the engine state is cleared, before any game code runs (other stand-in parts reset here, e.g. input).</summary>
        public static event Action Resetting;

        /// <summary>Raised each frame after time advances, before Start and Update (input latches the frame's state here).</summary>
        public static event Action BeforeUpdate;

        /// <summary>Raised each frame after LateUpdate, before WaitForEndOfFrame coroutines (the UI canvas pass runs here).</summary>
        public static event Action AfterLateUpdate;

        /// <summary>Every Debug message with its level (also written to standard error while EchoLogs is true).</summary>
        public static event Action<LogType, string> Logged;

        /// <summary>Debug messages go to standard error as "[Level] message" (default true).</summary>
        public static bool EchoLogs { get; set; } = true;

        public static bool IsBooted => s_Booted;

        /// <summary>Set by Application.Quit; the host ends its loop.</summary>
        public static bool QuitRequested { get; private set; }

        public static int ExitCode { get; private set; }

        /// <summary>The arguments Boot was given (Unity player arguments).</summary>
        public static IReadOnlyList<string> CommandLineArgs => s_Args;

        /// <summary>The root GameObjects of the loaded scenes in hierarchy order, then the DontDestroyOnLoad ones (a snapshot).</summary>
        public static IReadOnlyList<GameObject> RootObjects => Engine.CollectRoots();

        /// <summary>Names of the scenes in the table, in build order.</summary>
        public static IReadOnlyList<string> SceneNames
        {
            get
            {
                var names = new List<string>();
                foreach (KeyValuePair<string, Action> s in Engine.s_SceneTable)
                {
                    names.Add(s.Key);
                }

                return names;
            }
        }

        /// <summary>
        /// Starts the game as the Unity player does: resets every engine state (objects, time, screen,
        /// random seed, resources, quit state; then Resetting), reads the player arguments (-batchmode,
        /// -screen-width N, -screen-height N), runs the [RuntimeInitializeOnLoadMethod] methods of the
        /// given assemblies at their load points (SubsystemRegistration, AfterAssembliesLoaded,
        /// BeforeSplashScreen, BeforeSceneLoad), loads scene 0 of the table (Awake/OnEnable of its objects,
        /// sceneLoaded), then runs the AfterSceneLoad methods. Objects left from an earlier Boot are
        /// destroyed first (with their OnDisable/OnDestroy).
        /// </summary>
        public static void Boot(string[] args, SceneTable scenes, params Assembly[] gameAssemblies)
        {
            if (s_Booted)
            {
                Shutdown();
            }

            s_Args = args != null ? (string[])args.Clone() : Array.Empty<string>();

            Engine.ResetState();
            Object.ResetIds();
            Time.Reset();
            Random.InitState(0);
            Resources.Reset();
            SceneManager.Reset();
            Cursor.Reset();
            QuitRequested = false;
            ExitCode = 0;

            int width = IntArg("-screen-width", 1920);
            int height = IntArg("-screen-height", 1080);
            Screen.Reset(width > 0 ? width : 1920, height > 0 ? height : 1080);
            Application.Reset(HasArg("-batchmode"));

            if (scenes != null)
            {
                foreach (KeyValuePair<string, Action> s in scenes)
                {
                    Engine.s_SceneTable.Add(s);
                }
            }

            s_Booted = true;
            Raise(Resetting);

            var methods = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            if (gameAssemblies != null)
            {
                foreach (Assembly a in gameAssemblies)
                {
                    if (a != null)
                    {
                        methods.AddRange(InitMethodsOf(a));
                    }
                }
            }

            RunInit(methods, RuntimeInitializeLoadType.SubsystemRegistration);
            RunInit(methods, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunInit(methods, RuntimeInitializeLoadType.BeforeSplashScreen);
            RunInit(methods, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (Engine.s_SceneTable.Count > 0)
            {
                Engine.LoadSceneNow(0, LoadSceneMode.Single, true);
            }

            RunInit(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>
        /// One frame: time advances 1/60 s (scaled by timeScale), BeforeUpdate, Start for components not
        /// yet started, Update, coroutines waiting on null/WaitForSeconds/operations, LateUpdate,
        /// AfterLateUpdate, WaitForEndOfFrame coroutines, then pending Destroys, SetResolution and scene
        /// loads. Exceptions from game code are logged (Debug.LogException) and the frame goes on.
        /// </summary>
        public static void RunFrame()
        {
            if (!s_Booted)
            {
                throw new InvalidOperationException("EngineHost.Boot must run before frames.");
            }

            if (Engine.s_InFrame)
            {
                throw new InvalidOperationException("RunFrame was called from inside a frame.");
            }

            Engine.RunFrame(BeforeUpdate, AfterLateUpdate);
        }

        /// <summary>Runs up to n frames, stopping early once Application.Quit has been called. Returns the frames run.</summary>
        public static int RunFrames(int n)
        {
            int run = 0;
            while (run < n && !QuitRequested)
            {
                RunFrame();
                run++;
            }

            return run;
        }

        /// <summary>Ends the session as the player does on quit: every object is destroyed (OnDisable, OnDestroy).</summary>
        public static void Shutdown()
        {
            if (!s_Booted)
            {
                return;
            }

            Engine.DestroyEverything();
            s_Booted = false;
        }

        internal static void RequestQuit(int exitCode)
        {
            if (!QuitRequested)
            {
                QuitRequested = true;
                ExitCode = exitCode;
            }
        }

        internal static void Write(LogType type, string message)
        {
            if (EchoLogs)
            {
                Console.Error.WriteLine("[" + type + "] " + message);
            }

            Action<LogType, string> handlers = Logged;
            if (handlers != null)
            {
                try
                {
                    handlers(type, message);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("[Exception] in EngineHost.Logged handler: " + e);
                }
            }
        }

        private static void Raise(Action hook)
        {
            if (hook == null)
            {
                return;
            }

            foreach (Action h in hook.GetInvocationList())
            {
                try
                {
                    h();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        private static bool HasArg(string name)
        {
            for (int i = 0; i < s_Args.Length; i++)
            {
                if (string.Equals(s_Args[i], name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        private static int IntArg(string name, int fallback)
        {
            for (int i = 0; i + 1 < s_Args.Length; i++)
            {
                if (string.Equals(s_Args[i], name, StringComparison.OrdinalIgnoreCase)
                    && int.TryParse(s_Args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    return value;
                }
            }

            return fallback;
        }

        private static List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> InitMethodsOf(Assembly assembly)
        {
            if (s_InitMethods.TryGetValue(assembly, out var list))
            {
                return list;
            }

            list = new List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>>();
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                types = Array.FindAll(e.Types, t => t != null);
            }

            foreach (Type t in types)
            {
                if (t.IsGenericTypeDefinition)
                {
                    continue;
                }

                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                    if (attr != null && m.GetParameters().Length == 0 && !m.IsGenericMethodDefinition)
                    {
                        list.Add(new KeyValuePair<RuntimeInitializeLoadType, MethodInfo>(attr.loadType, m));
                    }
                }
            }

            s_InitMethods[assembly] = list;
            return list;
        }

        private static void RunInit(List<KeyValuePair<RuntimeInitializeLoadType, MethodInfo>> methods, RuntimeInitializeLoadType point)
        {
            for (int i = 0; i < methods.Count; i++)
            {
                if (methods[i].Key != point)
                {
                    continue;
                }

                try
                {
                    methods[i].Value.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
