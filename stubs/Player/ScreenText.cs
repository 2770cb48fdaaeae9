// Stand-in for the Unity player's part: what the screen shows, as text (active scene, then each active canvas's visible texts and buttons).
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MellaLix.PlayerHost
{
    public static class ScreenText
    {
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public static string Plain(string text) => text == null ? string.Empty : Tags.Replace(text, string.Empty).Trim();

        public static string Render()
        {
            var sb = new StringBuilder();
            sb.Append("scene: ").AppendLine(SceneManager.GetActiveScene().name);
            foreach (GameObject root in EngineHost.RootObjects)
            {
                foreach (Canvas canvas in root.GetComponentsInChildren<Canvas>(false))
                {
                    if (!canvas.isActiveAndEnabled || !canvas.isRootCanvas) continue;
                    sb.Append("canvas ").AppendLine(canvas.name);
                    Walk(canvas.transform, 1, sb);
                }
            }
            return sb.ToString();
        }

        private static void Walk(Transform t, int depth, StringBuilder sb)
        {
            if (!t.gameObject.activeInHierarchy || Hidden(t)) return;
            string line = null;
            Selectable sel = t.GetComponent<Selectable>();
            if (sel is Button button)
            {
                string label = Label(t);
                string state = !Interactable(button) ? " (disabled)" : EventSystem.current != null && EventSystem.current.currentSelectedGameObject == t.gameObject ? " (selected)" : "";
                line = "[" + (label.Length > 0 ? label : t.name) + "]" + state;
            }
            else if (t.GetComponent<TMP_Text>() is TMP_Text text && text.enabled && text.color.a > 0.01f && Plain(text.text).Length > 0
                     && t.GetComponentInParent<Button>() == null)
            {
                line = Plain(text.text).Replace("\n", " / ");
            }
            if (line != null) sb.Append(' ', depth * 2).AppendLine(line);
            if (sel is Button) return;
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), line != null ? depth + 1 : depth, sb);
        }

        /// <summary>A canvas group faded out (alpha 0) hides what is under it.</summary>
        private static bool Hidden(Transform t)
        {
            CanvasGroup g = t.GetComponent<CanvasGroup>();
            // Only this group's own alpha is compared with the threshold. Unity draws with the
            // product of nested group alphas, so two half-faded groups still show here.
            return g != null && g.enabled && g.alpha <= 0.01f;
        }

        public static string Label(Transform t)
        {
            var parts = new List<string>();
            foreach (TMP_Text text in t.GetComponentsInChildren<TMP_Text>(false))
            {
                string p = Plain(text.text);
                if (p.Length > 0) parts.Add(p.Replace("\n", " "));
            }
            return string.Join(" ", parts);
        }

        public static bool Interactable(Selectable s)
        {
            if (!s.IsInteractable()) return false;
            for (Transform p = s.transform; p != null; p = p.parent)
            {
                CanvasGroup g = p.GetComponent<CanvasGroup>();
                // A group that does not block raycasts counts as not interactable here too. In
                // Unity that setting only stops pointer events from reaching the selectable, and
                // Selectable.IsInteractable does not check it.
                if (g != null && g.enabled && (!g.interactable || !g.blocksRaycasts)) return false;
                if (g != null && g.ignoreParentGroups) break;
            }
            return true;
        }
    }
}
