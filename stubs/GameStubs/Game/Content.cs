// Stand-in for the game's item database and its content types (ObjectDB, ItemDrop, Recipe, Piece,
// PieceTable, CraftingStation, Inventory): only the members the plug-in calls. GameContent builds
// the small database that the program plays with.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Utils;
using UnityEngine;

public sealed class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// The game looks items up through a name-hash dictionary filled from m_items when its
    /// registers are updated. This stub searches the list on each call, so a prefab added to
    /// m_items later is found at once.
    /// </summary>
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item != null && item.name == name);
}

public sealed class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public sealed class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        /// <summary>
        /// The game picks the icon by the item's variant index. This stub always takes the first
        /// icon and gives null when there are none.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[0] : null;

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket, Ammo
        }

        public sealed class SharedData
        {
            public string m_name = string.Empty;
            public ItemType m_itemType = ItemType.Material;
            public PieceTable m_buildPieces;
            public float m_food;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public sealed class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public sealed class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public bool m_enabled = true;
    public Sprite m_icon;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    public sealed class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public sealed class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public sealed class CraftingStation : MonoBehaviour
{
    public string m_name = string.Empty;
    public Sprite m_icon;
}

public sealed class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => _items;
    /// <summary>
    /// The game's AddItem finds a free slot, merges stacks and reports whether the item fit. This
    /// stub appends every item to the list, with no size limit or stacking.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => _items.Add(item);
}

namespace GameStubs
{
    /// <summary>
    /// The game's content: materials, food, a weapon, a build tool with its pieces, a crafting station
    /// with recipes at two levels, and one item that another mod provides. Prefabs are kept out of
    /// the scene, as assets are.
    /// </summary>
    public static class GameContent
    {
        public static readonly BepInPlugin OtherMod = new BepInPlugin("other.mushrooms", "Mushroom Mod", "1.0.0");
        public static readonly Dictionary<string, string> EnglishNames = new Dictionary<string, string>();
        public static readonly List<CraftingStation> Stations = new List<CraftingStation>();

        public static ObjectDB Build()
        {
            var db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
            ItemDrop wood = Item(db, "Wood", "$item_wood", "Wood", ItemDrop.ItemData.ItemType.Material);
            ItemDrop stone = Item(db, "Stone", "$item_stone", "Stone", ItemDrop.ItemData.ItemType.Material);
            ItemDrop resin = Item(db, "Resin", "$item_resin", "Resin", ItemDrop.ItemData.ItemType.Material);
            ItemDrop flint = Item(db, "Flint", "$item_flint", "Flint", ItemDrop.ItemData.ItemType.Material);
            ItemDrop leather = Item(db, "LeatherScraps", "$item_leatherscraps", "Leather scraps", ItemDrop.ItemData.ItemType.Material);
            ItemDrop hide = Item(db, "DeerHide", "$item_deerhide", "Deer hide", ItemDrop.ItemData.ItemType.Material);
            ItemDrop berries = Item(db, "Raspberry", "$item_raspberries", "Raspberries", ItemDrop.ItemData.ItemType.Consumable);
            berries.m_itemData.m_shared.m_food = 7f;
            ItemDrop mushroom = Item(db, "GlowMushroom", "$item_glowmushroom", "Glow mushroom", ItemDrop.ItemData.ItemType.Consumable);
            mushroom.m_itemData.m_shared.m_food = 12f;
            ModQuery.Register(mushroom.gameObject, OtherMod);
            ItemDrop club = Item(db, "Club", "$item_club", "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop axe = Item(db, "AxeFlint", "$item_axe_flint", "Flint axe", ItemDrop.ItemData.ItemType.OneHandedWeapon);
            ItemDrop torch = Item(db, "Torch", "$item_torch", "Torch", ItemDrop.ItemData.ItemType.Torch);
            ItemDrop tunic = Item(db, "ArmorLeatherChest", "$item_chest_leather", "Leather tunic", ItemDrop.ItemData.ItemType.Chest);
            ItemDrop hammer = Item(db, "Hammer", "$item_hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool);

            CraftingStation workbench = Prefab("piece_workbench").AddComponent<CraftingStation>();
            workbench.m_name = "$piece_workbench";
            workbench.m_icon = new Sprite { name = "workbench" };
            EnglishNames["$piece_workbench"] = "Workbench";
            Stations.Add(workbench);

            var table = Prefab("_HammerPieceTable").AddComponent<PieceTable>();
            hammer.m_itemData.m_shared.m_buildPieces = table;
            PieceOf(table, "piece_workbench", "$piece_workbench", "Workbench", null, wood);
            PieceOf(table, "wood_wall", "$piece_woodwall", "Wood wall", workbench, wood);
            PieceOf(table, "stone_floor", "$piece_stonefloor", "Stone floor", workbench, stone);
            PieceOf(table, "piece_sconce", "$piece_sconce", "Sconce", workbench, wood, resin);

            RecipeOf(db, "Recipe_Club", club, null, 1, wood);
            RecipeOf(db, "Recipe_Hammer", hammer, null, 1, wood, stone);
            RecipeOf(db, "Recipe_Torch", torch, workbench, 1, wood, resin);
            RecipeOf(db, "Recipe_AxeFlint", axe, workbench, 1, wood, flint);
            RecipeOf(db, "Recipe_ArmorLeatherChest", tunic, workbench, 2, leather, hide);
            return db;
        }

        private static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            Engine.MakePrefab(go);
            return go;
        }

        private static ItemDrop Item(ObjectDB db, string prefab, string token, string english, ItemDrop.ItemData.ItemType type)
        {
            GameObject go = Prefab(prefab);
            ItemDrop drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_dropPrefab = go;
            drop.m_itemData.m_shared.m_name = token;
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_icons = new[] { new Sprite { name = prefab } };
            EnglishNames[token] = english;
            db.m_items.Add(go);
            return drop;
        }

        private static void PieceOf(PieceTable table, string prefab, string token, string english, CraftingStation station, params ItemDrop[] resources)
        {
            GameObject go = Prefab(prefab);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = token;
            piece.m_craftingStation = station;
            piece.m_icon = new Sprite { name = prefab };
            piece.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r }).ToArray();
            EnglishNames[token] = english;
            table.m_pieces.Add(go);
        }

        private static void RecipeOf(ObjectDB db, string name, ItemDrop item, CraftingStation station, int level, params ItemDrop[] resources)
        {
            db.m_recipes.Add(new Recipe
            {
                name = name,
                m_item = item,
                m_craftingStation = station,
                m_minStationLevel = level,
                m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r }).ToArray()
            });
        }
    }
}
