/*
 * Builds and manages a modal prompt on Jotunn's front custom GUI layer. The prompt is a dimmed
 * full-screen overlay holding a wood panel with a title, wrapped body text, two choice buttons and
 * a footnote. The static Show and Close entry points act through the single live component
 * registered in Awake. Show records the cursor state once; LateUpdate then reasserts the cursor,
 * rebuilds the panel when the GUI parent or language version changed, and keeps input blocked
 * while visible. Layout is computed top-down from measured text heights, so the panel height
 * follows the translated text, and Close and OnDestroy unblock input and restore the recorded
 * cursor.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace DiscoverySync.UI
{
    /// <summary>
    /// Full-screen first-use prompt using Valheim/Jotunn menu surfaces.
    /// </summary>
    internal sealed class DiscoveryConsentPrompt : MonoBehaviour
    {
        /// <summary>
        /// Panel width is fixed, but the height here is only the initial size given to
        /// CreateWoodpanel; CreatePrompt later resizes the panel to fit its content, never below
        /// MinPromptHeight.
        /// </summary>
        private const float PromptWidth = 620f;
        private const float PromptHeight = 380f;
        private const float MinPromptHeight = 240f;
        private const float PanelTopPadding = 24f;
        private const float PanelBottomPadding = 28f;
        /// <summary>
        /// Body and footnote width is 620 - 2 * 40 = 540, and the title width is 620 - 2 * 24 =
        /// 572.
        /// </summary>
        private const float TextSideMargin = 40f;
        private const float TitleSideMargin = 24f;
        private const float SectionGap = 14f;
        /// <summary>
        /// Added only above the button row, on top of the usual SectionGap.
        /// </summary>
        private const float ButtonsTopExtraGap = 8f;
        private const float TitleHeight = 44f;
        private const int TitleFontSize = 30;
        private const int BodyFontSize = 20;
        private const int FootnoteFontSize = 16;
        /// <summary>
        /// Alpha of the black overlay that covers the whole screen behind the panel.
        /// </summary>
        private const float OverlayOpacity = 0.62f;
        private const float ButtonWidth = 200f;
        private const float ButtonMinHeight = 46f;
        private const float ButtonGap = 20f;
        private const float ButtonLabelPadding = 5f;
        private const int ButtonFontSize = 18;
        /// <summary>
        /// Sprite names looked up through GUIManager.GetSprite; when a lookup fails, the sprite
        /// Jotunn already assigned stays in place.
        /// </summary>
        private const string ButtonSprite = "button";
        private const string ButtonHighlightSprite = "button_highlight";
        private const string ButtonPressedSprite = "button_pressed";
        private const string ButtonDisabledSprite = "button_disabled";
        /// <summary>
        /// Prefab names looked up in Jotunn's prefab cache and handed to ButtonSfx.
        /// </summary>
        private const string ButtonClickSound = "sfx_gui_button";
        private const string ButtonClickVibration = "sfx_gui_button_vibrateonly_medium";
        private static readonly Color ButtonTextColor = new Color(1f, 0.6413793f, 0f, 1f);

        /// <summary>
        /// Awake overwrites this and OnDestroy clears it only when it still points to the destroyed
        /// component, so Show and Close always act on the latest live instance.
        /// </summary>
        private static DiscoveryConsentPrompt _instance;
        private bool _visible;
        /// <summary>
        /// Set when Show captures the cursor from the hidden state and cleared by RestoreCursor, so
        /// a repeated Show cannot overwrite the saved state with the prompt's own unlocked cursor,
        /// and a restore happens at most once.
        /// </summary>
        private bool _cursorStateCaptured;
        /// <summary>
        /// Mirrors whether GUIManager.BlockInput(true) is in effect, so block and unblock calls
        /// stay paired.
        /// </summary>
        private bool _inputBlocked;
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLockState;

        private Transform _guiParent;
        private GameObject _promptRoot;
        private RectTransform _panelRect;
        /// <summary>
        /// LanguageVersion the current prompt was built with; a different value makes EnsurePrompt
        /// rebuild it with fresh texts.
        /// </summary>
        private int _builtLanguage;
        /// <summary>
        /// Shared by all buttons and loaded lazily when the first button gets its click sound.
        /// </summary>
        private static GameObject _clickSound;
        private static GameObject _clickVibration;

        /// <summary>
        /// Pairs a button's RectTransform with the height its wrapped label needs, so both buttons
        /// can share the taller one.
        /// </summary>
        private readonly struct ChoiceButton
        {
            public ChoiceButton(RectTransform rect, float requiredHeight)
            {
                Rect = rect;
                RequiredHeight = requiredHeight;
            }

            public RectTransform Rect { get; }
            public float RequiredHeight { get; }
        }

        /// <summary>
        /// Does nothing without a live instance or when the mod is disabled in the config.
        /// </summary>
        public static void Show()
        {
            if (_instance == null || !ModConfig.Enabled.Value)
            {
                return;
            }

            // The cursor is captured only on the hidden-to-visible transition, before EnableCursor
            // changes it.
            if (!_instance._visible)
            {
                _instance._previousCursorVisible = Cursor.visible;
                _instance._previousCursorLockState = Cursor.lockState;
                _instance._cursorStateCaptured = true;
            }

            _instance._visible = true;
            _instance.EnableCursor();
            // If the GUI front layer does not exist yet, no prompt is built and input stays
            // unblocked; LateUpdate retries every frame while visible.
            _instance.EnsurePrompt();
            _instance.SetPromptActive(true);
        }

        /// <summary>
        /// Calling this while hidden has no further effect, because SetInputBlocked and
        /// RestoreCursor do nothing when input is already unblocked or no cursor state was
        /// captured.
        /// </summary>
        public static void Close()
        {
            if (_instance == null)
            {
                return;
            }

            _instance._visible = false;
            _instance.SetPromptActive(false);
            _instance.SetInputBlocked(false);
            _instance.RestoreCursor();
        }

        private void Awake()
        {
            _instance = this;
        }

        /// <summary>
        /// The overlay hangs under the GUI parent, not under this object, so it must be destroyed
        /// explicitly or it would outlive the component.
        /// </summary>
        private void OnDestroy()
        {
            SetInputBlocked(false);
            RestoreCursor();

            if (_promptRoot != null)
            {
                Destroy(_promptRoot);
                _promptRoot = null;
            }

            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// While visible, every frame forces the cursor unlocked and visible, rebuilds the prompt
        /// if needed and keeps it active, undoing other changes to these.
        /// </summary>
        private void LateUpdate()
        {
            if (!_visible)
            {
                return;
            }

            EnableCursor();
            EnsurePrompt();
            SetPromptActive(true);
        }

        private void EnsurePrompt()
        {
            // Jotunn's front custom GUI layer; while it is missing nothing can be built.
            var parent = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            if (parent == null)
            {
                return;
            }

            // The existing prompt is reused only under the same parent and for the current
            // language version; the scale is reapplied on every call so UI scale changes take
            // effect.
            if (_promptRoot != null && _guiParent == parent &&
                _builtLanguage == ModLocalization.LanguageVersion)
            {
                ApplyPanelScale();
                return;
            }

            if (_promptRoot != null)
            {
                Destroy(_promptRoot);
            }

            _guiParent = parent;
            _builtLanguage = ModLocalization.LanguageVersion;
            _promptRoot = CreatePrompt(parent, out _panelRect);
            ApplyPanelScale();
            // A fresh build starts in the current visibility state.
            _promptRoot.SetActive(_visible);
        }

        private void ApplyPanelScale()
        {
            // Only the panel is scaled, using the scale derived from the GUI parent; the overlay
            // keeps stretching over the full screen.
            VanillaUiScale.Apply(_panelRect, VanillaUiScale.For(_guiParent));
        }

        /// <summary>
        /// Returns the overlay root, which owns every object created here, and hands back the
        /// panel's RectTransform for later scaling.
        /// </summary>
        private static GameObject CreatePrompt(Transform parent, out RectTransform panelRect)
        {
            var overlay = new GameObject(
                "DiscoverySyncConsentPrompt",
                typeof(RectTransform),
                typeof(Image));
            overlay.transform.SetParent(parent, false);

            var overlayRect = overlay.transform as RectTransform;
            // Stretched anchors with zero offsets make the overlay cover its parent entirely.
            overlayRect.anchorMin = Vector2.zero;
            overlayRect.anchorMax = Vector2.one;
            overlayRect.offsetMin = Vector2.zero;
            overlayRect.offsetMax = Vector2.zero;

            var overlayImage = overlay.GetComponent<Image>();
            overlayImage.color = new Color(0f, 0f, 0f, OverlayOpacity);
            // As a raycast target the overlay catches clicks outside the panel, so the UI beneath
            // receives none.
            overlayImage.raycastTarget = true;

            var gui = GUIManager.Instance;
            var center = new Vector2(0.5f, 0.5f);
            var panel = gui.CreateWoodpanel(
                overlay.transform,
                center,
                center,
                Vector2.zero,
                PromptWidth,
                PromptHeight,
                false);
            panelRect = panel.transform as RectTransform;
            float contentWidth = PromptWidth - (TextSideMargin * 2f);
            float titleWidth = PromptWidth - (TitleSideMargin * 2f);

            var title = gui.CreateText(
                text: ModLocalization.Get("consent_title"),
                parent: panel.transform,
                anchorMin: Vector2.zero,
                anchorMax: Vector2.zero,
                position: Vector2.zero,
                font: gui.AveriaSerifBold,
                fontSize: TitleFontSize,
                color: gui.ValheimOrange,
                outline: true,
                outlineColor: Color.black,
                width: titleWidth,
                height: TitleHeight,
                addContentSizeFitter: false).GetComponent<Text>();
            title.alignment = TextAnchor.MiddleCenter;
            // The title never wraps; a long title extends past its 572-wide box instead of adding
            // lines, keeping TitleHeight fixed.
            title.horizontalOverflow = HorizontalWrapMode.Overflow;

            var body = CreateWrappedText(gui, ModLocalization.Get("consent_body"), panel.transform, BodyFontSize, contentWidth);
            var footnote = CreateWrappedText(gui, ModLocalization.Get("consent_footnote"), panel.transform, FootnoteFontSize, contentWidth);

            // Each button's listener only forwards to MuninConsentRaven.SubmitChoice; nothing here
            // hides the prompt.
            var yesButton = CreateChoiceButton(
                gui,
                ModLocalization.Get("consent_yes"),
                panel.transform,
                delegate
                {
                    MuninConsentRaven.SubmitChoice(false);
                });
            var noButton = CreateChoiceButton(
                gui,
                ModLocalization.Get("consent_no"),
                panel.transform,
                delegate
                {
                    MuninConsentRaven.SubmitChoice(true);
                });
            // Both buttons take the taller required height so the row stays level.
            float buttonHeight = Mathf.Max(yesButton.RequiredHeight, noButton.RequiredHeight);
            // (200 + 20) / 2 = 110, so the button centers sit at -110 and +110, leaving exactly 20
            // between their edges.
            float buttonOffset = (ButtonWidth + ButtonGap) * 0.5f;

            // Running distance from the panel top: each section is placed at it, then it advances
            // by that section's height plus its gap.
            float top = PanelTopPadding;
            PlaceAtTop(title.rectTransform, 0f, top, titleWidth, TitleHeight);
            top += TitleHeight + SectionGap;

            float bodyHeight = PreferredHeight(body, contentWidth);
            PlaceAtTop(body.rectTransform, 0f, top, contentWidth, bodyHeight);
            top += bodyHeight + SectionGap + ButtonsTopExtraGap;

            PlaceAtTop(yesButton.Rect, -buttonOffset, top, ButtonWidth, buttonHeight);
            PlaceAtTop(noButton.Rect, buttonOffset, top, ButtonWidth, buttonHeight);
            top += buttonHeight + SectionGap;

            float footnoteHeight = PreferredHeight(footnote, contentWidth);
            PlaceAtTop(footnote.rectTransform, 0f, top, contentWidth, footnoteHeight);
            // For example, with a body of 60, buttons of 46 and a footnote of 20: 24 + 44 + 14 =
            // 82, then 82 + 60 + 22 = 164, then 164 + 46 + 14 = 224, then 224 + 20 + 28 = 272.
            top += footnoteHeight + PanelBottomPadding;

            // Children are anchored to the panel's top edge, so they keep their place relative to
            // it when the height changes; a total of 272 exceeds 240 and is used as is.
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(top, MinPromptHeight));
            return overlay;
        }

        /// <summary>
        /// Creates centered beige text that wraps at the given width and overflows vertically; its
        /// initial height of two font sizes is replaced when PlaceAtTop sets the measured height.
        /// </summary>
        private static Text CreateWrappedText(
            GUIManager gui,
            string value,
            Transform parent,
            int fontSize,
            float width)
        {
            var text = gui.CreateText(
                text: value,
                parent: parent,
                anchorMin: Vector2.zero,
                anchorMax: Vector2.zero,
                position: Vector2.zero,
                font: gui.AveriaSerif,
                fontSize: fontSize,
                color: gui.ValheimBeige,
                outline: true,
                outlineColor: Color.black,
                width: width,
                height: fontSize * 2f,
                addContentSizeFitter: false).GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        /// <summary>
        /// Measures the wrapped height with the layout generator at the given width and an
        /// unconstrained height, converts pixels to units and rounds up to whole units.
        /// </summary>
        private static float PreferredHeight(Text text, float width)
        {
            var settings = text.GetGenerationSettings(new Vector2(width, 0f));
            return Mathf.Ceil(text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, settings) /
                              text.pixelsPerUnit);
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top center, so x is an offset from the center and
        /// top is a distance down from the top edge, hence the negated y.
        /// </summary>
        private static void PlaceAtTop(RectTransform rect, float x, float top, float width, float height)
        {
            var pivot = new Vector2(0.5f, 1f);
            rect.anchorMin = pivot;
            rect.anchorMax = pivot;
            rect.pivot = pivot;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -top);
        }

        /// <summary>
        /// The returned height is at least ButtonMinHeight, or the wrapped label height plus 5
        /// above and below when larger; a label measuring 50 gives 50 + 10 = 60.
        /// </summary>
        private static ChoiceButton CreateChoiceButton(
            GUIManager gui,
            string label,
            Transform parent,
            UnityEngine.Events.UnityAction onClick)
        {
            var button = gui.CreateButton(
                text: label,
                parent: parent,
                anchorMin: Vector2.zero,
                anchorMax: Vector2.zero,
                position: Vector2.zero,
                width: ButtonWidth,
                height: ButtonMinHeight);
            button.name = "DiscoverySyncChoiceButton";

            // Jotunn's default CreateButton visual is a tiny unlabeled rectangle. Use the
            // vanilla runestone button art and label, while retaining Jotunn's Button wiring.
            var image = button.GetComponent<Image>();
            SetSprite(gui, image, ButtonSprite);
            // Sliced drawing keeps the sprite borders unstretched at a width of 200.
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
            image.color = Color.white;

            var menuButton = button.GetComponent<Button>();
            menuButton.transition = Selectable.Transition.SpriteSwap;
            // SpriteState is a struct, so a copy is edited and assigned back afterwards.
            var states = menuButton.spriteState;
            states.highlightedSprite = SpriteOr(gui, ButtonHighlightSprite, states.highlightedSprite);
            // The selected state shows the same sprite as the highlighted one.
            states.selectedSprite = states.highlightedSprite;
            states.pressedSprite = SpriteOr(gui, ButtonPressedSprite, states.pressedSprite);
            states.disabledSprite = SpriteOr(gui, ButtonDisabledSprite, states.disabledSprite);
            menuButton.spriteState = states;
            menuButton.onClick.AddListener(onClick);
            AddClickSound(button);

            // Passing true finds the label even when it is inactive.
            var text = button.GetComponentInChildren<Text>(true);
            float minHeight = ButtonMinHeight;
            if (text != null)
            {
                gui.ApplyTextStyle(text, gui.AveriaSerifBold, ButtonTextColor, ButtonFontSize, true);
                text.alignment = TextAnchor.MiddleCenter;
                // Best fit stays off so the font stays at 18; long labels wrap and make the button
                // taller instead of shrinking.
                text.resizeTextForBestFit = false;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;

                var textRect = text.rectTransform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.pivot = new Vector2(0.5f, 0.5f);
                // The label fills the button, inset by 5 on every side, which matches the
                // measuring width of 200 - 10 = 190.
                textRect.offsetMin = new Vector2(ButtonLabelPadding, ButtonLabelPadding);
                textRect.offsetMax = new Vector2(-ButtonLabelPadding, -ButtonLabelPadding);

                float labelWidth = ButtonWidth - (ButtonLabelPadding * 2f);
                minHeight = Mathf.Max(
                    minHeight,
                    PreferredHeight(text, labelWidth) + (ButtonLabelPadding * 2f));
            }

            return new ChoiceButton(button.transform as RectTransform, minHeight);
        }

        /// <summary>
        /// Leaves the image's current sprite when the lookup fails.
        /// </summary>
        private static void SetSprite(GUIManager gui, Image image, string spriteName)
        {
            var sprite = gui.GetSprite(spriteName);
            if (sprite != null)
            {
                image.sprite = sprite;
            }
        }

        private static Sprite SpriteOr(GUIManager gui, string spriteName, Sprite fallback)
        {
            var sprite = gui.GetSprite(spriteName);
            return sprite != null ? sprite : fallback;
        }

        /// <summary>
        /// Prefabs are looked up until found and then cached. Without the click sound no ButtonSfx
        /// is configured, while a missing vibration prefab is assigned as null. An existing
        /// ButtonSfx is reused.
        /// </summary>
        private static void AddClickSound(GameObject buttonObject)
        {
            if (_clickSound == null)
            {
                _clickSound = PrefabManager.Cache.GetPrefab<GameObject>(ButtonClickSound);
            }

            if (_clickVibration == null)
            {
                _clickVibration = PrefabManager.Cache.GetPrefab<GameObject>(ButtonClickVibration);
            }

            if (_clickSound == null)
            {
                Plugin.DebugLog("Click sound 'sfx_gui_button' was not found.");
                return;
            }

            var buttonSound = buttonObject.GetComponent<ButtonSfx>();
            if (buttonSound == null)
            {
                buttonSound = buttonObject.AddComponent<ButtonSfx>();
            }

            buttonSound.m_sfxPrefab = _clickSound;
            buttonSound.m_sfxPrefabVibrationOnly = _clickVibration;
        }

        /// <summary>
        /// Activation changes only when it differs; input is blocked only while the prompt exists
        /// and is active.
        /// </summary>
        private void SetPromptActive(bool active)
        {
            if (_promptRoot != null && _promptRoot.activeSelf != active)
            {
                _promptRoot.SetActive(active);
            }

            SetInputBlocked(active && _promptRoot != null);
        }

        /// <summary>
        /// Repeated requests for the current state return early, so BlockInput runs only on a
        /// change.
        /// </summary>
        private void SetInputBlocked(bool blocked)
        {
            if (_inputBlocked == blocked)
            {
                return;
            }

            GUIManager.BlockInput(blocked);
            _inputBlocked = blocked;
        }

        private void EnableCursor()
        {
            // Jotunn.GUIManager.BlockInput only toggles Hud.InRadio. Valheim cursor visibility needs
            // both UI toggles, so assign it directly while the prompt owns input.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Restores only the state Show captured, once; further calls do nothing until Show
        /// captures again from the hidden state.
        /// </summary>
        private void RestoreCursor()
        {
            if (!_cursorStateCaptured)
            {
                return;
            }

            Cursor.lockState = _previousCursorLockState;
            Cursor.visible = _previousCursorVisible;
            _cursorStateCaptured = false;
        }
    }
}
