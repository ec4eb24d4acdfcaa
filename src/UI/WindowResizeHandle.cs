/*
 * Turns Unity's drag events on this object into three callbacks that the owning window assigns.
 * Drag start and each move pass the pointer's screen position, and drag end passes nothing.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DiscoverySync.UI
{
    /// <summary>
    /// Drag area of the shared-list window. Reports the pointer in screen space because the window
    /// itself changes size and therefore cannot be used as a coordinate reference frame.
    /// </summary>
    internal sealed class WindowResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Any of these may be left unassigned; the handlers invoke them with ?. so a missing
        /// callback just drops that event.
        /// </summary>
        public Action<Vector2> Began;
        public Action<Vector2> Dragged;
        public Action Ended;

        public void OnBeginDrag(PointerEventData eventData)
        {
            Began?.Invoke(eventData.position);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Dragged?.Invoke(eventData.position);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            Ended?.Invoke();
        }
    }
}
