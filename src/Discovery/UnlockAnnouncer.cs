using System;
using System.Collections.Generic;
using DiscoverySync.Network;
using DiscoverySync.UI;
using UnityEngine;

namespace DiscoverySync.Discovery;

/// <summary>Turns a discovery sync's unlock burst into a handful of readable toasts instead of a flood.</summary>
internal static class UnlockAnnouncer
{
    /// <summary>
    /// Bucket for recipes that need no crafting station.
    /// </summary>
    private const string ByHandKey = "";

    /// <summary>
    /// Keyed by station name, so every instance of one station type shares one entry.
    /// </summary>
    private static readonly Dictionary<string, Pending> StationRecipes = new(StringComparer.Ordinal);
    private static readonly Dictionary<PieceTable, Pending> ToolPieces = new();
    private static readonly List<QueuedMessage> Collected = new();

    /// <summary>
    /// Set only between BeginStation and EndStation. While set, recipe, piece and dish toasts are
    /// held in Collected.
    /// </summary>
    private static CraftingStation? _collectingStation;
    /// <summary>
    /// Counted while Quiet whether or not grouping is on, and cleared by ShowCatchUpSummary.
    /// </summary>
    private static int _quietRecipes;
    private static int _quietPieces;

    /// <summary>True while a sync is applying many unlocks; no unlock toasts get through.</summary>
    public static bool Quiet { get; set; }

    /// <summary>
    /// Switches to one toast per crafting station rather than one per unlock. Read live, so flipping
    /// the setting takes effect at the next sync.
    /// </summary>
    private static bool Grouping => ModConfig.GroupRecipeUnlocks.Value;

    /// <summary>Drops any half-built collection and resets the counters.</summary>
    public static void Reset()
    {
        StationRecipes.Clear();
        ToolPieces.Clear();
        Collected.Clear();
        _collectingStation = null;
        _quietRecipes = 0;
        _quietPieces = 0;
        Quiet = false;
    }

    /// <summary>
    /// Gate for <c>MessageHud.QueueUnlockMsg</c>. Outside a sync it lets everything through; during one
    /// it suppresses all toasts, and while a station is collecting it holds recipe and piece toasts to be grouped.
    /// </summary>
    public static bool AllowUnlockMessage(Sprite? icon, string topic, string description)
    {
        // Quiet takes precedence: during a sync toasts are dropped, not collected.
        if (Quiet)
        {
            return false;
        }

        if (_collectingStation != null && IsRecipeOrPiece(topic))
        {
            Collected.Add(new QueuedMessage(icon, topic, description));
            return false;
        }

        return true;
    }

    /// <summary>Counts a silent recipe unlock, filed under the station it will be credited to.</summary>
    public static void OnRecipeUnlocked(Player player, Recipe recipe)
    {
        if (!Quiet || player != Player.m_localPlayer || recipe == null || recipe.m_item == null)
        {
            return;
        }

        // Counted before the grouping check so the ungrouped catch-up summary still has totals.
        _quietRecipes++;

        if (!Grouping)
        {
            return;
        }

        CraftingStation? station = recipe.m_craftingStation;
        // The by-hand bucket gets a localized title and the recipe's own item icon.
        string key = station != null ? station.m_name : ByHandKey;
        if (!StationRecipes.TryGetValue(key, out Pending pending))
        {
            string title = station != null ? station.m_name : ModLocalization.Get("crafted_by_hand");
            Sprite? icon = station != null ? station.m_icon : recipe.m_item.m_itemData.GetIcon();
            pending = new Pending(title, icon);
            StationRecipes[key] = pending;
        }

        pending.Recipes++;
    }

    /// <summary>Counts a silent piece unlock, filed under the tool (hoe, cultivator, hammer) that builds it.</summary>
    public static void OnPieceUnlocked(Player player, Piece piece)
    {
        if (!Quiet || player != Player.m_localPlayer || piece == null)
        {
            return;
        }

        _quietPieces++;

        if (!Grouping)
        {
            return;
        }

        // Credited to the first carried item whose piece table lists the piece. If no carried tool
        // builds it, it still counts toward the total but is never announced per tool.
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            PieceTable? table = item?.m_shared?.m_buildPieces;
            if (table == null)
            {
                continue;
            }

            if (!table.m_pieces.Contains(piece.gameObject))
            {
                continue;
            }

            if (!ToolPieces.TryGetValue(table, out Pending pending))
            {
                pending = new Pending(item!.m_shared.m_name, item.GetIcon());
                ToolPieces[table] = pending;
            }

            pending.Pieces++;
            return;
        }
    }

    /// <summary>Starts collecting a station's recipe and piece toasts.</summary>
    public static void BeginStation(Player player, CraftingStation station)
    {
        // Collection never starts during a sync, so held toasts only come from normal play.
        if (!Grouping || Quiet || player != Player.m_localPlayer || station == null)
        {
            return;
        }

        _collectingStation = station;
        Collected.Clear();
    }

    /// <summary>Ends collection for a station and releases whatever it collected as one toast instead of many.</summary>
    public static void EndStation()
    {
        CraftingStation? station = _collectingStation;
        if (station == null)
        {
            return;
        }

        // Cleared before anything is re-queued below, so released toasts pass the gate instead of
        // being collected again.
        _collectingStation = null;

        List<QueuedMessage> collected = new(Collected);
        Collected.Clear();

        // Recipes a sync filed under this station's name are merged into the same toast.
        StationRecipes.TryGetValue(station.m_name, out Pending? pending);
        // One thing on its own reads better as itself; a summary is for several.
        if (pending == null && collected.Count <= 1)
        {
            foreach (QueuedMessage message in collected)
            {
                Queue(message.Icon, message.Topic, message.Description);
            }

            return;
        }

        int recipes = pending?.Recipes ?? 0;
        int pieces = 0;
        foreach (QueuedMessage message in collected)
        {
            // Every held toast other than a new recipe, including dishes, is counted as a piece.
            if (message.Topic == "$msg_newrecipe")
            {
                recipes++;
            }
            else
            {
                pieces++;
            }
        }

        StationRecipes.Remove(station.m_name);
        Announce(station.m_icon, station.m_name, recipes, pieces);
    }

    /// <summary>
    /// Announces a station's held recipe unlocks as one toast. A sync can credit a whole batch of recipes
    /// at once; this trickles them out instead, one station at a time.
    /// </summary>
    public static void AnnounceStation(CraftingStation station)
    {
        // A null station reads the by-hand bucket.
        string key = station != null ? station.m_name : ByHandKey;
        if (!StationRecipes.TryGetValue(key, out Pending pending))
        {
            return;
        }

        StationRecipes.Remove(key);
        Announce(pending.Icon, pending.Title, pending.Recipes, 0);
    }

    /// <summary>Trickles a tool's held piece unlocks out as one toast.</summary>
    public static void AnnounceTool(PieceTable table)
    {
        if (table != null && ToolPieces.TryGetValue(table, out Pending pending))
        {
            ToolPieces.Remove(table);
            Announce(pending.Icon, pending.Title, 0, pending.Pieces);
        }
    }

    /// <summary>Once, when a sync finishes: one line in chat and one toast, however many unlocks were applied.</summary>
    public static void ShowCatchUpSummary(int items, Sprite? icon)
    {
        // With zero items nothing is shown, but the counters are still reset.
        if (items > 0)
        {
            // When grouping, the per-station and per-tool toasts carry the counts, so chat gets
            // only a hint.
            string detail = Grouping
                ? ModLocalization.Get("catchup_grouped_hint")
                : ModLocalization.Format("catchup_unlock_count", _quietRecipes, _quietPieces);

            Queue(icon, ModLocalization.Get("catchup_title"), ModLocalization.Format("catchup_toast", items));
            ShareKnownItemsFeedback.ShowInChat(ModLocalization.Format("catchup_chat", items, detail));
        }

        _quietRecipes = 0;
        _quietPieces = 0;
    }

    private static void Announce(Sprite? icon, string title, int recipes, int pieces)
    {
        List<string> parts = new();
        if (recipes > 0)
        {
            parts.Add(recipes == 1
                ? ModLocalization.Get("one_new_recipe")
                : ModLocalization.Format("many_new_recipes", recipes));
        }

        if (pieces > 0)
        {
            parts.Add(pieces == 1
                ? ModLocalization.Get("one_new_piece")
                : ModLocalization.Format("many_new_pieces", pieces));
        }

        // With zero recipes and zero pieces, no toast is queued.
        if (parts.Count > 0)
        {
            // Recipes always come first. For example, 3 recipes and 1 piece join
            // "many_new_recipes" (3) with "one_new_piece".
            string description = parts.Count == 1
                ? parts[0]
                : ModLocalization.Format("and_joiner", parts[0], parts[1]);
            Queue(icon, title, description);
        }
    }

    private static void Queue(Sprite? icon, string topic, string description)
    {
        // Without a HUD the toast is dropped.
        if (MessageHud.instance != null)
        {
            MessageHud.instance.QueueUnlockMsg(icon, topic, description);
        }
    }

    private static bool IsRecipeOrPiece(string topic)
    {
        return topic == "$msg_newrecipe" || topic == "$msg_newpiece" || topic == "$msg_newdish";
    }

    private sealed class Pending
    {
        public Pending(string title, Sprite? icon)
        {
            Title = title;
            Icon = icon;
        }

        public string Title { get; }

        public Sprite? Icon { get; }

        public int Recipes { get; set; }

        public int Pieces { get; set; }
    }

    private sealed class QueuedMessage
    {
        public QueuedMessage(Sprite? icon, string topic, string description)
        {
            Icon = icon;
            Topic = topic;
            Description = description;
        }

        public Sprite? Icon { get; }

        public string Topic { get; }

        public string Description { get; }
    }
}
