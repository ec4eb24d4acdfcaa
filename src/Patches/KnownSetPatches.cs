/*
 * Harmony hooks on Player's known-station, known-recipe and known-piece methods, plus two UI
 * points, that pass events to UnlockAnnouncer. The station hook brackets the original call with
 * BeginStation and EndStation. The recipe and piece hooks check the known state before the
 * original method adds the entry, so only newly learned recipes and pieces are announced. Opening
 * the inventory announces the current crafting station, and the local player's switch of build
 * table announces that tool.
 */
using System;
using DiscoverySync.Discovery;
using HarmonyLib;
using UnityEngine;

namespace DiscoverySync.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownStation))]
    internal static class AddKnownStationPatch
    {
        private static void Prefix(Player __instance, CraftingStation station)
        {
            UnlockAnnouncer.BeginStation(__instance, station);
        }

        /// <summary>
        /// A finalizer runs even when the original method throws, so EndStation always pairs with
        /// BeginStation. Returning the same exception lets it propagate unchanged.
        /// </summary>
        private static Exception Finalizer(Exception __exception)
        {
            UnlockAnnouncer.EndStation();
            return __exception;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownRecipe))]
    internal static class AddKnownRecipePatch
    {
        private static void Prefix(Player __instance, Recipe recipe)
        {
            if (recipe == null || recipe.m_item == null)
            {
                return;
            }

            // This runs before the original marks the recipe known; a recipe is identified by its
            // item's shared name.
            bool wasKnown = __instance.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name);
            if (!wasKnown)
            {
                UnlockAnnouncer.OnRecipeUnlocked(__instance, recipe);
            }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddKnownPiece))]
    internal static class AddKnownPiecePatch
    {
        private static void Prefix(Player __instance, Piece piece)
        {
            if (piece == null)
            {
                return;
            }

            // Pieces use the same IsRecipeKnown lookup, keyed by the piece's name.
            bool wasKnown = __instance.IsRecipeKnown(piece.m_name);
            if (!wasKnown)
            {
                UnlockAnnouncer.OnPieceUnlocked(__instance, piece);
            }
        }
    }

    // Announces the current crafting station whenever the inventory opens.
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
    internal static class InventoryShowPatch
    {
        private static void Postfix()
        {
            var player = Player.m_localPlayer;
            if (player != null)
            {
                UnlockAnnouncer.AnnounceStation(player.GetCurrentCraftingStation());
            }
        }
    }

    // Announces the build tool the local player switches to.
    [HarmonyPatch(typeof(Player), "SetPlaceMode")]
    internal static class SetPlaceModePatch
    {
        private static void Postfix(Player __instance, PieceTable buildPieces)
        {
            // Other players' place-mode changes and a null piece table are ignored.
            if (__instance == Player.m_localPlayer && buildPieces != null)
            {
                UnlockAnnouncer.AnnounceTool(buildPieces);
            }
        }
    }
}
