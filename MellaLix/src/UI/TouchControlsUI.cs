using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using MellaLix.Core;
using MellaLix.Persistence;
using MellaLix.Player;

namespace MellaLix.UI
{
    /// <summary>
    /// On-screen controls for touch play, joined to PlayerInputRouter: a virtual joystick on the
    /// left, and on the right the held basic attack, the dash and the four spells (TouchSkillButton,
    /// drag to aim, release over the cancel zone to cancel) with potion, recall, shop and pause
    /// above them. Everything lives under this component's GameObject, which ApplySettings shows
    /// or hides.
    /// </summary>
    public class TouchControlsUI : MonoBehaviour
    {
        /// <summary>Spell aim offsets are this far along the aim, like the router's own fallback.</summary>
        private const float SpellAimDistance = 8f;
        /// <summary>With the assist on, a drag within 30 degrees of the auto-aim snaps to it.</summary>
        private const float AssistSnapCos = 0.866f;
        private const float SpellSize = 112f;
        private static readonly string[] SpellLabels = { "Q", "W", "E", "R" };
        // Centres in the action cluster, measured from its bottom-right corner: an arc around the
        // basic attack.
        private static readonly Vector2[] SpellCenters =
        {
            new Vector2(-380f, 130f), new Vector2(-335f, 273f), new Vector2(-216f, 365f), new Vector2(-65f, 372f),
        };

        private PlayerInputRouter _router;
        private Func<Vector2> _autoAimDir;
        private bool _autoAimAssist = true;
        private CanvasGroup _group;
        private TouchJoystick _joystick;
        private RectTransform _cluster;
        private RectTransform _cancelZone;
        private int _cancelZoneUsers;
        private bool _basicHeld;
        private Vector2 _basicDrag;

        // Cooldown sweeps and labels: 0-3 spells, 4 dash, 5 potion.
        private readonly Image[] _cdFills = new Image[6];
        private readonly TextMeshProUGUI[] _cdTexts = new TextMeshProUGUI[6];
        private readonly int[] _cdTenths = { -1, -1, -1, -1, -1, -1 };
        private TextMeshProUGUI _potionCharges;
        private int _lastPotionCharges = -1;

        /// <summary>
        /// Moves this GameObject under safeAreaParent, builds the controls and applies the current
        /// touch settings. autoAimDir gives a world XZ direction for taps and the aim assist.
        /// </summary>
        public void Build(Transform safeAreaParent, PlayerInputRouter router, Func<Vector2> autoAimDir)
        {
            _router = router;
            _autoAimDir = autoAimDir;

            RectTransform root = transform as RectTransform;
            if (root == null)
                root = gameObject.AddComponent<RectTransform>();
            root.SetParent(safeAreaParent, false);
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.one;
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            _group = gameObject.AddComponent<CanvasGroup>();

            BuildJoystick(root);
            BuildActionCluster(root);

            SettingsData s = SettingsRuntime.Settings;
            ApplySettings(s.ShowTouchControls, s.FloatingJoystick, s.TouchHudScale, s.TouchButtonOpacity, s.TouchAutoAimAssist);
        }

        public void ApplySettings(bool show, bool floatingJoystick, float hudScale, float buttonOpacity, bool autoAimAssist)
        {
            _autoAimAssist = autoAimAssist;
            Vector3 scale = new Vector3(hudScale, hudScale, 1f);
            if (_joystick != null)
            {
                _joystick.Floating = floatingJoystick;
                _joystick.Base.localScale = scale;
            }
            if (_cluster != null)
                _cluster.localScale = scale;
            if (_group != null)
                _group.alpha = buttonOpacity;
            if (gameObject.activeSelf != show)
                gameObject.SetActive(show);
        }

        /// <summary>Cooldown sweeps for the spells, dash and potion, and the potion charges.</summary>
        public void SyncCooldowns(VexCombatLogic logic, InventoryManager inventory)
        {
            if (logic != null)
            {
                for (int i = 0; i < 4; i++)
                {
                    // While R can be recast it shows ready whatever cooldown remains.
                    bool recast = i == 3 && logic.CanRecastR;
                    SetCooldown(i, recast ? 0f : logic.GetSpellCooldownRemaining(i), logic.GetSpellCooldownTotal(i));
                }
                SetCooldown(4, logic.GetDashCooldownRemaining(), logic.GetDashCooldownTotal());
            }

            if (inventory != null)
            {
                SetCooldown(5, inventory.PotionCooldownRemaining, InventoryManager.PotionUseCooldown);
                if (_potionCharges != null && inventory.PotionCharges != _lastPotionCharges)
                {
                    _lastPotionCharges = inventory.PotionCharges;
                    _potionCharges.text = _lastPotionCharges.ToString();
                    _potionCharges.color = _lastPotionCharges > 0 ? UiTheme.LiquidEmerald : UiTheme.ParchmentMuted;
                }
            }
        }

        private void Update()
        {
            // A held basic attack without a drag keeps following the auto-aim.
            if (_basicHeld && _basicDrag.sqrMagnitude < 0.0001f && _router != null)
                _router.SetTouchBasicHeld(true, ResolveAim(Vector2.zero));
        }

        private void OnDisable()
        {
            if (_basicHeld)
                HandleBasic(false, Vector2.zero);
            _cancelZoneUsers = 0;
            if (_cancelZone != null)
                _cancelZone.gameObject.SetActive(false);
        }

        // ── Building ─────────────────────────────────────────────────────

        private void BuildJoystick(RectTransform root)
        {
            // The lower left of the screen takes the touch; the base sits at home until a floating
            // joystick moves it under the finger.
            RectTransform area = UiFactory.CreatePanel("JoystickArea", root, new Color(0f, 0f, 0f, 0f),
                Vector2.zero, new Vector2(0.4f, 0.62f), Vector2.zero, Vector2.zero);
            area.pivot = Vector2.zero;

            Image baseImg = CreateDisc("JoystickBase", area, 240f,
                new Color(UiTheme.VexPlumDark.r, UiTheme.VexPlumDark.g, UiTheme.VexPlumDark.b, 0.55f));
            RectTransform baseRt = baseImg.rectTransform;
            baseRt.anchorMin = Vector2.zero;
            baseRt.anchorMax = Vector2.zero;
            Image knob = CreateDisc("JoystickKnob", baseRt, 104f, UiTheme.BronzeMid);

            _joystick = area.gameObject.AddComponent<TouchJoystick>();
            _joystick.Area = area;
            _joystick.Base = baseRt;
            _joystick.Knob = knob.rectTransform;
            _joystick.Home = new Vector2(250f, 230f);
            _joystick.Radius = 110f;
            _joystick.OnMove = move =>
            {
                if (_router != null)
                    _router.SetTouchMove(move);
            };
            baseRt.anchoredPosition = _joystick.Home;
        }

        private void BuildActionCluster(RectTransform root)
        {
            _cluster = UiFactory.CreateAnchoredRect("ActionCluster", root, new Vector2(1f, 0f), new Vector2(1f, 0f));
            _cluster.pivot = new Vector2(1f, 0f);
            _cluster.sizeDelta = new Vector2(640f, 540f);
            _cluster.anchoredPosition = new Vector2(-24f, 24f);

            // Releasing a spell drag over this zone cancels the cast; it shows while a spell is held.
            Image cancel = CreateDisc("CancelZone", _cluster, 150f,
                new Color(UiTheme.BossCrimson.r, UiTheme.BossCrimson.g, UiTheme.BossCrimson.b, 0.45f));
            _cancelZone = cancel.rectTransform;
            Anchor(_cancelZone, new Vector2(-540f, 330f));
            UiFactory.CreateText("Label", _cancelZone, "CANCEL", 18f, UiTheme.ParchmentIvory,
                TextAlignmentOptions.Center, FontStyles.Bold);
            _cancelZone.gameObject.SetActive(false);

            TouchSkillButton basic = CreateSkillButton("BasicAttack", "ATTACK", null, new Vector2(-130f, 130f), 190f, -1);
            basic.IsHoldBasic = true;
            basic.OnBasicStateChanged = HandleBasic;

            TouchSkillButton dash = CreateSkillButton("Dash", "DASH", UiTheme.GetSpellIcon(4), new Vector2(-530f, 110f), SpellSize, 4);
            dash.IsDash = true;
            dash.OnDashFired = () =>
            {
                if (_router != null)
                    _router.TriggerTouchDash();
            };

            for (int i = 0; i < 4; i++)
            {
                TouchSkillButton spell = CreateSkillButton("Spell" + SpellLabels[i], SpellLabels[i], UiTheme.GetSpellIcon(i),
                    SpellCenters[i], SpellSize, i);
                spell.SpellSlot = i;
                spell.CancelZoneRect = _cancelZone;
                spell.OnSkillFired = HandleSpell;
                spell.OnCancelZoneVisibility = ShowCancelZone;
            }

            Button potion = CreateUtilityButton("POTION", 3, () => _router.TriggerPotion());
            _cdFills[5] = CreateCooldownFill(potion.GetComponent<RectTransform>());
            potion.GetComponentInChildren<TextMeshProUGUI>().transform.SetAsLastSibling();
            _potionCharges = UiFactory.CreateText("Charges", potion.transform, "", 16f, UiTheme.LiquidEmerald,
                TextAlignmentOptions.TopRight, FontStyles.Bold);
            _potionCharges.rectTransform.offsetMax = new Vector2(-8f, -2f);
            CreateUtilityButton("RECALL", 2, () => _router.TriggerRecall());
            CreateUtilityButton("SHOP", 1, () => _router.TriggerShopToggle());
            CreateUtilityButton("PAUSE", 0, () => _router.TriggerPause());
        }

        /// <summary>
        /// A socket with an optional icon, its label, and (for cdSlot 0-5) a cooldown sweep and
        /// seconds label, carrying a TouchSkillButton.
        /// </summary>
        private TouchSkillButton CreateSkillButton(string name, string label, Sprite icon, Vector2 center, float size, int cdSlot)
        {
            RectTransform rt = UiFactory.CreateOrnatePanel(name, _cluster, UiTheme.FrameSocketSpell, Color.white);
            rt.sizeDelta = new Vector2(size, size);
            Anchor(rt, center);

            if (icon != null)
            {
                RectTransform iconRt = UiFactory.CreatePanel("Icon", rt, Color.white,
                    new Vector2(0.14f, 0.14f), new Vector2(0.86f, 0.86f), Vector2.zero, Vector2.zero, false);
                iconRt.GetComponent<Image>().sprite = icon;
            }
            if (cdSlot >= 0)
                _cdFills[cdSlot] = CreateCooldownFill(rt);

            TextMeshProUGUI text = UiFactory.CreateText("Label", rt, label, size * 0.2f, UiTheme.ParchmentIvory,
                icon != null ? TextAlignmentOptions.Bottom : TextAlignmentOptions.Center, FontStyles.Bold);
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.rectTransform.offsetMin = new Vector2(0f, 6f);
            if (cdSlot >= 0)
            {
                _cdTexts[cdSlot] = UiFactory.CreateText("Cooldown", rt, "", size * 0.26f, UiTheme.WarmCream,
                    TextAlignmentOptions.Center, FontStyles.Bold);
            }
            return rt.gameObject.AddComponent<TouchSkillButton>();
        }

        /// <summary>One of the four buttons in the row above the spells; slot 0 is the rightmost.</summary>
        private Button CreateUtilityButton(string label, int slotFromRight, Action onClick)
        {
            Button b = UiFactory.CreateOrnateButton(label, _cluster, label, false, 18f, () =>
            {
                if (_router != null)
                    onClick();
            });
            RectTransform rt = b.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(128f, 58f);
            Anchor(rt, new Vector2(-74f - slotFromRight * 138f, 500f));
            return b;
        }

        private static Image CreateCooldownFill(RectTransform parent)
        {
            RectTransform rt = UiFactory.CreatePanel("CooldownFill", parent, new Color(0f, 0f, 0f, 0.62f),
                Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, false);
            Image img = rt.GetComponent<Image>();
            img.type = Image.Type.Filled;
            img.fillMethod = Image.FillMethod.Radial360;
            img.fillOrigin = (int)Image.Origin360.Top;
            img.fillClockwise = false;
            img.fillAmount = 0f;
            return img;
        }

        private static Image CreateDisc(string name, Transform parent, float size, Color color)
        {
            RectTransform rt = UiFactory.CreatePanel(name, parent, color,
                new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero, false);
            rt.sizeDelta = new Vector2(size, size);
            Image img = rt.GetComponent<Image>();
            img.sprite = UiTheme.CircleSprite;
            return img;
        }

        /// <summary>Centres rt at pos from the bottom-right corner of its parent.</summary>
        private static void Anchor(RectTransform rt, Vector2 pos)
        {
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
        }

        // ── Input ────────────────────────────────────────────────────────

        private void HandleBasic(bool held, Vector2 screenDir)
        {
            _basicHeld = held;
            _basicDrag = held ? screenDir : Vector2.zero;
            if (_router != null)
                _router.SetTouchBasicHeld(held, held ? ResolveAim(screenDir) : Vector2.zero);
        }

        private void HandleSpell(int slot, Vector2 screenDir)
        {
            if (_router != null)
                _router.TriggerTouchSpell(slot, ResolveAim(screenDir) * SpellAimDistance);
        }

        private void ShowCancelZone(bool visible)
        {
            _cancelZoneUsers = Mathf.Max(0, _cancelZoneUsers + (visible ? 1 : -1));
            _cancelZone.gameObject.SetActive(_cancelZoneUsers > 0);
        }

        /// <summary>
        /// World XZ aim for a screen-space drag direction. A tap (zero drag) takes the auto-aim
        /// direction; with the assist on, a drag close to it snaps onto it.
        /// </summary>
        private Vector2 ResolveAim(Vector2 screenDir)
        {
            Vector2 auto = _autoAimDir != null ? _autoAimDir() : Vector2.zero;
            if (auto.sqrMagnitude > 0.0001f)
                auto = auto.normalized;
            if (screenDir.sqrMagnitude < 0.0001f)
                return auto;

            Camera cam = Camera.main;
            float yaw = cam != null ? cam.transform.eulerAngles.y : 0f;
            Vector2 world = CameraRigMath.ScreenToWorldXZ(screenDir.normalized, yaw).normalized;
            if (_autoAimAssist && auto.sqrMagnitude > 0.0001f && Vector2.Dot(world, auto) >= AssistSnapCos)
                return auto;
            return world;
        }

        private void SetCooldown(int slot, float remaining, float total)
        {
            if (_cdFills[slot] != null)
                _cdFills[slot].fillAmount = Mathf.Clamp01(remaining / Mathf.Max(0.01f, total));
            if (_cdTexts[slot] == null)
                return;
            // Whole seconds from 10 s up, tenths below; the text changes only when that value does.
            int tenths = remaining > 0.05f
                ? (remaining >= 10f ? Mathf.CeilToInt(remaining) * 10 : Mathf.RoundToInt(remaining * 10f))
                : 0;
            if (tenths == _cdTenths[slot])
                return;
            _cdTenths[slot] = tenths;
            _cdTexts[slot].text = tenths == 0 ? string.Empty
                : remaining >= 10f ? (tenths / 10).ToString() : (tenths * 0.1f).ToString("0.0");
        }
    }

    /// <summary>
    /// The virtual joystick's touch area: the first pointer down in it drives the knob, and the
    /// knob's offset from the base, over Radius, is the move vector (screen space, length up to 1).
    /// A floating joystick puts its base where the finger went down; a fixed one keeps it at Home.
    /// </summary>
    public sealed class TouchJoystick : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public RectTransform Area;
        public RectTransform Base;
        public RectTransform Knob;
        public Vector2 Home;
        public float Radius = 110f;
        public bool Floating = true;
        public Action<Vector2> OnMove;

        private bool _active;
        private int _pointerId;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (_active || !ToArea(eventData, out Vector2 local))
                return;
            _active = true;
            _pointerId = eventData.pointerId;
            if (Floating)
                Base.anchoredPosition = local;
            Track(local);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_active && eventData.pointerId == _pointerId && ToArea(eventData, out Vector2 local))
                Track(local);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (_active && eventData.pointerId == _pointerId)
                Release();
        }

        public void Release()
        {
            _active = false;
            Base.anchoredPosition = Home;
            Knob.anchoredPosition = Vector2.zero;
            OnMove?.Invoke(Vector2.zero);
        }

        private void OnDisable()
        {
            if (_active)
                Release();
        }

        /// <summary>The pointer in the area's space, measured from its lower-left corner (its pivot).</summary>
        private bool ToArea(PointerEventData eventData, out Vector2 local)
        {
            return RectTransformUtility.ScreenPointToLocalPointInRectangle(Area, eventData.position,
                eventData.pressEventCamera, out local);
        }

        private void Track(Vector2 local)
        {
            // The base is scaled with the HUD, so its reach in area units is Radius times that
            // scale, and the knob (its child) moves in the base's unscaled units.
            float scale = Mathf.Max(0.01f, Base.localScale.x);
            float reach = Radius * scale;
            Vector2 offset = Vector2.ClampMagnitude(local - Base.anchoredPosition, reach);
            Knob.anchoredPosition = offset / scale;
            OnMove?.Invoke(offset / reach);
        }
    }
}
