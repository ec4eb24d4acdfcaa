/*
 * Computes and applies a uniform scale so a panel under one Canvas appears at the size it would
 * have under Valheim's menu Canvas.
 */
using UnityEngine;

namespace DiscoverySync.UI
{
    /// <summary>
    /// A panel is laid out in the pixels of the Canvas it draws into. Valheim's `Menu.instance`
    /// and our GUI roots may belong to different Canvases, each with its own scale factor, so the
    /// ratio between them is measured live rather than assumed constant.
    /// </summary>
    internal static class VanillaUiScale
    {
        /// <summary>The multiplier that maps parent-frame pixels to the Valheim menu frame.</summary>
        internal static float For(Transform guiParent)
        {
            Canvas menu = Menu.instance != null ? Menu.instance.GetComponentInParent<Canvas>() : null;
            Canvas parent = guiParent != null ? guiParent.GetComponentInParent<Canvas>() : null;
            float menuScale = menu != null ? menu.rootCanvas.scaleFactor : 1f;
            float parentScale = parent != null ? parent.rootCanvas.scaleFactor : 1f;
            // For example, a menu root scale of 1.5 over a parent root scale of 1.0 gives 1.5. A
            // missing Canvas counts as 1, and a factor at or below 0.01 on either side returns 1
            // instead of dividing by a near-zero value.
            return parentScale > 0.01f && menuScale > 0.01f ? menuScale / parentScale : 1f;
        }

        /// <summary>Only dirtied when the factor moves, so idle GUIs do no rebuild work.</summary>
        internal static void Apply(RectTransform rect, float scale)
        {
            if (rect != null && !Mathf.Approximately(rect.localScale.x, scale))
            {
                // Z stays 1 so depth is not scaled.
                rect.localScale = new Vector3(scale, scale, 1f);
            }
        }
    }
}
