/*
 * Feeds Valheim's unlock events to UnlockAnnouncer: new recipes and pieces, stations being
 * learned, the inventory opening at a station, and the local player entering place mode with a
 * piece table. The announcer also decides whether each of the game's unlock messages is shown.
 * Every hook does nothing while the mod is disabled, and the station hook wraps AddKnownStation
 * between BeginStation and EndStation.
 */
using HarmonyLib;
using DiscoverySync.Discovery;
using UnityEngine;

namespace DiscoverySync.Patches
{
    /// <summary>
    /// Lets the unlock announcer decide whether Valheim's own unlock message is shown.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    internal static class UnlockMessagePatch
    {
        private static bool Prefix(Sprite icon, string topic, string description)
        {
            // With the mod disabled the vanilla message always goes through; otherwise the
            // announcer's answer decides whether QueueUnlockMsg runs.
            return !ModConfig.Enabled.Value || UnlockAnnouncer.AllowUnlockMessage(icon, topic, description);
        }
    }

    /// <summary>
    /// Announces a recipe the player did not know yet.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AddKnownRecipe")]
    internal static class AddKnownRecipePatch
    {
        private static void Prefix(Player __instance, Recipe recipe)
        {
            // The known check runs in a prefix, before the game adds the recipe, so it sees the
            // state before the add and recipes already known are not announced.
            if (ModConfig.Enabled.Value && recipe != null && recipe.m_item != null &&
                !__instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name))
            {
                UnlockAnnouncer.OnRecipeUnlocked(__instance, recipe);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownPiece")]
    internal static class AddKnownPiecePatch
    {
        private static void Prefix(Player __instance, Piece piece)
        {
            // Pieces are checked by name through IsRecipeKnown, the same test used for recipes.
            if (ModConfig.Enabled.Value && piece != null && !__instance.IsRecipeKnown(piece.m_name))
            {
                UnlockAnnouncer.OnPieceUnlocked(__instance, piece);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "AddKnownStation")]
    internal static class AddKnownStationPatch
    {
        private static void Prefix(Player __instance, CraftingStation station)
        {
            if (!ModConfig.Enabled.Value) return;
            UnlockAnnouncer.BeginStation(__instance, station);
        }

        /// <summary>
        /// A finalizer runs whether AddKnownStation returns or throws, so EndStation always
        /// follows. It also runs when the mod is disabled and BeginStation was skipped. The
        /// exception is returned unchanged, so errors still propagate.
        /// </summary>
        private static System.Exception Finalizer(System.Exception __exception)
        {
            UnlockAnnouncer.EndStation();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryShowPatch
    {
        private static void Postfix()
        {
            Player player = Player.m_localPlayer;
            if (ModConfig.Enabled.Value && player != null) UnlockAnnouncer.AnnounceStation(player.GetCurrentCraftingStation());
        }
    }

    [HarmonyPatch(typeof(Player), "SetPlaceMode")]
    internal static class SetPlaceModePatch
    {
        private static void Postfix(Player __instance, PieceTable buildPieces)
        {
            // Only the local player's place mode with a non-null piece table is announced.
            if (ModConfig.Enabled.Value && __instance == Player.m_localPlayer && buildPieces != null)
            {
                UnlockAnnouncer.AnnounceTool(buildPieces);
            }
        }
    }
}
