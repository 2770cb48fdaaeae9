// Stand-in for Unity's canvas update pass (CanvasUpdateRegistry): once a frame, root canvases follow the screen and dirty Graphics rebuild their meshes.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    internal static class UiFrameUpdate
    {
        private static readonly List<Graphic> s_Queue = new List<Graphic>();
        private static readonly HashSet<Graphic> s_Queued = new HashSet<Graphic>();
        private static readonly VertexHelper s_Helper = new VertexHelper();
        private static bool s_Hooked;

        /// <summary>Subscribes the canvas pass to EngineHost.AfterLateUpdate and the reset to EngineHost.Resetting (once).</summary>
        internal static void EnsureHooked()
        {
            if (s_Hooked)
            {
                return;
            }

            s_Hooked = true;
            EngineHost.AfterLateUpdate += Run;
            EngineHost.Resetting += ResetState;
        }

        /// <summary>A new boot: forget the UI registries of the previous session.</summary>
        private static void ResetState()
        {
            s_Queue.Clear();
            s_Queued.Clear();
            Canvas.ResetRegistry();
            Selectable.ResetRegistry();
            UnityEngine.EventSystems.EventSystem.ResetRegistry();
            TMPro.TMP_InputField.ResetFocus();
        }

        internal static void QueueRebuild(Graphic g)
        {
            EnsureHooked();
            if (s_Queued.Add(g))
            {
                s_Queue.Add(g);
            }
        }

        /// <summary>
        /// The frame's canvas pass (after LateUpdate): canvas scalers and root canvas rects first, then
        /// OnPopulateMesh for each queued Graphic that is still alive and active.
        /// </summary>
        internal static void Run()
        {
            List<Canvas> canvases = Canvas.allCanvases;
            for (int i = 0; i < canvases.Count; i++)
            {
                Canvas c = canvases[i];
                CanvasScaler scaler = c.GetComponent<CanvasScaler>();
                if (scaler != null && scaler.isActiveAndEnabled)
                {
                    scaler.Apply();
                }

                c.UpdateRootRect();
            }

            if (s_Queue.Count == 0)
            {
                return;
            }

            Graphic[] batch = s_Queue.ToArray();
            s_Queue.Clear();
            s_Queued.Clear();
            for (int i = 0; i < batch.Length; i++)
            {
                Graphic g = batch[i];
                if (g == null || !g.IsActive() || !g.isDirty)
                {
                    continue;
                }

                try
                {
                    g.Rebuild(s_Helper);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
