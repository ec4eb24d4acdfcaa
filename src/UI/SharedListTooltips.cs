/*
 * Two hover helpers for the shared-list window that both send their text through
 * SharedListWindow.ShowTooltip and HideTooltip, passing themselves as owner. The row helper paints
 * a highlight on enter, picks one of two texts by testing the pointer against a strip at the left
 * edge of a zone rect, and re-tests every frame while hovered. The filter helper shows the full
 * search text only when it is long and the field is not focused. Both remember what they last
 * showed, so the window is called only when that changes, and both clear on exit and on disable.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DiscoverySync.UI
{
    /// <summary>
    /// Hover help for a shared-list row. The row is highlighted while hovered and the tooltip
    /// text depends on whether the pointer is inside the row's zone.
    /// </summary>
    internal sealed class SharedListRowTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public Graphic Highlight;
        public Color HighlightColor;
        public RectTransform Zone;
        /// <summary>
        /// Width, in the zone's local units, of the strip measured from the zone's left edge that
        /// counts as inside. For example, with xMin -100 and ZoneWidth 24, local x from -100 to -76
        /// is in the zone.
        /// </summary>
        public float ZoneWidth;
        public string Text = string.Empty;
        public string ZoneText = string.Empty;

        private bool _hovered;
        /// <summary>
        /// Last text handed to the window; empty means nothing is shown. ShowFor compares against
        /// it so the per-frame poll does not re-send the same text.
        /// </summary>
        private string _shownText = string.Empty;

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
            if (Highlight != null) Highlight.color = HighlightColor;
            ShowFor(eventData.position);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Reset();
        }

        /// <summary>
        /// While hovered, the actual cursor is polled so the zone test follows the pointer as it
        /// moves within the row.
        /// </summary>
        private void Update()
        {
            if (_hovered && Zone != null) ShowFor(Input.mousePosition);
        }

        private void OnDisable()
        {
            Reset();
        }

        private void ShowFor(Vector2 pointer)
        {
            string target = IsInZone(pointer) ? ZoneText : Text;
            if (target == _shownText) return;
            _shownText = target;
            // An empty target, such as an unset ZoneText while the pointer is in the zone, hides
            // the tooltip rather than showing a blank one.
            if (target.Length > 0) SharedListWindow.ShowTooltip(this, target);
            else SharedListWindow.HideTooltip(this);
        }

        private bool IsInZone(Vector2 pointer)
        {
            // A null camera is passed for the conversion, and a failed conversion counts as
            // outside the zone.
            if (Zone == null || !RectTransformUtility.ScreenPointToLocalPointInRectangle(Zone, pointer, null, out Vector2 local)) return false;
            Rect bounds = Zone.rect;
            return bounds.Contains(local) && local.x <= bounds.xMin + ZoneWidth;
        }

        private void Reset()
        {
            _hovered = false;
            _shownText = string.Empty;
            if (Highlight != null) Highlight.color = Color.clear;
            SharedListWindow.HideTooltip(this);
        }
    }

    /// <summary>
    /// Search text can run beyond what is visible in the field. The tooltip is shown while the
    /// field is hovered but not focused, so it never covers the text the player is typing.
    /// </summary>
    internal sealed class SharedListFilterTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Text of 15 characters or fewer gets no tooltip; 16 or more does.
        /// </summary>
        private const int MinLength = 15;
        public InputField Input;
        private bool _hovered;
        private bool _shown;

        public void OnPointerEnter(PointerEventData eventData)
        {
            _hovered = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hovered = false;
            SetShown(false);
        }

        /// <summary>Ticked while the cursor may be resting over still content.</summary>
        private void Update()
        {
            if (_hovered) SetShown(Input != null && !Input.isFocused && Input.text.Length > MinLength);
        }

        private void OnDisable()
        {
            _hovered = false;
            SetShown(false);
        }

        private void SetShown(bool show)
        {
            if (show == _shown) return;
            _shown = show;
            if (show) SharedListWindow.ShowTooltip(this, Input.text);
            else SharedListWindow.HideTooltip(this);
        }
    }
}
