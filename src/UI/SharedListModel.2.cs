/*
 * Builds a grouped, sorted snapshot of shared discoveries for display: the shared item ids, plus
 * the recipes and build pieces whose ingredients are all among those items. Build resolves each id
 * against the object database and merges ids that resolve to the same name token. It sends ids
 * that cannot be resolved to a not-installed group. The set of resolved name tokens then filters
 * recipes and pieces through AllKnown. Entries collect in title-keyed buckets through AddTo, and
 * Sorted turns those buckets into ordered group lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DiscoverySync.UI;

internal sealed class SharedListModel
{
    /// <summary>
    /// Counts the input ids, including duplicates and unresolved ones. ItemCount counts distinct
    /// resolved name tokens instead, so three ids where two share a token and one is missing give 3
    /// here and 1 there.
    /// </summary>
    public int SharedIdCount { get; private set; }
    public int ItemCount { get; private set; }
    public int RecipeCount { get; private set; }
    public int PieceCount { get; private set; }
    public List<SharedListGroup> Items { get; private set; } = new List<SharedListGroup>();
    public List<SharedListGroup> Recipes { get; private set; } = new List<SharedListGroup>();
    public List<SharedListGroup> Pieces { get; private set; } = new List<SharedListGroup>();

    // Display order of the item groups; groups not listed here follow alphabetically.
    private static readonly string[] ItemGroupOrder =
    {
        "category_materials", "category_food", "category_meads_potions", "category_weapons",
        "category_ammo", "category_shields", "category_armor", "category_utility_trinkets",
        "category_tools", "category_fish", "category_trophies",
        "category_other", "category_not_installed",
    };

    public static SharedListModel Build(IReadOnlyList<string> itemIds, IReadOnlyDictionary<string, string> discoverers)
    {
        // When there is no local player, every entry is marked known rather than queried.
        var player = Player.m_localPlayer;
        var model = new SharedListModel { SharedIdCount = itemIds.Count };
        // Both collections are keyed by the shared name token rather than the prefab id, so
        // different prefabs with the same token become one entry.
        var knownItemNames = new HashSet<string>(StringComparer.Ordinal);
        var named = new Dictionary<string, NamedItem>(StringComparer.Ordinal);
        var missingIds = new List<string>();
        foreach (var id in itemIds)
        {
            // An id counts as missing if there is no database, the prefab is not found, it has no
            // ItemDrop, or it has no shared data.
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var shared = drop != null ? drop.m_itemData?.m_shared : null;
            if (shared == null)
            {
                missingIds.Add(id);
                continue;
            }

            knownItemNames.Add(shared.m_name);
            if (!named.TryGetValue(shared.m_name, out var bucket))
            {
                bucket = new NamedItem(shared);
                named[shared.m_name] = bucket;
            }
            bucket.Ids.Add(id);
        }

        var itemGroups = new Dictionary<string, List<SharedListEntry>>();
        foreach (var bucket in named.Values)
        {
            // Looks up each merged id's discoverer, drops empty results and removes
            // case-insensitive duplicates, so discoverers "Ann" and "ann" for two ids give just
            // "Ann".
            var discovered = string.Join(", ", bucket.Ids.Select(id => discoverers.TryGetValue(id, out var name) ? name : string.Empty)
                .Where(name => name.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
            var known = player == null || player.IsMaterialKnown(bucket.Shared.m_name);
            // The entry shows the localized token, with all merged ids comma-joined as its detail
            // text.
            AddTo(itemGroups, ItemGroup(bucket.Shared), new SharedListEntry(
                Localize(bucket.Shared.m_name), string.Join(", ", bucket.Ids), known, discovered));
        }
        foreach (var id in missingIds)
        {
            var discovered = discoverers.TryGetValue(id, out var name) ? name : string.Empty;
            // A missing id has no token to localize, so the raw id is the name and the entry is
            // never marked known.
            AddTo(itemGroups, "category_not_installed", new SharedListEntry(id, ModLocalization.Get("missing_mod_item"), false, discovered));
        }
        model.ItemCount = named.Count;
        // Group titles stay as category keys here; only the entries inside them are localized.
        model.Items = Sorted(itemGroups, ItemGroupOrder);
        model.Recipes = BuildRecipes(knownItemNames, player, out var recipeCount);
        model.RecipeCount = recipeCount;
        model.Pieces = BuildPieces(knownItemNames, player, out var pieceCount);
        model.PieceCount = pieceCount;
        return model;
    }

    // Recipes are grouped by crafting station and listed with localized display names.
    private static List<SharedListGroup> BuildRecipes(HashSet<string> knownNames, Player player, out int count)
    {
        var groups = new Dictionary<string, List<SharedListEntry>>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        count = 0;
        if (ObjectDB.instance == null) { return new List<SharedListGroup>(); }
        foreach (var recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe == null || !recipe.m_enabled || recipe.m_item == null) { continue; }
            if (recipe.m_item.m_itemData?.m_shared == null) { continue; }
            // Because AllKnown is false for an empty requirement list, recipes without ingredients
            // are never listed.
            if (!AllKnown(recipe.m_resources, knownNames)) { continue; }
            // Deduplicates by the recipe object's name, keeping the first one in database order.
            if (!seen.Add(recipe.name)) { continue; }
            var station = recipe.m_craftingStation != null ? Localize(recipe.m_craftingStation.m_name)
                : ModLocalization.Get("crafted_by_hand");
            var product = Localize(recipe.m_item.m_itemData.m_shared.m_name)
                + (recipe.m_amount > 1 ? $" x{recipe.m_amount}" : string.Empty);
            // The level note is only added when the recipe needs a station level above 1.
            var level = recipe.m_minStationLevel > 1 ? ModLocalization.Format("station_level_required", station, recipe.m_minStationLevel) : string.Empty;
            var known = player == null || player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name);
            AddTo(groups, station, new SharedListEntry(product, level, known, ""));
            count++;
        }
        return Sorted(groups, null);
    }

    private static List<SharedListGroup> BuildPieces(HashSet<string> knownNames, Player player, out int count)
    {
        var groups = new Dictionary<string, List<SharedListEntry>>();
        count = 0;
        if (ObjectDB.instance == null) { return new List<SharedListGroup>(); }
        // Several tools can share one PieceTable; only the first tool met names the group, and
        // later tools skip that table.
        var visitedTables = new HashSet<PieceTable>();
        foreach (var prefab in ObjectDB.instance.m_items)
        {
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var table = drop != null ? drop.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null || !visitedTables.Add(table)) { continue; }
            var category = Localize(drop.m_itemData.m_shared.m_name);
            // Deduplication applies only within one table, so a piece in two tables appears in
            // both groups and is counted twice.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var piecePrefab in table.m_pieces)
            {
                var piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
                if (piece == null || !piece.m_enabled || !AllKnown(piece.m_resources, knownNames)) { continue; }
                if (!seen.Add(piece.m_name)) { continue; }
                // Piece knowledge is checked by the piece's name token with IsRecipeKnown.
                var known = player == null || player.IsRecipeKnown(piece.m_name);
                AddTo(groups, category, new SharedListEntry(Localize(piece.m_name), string.Empty, known, ""));
                count++;
            }
        }
        return Sorted(groups, null);
    }

    // True only when there is at least one requirement and every requirement is a known item.
    private static bool AllKnown(Piece.Requirement[] requirements, HashSet<string> knownNames)
    {
        var any = false;
        // Null requirement arrays and entries without a resource item are skipped and do not set
        // any.
        foreach (var requirement in requirements ?? Array.Empty<Piece.Requirement>())
        {
            if (requirement?.m_resItem == null) { continue; }
            any = true;
            if (!knownNames.Contains(requirement.m_resItem.m_itemData.m_shared.m_name)) { return false; }
        }
        return any;
    }

    /// <summary>
    /// Consumables with a positive food value go to food; other consumables go to meads and
    /// potions. Any unlisted type falls to the other category.
    /// </summary>
    private static string ItemGroup(ItemDrop.ItemData.SharedData shared) => shared.m_itemType switch
    {
        ItemDrop.ItemData.ItemType.Material => "category_materials",
        ItemDrop.ItemData.ItemType.Consumable => shared.m_food > 0f ? "category_food" : "category_meads_potions",
        ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Torch
            or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            or ItemDrop.ItemData.ItemType.Attach_Atgeir => "category_weapons",
        ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable => "category_ammo",
        ItemDrop.ItemData.ItemType.Shield => "category_shields",
        ItemDrop.ItemData.ItemType.Chest or ItemDrop.ItemData.ItemType.Legs or ItemDrop.ItemData.ItemType.Helmet
            or ItemDrop.ItemData.ItemType.Hands or ItemDrop.ItemData.ItemType.Shoulder => "category_armor",
        ItemDrop.ItemData.ItemType.Utility or ItemDrop.ItemData.ItemType.Trinket => "category_utility_trinkets",
        ItemDrop.ItemData.ItemType.Tool => "category_tools",
        ItemDrop.ItemData.ItemType.Fish => "category_fish",
        ItemDrop.ItemData.ItemType.Trophy => "category_trophies",
        _ => "category_other",
    };

    private static void AddTo(Dictionary<string, List<SharedListEntry>> groups, string title, SharedListEntry entry)
    {
        // Creates the bucket for a title on first use, so group order depends only on Sorted, not
        // on insertion.
        if (!groups.TryGetValue(title, out var entries)) { entries = new List<SharedListEntry>(); groups[title] = entries; }
        entries.Add(entry);
    }

    private static List<SharedListGroup> Sorted(Dictionary<string, List<SharedListEntry>> groups, string[] order)
    {
        // Without an order, titles sort case-insensitively by current culture. With one, listed
        // titles that have entries come first in listed order, then the rest sorted with the
        // default comparer.
        var titles = order == null
            ? (IEnumerable<string>)groups.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase)
            : order.Where(groups.ContainsKey).Concat(groups.Keys.Where(k => !order.Contains(k)).OrderBy(k => k));
        // Entries within every group are sorted case-insensitively by name.
        return titles.Select(t => new SharedListGroup(t, groups[t].OrderBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList())).ToList();
    }

    /// <summary>
    /// When no localization instance exists, the raw token is returned unchanged.
    /// </summary>
    private static string Localize(string token) => Localization.instance == null ? token : Localization.instance.Localize(token);

    /// <summary>
    /// Holds the shared data of the first id seen for a token, along with every id merged under it.
    /// </summary>
    private sealed class NamedItem
    {
        public NamedItem(ItemDrop.ItemData.SharedData shared) => Shared = shared;
        public ItemDrop.ItemData.SharedData Shared { get; }
        public List<string> Ids { get; } = new List<string>();
    }
}
