/*
 * Draws a corner minimap and moves its markers each frame from world XZ positions. Build must run
 * first: it creates the layered hierarchy once, and the creation order sets the draw order, from
 * the backing and masked map up through fog, structures, pooled halos and pips, frustum and player
 * marker to the bezel on top. UpdateMinimap then turns positions into 0–1 anchors of the viewport
 * through WorldToNorm. It rebuilds static structure markers lazily, fills the fixed pools from the
 * front and hides the entries left over. Layout state (_isMobile, _compactDesktop, _scale) is
 * shared by ApplyLayout, SetCompactDesktop, SetHudScale and the size choices made during updates.
 */
using System.Collections.Generic;
using MellaLix.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MellaLix.UI
{
    /// <summary>Rift-style minimap: frame art + viewport mask + vector layers. Position uses XZ arena extent (see <see cref="ArenaMapData"/>).</summary>
    public class RiftMinimapUI : MonoBehaviour
    {
        /// <summary>
        /// Size of the enemy pip pool; once all 96 pips are used in a frame, the update loop stops
        /// and further enemies are not drawn.
        /// </summary>
        private const int MaxEnemyPips = 96;
        /// <summary>
        /// Size of the halo pool for bosses, mini-bosses and elites; important mobs past the
        /// twelfth still get a pip but no halo.
        /// </summary>
        private const int MaxImportantHalos = 12;
        /// <summary>
        /// Half-width of the world square used when there is no map data or its HalfExtent is 1 or
        /// less, so the map then spans -114 to 114 on X and Z.
        /// </summary>
        private const float DefaultHalfExtent = 114f;

        /// <summary>
        /// Side lengths in UI units of the square root rect for the wide desktop, compact desktop
        /// and mobile layouts, before _scale is applied.
        /// </summary>
        public const float DesktopSizeWide = 244f;
        public const float DesktopSizeCompact = 192f;
        public const float MobileSize = 160f;
        /// <summary>
        /// Gap from the right and bottom screen edges in desktop layout; it is also the initial
        /// halo size, which UpdateMinimap replaces before any halo is shown.
        /// </summary>
        private const float EdgeMargin = 18f;
        /// <summary>
        /// Property id cached once so the fog material's half extent can be set without a string
        /// lookup on each change.
        /// </summary>
        private static readonly int PropMapHalfExtent = Shader.PropertyToID("_MapHalfExtent");

        private RectTransform _rootRt;
        private RectTransform _mapViewportRt;
        private Image _mapImage;
        private Image _fogOverlayImg;
        /// <summary>
        /// Material instance created by BuildFogOverlay and owned by this component; OnDestroy
        /// destroys it.
        /// </summary>
        private Material _fogRuntimeMat;
        private RectTransform _structuresLayerRt;
        /// <summary>
        /// Together with _builtMapData, this decides whether EnsureStructuresBuilt may skip a
        /// rebuild; ApplyLayout clears it so marker sizes follow the new layout.
        /// </summary>
        private bool _structuresBuilt;
        private ArenaMapData _builtMapData;
        private RectTransform _fountainPipRt;
        private RectTransform _playerArrowRt;
        private RectTransform _playerShadowRt;
        private RectTransform _playerRingRt;
        /// <summary>
        /// Parallel arrays: index i of _enemyDots and _enemyDotRts refer to the same pip object,
        /// filled once in Build; the halo arrays pair up the same way.
        /// </summary>
        private readonly Image[] _enemyDots = new Image[MaxEnemyPips];
        private readonly RectTransform[] _enemyDotRts = new RectTransform[MaxEnemyPips];
        private readonly Image[] _importantHalos = new Image[MaxImportantHalos];
        private readonly RectTransform[] _importantHaloRts = new RectTransform[MaxImportantHalos];
        private MinimapCameraFrustumGraphic _cameraFrustum;
        private Camera _cam;
        private bool _isMobile;
        private bool _compactDesktop;
        private bool _visible = true;
        private float _scale = 1f;
        /// <summary>
        /// Starts at -1 so the first update that has a fog material always pushes the half extent.
        /// </summary>
        private float _lastHalfExtent = -1f;
        private static readonly Color RegularMobColor = new Color(0.95f, 0.22f, 0.24f, 0.96f);
        private static readonly Color EliteMobColor = new Color(1f, 0.44f, 0.22f, 1f);
        private static readonly Color BossMobColor = new Color(1f, 0.92f, 0.80f, 1f);
        private static readonly Color BossHaloColor = new Color(0.98f, 0.78f, 0.30f, 0.85f);
        private static readonly Color EliteHaloColor = new Color(0.98f, 0.36f, 0.44f, 0.72f);
        private static readonly Color BlueStructColor = new Color(0.34f, 0.80f, 1f, 0.96f);
        private static readonly Color RedStructColor = new Color(1f, 0.35f, 0.38f, 0.96f);
        private static readonly Color PitBaronColor = new Color(0.76f, 0.50f, 1f, 0.78f);
        private static readonly Color PitDragonColor = new Color(1f, 0.68f, 0.32f, 0.78f);
        /// <summary>
        /// Fixed world XZ points for the two pit markers; they are placed whatever map data is
        /// passed in.
        /// </summary>
        private static readonly Vector2 BaronPitWorldXZ = new Vector2(-33.8f, 42.5f);
        private static readonly Vector2 DragonPitWorldXZ = new Vector2(34.5f, -41.5f);

        public RectTransform RootRect => _rootRt;
        public float DesktopSize => _compactDesktop ? DesktopSizeCompact : DesktopSizeWide;
        /// <summary>Footprint including <see cref="_scale"/> — used by top buff strip offset.</summary>
        public float DesktopFootprint => DesktopSize * _scale;
        public bool HasFogOverlay => _fogOverlayImg != null && _fogOverlayImg.material != null;
        /// <summary>
        /// Counts live children of the structures layer, so it is 0 before Build and includes the
        /// pit markers.
        /// </summary>
        public int StructureMarkerCount => _structuresLayerRt != null ? _structuresLayerRt.childCount : 0;

        /// <summary>
        /// Destroys only the material copy this component made; the theme material it was copied
        /// from is left alone.
        /// </summary>
        private void OnDestroy()
        {
            if (_fogRuntimeMat != null)
            {
                Destroy(_fogRuntimeMat);
                _fogRuntimeMat = null;
            }
        }

        /// <summary>
        /// Children are created in draw order, and later siblings render on top: halos sit under
        /// pips, the arrow sits over its shadow and ring, and the bezel, created last, covers
        /// everything.
        /// </summary>
        public void Build(Transform parent, bool isMobileLayout)
        {
            var go = new GameObject("RiftMinimap");
            go.transform.SetParent(parent, false);
            _rootRt = go.AddComponent<RectTransform>();

            // The inner aperture is given as normalized anchors of the root, so the backing and
            // the viewport resize with the root and need no pixel offsets.
            Vector2 innerMin = UiTheme.ChromeMetrics.MinimapApertureMin;
            Vector2 innerMax = UiTheme.ChromeMetrics.MinimapApertureMax;

            // MapBacking — deep slab behind the viewport (fills the negative space between the frame's inner stroke and the map tile).
            var backing = new GameObject("MapBacking");
            backing.transform.SetParent(_rootRt, false);
            var backingRt = backing.AddComponent<RectTransform>();
            backingRt.anchorMin = innerMin; backingRt.anchorMax = innerMax;
            backingRt.offsetMin = Vector2.zero; backingRt.offsetMax = Vector2.zero;
            var backingImg = backing.AddComponent<Image>();
            backingImg.sprite = UiFactory.WhiteSprite;
            backingImg.color = UiTheme.ObsidianInlay;
            backingImg.raycastTarget = false;

            // MapViewport (clip for painted arena only)
            var viewport = new GameObject("MapViewport");
            viewport.transform.SetParent(_rootRt, false);
            _mapViewportRt = viewport.AddComponent<RectTransform>();
            _mapViewportRt.anchorMin = innerMin; _mapViewportRt.anchorMax = innerMax;
            _mapViewportRt.offsetMin = Vector2.zero; _mapViewportRt.offsetMax = Vector2.zero;
            // RectMask2D clips every child of the viewport, including markers clamped to anchor 0
            // or 1 whose size would otherwise spill past the frame.
            viewport.AddComponent<RectMask2D>();

            var map = new GameObject("MinimapRiftTexture");
            map.transform.SetParent(_mapViewportRt, false);
            var mapRt = map.AddComponent<RectTransform>();
            mapRt.anchorMin = Vector2.zero; mapRt.anchorMax = Vector2.one;
            mapRt.offsetMin = Vector2.zero; mapRt.offsetMax = Vector2.zero;
            _mapImage = map.AddComponent<Image>();
            // Prefers the painted map sprite, then the plain one; if both are missing, a flat dark
            // tint fills the viewport instead.
            var paintedMap = UiTheme.MinimapRiftPainted;
            var mapTex = paintedMap != null ? paintedMap : UiTheme.MinimapRift;
            if (mapTex != null) { _mapImage.sprite = mapTex; _mapImage.color = Color.white; }
            else
            {
                _mapImage.sprite = UiFactory.WhiteSprite;
                _mapImage.color = new Color(0.1f, 0.18f, 0.16f, 1f);
            }
            _mapImage.raycastTarget = false;

            // Fog is created right after the map image so it darkens the terrain but stays beneath
            // the structures and all markers.
            BuildFogOverlay(_mapViewportRt);

            // Markers are added to this layer later by EnsureStructuresBuilt; creating it here
            // keeps them below the fountain, pips and player marker.
            var structLayer = new GameObject("StructuresLayer");
            structLayer.transform.SetParent(_mapViewportRt, false);
            _structuresLayerRt = structLayer.AddComponent<RectTransform>();
            _structuresLayerRt.anchorMin = Vector2.zero; _structuresLayerRt.anchorMax = Vector2.one;
            _structuresLayerRt.offsetMin = Vector2.zero; _structuresLayerRt.offsetMax = Vector2.zero;

            var fountain = new GameObject("FountainMarker");
            fountain.transform.SetParent(_mapViewportRt, false);
            _fountainPipRt = fountain.AddComponent<RectTransform>();
            _fountainPipRt.sizeDelta = new Vector2(13f, 13f);
            var fountainImg = fountain.AddComponent<Image>();
            var mmFountain = UiTheme.IconMmFountain;
            // Sprite fallback goes from the dedicated fountain icon to the generic dot to a
            // circle. The color test uses the same condition, so a fallback sprite is tinted cyan
            // while the dedicated icon keeps its own colors at 0.94 alpha.
            var fountainSpr = mmFountain != null ? mmFountain
                : UiTheme.IconMinimapDot != null ? UiTheme.IconMinimapDot
                : UiTheme.CircleSprite;
            fountainImg.sprite = fountainSpr;
            fountainImg.color = mmFountain != null
                ? new Color(1f, 1f, 1f, 0.94f)
                : new Color(ArtBible.FountainCyan.r, ArtBible.FountainCyan.g, ArtBible.FountainCyan.b, 0.84f);
            fountainImg.raycastTarget = false;

            var markerSprite = UiTheme.IconMinimapDot != null ? UiTheme.IconMinimapDot : UiTheme.CircleSprite;
            // Every pooled halo starts disabled and is enabled only when UpdateMinimap assigns it
            // to an important mob.
            for (int haloIndex = 0; haloIndex < MaxImportantHalos; haloIndex++)
            {
                var halo = new GameObject($"BossHalo_{haloIndex}");
                halo.transform.SetParent(_mapViewportRt, false);
                var rt = halo.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(EdgeMargin, EdgeMargin);
                var img = halo.AddComponent<Image>();
                img.sprite = markerSprite;
                img.color = BossHaloColor;
                img.raycastTarget = false;
                img.enabled = false;
                _importantHalos[haloIndex] = img;
                _importantHaloRts[haloIndex] = rt;
            }

            // Pips start as disabled regular-colored dots; UpdateMinimap resets the sprite, size
            // and color each time it reuses one.
            for (int enemyPipIndex = 0; enemyPipIndex < MaxEnemyPips; enemyPipIndex++)
            {
                var pip = new GameObject($"MobPip_{enemyPipIndex}");
                pip.transform.SetParent(_mapViewportRt, false);
                var rt = pip.AddComponent<RectTransform>();
                rt.sizeDelta = new Vector2(6f, 6f);
                var img = pip.AddComponent<Image>();
                img.sprite = markerSprite;
                img.color = RegularMobColor;
                img.raycastTarget = false;
                img.enabled = false;
                _enemyDots[enemyPipIndex] = img;
                _enemyDotRts[enemyPipIndex] = rt;
            }

            var frustum = new GameObject("CameraFrustum");
            frustum.transform.SetParent(_mapViewportRt, false);
            var frRt = frustum.AddComponent<RectTransform>();
            frRt.anchorMin = Vector2.zero; frRt.anchorMax = Vector2.one;
            frRt.offsetMin = Vector2.zero; frRt.offsetMax = Vector2.zero;
            _cameraFrustum = frustum.AddComponent<MinimapCameraFrustumGraphic>();
            // Mobile gets a thinner outline; ApplyLayout sets the width again for the final
            // layout.
            _cameraFrustum.SetLineWidth(isMobileLayout ? 1.25f : 1.55f);

            var ring = new GameObject("VexPresenceRing");
            ring.transform.SetParent(_mapViewportRt, false);
            _playerRingRt = ring.AddComponent<RectTransform>();
            var ringImg = ring.AddComponent<Image>();
            ringImg.sprite = UiTheme.CircleSprite;
            ringImg.color = new Color(0.32f, 0.88f, 1f, 0.26f);
            ringImg.raycastTarget = false;

            // Shadow and arrow share one sprite; the shadow is a dark copy that UpdateMinimap
            // offsets slightly.
            var chevron = UiTheme.IconMmVexChevron != null ? UiTheme.IconMmVexChevron
                : UiTheme.IconMinimapVexArrow != null ? UiTheme.IconMinimapVexArrow
                : UiTheme.CircleSprite;
            var shadow = new GameObject("VexArrowShadow");
            shadow.transform.SetParent(_mapViewportRt, false);
            _playerShadowRt = shadow.AddComponent<RectTransform>();
            var shadowImg = shadow.AddComponent<Image>();
            shadowImg.sprite = chevron;
            shadowImg.color = new Color(0.02f, 0.01f, 0.04f, 0.88f);
            shadowImg.raycastTarget = false;

            var arrow = new GameObject("VexArrow");
            arrow.transform.SetParent(_mapViewportRt, false);
            _playerArrowRt = arrow.AddComponent<RectTransform>();
            var arrImg = arrow.AddComponent<Image>();
            arrImg.sprite = chevron;
            arrImg.color = Color.white;
            arrImg.raycastTarget = false;

            // MinimapBezel — frame rim on top of everything.
            var bezel = new GameObject("MinimapBezel");
            bezel.transform.SetParent(_rootRt, false);
            var bezelRt = bezel.AddComponent<RectTransform>();
            bezelRt.anchorMin = Vector2.zero; bezelRt.anchorMax = Vector2.one;
            bezelRt.offsetMin = Vector2.zero; bezelRt.offsetMax = Vector2.zero;
            var bezelImg = bezel.AddComponent<Image>();
            // The bezel sprite falls back through three frame sprites; with none present, a faint
            // bronze fill covers the whole root instead.
            var bezel7C = UiTheme.FrameMinimapBezel7C;
            var bezelSpr = bezel7C != null ? bezel7C
                : UiTheme.FrameMinimapClassic != null ? UiTheme.FrameMinimapClassic
                : UiTheme.FrameMinimapBezel;
            if (bezelSpr != null)
            {
                bezelImg.sprite = bezelSpr;
                bezelImg.type = Image.Type.Simple;
                bezelImg.color = Color.white;
                bezelImg.preserveAspect = true;
            }
            else
            {
                bezelImg.sprite = UiFactory.WhiteSprite;
                bezelImg.color = new Color(UiTheme.BronzeMid.r, UiTheme.BronzeMid.g, UiTheme.BronzeMid.b, 0.16f);
            }
            bezelImg.raycastTarget = false;

            // Runs last because ApplyLayout sizes the player, fountain and frustum objects created
            // above.
            ApplyLayout(isMobileLayout);
        }

        /// <summary>
        /// Picks the fog look in this order: a per-instance copy of the theme material, then a
        /// material built from the named shader, then a plain translucent tint. Working on a copy
        /// keeps the SetFloat calls in UpdateMinimap from changing the shared theme asset.
        /// </summary>
        private void BuildFogOverlay(RectTransform viewport)
        {
            var go = new GameObject("MinimapFogOverlay");
            go.transform.SetParent(viewport, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            _fogOverlayImg = go.AddComponent<Image>();
            _fogOverlayImg.sprite = UiFactory.WhiteSprite;
            _fogOverlayImg.color = Color.white;
            _fogOverlayImg.raycastTarget = false;
            var fogMat = UiTheme.MinimapFogMaterial;
            if (fogMat != null)
            {
                _fogRuntimeMat = new Material(fogMat) { name = "MinimapFogOverlay_Instance" };
                _fogOverlayImg.material = _fogRuntimeMat;
                return;
            }
            var fogShader = Shader.Find("MellaLix/MinimapFogOverlay");
            if (fogShader != null)
            {
                _fogRuntimeMat = new Material(fogShader) { name = "MinimapFogOverlay_Runtime" };
                _fogOverlayImg.material = _fogRuntimeMat;
                return;
            }
            // _fogRuntimeMat stays null on this path, so the overlay is only a faint dark wash and
            // UpdateMinimap never sets the half extent.
            _fogOverlayImg.color = new Color(0.03f, 0.02f, 0.06f, 0.14f);
        }

        /// <summary>
        /// Rebuilds only when nothing has been built yet or a different ArenaMapData instance
        /// arrives; the test compares references, so edits inside the same instance are not picked
        /// up. Old markers are destroyed before new ones are added.
        /// </summary>
        private void EnsureStructuresBuilt(ArenaMapData mapData, float half, float invSpan)
        {
            if (_structuresLayerRt == null) return;
            if (_structuresBuilt && ReferenceEquals(_builtMapData, mapData)) return;
            for (int i = _structuresLayerRt.childCount - 1; i >= 0; i--)
                Destroy(_structuresLayerRt.GetChild(i).gameObject);
            _structuresBuilt = true;
            _builtMapData = mapData;
            // Size multiplier is 0.72 on mobile, 0.84 on compact desktop and 1 on wide desktop;
            // for example, a turret on compact desktop is 10.5 × 0.84 = 8.82 units.
            float sm = _isMobile ? 0.72f : _compactDesktop ? 0.84f : 1f;

            var baronPit = UiTheme.IconMmPitBaron;
            var dragonPit = UiTheme.IconMmPitDragon;
            if (baronPit != null)
                AddStaticMarker("Pit_Baron", BaronPitWorldXZ, half, invSpan, baronPit, PitBaronColor, 15f * sm);
            if (dragonPit != null)
                AddStaticMarker("Pit_Dragon", DragonPitWorldXZ, half, invSpan, dragonPit, PitDragonColor, 15f * sm);

            // With no map data or no obstacles, only the pit markers are drawn. The built flag is
            // already set, so this stays until the map data reference changes or the layout is
            // reapplied.
            if (mapData == null || mapData.Obstacles == null) return;

            var turretSpr = UiTheme.IconMmTurret != null ? UiTheme.IconMmTurret : UiTheme.CircleSprite;
            var nexusSpr = UiTheme.IconMmNexus != null ? UiTheme.IconMmNexus : UiTheme.CircleSprite;
            var inhibSpr = UiTheme.IconMmInhibitor != null ? UiTheme.IconMmInhibitor : UiTheme.CircleSprite;

            // Three passes over the obstacles (turrets, then inhibitors, then nexuses) add each
            // kind as later siblings than the one before, so it draws above it where they overlap.
            for (int group = 0; group < 3; group++)
            {
                for (int i = 0; i < mapData.Obstacles.Length; i++)
                {
                    CircleObstacle o = mapData.Obstacles[i];
                    if (string.IsNullOrEmpty(o.Label)) continue;
                    // The team comes from a case-insensitive substring test, and a label holding
                    // both words is treated as blue. A marker is made only when the label also
                    // starts with the kind for the current pass; for example, "Turret_Blue_Outer"
                    // yields a blue turret in pass 0 and nothing in the other passes.
                    bool blue = o.Label.IndexOf("Blue", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    bool red = o.Label.IndexOf("Red", System.StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!blue && !red) continue;

                    Color col = blue ? BlueStructColor : RedStructColor;
                    if (group == 0 && o.Label.StartsWith("Turret", System.StringComparison.OrdinalIgnoreCase))
                        AddStaticMarker(o.Label, o.Center, half, invSpan, turretSpr, col, 10.5f * sm);
                    else if (group == 1 && o.Label.StartsWith("Inhibitor", System.StringComparison.OrdinalIgnoreCase))
                        AddStaticMarker(o.Label, o.Center, half, invSpan, inhibSpr, col, 9.5f * sm);
                    else if (group == 2 && o.Label.StartsWith("Nexus", System.StringComparison.OrdinalIgnoreCase))
                        AddStaticMarker(o.Label, o.Center, half, invSpan, nexusSpr, col, 14.5f * sm);
                }
            }
        }

        /// <summary>
        /// Anchors the marker at its normalized map point with zero offset and a centered pivot, so
        /// the sprite is centered on the world position and follows the viewport when it resizes.
        /// </summary>
        private void AddStaticMarker(string name, Vector2 worldXZ, float half, float invSpan, Sprite spr, Color col, float sizePx)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_structuresLayerRt, false);
            var rt = go.AddComponent<RectTransform>();
            Vector2 n = WorldToNorm(worldXZ, half, invSpan);
            rt.anchorMin = n; rt.anchorMax = n;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(sizePx, sizePx);
            var img = go.AddComponent<Image>();
            img.sprite = spr;
            img.color = col;
            img.preserveAspect = true;
            img.raycastTarget = false;
        }

        /// <summary>
        /// Records the mobile flag even before Build, then returns early while there is no root.
        /// Mobile pins the root to the top-right corner, 16 units in and 84 down; desktop pins it
        /// to the bottom-right, EdgeMargin in on both axes.
        /// </summary>
        public void ApplyLayout(bool isMobileLayout)
        {
            _isMobile = isMobileLayout;
            if (_rootRt == null) return;
            if (isMobileLayout)
            {
                _rootRt.anchorMin = new Vector2(1f, 1f);
                _rootRt.anchorMax = new Vector2(1f, 1f);
                _rootRt.pivot = new Vector2(1f, 1f);
                _rootRt.anchoredPosition = new Vector2(-16f, -84f);
                _rootRt.sizeDelta = new Vector2(MobileSize, MobileSize);
                _playerArrowRt.sizeDelta = new Vector2(15f, 15f);
                _playerShadowRt.sizeDelta = new Vector2(18f, 18f);
                _playerRingRt.sizeDelta = new Vector2(24f, 24f);
                _fountainPipRt.sizeDelta = new Vector2(11f, 11f);
                _cameraFrustum?.SetLineWidth(1.25f);
            }
            else
            {
                float sz = DesktopSize;
                _rootRt.anchorMin = new Vector2(1f, 0f);
                _rootRt.anchorMax = new Vector2(1f, 0f);
                _rootRt.pivot = new Vector2(1f, 0f);
                _rootRt.anchoredPosition = new Vector2(-EdgeMargin, EdgeMargin);
                _rootRt.sizeDelta = new Vector2(sz, sz);
                // Desktop player sizes follow the arrow size: the shadow is 3 larger and the ring
                // 11 larger, giving 19, 22 and 30 units on wide desktop.
                float arrowPx = _compactDesktop ? 16f : 19f;
                _playerArrowRt.sizeDelta = new Vector2(arrowPx, arrowPx);
                _playerShadowRt.sizeDelta = new Vector2(arrowPx + 3f, arrowPx + 3f);
                _playerRingRt.sizeDelta = new Vector2(arrowPx + 11f, arrowPx + 11f);
                _fountainPipRt.sizeDelta = new Vector2(_compactDesktop ? 11.5f : 13.5f, _compactDesktop ? 11.5f : 13.5f);
                _cameraFrustum?.SetLineWidth(_compactDesktop ? 1.35f : 1.55f);
            }
            // Forces the structure markers to rebuild on the next update so they take the new size
            // multiplier.
            _structuresBuilt = false;
            ApplyScale();
        }

        /// <summary>Compact desktop frame (192px); wide 244px otherwise.</summary>
        public void SetCompactDesktop(bool compact)
        {
            // Does nothing when the value is unchanged; in mobile layout it only stores the flag,
            // which takes effect at the next desktop ApplyLayout.
            if (_compactDesktop == compact) return;
            _compactDesktop = compact;
            if (!_isMobile)
                ApplyLayout(false);
        }

        public void SetHudScale(float scale)
        {
            // Clamped to 0.85–1.15; for example, 1.3 becomes 1.15, and the wide desktop footprint
            // is then 244 × 1.15 = 280.6.
            _scale = Mathf.Clamp(scale, 0.85f, 1.15f);
            ApplyScale();
        }

        private void ApplyScale()
        {
            if (_rootRt != null)
                _rootRt.localScale = new Vector3(_scale, _scale, 1f);
        }

        public void SetVisible(bool visible)
        {
            // Hiding deactivates the root, and the activeSelf check in UpdateMinimap then skips
            // all per-frame work.
            _visible = visible;
            if (_rootRt != null)
                _rootRt.gameObject.SetActive(visible);
        }

        /// <summary>
        /// Does nothing while hidden or before Build. World X maps to the viewport's horizontal
        /// axis and world Z to its vertical axis.
        /// </summary>
        public void UpdateMinimap(Vector2 playerPosXZ, Vector2 playerFacingXZ, IReadOnlyList<EnemySimAgent> enemies, RiftFogOfWar fow, ArenaMapData mapData)
        {
            if (!_visible || _rootRt == null || !_rootRt.gameObject.activeSelf) return;

            // For example, HalfExtent 100 gives invSpan 0.005, so world -100 maps to anchor 0, 0
            // maps to 0.5 and +100 maps to 1.
            float half = mapData != null && mapData.HalfExtent > 1f ? mapData.HalfExtent : DefaultHalfExtent;
            float invSpan = 1f / (2f * half);
            // Writes to the material only when the extent moves by more than 0.01, so an unchanged
            // map costs no material update per frame.
            if (_fogRuntimeMat != null && Mathf.Abs(half - _lastHalfExtent) > 0.01f)
            {
                _lastHalfExtent = half;
                _fogRuntimeMat.SetFloat(PropMapHalfExtent, half);
            }
            EnsureStructuresBuilt(mapData, half, invSpan);

            if (_fountainPipRt != null)
            {
                // The fountain comes from map data, or a fixed world point when there is none, and
                // is repositioned every call.
                Vector2 fxy = WorldToNorm(mapData != null ? mapData.FountainCenter : new Vector2(-103f, -102f), half, invSpan);
                _fountainPipRt.anchorMin = fxy; _fountainPipRt.anchorMax = fxy;
                _fountainPipRt.anchoredPosition = Vector2.zero;
            }

            Vector2 pXY = WorldToNorm(playerPosXZ, half, invSpan);
            _playerArrowRt.anchorMin = pXY; _playerArrowRt.anchorMax = pXY;
            _playerArrowRt.anchoredPosition = Vector2.zero;
            _playerShadowRt.anchorMin = pXY;
            _playerShadowRt.anchorMax = pXY;
            // Same anchor as the arrow, but shifted 1 unit right and 1.2 down so it reads as a
            // drop shadow.
            _playerShadowRt.anchoredPosition = new Vector2(1f, -1.2f);
            _playerRingRt.anchorMin = pXY;
            _playerRingRt.anchorMax = pXY;
            _playerRingRt.anchoredPosition = Vector2.zero;
            // Near-zero facing keeps the previous rotation. Atan2(-x, y) gives 0° for facing +Z
            // (map up), and facing +X (1,0) gives -90°, a clockwise turn that points the chevron
            // right. The ring is never rotated.
            if (playerFacingXZ.sqrMagnitude > 1e-4f)
            {
                float ang = Mathf.Atan2(-playerFacingXZ.x, playerFacingXZ.y) * Mathf.Rad2Deg;
                var rot = Quaternion.Euler(0f, 0f, ang);
                _playerArrowRt.localRotation = rot;
                _playerShadowRt.localRotation = rot;
            }

            if (_cameraFrustum != null)
            {
                // Camera.main is cached once found; while it returns null, the lookup repeats on
                // each update. The frustum's ground height is sampled at the player, or 0 without
                // map data.
                if (_cam == null) _cam = Camera.main;
                float anchorY = mapData != null ? mapData.SampleHeight(playerPosXZ) : 0f;
                _cameraFrustum.UpdateFromCamera(_cam, anchorY, half);
            }

            var markerSprite = UiTheme.IconMinimapDot != null ? UiTheme.IconMinimapDot : UiTheme.CircleSprite;
            var bossMmSprite = UiTheme.IconMmBossCrest != null ? UiTheme.IconMmBossCrest : markerSprite;
            var eliteMmSprite = UiTheme.IconMmEliteCrest != null ? UiTheme.IconMmEliteCrest : markerSprite;
            int dots = 0;
            int halos = 0;
            float now = Time.unscaledTime;
            // Oscillates between 0 and 1 at 5.2 rad/s of unscaled time (period about 1.21 s), so
            // it keeps animating when the time scale is changed or zero.
            float pulse01 = 0.5f + 0.5f * Mathf.Sin(now * 5.2f);
            float regularEnemyPipPx = _isMobile ? 5.2f : 6.2f;
            if (enemies != null)
            {
                int count = enemies.Count;
                // Pips are filled in enemy list order, and the loop stops as soon as all 96 are
                // used.
                for (int i = 0; i < count && dots < MaxEnemyPips; i++)
                {
                    EnemySimAgent e = enemies[i];
                    if (e == null || !e.Alive) continue;
                    bool isBoss = e.Def.IsBoss;
                    bool isMini = e.Def.IsMiniBoss;
                    bool isElite = e.Elite != EliteModifier.None;
                    bool isImportantMob = isBoss || isMini || isElite;
                    // Without a fog object, every live enemy shows. With one, bosses always show
                    // and others need fog visibility. A hidden mini-boss is still shown within 64
                    // world units of the player unless it stands in a nonzero brush other than the
                    // viewer's last brush and has no reveal time left.
                    if (fow != null)
                    {
                        bool show = isBoss || fow.IsWorldPosVisible(e.Position, e.RevealRemaining);
                        if (!show && isMini)
                        {
                            byte mb = mapData != null ? mapData.GetBrushId(e.Position) : (byte)0;
                            // Without map data the brush id is 0, so only the distance test
                            // decides; the distance is compared squared, against 4096.
                            bool miniHiddenInBrush = mb != 0 && mb != fow.LastViewerBrush && e.RevealRemaining <= 0f;
                            if (!miniHiddenInBrush)
                            {
                                show = (e.Position - playerPosXZ).sqrMagnitude <= 64f * 64f;
                            }
                        }
                        if (!show) continue;
                    }
                    Vector2 eXY = WorldToNorm(e.Position, half, invSpan);
                    var rt = _enemyDotRts[dots];
                    var img = _enemyDots[dots];
                    rt.anchorMin = eXY; rt.anchorMax = eXY;
                    rt.anchoredPosition = Vector2.zero;
                    if (isImportantMob)
                    {
                        // Boss, mini-boss and elite base sizes, smaller on mobile; the pulse
                        // enlarges bosses by up to 16% and others by up to 12%, so a desktop boss
                        // ranges from 17.5 to 20.3.
                        float basePx = isBoss
                            ? (_isMobile ? 14.5f : 17.5f)
                            : isMini
                                ? (_isMobile ? 11.5f : 13.5f)
                                : (_isMobile ? 9.5f : 11f);
                        float pulseScale = 1f + (isBoss ? 0.16f : 0.12f) * pulse01;
                        float pipPx = basePx * pulseScale;
                        rt.sizeDelta = new Vector2(pipPx, pipPx);
                        // Mini-bosses use the elite crest. The colors depend on whether the
                        // matching crest sprite exists; without it the fallback palette applies,
                        // where a boss gets the regular mob color.
                        var marker = isBoss ? bossMmSprite : eliteMmSprite;
                        // Pips are reused between regular and important mobs, so the sprite is
                        // reassigned only when it actually differs.
                        if (img.sprite != marker) img.sprite = marker;
                        if (isBoss && UiTheme.IconMmBossCrest != null)
                            img.color = BossMobColor;
                        else if (!isBoss && UiTheme.IconMmEliteCrest != null)
                            img.color = isMini
                                ? new Color(1f, 0.56f, 0.88f, 1f)
                                : new Color(1f, 0.80f, 0.42f, 1f);
                        else
                        {
                            Color mobCol = isBoss ? RegularMobColor
                                : isMini ? Color.Lerp(RegularMobColor, ArtBible.GloomMagenta, 0.3f)
                                : EliteMobColor;
                            img.color = mobCol;
                        }

                        if (halos < MaxImportantHalos)
                        {
                            var haloRt = _importantHaloRts[halos];
                            var haloImg = _importantHalos[halos];
                            haloRt.anchorMin = eXY; haloRt.anchorMax = eXY;
                            haloRt.anchoredPosition = Vector2.zero;
                            // The halo is the base size plus 7 (boss) or 4.5, times 0.94–1.18; for
                            // example, a desktop elite has 15.5 × that, ranging from about 14.57
                            // to 18.29.
                            float haloPx = (basePx + (isBoss ? 7f : 4.5f)) * (0.94f + 0.24f * pulse01);
                            haloRt.sizeDelta = new Vector2(haloPx, haloPx);
                            // Bosses and mini-bosses share the gold halo and elites use the rose
                            // one; alpha is scaled to between 0.45 and 0.85 of its base.
                            Color haloCol = isBoss || isMini ? BossHaloColor : EliteHaloColor;
                            haloCol.a *= 0.45f + 0.4f * pulse01;
                            haloImg.color = haloCol;
                            haloImg.enabled = true;
                            halos++;
                        }
                    }
                    else
                    {
                        if (img.sprite != markerSprite) img.sprite = markerSprite;
                        rt.sizeDelta = new Vector2(regularEnemyPipPx, regularEnemyPipPx);
                        img.color = RegularMobColor;
                    }
                    img.enabled = true;
                    dots++;
                }
            }

            // Pool entries past this frame's counts are hidden, and the enabled check skips
            // redundant writes for entries already off.
            for (int i = dots; i < MaxEnemyPips; i++)
            {
                var pip = _enemyDots[i];
                if (pip.enabled)
                    pip.enabled = false;
            }
            for (int i = halos; i < MaxImportantHalos; i++)
            {
                var halo = _importantHalos[i];
                if (halo.enabled)
                    halo.enabled = false;
            }
        }

        /// <summary>
        /// Maps a point in the square [-half, half] to 0–1 anchors, clamping outside points to the
        /// border. invSpan must equal 1/(2·half); for example, with half 114 and x 57, (57 + 114) /
        /// 228 = 0.75.
        /// </summary>
        public static Vector2 WorldToNorm(Vector2 worldXZ, float half, float invSpan)
        {
            return new Vector2(
                Mathf.Clamp01((worldXZ.x + half) * invSpan),
                Mathf.Clamp01((worldXZ.y + half) * invSpan));
        }
    }
}
