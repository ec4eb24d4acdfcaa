// Stand-in for UnityEngine.UI, UnityEngine.Events and UnityEngine.EventSystems: only the members the
// plug-in calls. Texts are measured with a plain width per character, buttons run their click
// listeners, an input field fires its change listener, and pointer and drag events reach the
// handlers that the program's actions address.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (UnityAction listener in _listeners.ToList()) listener(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke(T0 arg) { foreach (UnityAction<T0> listener in _listeners.ToList()) listener(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }

    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Material material { get; set; }
    }

    public class MaskableGraphic : Graphic { }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public Color color;
        public float scaleFactor;
        public float lineSpacing;
        public bool richText;
        public bool resizeTextForBestFit;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public TextAnchor textAnchor;
        public Vector2 generationExtents;
        public Vector2 pivot;
        public bool updateBounds;
    }

    /// <summary>Plain measuring: each character is half the font size wide, each line 1.2 font sizes high.</summary>
    public sealed class TextGenerator
    {
        public float GetPreferredWidth(string text, TextGenerationSettings settings) =>
            (text ?? string.Empty).Split('\n').Max(line => line.Length) * settings.fontSize * 0.5f;

        public float GetPreferredHeight(string text, TextGenerationSettings settings)
        {
            float charWidth = settings.fontSize * 0.5f;
            int lines = 0;
            foreach (string line in (text ?? string.Empty).Split('\n'))
            {
                // Wrapping here counts whole characters per line, unlike Unity, which wraps at
                // word boundaries using glyph widths: a width of 70 at size 14 fits 10 characters,
                // so a 25-character line takes 3 lines.
                int perLine = settings.horizontalOverflow == HorizontalWrapMode.Wrap && settings.generationExtents.x > 0f
                    ? Math.Max(1, (int)(settings.generationExtents.x / charWidth))
                    : int.MaxValue;
                lines += Math.Max(1, (int)Math.Ceiling(line.Length / (double)perLine));
            }

            return lines * settings.fontSize * 1.2f;
        }
    }

    public class Text : MaskableGraphic
    {
        private readonly TextGenerator _generator = new TextGenerator();
        public virtual string text { get; set; } = string.Empty;
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public bool supportRichText { get; set; } = true;
        public float lineSpacing { get; set; } = 1f;
        /// <summary>
        /// Fixed at 1 in this stub, unlike Unity, where it follows the canvas scale.
        /// </summary>
        public float pixelsPerUnit => 1f;
        public TextGenerator cachedTextGeneratorForLayout => _generator;
        public float preferredWidth => _generator.GetPreferredWidth(text, GetGenerationSettings(Vector2.zero));
        public float preferredHeight => _generator.GetPreferredHeight(text, GetGenerationSettings(rectTransform != null ? rectTransform.rect.size : Vector2.zero));

        /// <summary>
        /// Alignment, line spacing and rich text are not copied here, unlike Unity, so the stub's
        /// measurements ignore them.
        /// </summary>
        public TextGenerationSettings GetGenerationSettings(Vector2 extents) => new TextGenerationSettings
        {
            generationExtents = extents,
            fontSize = fontSize,
            font = font,
            fontStyle = fontStyle,
            horizontalOverflow = horizontalOverflow,
            verticalOverflow = verticalOverflow,
            scaleFactor = 1f
        };
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        /// <summary>
        /// Every state but disabled is white here, unlike Unity's defaults, which darken the
        /// highlighted, pressed and selected tints.
        /// </summary>
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.grey, colorMultiplier = 1f };
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; }
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public string text
        {
            get => _text;
            // No character limit or content type is applied here, unlike Unity, which truncates
            // the text to characterLimit.
            set
            {
                string changed = value ?? string.Empty;
                if (changed == _text) return;
                SetTextWithoutNotify(changed);
                onValueChanged.Invoke(_text);
            }
        }

        public void SetTextWithoutNotify(string value)
        {
            _text = value ?? string.Empty;
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.gameObject.SetActive(_text.Length == 0);
        }

        /// <summary>
        /// Focus is set at once here, while Unity only activates the field on the next update.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }

    public sealed class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get; set; }
        /// <summary>
        /// A plain stored value here, unlike Unity, which clamps it to the range 0 to 1.
        /// </summary>
        public float value { get; set; }
    }

    public sealed class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
        public MovementType movementType { get; set; }
        public bool inertia { get; set; }
        public float decelerationRate { get; set; }
        public float scrollSensitivity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        /// <summary>
        /// A plain stored value here, unlike Unity, which derives it from the content's position
        /// and moves the content when it is set.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
    }

    public sealed class RectMask2D : UIBehaviour { }
    public sealed class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } }

    public class Shadow : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    public sealed class Outline : Shadow { }

    public sealed class LayoutElement : UIBehaviour
    {
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
        public float minWidth { get; set; }
        public float minHeight { get; set; }
        public float flexibleWidth { get; set; }
        public float flexibleHeight { get; set; }
    }

    public sealed class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Does nothing here, while Unity recalculates the layout at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
}
