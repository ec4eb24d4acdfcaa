/*
 * Turns the server's shared-list data into grouped, sorted display lists for items, recipes and
 * pieces. Build resolves each shared item id through ObjectDB, merges ids whose items share one
 * name token, and collects those tokens. BuildRecipes and BuildPieces then list only recipes and
 * pieces whose every ingredient has one of those names. Every entry goes through AddTo, which
 * buckets entries by group title, and then Sorted, which orders the groups and the entries within
 * them. Knowledge checks use the local player and treat everything as known when there is none.
 * Names are localized when Localization exists and are otherwise left as tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiscoverySync.Discovery;
using UnityEngine;

namespace DiscoverySync.UI
{
    /// <summary>
    /// Builds display groups for the "Shared items" view: read-only data, one
    /// grouped list each for items, recipes and pieces; every name already localized.
    /// </summary>
    internal sealed class SharedListModel
    {
        /// <summary>
        /// Build replaces each list wholesale; until then each list is empty.
        /// </summary>
        public List<SharedListGroup> Items { get; private set; } = new List<SharedListGroup>();
        public List<SharedListGroup> Recipes { get; private set; } = new List<SharedListGroup>();
        public List<SharedListGroup> Pieces { get; private set; } = new List<SharedListGroup>();

        /// <summary>
        /// SharedIdCount counts every shared id, including ids this client can't resolve, while
        /// ItemCount counts only resolved entries after ids are merged by name token.
        /// </summary>
        public int SharedIdCount { get; private set; }
        public int ItemCount { get; private set; }
        public int RecipeCount { get; private set; }
        public int PieceCount { get; private set; }
        public int CharacterCount { get; private set; }

        /// <summary>
        /// Order matters: item ids are processed first, because the set of name tokens they fill
        /// decides which recipes and pieces appear.
        /// </summary>
        public static SharedListModel Build(SharedListData data)
        {
            var player = Player.m_localPlayer;
            var model = new SharedListModel { SharedIdCount = data.ItemIds.Count };
            // A negative count means none was sent; counting the distinct
            // discovering characters recovers the total.
            model.CharacterCount = data.CharacterCount >= 0
                ? data.CharacterCount
                : data.Discoverers.Values.Distinct(StringComparer.OrdinalIgnoreCase).Count();

            // knownNames collects the name tokens of resolvable items. namedItems merges ids
            // sharing a token, so ids A and B with token T become one entry whose code reads "A,
            // B".
            var knownNames = new HashSet<string>(StringComparer.Ordinal);
            var namedItems = new Dictionary<string, NamedItem>(StringComparer.Ordinal);
            var unresolved = new List<string>();
            foreach (var id in data.ItemIds)
            {
                // Any missing link (no ObjectDB, no prefab, no ItemDrop, no item data) puts the id
                // among the unresolved ones.
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                var shared = drop != null ? drop.m_itemData?.m_shared : null;
                if (shared == null)
                {
                    unresolved.Add(id); // asset not installed on this client
                    continue;
                }
                knownNames.Add(shared.m_name); // items: name known = this item (any variant) known
                if (!namedItems.TryGetValue(shared.m_name, out var named))
                {
                    named = new NamedItem(shared);
                    namedItems[shared.m_name] = named;
                }
                named.Ids.Add(id);
            }

            var groups = new Dictionary<string, List<SharedListEntry>>();
            foreach (var named in namedItems.Values)
            {
                // Mod names of the merged ids, with blanks dropped and case-insensitive duplicates
                // removed: ids mapped to "Foo", "foo" and nothing give "Foo".
                var mod = string.Join(", ", named.Ids
                    .Select(id => data.ModNames.TryGetValue(id, out var name) ? name : string.Empty)
                    .Where(name => name.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase));
                // Without a local player, every entry counts as known.
                var known = player == null || player.IsMaterialKnown(named.Shared.m_name);
                var notes = CharacterNote(data, named.Ids);
                AddTo(groups, ItemGroup(named.Shared),
                    new SharedListEntry(Localize(named.Shared.m_name), known, mod, string.Join(", ", named.Ids), notes));
            }
            // Each unresolved id gets its own entry under the not-installed group with a generic
            // name; a mod name shows only if the data maps the id to one.
            foreach (var id in unresolved)
            {
                var hasMod = data.ModNames.TryGetValue(id, out var name);
                AddTo(groups, "category_not_installed",
                    new SharedListEntry(ModLocalization.Get("missing_mod_item"), false, hasMod ? name : string.Empty, id, CharacterNote(data, new[] { id })));
            }
            // Unresolved ids appear in Items but are left out of ItemCount.
            model.ItemCount = namedItems.Count;
            model.Items = Sorted(groups, ItemGroupOrder);

            model.Recipes = BuildRecipes(knownNames, player, out var recipeCount);
            model.RecipeCount = recipeCount;

            model.Pieces = BuildPieces(knownNames, player, out var pieceCount);
            model.PieceCount = pieceCount;
            return model;
        }

        // Marks entries shared by command rather than discovered.
        internal const string SharedByCommandMark = "‡";

        /// <summary>The "who discovered this" note: each discovering character's name,
        /// followed by the command-shared mark where the entry arrived by command.
        /// Just the mark when only command sharing is known; empty when neither is.</summary>
        private static string CharacterNote(SharedListData data, IEnumerable<string> itemIds)
        {
            // Names keep first-seen order and casing; an id without a discoverer adds no name but
            // can set anyCommand. Example: A found by "Bo" via command, B by "bo", C with no
            // discoverer via command gives "Bo ‡"; with only C, the note is just the mark.
            var names = new List<string>();
            var marked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var anyCommand = false;
            foreach (var id in itemIds)
            {
                var byCommand = data.SharedByCommand.Contains(id);
                if (!data.Discoverers.TryGetValue(id, out var name) || name.Length == 0)
                {
                    anyCommand |= byCommand;
                    continue;
                }
                // The case-insensitive check prints "Bo" and "bo" once, under the spelling seen
                // first; marked is case-insensitive too, so either spelling marks it.
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    names.Add(name);
                }
                if (byCommand)
                {
                    marked.Add(name);
                }
            }
            if (names.Count == 0)
            {
                return anyCommand ? SharedByCommandMark : string.Empty;
            }
            return string.Join(", ", names.Select(name => marked.Contains(name) ? name + " " + SharedByCommandMark : name));
        }

        private static List<SharedListGroup> BuildRecipes(HashSet<string> knownNames, Player player, out int count)
        {
            var groups = new Dictionary<string, List<SharedListEntry>>();
            // Recipes are deduplicated by object name, so a later recipe with an already listed
            // name is skipped even if it differs.
            var seen = new HashSet<string>(StringComparer.Ordinal); // recipe names already listed
            count = 0;
            if (ObjectDB.instance == null)
            {
                return new List<SharedListGroup>();
            }
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
                {
                    continue;
                }
                // seen.Add runs last in the condition below, so a recipe rejected for its result
                // or its ingredients never claims its name.
                var produced = recipe.m_item.m_itemData?.m_shared;
                // Skip recipes without a result or whose ingredients aren't all shared items.
                if (produced == null || !AllKnown(recipe.m_resources, knownNames) || !seen.Add(recipe.name))
                {
                    continue;
                }
                // The group title is the localized station name, or the crafted-by-hand text when
                // the recipe needs no station.
                var station = recipe.m_craftingStation != null
                    ? Localize(recipe.m_craftingStation.m_name)
                    : ModLocalization.Get("crafted_by_hand");
                // A yield above one is appended, so a result named "Name" with m_amount 20 shows
                // as "Name x20"; a yield of 0 or 1 adds nothing.
                var name = Localize(produced.m_name) + (recipe.m_amount > 1 ? string.Format(" x{0}", recipe.m_amount) : string.Empty);
                // Station recipes show at least level 1 even when their minimum is 0; hand recipes
                // always show 1.
                var minLevel = recipe.m_craftingStation != null ? Mathf.Max(1, recipe.m_minStationLevel) : 1;
                // Known-ness is checked against the produced item's name token, not the recipe's
                // name.
                var known = player == null || player.IsRecipeKnown(produced.m_name);
                AddTo(groups, station, new SharedListEntry(name, known, ModName(recipe.m_item.gameObject.name), string.Empty, string.Empty, minLevel));
                count++;
            }
            return Sorted(groups, null);
        }

        private static List<SharedListGroup> BuildPieces(HashSet<string> knownNames, Player player, out int count)
        {
            var groups = new Dictionary<string, List<SharedListEntry>>();
            count = 0;
            if (ObjectDB.instance == null)
            {
                return new List<SharedListGroup>();
            }
            // seenTables lists each piece table once, under the first item in ObjectDB order that
            // carries it; later items with the same table add nothing.
            var seenTables = new HashSet<PieceTable>();
            foreach (var item in ObjectDB.instance.m_items)
            {
                var drop = item != null ? item.GetComponent<ItemDrop>() : null;
                var table = drop != null ? drop.m_itemData?.m_shared?.m_buildPieces : null;
                if (table == null || !seenTables.Add(table))
                {
                    continue; // tools sharing one build menu
                }
                // The group title is the localized name of the item holding the table.
                var tool = Localize(drop.m_itemData.m_shared.m_name);
                // Pieces are deduplicated by name token only within one table, so a piece found in
                // two tables is listed and counted twice.
                var seenPieces = new HashSet<string>(StringComparer.Ordinal);
                foreach (var prefab in table.m_pieces)
                {
                    var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece == null || !piece.m_enabled || !AllKnown(piece.m_resources, knownNames) || !seenPieces.Add(piece.m_name))
                    {
                        continue;
                    }
                    // Pieces use the recipe-known check with the piece's own name token.
                    var known = player == null || player.IsRecipeKnown(piece.m_name);
                    AddTo(groups, tool, new SharedListEntry(Localize(piece.m_name), known, ModName(prefab.name), string.Empty, string.Empty));
                    count++;
                }
            }
            return Sorted(groups, null);
        }

        /// <summary>Providing mod's name for a prefab, "" when unknown.</summary>
        private static string ModName(string prefabName)
        {
            // Empty when the lookup finds no mod, which makes Sorted place the entry after every
            // entry that has a mod.
            return ModSourceLookup.FindMod(prefabName)?.Name ?? string.Empty;
        }

        /// <summary>
        /// True only when at least one requirement names an item and every such item's name token
        /// is in knownNames. Null requirements are skipped, so a list with no named ingredients
        /// returns false and is never shown.
        /// </summary>
        private static bool AllKnown(Piece.Requirement[] requirements, HashSet<string> knownNames)
        {
            var any = false;
            foreach (var requirement in requirements ?? Array.Empty<Piece.Requirement>())
            {
                if (requirement?.m_resItem == null)
                {
                    continue;
                }
                any = true;
                if (!knownNames.Contains(requirement.m_resItem.m_itemData.m_shared.m_name))
                {
                    return false;
                }
            }
            return any;
        }

        /// <summary>Item grouping: type, plus a food/potion split for consumables.</summary>
        private static string ItemGroup(ItemDrop.ItemData.SharedData shared)
        {
            // Returns localization keys, not display text; ItemGroupOrder fixes the order in which
            // these groups appear.
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                    return "category_materials";
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Consumables with any food value go under food; the rest, such as m_food 0,
                    // go under meads and potions.
                    return shared.m_food > 0 ? "category_food" : "category_meads_potions";
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return "category_weapons";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "category_ammo";
                case ItemDrop.ItemData.ItemType.Shield:
                    return "category_shields";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Shoulder:
                    return "category_armor";
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "category_utility_trinkets";
                case ItemDrop.ItemData.ItemType.Tool:
                    return "category_tools";
                case ItemDrop.ItemData.ItemType.Fish:
                    return "category_fish";
                case ItemDrop.ItemData.ItemType.Trophy:
                    return "category_trophies";
                default:
                    // None, Customization, Misc, and anything future
                    return "category_other";
            }
        }

        /// <summary>
        /// Creates a group's list on first use and keeps entries in insertion order until Sorted
        /// reorders them.
        /// </summary>
        private static void AddTo(Dictionary<string, List<SharedListEntry>> groups, string title, SharedListEntry entry)
        {
            if (!groups.TryGetValue(title, out var list))
            {
                list = new List<SharedListEntry>();
                groups[title] = list;
            }
            list.Add(entry);
        }

        /// <summary>
        /// With an order given (<see cref="ItemGroupOrder"/>), listed groups come
        /// first in that order and any others follow sorted; without one (recipes'
        /// crafting stations) groups sort alphabetically. Entries sort those with a
        /// mod first (alphabetically by mod), then by name, then by code.
        /// </summary>
        private static List<SharedListGroup> Sorted(Dictionary<string, List<SharedListEntry>> groups, string[] order)
        {
            // Without an order, titles sort case-insensitively by current culture. With one,
            // unlisted titles follow the listed ones and sort with the default string comparer.
            var titles = order == null
                ? groups.Keys.OrderBy(k => k, StringComparer.CurrentCultureIgnoreCase)
                : order.Where(groups.ContainsKey)
                    .Concat(groups.Keys.Where(k => !order.Contains(k)).OrderBy(k => k));
            // Example: entries with mods "b", "A" and none sort as "A", "b", then the mod-less
            // one; ties fall to name, then to code.
            return titles.Select(title => new SharedListGroup(title, groups[title]
                    .OrderBy(e => e.Mod.Length == 0 ? 1 : 0) // entries without a mod sort last
                    .ThenBy(e => e.Mod, StringComparer.CurrentCultureIgnoreCase) // groups by installed mod
                    .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(e => e.Code, StringComparer.OrdinalIgnoreCase)
                    .ToList()))
                .ToList();
        }

        private static string Localize(string token)
        {
            // Before Localization exists, the raw token is shown.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }

        /// <summary>
        /// Holds the shared data from the first id that resolved to a name token, plus every id
        /// merged under that token.
        /// </summary>
        private sealed class NamedItem
        {
            public NamedItem(ItemDrop.ItemData.SharedData shared) { Shared = shared; }
            public ItemDrop.ItemData.SharedData Shared { get; }
            public List<string> Ids { get; } = new List<string>();
        }

        /// <summary>
        /// Lists every title ItemGroup can return, with the not-installed group last.
        /// </summary>
        private static readonly string[] ItemGroupOrder =
        {
            "category_materials", "category_food", "category_meads_potions", "category_weapons",
            "category_ammo", "category_shields", "category_armor", "category_utility_trinkets",
            "category_tools", "category_fish", "category_trophies", "category_other", "category_not_installed",
        };
    }
}
