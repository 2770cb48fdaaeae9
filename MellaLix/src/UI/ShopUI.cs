/*
 * Builds and runs a modal shop window in Unity UI. It shows a grid or scrolling list of item cards
 * to buy, six inventory slots to sell from, a gold readout and a stats summary. Build stores the
 * inventory, stats and callbacks, builds the layout for the current platform flag and hides it.
 * Open rebuilds only when the mobile/desktop flag differs from the built one, then shows the modal
 * on top and refreshes it. Buying or selling goes through InventoryManager; on success it invokes
 * the stats-changed callback with the max HP read before the trade, then calls Refresh to redraw
 * gold, stats, slots and each card's price and clickability. Open does nothing until Build has
 * stored a parent.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MellaLix.Core;
using UnityEngine.InputSystem;
using MellaLix.Audio;

namespace MellaLix.UI
{
    public class ShopUI : MonoBehaviour
    {
        /// <summary>
        /// False before any build. It reads activeSelf, so it reflects only the modal's own active
        /// flag, not whether the parent it sits under is active.
        /// </summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>
        /// Kept so the modal can be rebuilt under the same parent when Open sees the layout flag
        /// change; while it is null, Open returns at once.
        /// </summary>
        private Transform _parent;
        private GameObject _root;
        /// <summary>
        /// The layout the current root was built for. Open compares it with the platform flag, and
        /// Refresh uses it to choose between the compact and the multi-line text formats.
        /// </summary>
        private bool _builtForMobile;
        /// <summary>
        /// Refresh writes this and the stats summary without a null check; every build assigns
        /// both.
        /// </summary>
        private TextMeshProUGUI _goldHeader;
        private TextMeshProUGUI _statsSummary;

        /// <summary>
        /// One entry per inventory slot, indexed like InventoryManager.Slots. Both layout builders
        /// fill these three arrays, so a rebuild replaces the old references.
        /// </summary>
        private readonly Button[] _invSlotButtons = new Button[6];
        private readonly Image[] _invSlotIcons = new Image[6];
        private readonly TextMeshProUGUI[] _invSlotLabels = new TextMeshProUGUI[6];

        /// <summary>
        /// Pairs an item with its card's button and price label, so Refresh can restyle every card
        /// from this list without searching the hierarchy.
        /// </summary>
        private sealed class CatalogEntry
        {
            public ItemDefinition Item;
            public Button Button;
            public TextMeshProUGUI PriceText;
        }

        /// <summary>
        /// Cleared and refilled on every rebuild, one entry per catalog item in catalog order, in
        /// both layouts.
        /// </summary>
        private readonly List<CatalogEntry> _catalogEntries = new List<CatalogEntry>(16);

        private InventoryManager _inv;
        private ChampionStats _stats;
        private Action _onClose;
        /// <summary>
        /// Receives the max HP read just before a successful buy or sell, so the receiver can
        /// compare it with the new value in stats.
        /// </summary>
        private Action<float> _onStatsChanged;

        /// <summary>
        /// Stores the shared inventory, stats and callbacks, then builds the modal hidden. Calling
        /// it again rebuilds, because BuildInternal destroys any existing root first.
        /// </summary>
        public void Build(Transform parent, InventoryManager inv, ChampionStats stats, Action onClose, Action<float> onStatsChanged)
        {
            _parent = parent;
            _inv = inv;
            _stats = stats;
            _onClose = onClose;
            _onStatsChanged = onStatsChanged;

            BuildInternal(UiPlatformProfile.IsMobileLayout);

            if (_root != null)
            {
                // The shop stays hidden until Open is called.
                _root.SetActive(false);
            }
        }

        /// <summary>
        /// Tears down any existing modal and builds scrim, window, header and the body for the
        /// requested layout. Unity's Destroy takes effect at the end of the frame, so the old root
        /// still exists briefly next to the new one.
        /// </summary>
        private void BuildInternal(bool isMobile)
        {
            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }

            _builtForMobile = isMobile;
            // Both body builders append to this list, so without the clear Refresh would also
            // restyle buttons from the destroyed modal.
            _catalogEntries.Clear();

            // The full-screen scrim panel is the root, so toggling it shows or hides the whole
            // shop at once.
            var modalRt = UiFactory.CreatePanel("ShopModal", _parent, UiTheme.ObsidianScrim);
            _root = modalRt.gameObject;

            float windowWidthRatio = isMobile ? 0.95f : 0.89f;
            float windowHeightRatio = isMobile ? 0.94f : 0.88f;

            Sprite shopFrame = UiTheme.FrameWindowOrnateSliced;
            // With the ornate frame sprite present the background is fully transparent and the
            // frame supplies the look; without it a 0.97-alpha dark fill is used. The base rect is
            // 1700 by 950, centered.
            var windowBgRt = UiFactory.CreatePanel("ShopWindowBg", modalRt,
                shopFrame != null ? new Color(0f, 0f, 0f, 0f) : new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.97f),
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(-850f, -475f), new Vector2(850f, 475f));
            windowBgRt.gameObject.AddComponent<UiMaxWidthFitter>().Configure(windowBgRt, windowWidthRatio, windowHeightRatio, 1740f);

            var windowRt = UiFactory.CreateOrnatePanel("ShopWindow", windowBgRt, shopFrame, Color.white);

            // ── HEADER RIBBON ──────────────────────────────────────────────────
            float headerH = isMobile ? 74f : 72f;
            // The banner stretches across the top, 16 px below the window edge and headerH tall.
            // For example, on desktop it spans y -88 to -16, inset 104 px on each side.
            var headerBanner = UiFactory.CreateBannerPlaque("Header", windowRt,
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(isMobile ? 96f : 104f, -headerH - 16f), new Vector2(isMobile ? -96f : -104f, -16f), headerH);

            var title = UiFactory.CreateText("Title", headerBanner, "RIFT ITEM SHOP", isMobile ? 28f : 30f, UiTheme.BronzeBright,
                TextAlignmentOptions.Left, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(title, true, false);
            title.textWrappingMode = TextWrappingModes.NoWrap;
            // The title leaves the banner's right 240 px free, where the close button sits. The
            // gold text is centered over the full banner.
            title.rectTransform.offsetMin = new Vector2(44f, 0f);
            title.rectTransform.offsetMax = new Vector2(-240f, 0f);

            _goldHeader = UiFactory.CreateText("Gold", headerBanner, "0 GOLD", isMobile ? 28f : 28f, ArtBible.GoldCoin, TextAlignmentOptions.Center, FontStyles.Bold);
            _goldHeader.textWrappingMode = TextWrappingModes.NoWrap;
            // The button runs the same Close as the gamepad path in Update, so the close callback
            // fires the same way either way.
            var closeBtnRt = UiFactory.CreateOrnateButton("CloseShop", headerBanner,
                isMobile ? "CLOSE" : "CLOSE [B / ESC]", false, isMobile ? 19f : 17.5f, Close).GetComponent<RectTransform>();
            // Pinned to the banner's right edge and spans 14% to 86% of its height. Its width is
            // 212 px on desktop (-246 to -34) and 152 px on mobile.
            closeBtnRt.anchorMin = new Vector2(1f, 0.14f / 1f);
            closeBtnRt.anchorMax = new Vector2(1f, 0.86f);
            closeBtnRt.offsetMin = new Vector2(isMobile ? -186f : -246f, 0f);
            closeBtnRt.offsetMax = new Vector2(-34f, 0f);

            // The body begins 22 px below the banner top offset plus its height. For example, on
            // desktop topInset is 94, while the banner's bottom sits at -88, leaving a 6 px gap.
            if (isMobile)
            {
                BuildMobileShopBody(windowRt, headerH + 22f);
            }
            else
            {
                BuildDesktopShopBody(windowRt, headerH + 22f);
            }
        }

        /// <summary>
        /// Splits the window into a left column (27.5% width) with stats and six sell slots and a
        /// right column holding the catalog grid.
        /// </summary>
        private void BuildDesktopShopBody(Transform window, float topInset)
        {
            // ── LEFT COLUMN: STATS & INVENTORY ────────────────────────────────
            var leftCol = UiFactory.CreatePanel("LeftCol", window, new Color(UiTheme.ObsidianInlay.r, UiTheme.ObsidianInlay.g, UiTheme.ObsidianInlay.b, 0.84f),
                new Vector2(0f, 0f), new Vector2(0.275f, 1f), new Vector2(34f, 34f), new Vector2(-8f, -topInset), true);

            // Stat panel head: Vex portrait + stats
            var statHeadRt = UiFactory.CreatePortraitMedallion("ShopVexPortrait", leftCol, 76f, false, out _);
            statHeadRt.anchorMin = new Vector2(0f, 1f); statHeadRt.anchorMax = new Vector2(0f, 1f);
            // Pinned to the column's top-left corner, 14 px in and 12 px down.
            statHeadRt.pivot = new Vector2(0f, 1f); statHeadRt.anchoredPosition = new Vector2(14f, -12f);

            var statsHead = UiFactory.CreateText("StatsHead", leftCol, "VEX STATS", 21f, UiTheme.BronzeBright, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            UiTheme.ApplyEngravedSerifStyle(statsHead, true, false);
            // The 100 px left offset starts the heading past the 76 px portrait that sits 14 px
            // in.
            statsHead.rectTransform.offsetMin = new Vector2(100f, 0f);
            statsHead.rectTransform.offsetMax = new Vector2(-12f, -34f);
            UiFactory.CreateDivider("StatsDiv", leftCol, new Vector2(0.05f, 1f), new Vector2(0.95f, 1f), new Vector2(0f, -98f), new Vector2(0f, -95f));

            _statsSummary = UiFactory.CreateText("StatsBody", leftCol, "", 17f, UiTheme.ParchmentIvory, TextAlignmentOptions.TopLeft, FontStyles.Normal);
            _statsSummary.lineSpacing = 4f;
            // The stats text fills from 108 px below the column top down to 250 px above its
            // bottom, leaving the lower band for the inventory header and slots.
            _statsSummary.rectTransform.offsetMin = new Vector2(16f, 250f);
            _statsSummary.rectTransform.offsetMax = new Vector2(-12f, -108f);

            // Inventory slots section
            UiFactory.CreateDivider("InvDiv", leftCol, new Vector2(0.05f, 0f), new Vector2(0.95f, 0f), new Vector2(0f, 246f), new Vector2(0f, 249f));
            var invHead = UiFactory.CreateText("InvHead", leftCol, "INVENTORY (Click to Sell 70%)", 14.5f, UiTheme.BronzeBright,
                TextAlignmentOptions.BottomLeft, FontStyles.Bold);
            invHead.rectTransform.anchorMin = new Vector2(0f, 0f);
            invHead.rectTransform.anchorMax = new Vector2(1f, 0f);
            invHead.rectTransform.offsetMin = new Vector2(16f, 218f);
            invHead.rectTransform.offsetMax = new Vector2(-12f, 244f);

            // Six sell slots in two columns of three. i % 2 picks the left or right half and i / 2
            // picks the band. (2 - row) * 66 puts i / 2 = 0 highest: slot 0 spans y 146–204, and
            // slots 4 and 5 span 14–72. Slots are 58 px tall with an 8 px gap, topping out below
            // the header at 218.
            for (int i = 0; i < 6; i++)
            {
                // A fresh copy per iteration. A for-loop variable is shared by every closure, so
                // capturing i directly would make every slot sell index 6 after the loop ends.
                int slotIdx = i;
                int col = i % 2;
                int row = i / 2;
                var slotBtn = UiFactory.CreateOrnateButton($"InvSlot_{i}", leftCol, "", false, 13f, () => TrySellSlot(slotIdx));
                var slotRt = slotBtn.GetComponent<RectTransform>();
                slotRt.anchorMin = new Vector2(col * 0.5f, 0f);
                slotRt.anchorMax = new Vector2((col + 1) * 0.5f, 0f);
                slotRt.offsetMin = new Vector2(10f, 14f + ((2 - row) * 66f));
                slotRt.offsetMax = new Vector2(-10f, 72f + ((2 - row) * 66f));

                // Nested item icon socket inside the slot
                var iconSockRt = UiFactory.CreateOrnatePanel("IconSock", slotRt, UiTheme.FrameSocketItem, Color.white,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(12f, -20f), new Vector2(52f, 20f));
                iconSockRt.GetComponent<Image>().raycastTarget = false;

                // Icon image
                var iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(iconSockRt, false);
                var iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0.1f, 0.1f);
                iconRt.anchorMax = new Vector2(0.9f, 0.9f);
                iconRt.offsetMin = Vector2.zero;
                iconRt.offsetMax = Vector2.zero;
                var iconImg = iconGo.AddComponent<Image>();
                iconImg.raycastTarget = false;
                // Hidden until Refresh finds an item in this slot.
                iconImg.enabled = false;

                // Label shift right to make room for icon
                var lbl = UiFactory.CreateText("SlotLbl", slotRt, "Empty", 12.5f, UiTheme.ParchmentMuted, TextAlignmentOptions.Left, FontStyles.Bold);
                lbl.enableAutoSizing = true;
                lbl.fontSizeMin = 9.5f; lbl.fontSizeMax = 12.5f;
                // The label starts at x 58, just past the socket's right edge at 52.
                lbl.rectTransform.offsetMin = new Vector2(58f, 8f);
                lbl.rectTransform.offsetMax = new Vector2(-12f, -8f); // Right of icon

                _invSlotButtons[i] = slotBtn;
                _invSlotIcons[i] = iconImg;
                _invSlotLabels[i] = lbl;
            }

            // ── RIGHT COLUMN: CATALOG GRID ────────────────────────────────────
            var rightGrid = UiFactory.CreatePanel("RightGrid", window, new Color(UiTheme.ObsidianInlay.r, UiTheme.ObsidianInlay.g, UiTheme.ObsidianInlay.b, 0.55f),
                new Vector2(0.275f, 0f), new Vector2(1f, 1f), new Vector2(8f, 34f), new Vector2(-34f, -topInset), false);

            // Catalog grid: 3 columns, as many rows as the catalog needs
            var catalogItems = ItemCatalog.All;
            // Rows = ceil(count / 3). For example, 10 items give 4 rows, each a quarter of the
            // panel tall, with the tenth card alone in the left third of the last row. An empty
            // catalog builds no cards.
            int gridRows = Mathf.CeilToInt(catalogItems.Count / 3f);
            for (int i = 0; i < catalogItems.Count; i++)
            {
                ItemDefinition item = catalogItems[i];
                int col = i % 3;
                int row = i / 3;
                float xMin = col / 3f;
                float xMax = (col + 1) / 3f;
                // Rows fill from the top. For example, with 4 rows, row 0 spans 1.0 to 0.75 and
                // row 3 spans 0.25 to 0.
                float yMax = 1f - ((float)row / gridRows);
                float yMin = 1f - ((float)(row + 1) / gridRows);

                var entry = BuildIllustratedShopCard(rightGrid, item, false);
                var rt = entry.Button.GetComponent<RectTransform>();
                rt.anchorMin = new Vector2(xMin, yMin);
                rt.anchorMax = new Vector2(xMax, yMax);
                // A 6 px inset on every card gives a 12 px gutter between neighbours.
                rt.offsetMin = new Vector2(6f, 6f);
                rt.offsetMax = new Vector2(-6f, -6f);
                _catalogEntries.Add(entry);
            }
        }

        /// <summary>
        /// Mobile body: a 112 px band at the top with stats on its left and six square sell slots
        /// on its right, then a vertically scrolling list of catalog rows, two cards per row.
        /// </summary>
        private void BuildMobileShopBody(Transform window, float topInset)
        {
            // Top slim inventory band (6 icon slots)
            var invBand = UiFactory.CreatePanel("MobileTopBar", window,
                new Color(UiTheme.ObsidianInlay.r, UiTheme.ObsidianInlay.g, UiTheme.ObsidianInlay.b, 0.86f),
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(34f, -topInset - 112f), new Vector2(-34f, -topInset), true);

            _statsSummary = UiFactory.CreateText("MobStats", invBand, "", 16.5f, UiTheme.ParchmentIvory, TextAlignmentOptions.Left, FontStyles.Bold);
            _statsSummary.rectTransform.anchorMin = new Vector2(0f, 0f);
            _statsSummary.rectTransform.anchorMax = new Vector2(0.45f, 1f);
            _statsSummary.rectTransform.offsetMin = new Vector2(16f, 6f);
            _statsSummary.rectTransform.offsetMax = new Vector2(-8f, -6f);

            var invCap = UiFactory.CreateText("MobInvCap", invBand, "TAP ITEM TO SELL (70%)", 13f, UiTheme.BronzeBright, TextAlignmentOptions.TopRight, FontStyles.Bold);
            invCap.rectTransform.anchorMin = new Vector2(0.46f, 0f);
            invCap.rectTransform.anchorMax = new Vector2(1f, 1f);
            invCap.rectTransform.offsetMin = Vector2.zero;
            invCap.rectTransform.offsetMax = new Vector2(-14f, -6f);

            for (int i = 0; i < 6; i++)
            {
                int slotIdx = i;
                var slotBtn = UiFactory.CreateOrnateButton($"MobInv_{i}", invBand, "", false, 12f, () => TrySellSlot(slotIdx));
                var slotRt = slotBtn.GetComponent<RectTransform>();
                slotRt.anchorMin = new Vector2(1f, 0f);
                slotRt.anchorMax = new Vector2(1f, 0f);
                slotRt.pivot = new Vector2(1f, 0f);
                // Slots are placed right to left with an 82 px step (74 px wide plus an 8 px gap).
                // For example, slot 5 sits 14 px from the right edge and slot 0 sits 424 px from
                // it. All sit 10 px above the band's bottom, so their 84 px top stays inside the
                // 112 px band.
                slotRt.anchoredPosition = new Vector2(-14f - ((5 - i) * 82f), 10f);
                slotRt.sizeDelta = new Vector2(74f, 74f);

                // Nested mobile item icon
                var iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(slotRt, false);
                var iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0.1f, 0.1f);
                iconRt.anchorMax = new Vector2(0.9f, 0.9f);
                iconRt.offsetMin = Vector2.zero;
                iconRt.offsetMax = Vector2.zero;
                var iconImg = iconGo.AddComponent<Image>();
                iconImg.raycastTarget = false;
                iconImg.enabled = false;

                var lbl = UiFactory.CreateText("SlotLbl", slotRt, "", 11f, UiTheme.ParchmentMuted, TextAlignmentOptions.Bottom, FontStyles.Bold);
                lbl.rectTransform.offsetMin = new Vector2(2f, 2f);
                // The label is cut down to about the bottom 28 px of the 74 px slot, under the
                // upper area the icon mostly fills.
                lbl.rectTransform.offsetMax = new Vector2(-2f, -44f); // Reserve top area for mobile item icon

                _invSlotButtons[i] = slotBtn;
                _invSlotIcons[i] = iconImg;
                _invSlotLabels[i] = lbl;
            }

            // Mobile catalog: vertically scrolling list of rows, two item cards per row
            var catalogScroll = UiFactory.CreatePanel("MobileCatalogScroll", window, new Color(UiTheme.ObsidianInlay.r, UiTheme.ObsidianInlay.g, UiTheme.ObsidianInlay.b, 0.65f),
                new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(34f, 34f), new Vector2(-34f, -topInset - 112f - 12f), true);

            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(catalogScroll, false);
            var viewportRt = viewportGo.AddComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero; viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = new Vector2(8f, 8f); viewportRt.offsetMax = new Vector2(-8f, -8f);
            // The near-invisible Image gives the viewport a raycastable graphic, so drags over
            // gaps between cards still reach the ScrollRect on its parent. RectMask2D clips rows
            // that scroll outside.
            viewportGo.AddComponent<Image>().color = new Color(0,0,0,0.001f);
            viewportGo.AddComponent<RectMask2D>();

            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(viewportRt, false);
            var contentRt = contentGo.AddComponent<RectTransform>();
            // Top-anchored and width-stretched. Its height comes only from the ContentSizeFitter,
            // so the list grows downward from the top.
            contentRt.anchorMin = new Vector2(0f, 1f); contentRt.anchorMax = new Vector2(1f, 1f);
            contentRt.pivot = new Vector2(0.5f, 1f);
            contentRt.offsetMin = Vector2.zero; contentRt.offsetMax = Vector2.zero;

            // Each row gets its 128 px preferred height and full width. For example, 5 rows give a
            // content height of 6 + 12 padding + 5 × 128 + 4 × 12 spacing = 706 px.
            var vGroup = contentGo.AddComponent<VerticalLayoutGroup>();
            vGroup.padding = new RectOffset(6, 6, 6, 12);
            vGroup.spacing = 12f;
            vGroup.childControlWidth = true;
            vGroup.childControlHeight = true;
            vGroup.childForceExpandWidth = true;
            vGroup.childForceExpandHeight = false;
            contentGo.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var scrollRect = catalogScroll.gameObject.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRt;
            scrollRect.content = contentRt;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40f;

            var catalogItems = ItemCatalog.All;
            // Steps two items at a time. With an odd count, the last row holds a single card in
            // its left half.
            for (int i = 0; i < catalogItems.Count; i += 2)
            {
                // Create row holder
                var rowGo = new GameObject($"Row_{i / 2}");
                rowGo.transform.SetParent(contentRt, false);
                var rowRt = rowGo.AddComponent<RectTransform>();
                var rowLayout = rowGo.AddComponent<LayoutElement>();
                rowLayout.minHeight = 128f;
                rowLayout.preferredHeight = 128f;

                var entry1 = BuildIllustratedShopCard(rowRt, catalogItems[i], true);
                var rt1 = entry1.Button.GetComponent<RectTransform>();
                rt1.anchorMin = new Vector2(0f, 0f);
                // The 0.494 and 0.506 anchors leave a gap of 1.2% of the row width between the two
                // cards.
                rt1.anchorMax = new Vector2(0.494f, 1f);
                rt1.offsetMin = Vector2.zero; rt1.offsetMax = Vector2.zero;
                _catalogEntries.Add(entry1);

                if (i + 1 < catalogItems.Count)
                {
                    var entry2 = BuildIllustratedShopCard(rowRt, catalogItems[i + 1], true);
                    var rt2 = entry2.Button.GetComponent<RectTransform>();
                    rt2.anchorMin = new Vector2(0.506f, 0f);
                    rt2.anchorMax = new Vector2(1f, 1f);
                    rt2.offsetMin = Vector2.zero; rt2.offsetMax = Vector2.zero;
                    _catalogEntries.Add(entry2);
                }
            }
        }

        // Item card: icon socket on the left, name and price badge on top, summary below.
        private CatalogEntry BuildIllustratedShopCard(Transform parent, ItemDefinition item, bool isMobile)
        {
            bool mythic = item.Tier == ItemTier.Mythic;
            var btn = UiFactory.CreateOrnateButton("ShopItem_" + item.Id, parent, "",
                mythic, 16f, () => TryBuyItem(item));
            var rt = btn.GetComponent<RectTransform>();
            var img = btn.GetComponent<Image>();
            if (img != null)
            {
                // The tint multiplies the button sprite's colours, slightly dimming non-mythic
                // cards relative to mythic ones.
                img.color = mythic ? new Color(0.95f, 0.88f, 1f, 1f) : new Color(0.88f, 0.88f, 0.92f, 1f);
            }

            // Left-aligned medallion socket for item icon
            float iconSize = isMobile ? 76f : 56f;
            // The square socket is iconSize wide (76 mobile, 56 desktop), centered vertically and
            // 18 px in from the left.
            var iconSockRt = UiFactory.CreateOrnatePanel("ItemIconSocket", rt, UiTheme.FrameSocketItem, mythic ? new Color(1.16f, 1.04f, 0.78f, 1f) : Color.white,
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(18f, -iconSize * 0.5f), new Vector2(18f + iconSize, iconSize * 0.5f));
            iconSockRt.GetComponent<Image>().raycastTarget = false;

            // Item icon, or a tinted placeholder when none exists
            var icGo = new GameObject("Icon");
            icGo.transform.SetParent(iconSockRt, false);
            var icRt = icGo.AddComponent<RectTransform>();
            icRt.anchorMin = new Vector2(0.1f, 0.1f); icRt.anchorMax = new Vector2(0.9f, 0.9f);
            icRt.offsetMin = Vector2.zero; icRt.offsetMax = Vector2.zero;
            var icImg = icGo.AddComponent<Image>();
            Sprite itemSprite = UiTheme.GetItemIcon(item.Id);
            // With no icon for the item's Id, a white sprite tinted plum fills the socket, so the
            // card still shows a coloured block.
            icImg.sprite = itemSprite != null ? itemSprite : UiFactory.WhiteSprite;
            icImg.color = itemSprite != null ? Color.white : (mythic ? UiTheme.VexPlumAccent : UiTheme.VexPlumMid);
            icImg.raycastTarget = false;

            // Title & descriptive details beside medallion
            float textLeftIndent = 28f + iconSize;

            var titleLbl = UiFactory.CreateText("Name", rt, item.DisplayName, isMobile ? 19f : 15.5f, mythic ? UiTheme.BronzeBright : UiTheme.ParchmentIvory, TextAlignmentOptions.TopLeft, FontStyles.Bold);
            titleLbl.enableAutoSizing = true;
            titleLbl.fontSizeMin = isMobile ? 15f : 12.5f; titleLbl.fontSizeMax = isMobile ? 19f : 15.5f;
            // Name and price share one top row. The name's right edge stops 96 or 112 px short of
            // the card edge so it does not run under the right-aligned price.
            titleLbl.rectTransform.offsetMin = new Vector2(textLeftIndent, isMobile ? 64f : 44f);
            titleLbl.rectTransform.offsetMax = new Vector2(isMobile ? -112f : -96f, -16f);

            // Price badge
            var priceLbl = UiFactory.CreateText("Price", rt, $"{item.BaseCost} G", isMobile ? 20f : 16f, ArtBible.GoldCoin, TextAlignmentOptions.TopRight, FontStyles.Bold);
            priceLbl.rectTransform.offsetMin = new Vector2(textLeftIndent, isMobile ? 64f : 44f);
            priceLbl.rectTransform.offsetMax = new Vector2(-18f, -16f);

            // Footer view summary
            var descLbl = UiFactory.CreateText("Desc", rt, item.Summary, isMobile ? 14.5f : 12.5f, UiTheme.ParchmentMuted, TextAlignmentOptions.BottomLeft, FontStyles.Normal);
            descLbl.enableAutoSizing = true;
            descLbl.fontSizeMin = isMobile ? 12f : 10.5f; descLbl.fontSizeMax = isMobile ? 14.5f : 12.5f;
            descLbl.rectTransform.offsetMin = new Vector2(textLeftIndent, 16f);
            // The summary fills from 16 px above the card bottom up to 38 or 46 px below its top,
            // under the name row.
            descLbl.rectTransform.offsetMax = new Vector2(-18f, isMobile ? -46f : -38f);

            return new CatalogEntry { Item = item, Button = btn, PriceText = priceLbl };
        }

        /// <summary>
        /// Max HP is read before the purchase so the callback can see the change. Sounds, the
        /// callback and Refresh run only when TryBuy succeeds; a refused buy changes nothing on
        /// screen.
        /// </summary>
        private void TryBuyItem(ItemDefinition item)
        {
            if (_inv == null || _stats == null) return;

            float previousMaxHp = _stats.MaxHp;
            if (_inv.TryBuy(item))
            {
                AudioManager.Instance?.PlaySfx("sfx_shop_buy", 0.9f);
                AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.ShopBuy);
                _onStatsChanged?.Invoke(previousMaxHp);
                Refresh();
            }
        }

        /// <summary>
        /// Mirrors TryBuyItem for selling. Refresh disables empty slots, but whether a sell happens
        /// is left to TrySell.
        /// </summary>
        private void TrySellSlot(int slotIdx)
        {
            if (_inv == null || _stats == null) return;

            float previousMaxHp = _stats.MaxHp;
            if (_inv.TrySell(slotIdx))
            {
                AudioManager.Instance?.PlaySfx("sfx_pickup_gold", 0.7f);
                _onStatsChanged?.Invoke(previousMaxHp);
                Refresh();
            }
        }

        public void Open()
        {
            if (_parent == null) return;

            // Rebuilds when nothing exists yet or the platform layout flag has flipped since the
            // last build. The rebuilt widgets start blank, and the Refresh below fills them in.
            if (_root == null || UiPlatformProfile.IsMobileLayout != _builtForMobile)
            {
                BuildInternal(UiPlatformProfile.IsMobileLayout);
            }

            // As the last sibling under the parent, the modal draws above its siblings and
            // receives raycasts before them.
            _root.transform.SetAsLastSibling();
            _root.SetActive(true);
            // Refresh runs before selection so the buttons' interactable states are current when a
            // first selection is picked.
            Refresh();
            UiFactory.SelectFirstInteractable(_root);
        }

        public void Close()
        {
            // Returns early when already hidden, so the close callback fires only on the
            // transition from shown to hidden.
            if (_root == null || !_root.activeSelf) return;
            _root.SetActive(false);
            _onClose?.Invoke();
        }

        private void Update()
        {
            if (!IsOpen) return;
            // Only the gamepad's east button is polled here. Gamepad.current is null when no
            // gamepad is present.
            var g = Gamepad.current;
            if (g != null && g.buttonEast.wasPressedThisFrame) Close();
        }

        public void Refresh()
        {
            // Does nothing until Build has supplied both inventory and stats.
            if (_inv == null || _stats == null) return;

            _goldHeader.text = $"{_inv.Gold} GOLD";
            if (_builtForMobile)
            {
                // Mobile packs the stats into two bullet-separated lines. MoveSpeed shows one
                // decimal, and the rest use Mathf.RoundToInt, which rounds halves to even (2.5
                // shows as 2).
                _statsSummary.text = $"HP: {Mathf.RoundToInt(_stats.MaxHp)}   •   AP: {Mathf.RoundToInt(_stats.AbilityPower)}   •   HASTE: {Mathf.RoundToInt(_stats.AbilityHaste)}\n"
                                   + $"SPEED: {_stats.MoveSpeed:0.0}   •   M.PEN: {Mathf.RoundToInt(_stats.MagicPen)}   •   ARMOR: {Mathf.RoundToInt(_stats.Armor)}"
                                   + (_inv.HasUniquePassive(ItemUniquePassive.DarkSealGlory)
                                       ? $"   •   SEAL: {_inv.DarkSealStacks}/10"
                                       : "");
            }
            else
            {
                _statsSummary.text = $"Max HP:        {Mathf.RoundToInt(_stats.MaxHp)}\n"
                                   + $"Ability Power: {Mathf.RoundToInt(_stats.AbilityPower)}\n"
                                   + $"Ability Haste: {Mathf.RoundToInt(_stats.AbilityHaste)}\n"
                                   + $"Move Speed:    {_stats.MoveSpeed:0.0}\n"
                                   + $"Magic Pen:     {Mathf.RoundToInt(_stats.MagicPen)}\n"
                                   + $"Armor:         {Mathf.RoundToInt(_stats.Armor)}"
                                   + (_inv.HasUniquePassive(ItemUniquePassive.DarkSealGlory)
                                       ? $"\nDark Seal:     {_inv.DarkSealStacks}/10"
                                       : "");
            }

            // Update inventory slots with illustrated item icons
            for (int i = 0; i < 6; i++)
            {
                // Slots beyond index 5 are never shown. Indices at or past Slots.Count render as
                // empty.
                if (i < _inv.Slots.Count)
                {
                    var item = _inv.Slots[i];
                    Sprite iconSprite = UiTheme.GetItemIcon(item.Id);
                    if (_invSlotIcons[i] != null)
                    {
                        _invSlotIcons[i].enabled = true;
                        _invSlotIcons[i].sprite = iconSprite != null ? iconSprite : UiFactory.WhiteSprite;
                        _invSlotIcons[i].color = iconSprite != null ? Color.white : UiTheme.VexPlumAccent;
                    }

                    // The displayed refund is 70% of the base cost, rounded. For example, a
                    // 350-gold item shows +245.
                    int refund = Mathf.RoundToInt(item.BaseCost * 0.7f);
                    if (_invSlotLabels[i] != null)
                    {
                        // Desktop shows the name plus a coloured rich-text refund line; the small
                        // mobile slot shows only the refund.
                        _invSlotLabels[i].text = _builtForMobile
                            ? $"{refund}G"
                            : $"{item.DisplayName}\n<color=#F6C945>+{refund} G</color>";
                        _invSlotLabels[i].color = item.Tier == ItemTier.Mythic ? UiTheme.BronzeBright : UiTheme.ParchmentIvory;
                    }
                    if (_invSlotButtons[i] != null) _invSlotButtons[i].interactable = true;
                }
                else
                {
                    if (_invSlotIcons[i] != null)
                    {
                        _invSlotIcons[i].enabled = false;
                    }
                    if (_invSlotLabels[i] != null)
                    {
                        _invSlotLabels[i].text = _builtForMobile ? "" : "Empty Slot";
                        _invSlotLabels[i].color = UiTheme.ParchmentMuted;
                    }
                    // Empty slots are made unclickable, so they cannot start a sell.
                    if (_invSlotButtons[i] != null) _invSlotButtons[i].interactable = false;
                }
            }

            // Update catalog items availability & active price
            for (int i = 0; i < _catalogEntries.Count; i++)
            {
                var entry = _catalogEntries[i];
                // An effective cost below the base cost marks a discount. For example, base 1000
                // and effective 800 shows "800 G*", emerald when affordable and red otherwise.
                int effectiveCost = _inv.GetEffectiveCost(entry.Item);
                bool canAfford = _inv.CanBuy(entry.Item);
                // Clickability follows CanBuy rather than a plain gold comparison.
                entry.Button.interactable = canAfford;
                entry.PriceText.text = effectiveCost < entry.Item.BaseCost
                    ? $"{effectiveCost} G*"
                    : $"{effectiveCost} G";
                entry.PriceText.color = canAfford
                    ? (effectiveCost < entry.Item.BaseCost ? UiTheme.LiquidEmerald : ArtBible.GoldCoin)
                    : ArtBible.DangerRed;
            }
        }
    }
}
