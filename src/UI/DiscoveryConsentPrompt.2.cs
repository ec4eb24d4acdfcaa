/*
 * Shows a full-screen modal consent dialog with two choice buttons and passes the player's pick to
 * MuninConsentRaven.SubmitChoice. One component instance registers itself as a static singleton in
 * Awake, and Show and Close act on it, doing nothing if none exists. While the dialog is visible,
 * LateUpdate keeps freeing the cursor, rebuilds the dialog if Jotunn's front GUI parent has
 * changed, and keeps game input blocked. Close and OnDestroy release the block and restore the
 * cursor state captured on the first Show. The dialog is laid out by hand from measured text
 * heights.
 */
using System;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DiscoverySync.UI
{
    internal sealed class DiscoveryConsentPrompt : MonoBehaviour
    {
        private static readonly Color ButtonTextColor = new(1f, 0.64137936f, 0f, 1f);

        /// <summary>
        /// Panel width is fixed at 620; PromptHeight is only the starting height, replaced in
        /// CreatePrompt by the measured rows, with MinPromptHeight as the floor.
        /// </summary>
        private const float PromptWidth = 620f, PromptHeight = 380f, MinPromptHeight = 240f;
        private const float PanelTopPadding = 24f, PanelBottomPadding = 28f, TextSideMargin = 40f, TitleSideMargin = 24f;
        private const float SectionGap = 14f, ButtonsTopExtraGap = 8f, TitleHeight = 44f;

        private const int TitleFontSize = 30, BodyFontSize = 20, FootnoteFontSize = 16;

        private const float OverlayOpacity = 0.62f;

        /// <summary>
        /// Buttons are 200 wide and at least 46 tall; a label that wraps to more lines makes both
        /// buttons taller.
        /// </summary>
        private const float ButtonWidth = 200f, ButtonMinHeight = 46f, ButtonGap = 20f, ButtonLabelPadding = 5f;
        private const int ButtonFontSize = 18;
        private const string ButtonSprite = "button", ButtonHighlightSprite = "button_highlight";
        private const string ButtonPressedSprite = "button_pressed", ButtonDisabledSprite = "button_disabled";
        private const string ButtonClickSound = "sfx_gui_button", ButtonClickVibration = "sfx_gui_button_vibrateonly_medium";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component.
        /// </summary>
        private static DiscoveryConsentPrompt _instance;
        /// <summary>
        /// The requested visibility; LateUpdate makes the built prompt follow it every frame.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// True between the first Show and the restore, so RestoreCursor puts back only a state
        /// that was actually recorded.
        /// </summary>
        private bool _cursorStateCaptured;
        /// <summary>
        /// Mirrors whether this component currently holds GUIManager.BlockInput(true), so block and
        /// release calls stay paired.
        /// </summary>
        private bool _inputBlocked;
        private bool _previousCursorVisible;
        private CursorLockMode _previousCursorLockState;
        /// <summary>
        /// The parent the current prompt was built under; a different parent triggers a rebuild.
        /// </summary>
        private Transform _guiParent;
        private GameObject _promptRoot;

        /// <summary>
        /// Shared by every button; found by AddClickSound and then reused.
        /// </summary>
        private static GameObject _clickSound;
        private static GameObject _clickVibration;

        /// <summary>
        /// The cursor is captured only on the hidden-to-visible step, so a second Show while open
        /// does not record the already-forced cursor as the one to restore. If Jotunn's GUI front
        /// is missing, no prompt is built yet and LateUpdate keeps retrying.
        /// </summary>
        public static void Show()
        {
            if (_instance == null) return;

            if (!_instance._visible)
            {
                _instance._previousCursorVisible = Cursor.visible;
                _instance._previousCursorLockState = Cursor.lockState;
                _instance._cursorStateCaptured = true;
            }

            _instance._visible = true;
            _instance.EnableCursor();
            _instance.EnsurePrompt();
            _instance.SetPromptActive(true);
        }

        /// <summary>
        /// Calling this while hidden changes nothing beyond a RestoreCursor that finds no captured
        /// state.
        /// </summary>
        public static void Close()
        {
            if (_instance == null) return;
            _instance._visible = false;
            _instance.SetPromptActive(false);
            _instance.SetInputBlocked(false);
            _instance.RestoreCursor();
        }

        private void Awake() => _instance = this;

        /// <summary>
        /// Releases input and the cursor before the prompt goes, so a component torn down while
        /// shown leaves neither behind.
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
            if (_instance == this) _instance = null;
        }

        private void LateUpdate()
        {
            if (!_visible) return;
            EnableCursor();           // game and other mods keep re-claiming the cursor
            EnsurePrompt();           // rebuild if the GUI was recreated
            // Reactivates the root if something else hid it, and takes the input block once a root
            // exists.
            SetPromptActive(true);
        }

        // Builds the prompt under Jotunn's custom GUI front, rebuilding it when that parent changes.
        private void EnsurePrompt()
        {
            // Nothing is built until Jotunn's front canvas exists; _guiParent is left unchanged so
            // the next call retries.
            Transform parent = GUIManager.CustomGUIFront != null ? GUIManager.CustomGUIFront.transform : null;
            if (parent == null) return;
            // Unity's null check treats a destroyed root as null, so a root destroyed along with
            // its old canvas also leads to a rebuild.
            if (_promptRoot != null && _guiParent == parent) return;
            if (_promptRoot != null) Destroy(_promptRoot);

            _guiParent = parent;
            _promptRoot = CreatePrompt(parent);
            // Matches the requested visibility; SetPromptActive handles later changes.
            _promptRoot.SetActive(_visible);
        }

        private static GameObject CreatePrompt(Transform parent)
        {
            // The root stretches over the whole parent with zero offsets, so its Image covers the
            // screen.
            var root = new GameObject("DiscoverySyncConsentPrompt", typeof(RectTransform), typeof(Image));
            root.transform.SetParent(parent, false);
            var rootRect = (RectTransform)root.transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = Vector2.one;
            rootRect.offsetMin = Vector2.zero;
            rootRect.offsetMax = Vector2.zero;

            var overlay = root.GetComponent<Image>();
            overlay.color = new Color(0f, 0f, 0f, OverlayOpacity);
            // As a raycast target, the overlay catches clicks outside the panel before they reach
            // UI behind the dialog.
            overlay.raycastTarget = true;

            GUIManager gui = GUIManager.Instance;
            Vector2 centered = new(0.5f, 0.5f);

            // Created at PromptHeight; its height is overwritten once the rows are measured.
            GameObject panel = gui.CreateWoodpanel(root.transform, centered, centered, Vector2.zero, PromptWidth, PromptHeight, draggable: false);
            var panelRect = (RectTransform)panel.transform;

            // Body and footnote are 540 wide (620 − 2×40) and the title is 572 wide (620 − 2×24).
            float textWidth = PromptWidth - 2f * TextSideMargin;
            float titleWidth = PromptWidth - 2f * TitleSideMargin;

            // Everything below is laid out by hand, rows stacked from the panel's top edge downwards.
            Text title = gui.CreateText(
                ModLocalization.Get("consent_title"), panel.transform, Vector2.zero, Vector2.zero, Vector2.zero,
                font: gui.AveriaSerifBold, fontSize: TitleFontSize, color: gui.ValheimOrange, outline: true, outlineColor: Color.black,
                width: titleWidth, height: TitleHeight, addContentSizeFitter: false).GetComponent<Text>();
            title.alignment = TextAnchor.MiddleCenter;
            // The title never wraps; a long translation spills past its 572-wide box instead.
            title.horizontalOverflow = HorizontalWrapMode.Overflow;

            Text body = CreateWrappedText(gui, ModLocalization.Get("consent_body"), panel.transform, BodyFontSize, textWidth);
            Text footnote = CreateWrappedText(gui, ModLocalization.Get("consent_footnote"), panel.transform, FootnoteFontSize, textWidth);

            ChoiceButton yesButton = CreateChoiceButton(gui, ModLocalization.Get("consent_yes"), panel.transform, () => MuninConsentRaven.SubmitChoice(false));
            ChoiceButton noButton = CreateChoiceButton(gui, ModLocalization.Get("consent_no"), panel.transform, () => MuninConsentRaven.SubmitChoice(true));
            // Both buttons share the taller required height so the row stays even.
            float buttonsHeight = Mathf.Max(yesButton.RequiredHeight, noButton.RequiredHeight);

            // Top-anchored rows: each row's top edge lands under the previous row. The buttons sit
            // side by side in one row as tall as the taller of them.
            float buttonGap = ButtonGap;

            float titleHeightMeasured = TitleHeight;
            float bodyHeight = PreferredHeight(body, textWidth);
            float footnoteHeight = PreferredHeight(footnote, textWidth);

            // Worked example: the title top is at 24 and the body top at 24+44+14 = 82; a 100-high
            // body puts the buttons at 82+100+14+8 = 204; 46-high buttons put the footnote at
            // 204+46+14 = 264; a 20-high footnote ends at 264+20+28 = 312, which becomes the panel
            // height.
            float yOffset = PanelTopPadding;
            PlaceAtTop(title.rectTransform, 0f, yOffset, titleWidth, titleHeightMeasured);
            yOffset += titleHeightMeasured + SectionGap;
            PlaceAtTop(body.rectTransform, 0f, yOffset, textWidth, bodyHeight);
            yOffset += bodyHeight + SectionGap + ButtonsTopExtraGap;

            // The button centers sit 110 left and right of the middle (10 + 100), leaving a 20 gap
            // between the 200-wide buttons.
            PlaceAtTop(yesButton.Rect, -(buttonGap / 2f + ButtonWidth / 2f), yOffset, ButtonWidth, buttonsHeight);
            PlaceAtTop(noButton.Rect, (buttonGap / 2f + ButtonWidth / 2f), yOffset, ButtonWidth, buttonsHeight);
            yOffset += buttonsHeight + SectionGap;

            // The footnote is placed after the buttons, not after the body.
            PlaceAtTop(footnote.rectTransform, 0f, yOffset, textWidth, footnoteHeight);
            // Bottom padding is added before the height is applied, and a total under 240 is
            // raised to MinPromptHeight.
            yOffset += footnoteHeight + PanelBottomPadding;

            // Size the panel to fit the rows.
            panelRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(yOffset, MinPromptHeight));

            return root;
        }

        // Creates a centered text that wraps at the given width; its height is set later from PreferredHeight.
        private static Text CreateWrappedText(GUIManager gui, string value, Transform parent, int fontSize, float width)
        {
            // The fontSize×2 height (40 for the body, 32 for the footnote) is a placeholder that
            // PlaceAtTop replaces with the measured height.
            var text = gui.CreateText(value, parent, Vector2.zero, Vector2.zero, Vector2.zero,
                font: gui.AveriaSerif, fontSize: fontSize, color: gui.ValheimBeige, outline: true, outlineColor: Color.black,
                width: width, height: fontSize * 2f, addContentSizeFitter: false).GetComponent<Text>();
            text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Vertical overflow lets the text draw past its box until the measured height is
            // applied.
            text.verticalOverflow = VerticalWrapMode.Overflow;
            return text;
        }

        // Height a text needs when wrapped at the given width, in rect units.
        private static float PreferredHeight(Text text, float width)
        {
            // A zero height leaves the vertical extent open, so the generator reports the full
            // wrapped height at this width.
            TextGenerationSettings settings = text.GetGenerationSettings(new Vector2(width, 0f));
            // The generator measures in pixels; dividing by pixelsPerUnit converts to rect units
            // and Ceil rounds up, so 61.2 becomes 62.
            return Mathf.Ceil(text.cachedTextGeneratorForLayout.GetPreferredHeight(text.text, settings) / text.pixelsPerUnit);
        }

        // A row whose top edge is fixed `top` below the parent's top edge, centered horizontally at x.
        private static void PlaceAtTop(RectTransform rect, float x, float top, float width, float height)
        {
            // Anchors and pivot both sit at top center, so a y of -top puts the row's top edge top
            // units below the parent's top, and x offsets from the center.
            var topCenter = new Vector2(0.5f, 1f);
            rect.anchorMin = topCenter;
            rect.anchorMax = topCenter;
            rect.pivot = topCenter;
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -top);
        }

        // A Valheim-styled dialog button with sprite-swap highlighting and the game's click sound.
        private static ChoiceButton CreateChoiceButton(GUIManager gui, string label, Transform parent, UnityAction onClick)
        {
            // Built at zero anchors; PlaceAtTop positions it later.
            GameObject button = gui.CreateButton(label, parent, Vector2.zero, Vector2.zero, Vector2.zero, ButtonWidth, ButtonMinHeight);
            button.name = "DiscoverySyncChoiceButton";

            var image = button.GetComponent<Image>();
            SetSprite(gui, image, ButtonSprite);
            // Sliced keeps the sprite's borders unstretched at any button size.
            image.type = Image.Type.Sliced;
            image.pixelsPerUnitMultiplier = 1f;
            image.color = Color.white;

            Button buttonButton = button.GetComponent<Button>();
            buttonButton.transition = Selectable.Transition.SpriteSwap;
            SpriteState sprites = buttonButton.spriteState;
            // SpriteOr keeps the sprite the created button already had when a named sprite is not
            // found.
            sprites.highlightedSprite = SpriteOr(gui, ButtonHighlightSprite, sprites.highlightedSprite);
            // Keyboard or gamepad selection shows the same sprite as hover.
            sprites.selectedSprite = sprites.highlightedSprite;
            sprites.pressedSprite = SpriteOr(gui, ButtonPressedSprite, sprites.pressedSprite);
            sprites.disabledSprite = SpriteOr(gui, ButtonDisabledSprite, sprites.disabledSprite);
            buttonButton.spriteState = sprites;
            buttonButton.onClick.AddListener(onClick);
            AddClickSound(button);

            // Measure the wrapped label so the button grows to fit it.
            var text = button.GetComponentInChildren<Text>(true);
            // Starts at 46; the measured label plus 5 padding above and below can only raise it,
            // so a label measuring 52 needs 62.
            float requiredHeight = ButtonMinHeight;
            const float labelMaxWidth = ButtonWidth - 2f * ButtonLabelPadding;
            // Without a Text child the minimum height stands and no label styling is applied.
            if (text != null)
            {
                gui.ApplyTextStyle(text, gui.AveriaSerifBold, ButtonTextColor, ButtonFontSize, true);
                text.alignment = TextAnchor.MiddleCenter;
                text.resizeTextForBestFit = false;
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                RectTransform labelRect = text.rectTransform;
                labelRect.anchorMin = Vector2.zero;
                labelRect.anchorMax = Vector2.one;
                labelRect.pivot = new Vector2(0.5f, 0.5f);
                labelRect.offsetMin = new Vector2(ButtonLabelPadding, ButtonLabelPadding);
                labelRect.offsetMax = new Vector2(-ButtonLabelPadding, -ButtonLabelPadding);
                // Measured at 190 (200 − 2×5), the width the stretched label rect has inside its
                // padding.
                requiredHeight = Mathf.Max(requiredHeight, PreferredHeight(text, labelMaxWidth) + 2f * ButtonLabelPadding);
            }

            return new ChoiceButton((RectTransform)button.transform, requiredHeight);
        }

        private static void SetSprite(GUIManager gui, Image image, string spriteName)
        {
            Sprite sprite = gui.GetSprite(spriteName);
            // A missing sprite leaves the image's current sprite in place.
            if (sprite != null) image.sprite = sprite;
        }

        private static Sprite SpriteOr(GUIManager gui, string spriteName, Sprite fallback)
        {
            Sprite sprite = gui.GetSprite(spriteName);
            return sprite != null ? sprite : fallback;
        }

        private static void AddClickSound(GameObject buttonObject)
        {
            // FindObjectsOfTypeAll also returns inactive objects and loaded prefabs; the first
            // ButtonSfx whose prefab has the click name wins, and its vibration prefab is taken
            // only if that name matches too.
            if (_clickSound == null)
            {
                foreach (ButtonSfx sfx in Resources.FindObjectsOfTypeAll<ButtonSfx>())
                {
                    if (sfx.m_sfxPrefab != null && sfx.m_sfxPrefab.name == ButtonClickSound)
                    {
                        _clickSound = sfx.m_sfxPrefab;
                        if (sfx.m_sfxPrefabVibrationOnly != null && sfx.m_sfxPrefabVibrationOnly.name == ButtonClickVibration)
                        {
                            _clickVibration = sfx.m_sfxPrefabVibrationOnly;
                        }
                        break;
                    }
                }
            }
            // When nothing is found, the button stays silent and the next call searches again.
            if (_clickSound == null) return;

            var buttonSound = buttonObject.GetComponent<ButtonSfx>();
            // Reuses a ButtonSfx the created button may already carry instead of adding a second
            // one.
            if (buttonSound == null) buttonSound = buttonObject.AddComponent<ButtonSfx>();
            buttonSound.m_sfxPrefab = _clickSound;
            buttonSound.m_sfxPrefabVibrationOnly = _clickVibration;
        }

        private void SetPromptActive(bool active)
        {
            if (_promptRoot != null && _promptRoot.activeSelf != active) _promptRoot.SetActive(active);
            // Input is blocked only while a built prompt is showing, not for a visibility request
            // that has no prompt yet.
            SetInputBlocked(active && _promptRoot != null);
        }

        private void SetInputBlocked(bool blocked)
        {
            // Repeated requests for the same state are ignored, so BlockInput gets one true
            // followed by one false.
            if (_inputBlocked == blocked) return;
            GUIManager.BlockInput(blocked);
            _inputBlocked = blocked;
        }

        private void EnableCursor()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void RestoreCursor()
        {
            // With nothing captured there is nothing to restore, so Close on a prompt that was
            // never shown leaves the cursor alone.
            if (!_cursorStateCaptured) return;
            Cursor.lockState = _previousCursorLockState;
            Cursor.visible = _previousCursorVisible;
            _cursorStateCaptured = false;
        }

        /// <summary>
        /// Pairs a button's rect with the height its label needs, so CreatePrompt can size both
        /// buttons before placing them.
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
    }
}
