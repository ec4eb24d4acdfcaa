using UnityEngine;
using UnityEngine.EventSystems;

namespace DiscoverySync.UI
{
    // Attached to shared-list rows so their full text shows as a tooltip on hover.
    internal sealed class SharedListRowTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public string Text = string.Empty;

        public void OnPointerEnter(PointerEventData eventData)
        {
            SharedListWindow.ShowTooltip(this, Text);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            SharedListWindow.HideTooltip(this);
        }

        private void OnDisable()
        {
            SharedListWindow.HideTooltip(this);
        }
    }
}
