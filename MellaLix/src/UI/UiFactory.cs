using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MellaLix.Audio;

namespace MellaLix.UI
{
    /// <summary>
    /// Builds the uGUI / TextMeshPro pieces every screen is made of. Each method makes a named
    /// GameObject with a RectTransform under the parent, places it, styles it from UiTheme and
    /// returns its main component. Callers usually re-anchor the result.
    /// </summary>
    public static class UiFactory
    {
        /// <summary>Side of the centre diamond on a hairline at size 1, in reference pixels.</summary>
        private const float DiamondBaseSize = 16f;
        // Horizontal band of the arch's stone column that the pin masks cover.
        private const float PinMaskMinX = 0.135f;
        private const float PinMaskMaxX = 0.405f;

        private static Sprite _whiteSprite;

        /// <summary>A cached 1x1 white sprite, the plain fill behind every tinted panel.</summary>
        public static Sprite WhiteSprite
        {
            get
            {
                if (_whiteSprite == null)
                {
                    var tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                    tex.name = "UiWhite";
                    tex.SetPixels(new[] { Color.white });
                    tex.Apply();
                    _whiteSprite = Sprite.Create(tex, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 100f);
                }
                return _whiteSprite;
            }
        }

        // ── Canvas ───────────────────────────────────────────────────────

        /// <summary>
        /// Screen-space overlay canvas scaled from a 1920x1080 reference, with a raycaster so its
        /// buttons take pointer input. Higher sorting orders draw on top.
        /// </summary>
        public static Canvas CreateRootCanvas(string name, int sortingOrder = 0)
        {
            var go = new GameObject(name);
            go.AddComponent<RectTransform>();
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return canvas;
        }

        // ── Rects and panels ─────────────────────────────────────────────

        /// <summary>An empty rect filling the given anchor box.</summary>
        public static RectTransform CreateAnchoredRect(string name, RectTransform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            return CreateRect(name, parent, anchorMin, anchorMax, Vector2.zero, Vector2.zero);
        }

        /// <summary>A flat colour panel stretched over the whole parent.</summary>
        public static RectTransform CreatePanel(string name, Transform parent, Color color)
        {
            return CreatePanel(name, parent, color, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }

        /// <summary>A flat colour panel. Raycast false lets clicks through to what is beneath.</summary>
        public static RectTransform CreatePanel(string name, Transform parent, Color color,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, bool raycast = true)
        {
            RectTransform rt = CreateRect(name, parent, anchorMin, anchorMax, offsetMin, offsetMax);
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = WhiteSprite;
            img.color = color;
            img.raycastTarget = raycast;
            return rt;
        }

        /// <summary>An ornate frame stretched over the whole parent.</summary>
        public static RectTransform CreateOrnatePanel(string name, Transform parent, Sprite frame, Color tint)
        {
            return CreateOrnatePanel(name, parent, frame, tint, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
        }

        /// <summary>
        /// A panel drawn with an authored frame sprite (nine-sliced when the sprite has borders)
        /// and tinted. Without the sprite it falls back to an obsidian inlay with a bronze edge.
        /// </summary>
        public static RectTransform CreateOrnatePanel(string name, Transform parent, Sprite frame, Color tint,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, bool raycast = true)
        {
            RectTransform rt = CreateRect(name, parent, anchorMin, anchorMax, offsetMin, offsetMax);
            Image img = rt.gameObject.AddComponent<Image>();
            if (frame != null)
            {
                img.sprite = frame;
                img.type = frame.border.sqrMagnitude > 0.01f ? Image.Type.Sliced : Image.Type.Simple;
                img.color = tint;
            }
            else
            {
                img.sprite = WhiteSprite;
                img.color = UiTheme.ObsidianInlay;
                AddBronzeEdge(rt.gameObject);
            }
            img.raycastTarget = raycast;
            return rt;
        }

        /// <summary>
        /// Header plaque band. bandThickness is the band's thickness in reference pixels (its height
        /// for a horizontal plaque): the sliced ends keep their authored proportions at that size.
        /// </summary>
        public static RectTransform CreateBannerPlaque(string name, Transform parent,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, float bandThickness)
        {
            RectTransform rt = CreateRect(name, parent, anchorMin, anchorMax, offsetMin, offsetMax);
            Image img = rt.gameObject.AddComponent<Image>();
            Sprite plaque = UiTheme.FrameBannerPlaque;
            if (plaque != null)
            {
                img.sprite = plaque;
                img.color = Color.white;
                if (plaque.border.sqrMagnitude > 0.01f)
                {
                    img.type = Image.Type.Sliced;
                    // Same scaling as GameplayHUD.CreateSlicedChrome: the whole sprite height maps
                    // onto bandThickness.
                    float spriteH = plaque.rect.height * 100f / Mathf.Max(1f, plaque.pixelsPerUnit);
                    img.pixelsPerUnitMultiplier = Mathf.Max(0.05f, spriteH / Mathf.Max(1f, bandThickness));
                }
            }
            else
            {
                img.sprite = WhiteSprite;
                img.color = new Color(UiTheme.VexPlumMid.r, UiTheme.VexPlumMid.g, UiTheme.VexPlumMid.b, 0.94f);
                AddBronzeEdge(rt.gameObject);
            }
            img.raycastTarget = false;
            return rt;
        }

        /// <summary>A plain bronze rule; its thickness comes from the offsets.</summary>
        public static RectTransform CreateDivider(string name, Transform parent,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            RectTransform rt = CreateRect(name, parent, anchorMin, anchorMax, offsetMin, offsetMax);
            CreateFill(rt, new Color(UiTheme.BronzeMid.r, UiTheme.BronzeMid.g, UiTheme.BronzeMid.b, 0.7f));
            return rt;
        }

        /// <summary>
        /// A bronze hairline with a champagne diamond at its middle. size scales the diamond
        /// (1 = 16 reference pixels).
        /// </summary>
        public static RectTransform CreateDiamondHairline(string name, Transform parent,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, float size)
        {
            RectTransform rt = CreateRect(name, parent, anchorMin, anchorMax, offsetMin, offsetMax);
            CreateFill(rt, new Color(UiTheme.BronzeMid.r, UiTheme.BronzeMid.g, UiTheme.BronzeMid.b, 0.85f));

            RectTransform diamond = CreateRect("Diamond", rt, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            float side = DiamondBaseSize * size;
            diamond.sizeDelta = new Vector2(side, side);
            diamond.localRotation = Quaternion.Euler(0f, 0f, 45f);
            CreateFill(diamond, UiTheme.ChampagneGold);
            return rt;
        }

        /// <summary>
        /// Covers a band of the arch's stone column (yMin..yMax of the parent) so live text sits
        /// on a clean surface.
        /// </summary>
        public static RectTransform CreateArchPinMask(string name, RectTransform parent, float yMin, float yMax)
        {
            RectTransform rt = CreateRect(name, parent, new Vector2(PinMaskMinX, yMin), new Vector2(PinMaskMaxX, yMax),
                Vector2.zero, Vector2.zero);
            CreateFill(rt, new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.86f));
            return rt;
        }

        // ── Text ─────────────────────────────────────────────────────────

        /// <summary>Text stretched over the parent; callers inset it with offsets.</summary>
        public static TextMeshProUGUI CreateText(string name, Transform parent, string text, float size, Color color,
            TextAlignmentOptions alignment, FontStyles style)
        {
            RectTransform rt = CreateRect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            TextMeshProUGUI tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = color;
            tmp.alignment = alignment;
            tmp.fontStyle = style;
            // Labels never take clicks; the button or panel behind them does.
            tmp.raycastTarget = false;
            return tmp;
        }

        // ── Buttons ──────────────────────────────────────────────────────

        /// <summary>
        /// A framed button with a centred label child named "Label". Primary buttons use the gold
        /// frame and bronze text, others the secondary frame and parchment text. Presentation
        /// buttons set their label in the engraved style. The click plays the UI click, then
        /// onClick.
        /// </summary>
        public static Button CreateOrnateButton(string name, Transform parent, string label, bool isPrimary,
            float fontSize, Action onClick, bool presentation = false)
        {
            RectTransform rt = CreateRect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            GameObject go = rt.gameObject;

            Image img = go.AddComponent<Image>();
            Sprite frame = isPrimary ? UiTheme.FrameButtonPrimary : UiTheme.FrameButtonSecondary;
            if (frame != null)
            {
                img.sprite = frame;
                img.type = frame.border.sqrMagnitude > 0.01f ? Image.Type.Sliced : Image.Type.Simple;
                img.color = Color.white;
            }
            else
            {
                img.sprite = WhiteSprite;
                img.color = isPrimary ? UiTheme.VexPlumAccent : UiTheme.VexPlumMid;
                AddBronzeEdge(go);
            }
            img.raycastTarget = true;

            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            SkinsGalleryUI.ConfigureButtonColors(btn);
            go.AddComponent<UiButtonJuice>().Configure(null, 1.04f);

            TextMeshProUGUI text = CreateText("Label", rt, label, fontSize,
                isPrimary ? UiTheme.BronzeBright : UiTheme.ParchmentIvory, TextAlignmentOptions.Center, FontStyles.Bold);
            if (presentation)
                UiTheme.ApplyEngravedSerifStyle(text, gold: isPrimary);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.enableAutoSizing = true;
            text.fontSizeMin = fontSize * 0.6f;
            text.fontSizeMax = fontSize;
            text.rectTransform.offsetMin = new Vector2(12f, 4f);
            text.rectTransform.offsetMax = new Vector2(-12f, -4f);

            btn.onClick.AddListener(() =>
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.8f, 0.05f);
                onClick?.Invoke();
            });
            return btn;
        }

        /// <summary>
        /// A campaign menu row: icon and label over a hover band with a thin underline, lit by
        /// UiLuxuryRowHighlight rather than button tints.
        /// </summary>
        public static Button CreateLuxuryMenuRow(string name, RectTransform parent, Sprite icon, string label,
            float fontSize, Action onClick, out UiLuxuryRowHighlight highlight, out Image iconImage,
            out TextMeshProUGUI labelText)
        {
            RectTransform rt = CreateRect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            GameObject go = rt.gameObject;

            // Transparent hit area over the whole row.
            Image hit = go.AddComponent<Image>();
            hit.sprite = WhiteSprite;
            hit.color = new Color(1f, 1f, 1f, 0f);
            hit.raycastTarget = true;

            RectTransform hoverRt = CreateRect("HoverBg", rt, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image hoverBg = CreateFill(hoverRt, new Color(UiTheme.VexPlumMid.r, UiTheme.VexPlumMid.g, UiTheme.VexPlumMid.b, 0f));

            RectTransform underlineRt = CreateRect("Underline", rt, new Vector2(0.155f, 0f), new Vector2(0.9f, 0f),
                new Vector2(0f, 1f), new Vector2(0f, 2.5f));
            Image underline = CreateFill(underlineRt, UiTheme.ChampagneGold);

            RectTransform iconRt = CreateRect("Icon", rt, new Vector2(0.015f, 0.1f), new Vector2(0.093f, 0.9f),
                Vector2.zero, Vector2.zero);
            iconImage = iconRt.gameObject.AddComponent<Image>();
            iconImage.sprite = icon != null ? icon : UiTheme.CircleSprite;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;

            labelText = CreateText("Label", rt, label, fontSize, UiTheme.ParchmentMuted,
                TextAlignmentOptions.Left, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(labelText);
            labelText.textWrappingMode = TextWrappingModes.NoWrap;
            labelText.rectTransform.anchorMin = new Vector2(0.155f, 0f);

            Button btn = go.AddComponent<Button>();
            btn.targetGraphic = hit;
            btn.transition = Selectable.Transition.None;
            highlight = go.AddComponent<UiLuxuryRowHighlight>();
            highlight.Configure(hoverBg, iconImage, labelText, underline);

            btn.onClick.AddListener(() =>
            {
                AudioManager.Instance?.PlaySfx("sfx_ui_click", 0.8f, 0.05f);
                onClick?.Invoke();
            });
            return btn;
        }

        // ── Composite pieces ─────────────────────────────────────────────

        /// <summary>
        /// Circular Vex portrait in a bronze rim, size x size, centred on the parent until the
        /// caller places it. With showLevelGem a small gem at the lower right carries the level
        /// number; otherwise levelText is null.
        /// </summary>
        public static RectTransform CreatePortraitMedallion(string name, Transform parent, float size, bool showLevelGem,
            out TextMeshProUGUI levelText)
        {
            RectTransform root = CreateRect(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                Vector2.zero, Vector2.zero);
            root.sizeDelta = new Vector2(size, size);

            CreateImage("Rim", root, UiTheme.CircleSprite, UiTheme.BronzeMid, Vector2.zero, Vector2.one);
            GameplayHUD.BuildCircularPortrait("Portrait", root, new Vector2(0.06f, 0.06f), new Vector2(0.94f, 0.94f));

            levelText = null;
            if (showLevelGem)
            {
                Image gem = CreateImage("LevelGem", root, UiTheme.CircleSprite, UiTheme.BronzeMid,
                    new Vector2(0.68f, 0f), new Vector2(1f, 0.32f));
                CreateImage("Core", gem.rectTransform, UiTheme.CircleSprite, UiTheme.VexPlumDark,
                    new Vector2(0.12f, 0.12f), new Vector2(0.88f, 0.88f));
                levelText = CreateText("LevelTxt", gem.rectTransform, "1", size * 0.17f, UiTheme.BronzeBright,
                    TextAlignmentOptions.Center, FontStyles.Bold);
                UiTheme.ApplyEngravedSerifStyle(levelText, gold: true);
                levelText.characterSpacing = 0f;
                levelText.textWrappingMode = TextWrappingModes.NoWrap;
            }
            return root;
        }

        /// <summary>
        /// The main menu's stone arch over the parent: left, middle and right strips of the arch
        /// art (or a dark column when the art is missing), a content frame in arch space and,
        /// with withPortrait, the astrolabe portrait inside it. The returned fitter lays them out
        /// for the parent's size and reports each layout to onLayout (arch width, canvas width,
        /// canvas height); its ContentFrame is where the menu goes.
        /// </summary>
        public static UiArchBackdropFitter CreateResponsiveArchBackdrop(string name, RectTransform parent, bool withPortrait,
            Action<float, float, float> onLayout)
        {
            RectTransform root = CreateRect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Sprite art = UiTheme.MainMenuArchOverlay;

            RectTransform left = CreateArchStrip("ArchLeft", root, art, 0f, UiArchBackdropFitter.LeftUvSplit,
                new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.78f));
            RectTransform mid = CreateArchStrip("ArchMid", root, art, UiArchBackdropFitter.LeftUvSplit,
                UiArchBackdropFitter.RightUvStart, new Color(0f, 0f, 0f, 0f));
            RectTransform right = CreateArchStrip("ArchRight", root, art, UiArchBackdropFitter.RightUvStart, 1f,
                new Color(0f, 0f, 0f, 0f));

            RectTransform content = CreateRect("ArchContentFrame", root, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            RectTransform portrait = null;
            if (withPortrait)
                portrait = CreatePortraitMedallion("ArchPortrait", content, 168f, false, out _);

            UiArchBackdropFitter fitter = root.gameObject.AddComponent<UiArchBackdropFitter>();
            fitter.Configure(root, left, mid, right, portrait, content, onLayout);
            return fitter;
        }

        // ── Navigation and focus ─────────────────────────────────────────

        /// <summary>Explicit up/down links in list order; wrapAround joins the ends.</summary>
        public static void WireVerticalNavigation(IList<Selectable> items, bool wrapAround)
        {
            WireLinearNavigation(items, wrapAround, true);
        }

        /// <summary>Explicit left/right links in list order; wrap joins the ends.</summary>
        public static void WireHorizontalNavigation(IList<Selectable> items, bool wrap)
        {
            WireLinearNavigation(items, wrap, false);
        }

        /// <summary>
        /// Selects the first active, interactable Selectable on root or under it, when there is an
        /// EventSystem.
        /// </summary>
        public static void SelectFirstInteractable(GameObject root)
        {
            EventSystem es = EventSystem.current;
            if (es == null || root == null)
                return;
            foreach (Selectable s in root.GetComponentsInChildren<Selectable>())
            {
                if (s.isActiveAndEnabled && s.interactable)
                {
                    es.SetSelectedGameObject(s.gameObject);
                    return;
                }
            }
        }

        // ── Helpers ──────────────────────────────────────────────────────

        private static RectTransform CreateRect(string name, Transform parent,
            Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = offsetMin;
            rt.offsetMax = offsetMax;
            return rt;
        }

        /// <summary>A white-sprite image on the rect itself; never a raycast target.</summary>
        private static Image CreateFill(RectTransform rt, Color color)
        {
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = WhiteSprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>Same as GameplayHUD.CreateImage: a child image filling its anchor box.</summary>
        private static Image CreateImage(string name, Transform parent, Sprite sprite, Color color,
            Vector2 anchorMin, Vector2 anchorMax)
        {
            RectTransform rt = CreateRect(name, parent, anchorMin, anchorMax, Vector2.zero, Vector2.zero);
            Image img = rt.gameObject.AddComponent<Image>();
            img.sprite = sprite != null ? sprite : WhiteSprite;
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Fallback edge for frames whose art is missing, as GameplayHUD's gear button does.
        /// </summary>
        private static void AddBronzeEdge(GameObject go)
        {
            Outline edge = go.AddComponent<Outline>();
            edge.effectColor = UiTheme.BronzeMid;
            edge.effectDistance = new Vector2(1.5f, -1.5f);
        }

        /// <summary>
        /// One horizontal strip (u0..u1) of the arch art, or a flat colour without art. The fitter
        /// sets its anchors and size.
        /// </summary>
        private static RectTransform CreateArchStrip(string name, RectTransform parent, Sprite art, float u0, float u1,
            Color fallbackColor)
        {
            RectTransform rt = CreateRect(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
            Image img = rt.gameObject.AddComponent<Image>();
            if (art != null)
            {
                Rect r = art.rect;
                img.sprite = Sprite.Create(art.texture,
                    new Rect(r.x + r.width * u0, r.y, r.width * (u1 - u0), r.height),
                    new Vector2(0.5f, 0.5f), art.pixelsPerUnit);
                img.color = Color.white;
            }
            else
            {
                img.sprite = WhiteSprite;
                img.color = fallbackColor;
            }
            img.raycastTarget = false;
            return rt;
        }

        private static void WireLinearNavigation(IList<Selectable> items, bool wrap, bool vertical)
        {
            if (items == null)
                return;
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                Selectable s = items[i];
                if (s == null)
                    continue;
                Selectable prev = i > 0 ? items[i - 1] : (wrap ? items[count - 1] : null);
                Selectable next = i < count - 1 ? items[i + 1] : (wrap ? items[0] : null);
                var nav = new Navigation { mode = Navigation.Mode.Explicit };
                if (vertical)
                {
                    nav.selectOnUp = prev;
                    nav.selectOnDown = next;
                }
                else
                {
                    nav.selectOnLeft = prev;
                    nav.selectOnRight = next;
                }
                s.navigation = nav;
            }
        }
    }
}
