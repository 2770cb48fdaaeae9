// Stand-in for Unity's SceneManager and Scene: scenes come from the host's scene table; loads apply at the end of the frame (old scene's objects destroyed, the builder runs, sceneLoaded fires).
using System;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }

    public struct Scene
    {
        private readonly SceneData m_Data;

        internal Scene(SceneData data)
        {
            m_Data = data;
        }

        public string name => m_Data != null ? m_Data.Name : null;

        public override string ToString() => name;
    }

    public static class SceneManager
    {
        /// <summary>After a scene's objects have had Awake and OnEnable, before their Start.</summary>
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene()
        {
            return new Scene(Engine.ActiveScene);
        }

        /// <summary>Loads at the end of the current frame.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            Engine.QueueSceneLoad(sceneName, mode, false);
        }

        /// <summary>Loads at the end of the current frame; the operation is done from then on (null for an unknown scene).</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            return Engine.QueueSceneLoad(sceneName, mode, true);
        }

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Action<Scene, LoadSceneMode> handlers = sceneLoaded;
            if (handlers == null)
            {
                return;
            }

            foreach (Action<Scene, LoadSceneMode> h in handlers.GetInvocationList())
            {
                try
                {
                    h(scene, mode);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal static void Reset()
        {
            sceneLoaded = null;
        }
    }
}
