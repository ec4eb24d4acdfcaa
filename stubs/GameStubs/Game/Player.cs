// Stand-in for the game's player, session and character save (Player, Game, PlayerProfile,
// UserInfo): only the members the plug-in calls, and the game's own rules for learning items,
// recipes, pieces and stations. A character save is a JSON file that keeps what the character
// knows and its custom data between runs.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using GameStubs;
using UnityEngine;

public class Character : MonoBehaviour { }

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;
}

public sealed class Player : Humanoid
{
    public static Player m_localPlayer;

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    private CraftingStation m_currentStation;
    private PieceTable m_buildPieces;

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => GameOutput.Print("Game", "Player " + Game.instance.GetPlayerProfile().GetName() + " spawned.");

    /// <summary>The stand-in has no intro flight: a character spawns on the ground.</summary>
    public bool InIntro() => false;
    public string GetPlayerName() => Game.instance.GetPlayerProfile().GetName();
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);
    public bool KnowStationLevel(string name, int level) => m_knownStations.TryGetValue(name, out int known) && known >= level;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public PieceTable GetBuildPieces() => m_buildPieces;

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    /// <summary>The game's learn-item rule: a new material shows its toast and may unlock recipes and pieces.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownItem(ItemDrop.ItemData item)
    {
        if (!m_knownMaterial.Add(item.m_shared.m_name)) return;
        MessageHud.instance?.QueueUnlockMsg(item.GetIcon(), "$msg_newmaterial", item.m_shared.m_name);
        UpdateKnownRecipesList();
    }

    /// <summary>Picking an item up: it goes into the inventory and is learned.</summary>
    public void Pickup(ItemDrop.ItemData item)
    {
        m_inventory.AddItem(item);
        AddKnownItem(item);
    }

    private void UpdateKnownRecipesList()
    {
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (recipe.m_enabled && !m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && Knows(recipe.m_resources)
                && (recipe.m_craftingStation == null || m_knownStations.ContainsKey(recipe.m_craftingStation.m_name)))
                AddKnownRecipe(recipe);
        }

        foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
        {
            PieceTable table = itemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table == null) continue;
            foreach (Piece piece in table.m_pieces.Select(p => p.GetComponent<Piece>()))
            {
                if (piece.m_enabled && !m_knownRecipes.Contains(piece.m_name) && Knows(piece.m_resources)) AddKnownPiece(piece);
            }
        }
    }

    private bool Knows(Piece.Requirement[] requirements) => requirements.All(r => m_knownMaterial.Contains(r.m_resItem.m_itemData.m_shared.m_name));

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownRecipe(Recipe recipe)
    {
        if (m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name))
            MessageHud.instance?.QueueUnlockMsg(recipe.m_item.m_itemData.GetIcon(), "$msg_newrecipe", recipe.m_item.m_itemData.m_shared.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name)) MessageHud.instance?.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddKnownStation(CraftingStation station)
    {
        if (m_knownStations.ContainsKey(station.m_name)) return;
        // Every station learned here is stored at level 1 and never raised, whereas the game's
        // player stores the level of the station it comes near. KnowStationLevel therefore holds
        // only for level 1 or lower on stations learned in this stub, and higher levels come only
        // from a loaded save.
        m_knownStations[station.m_name] = 1;
        MessageHud.instance?.QueueUnlockMsg(station.m_icon, "$msg_newstation", station.m_name);
        UpdateKnownRecipesList();
    }

    /// <summary>Coming near a station: it is the current one, and learned when new.</summary>
    public void ComeNear(CraftingStation station)
    {
        m_currentStation = station;
        transform.position = Vector3.zero;
        if (station != null) AddKnownStation(station);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        GameOutput.Print("Game", buildPieces != null ? "Place mode: " + buildPieces.m_pieces.Count + " piece(s)." : "Place mode off.");
    }

    /// <summary>Equipping an item from the inventory; a build tool enters place mode with its pieces.</summary>
    public void Equip(ItemDrop.ItemData item)
    {
        GameOutput.Print("Game", "Equipped " + Localization.instance.Localize(item.m_shared.m_name) + ".");
        SetPlaceMode(item.m_shared.m_buildPieces);
    }

    internal void Load(PlayerProfile.Data data)
    {
        m_knownMaterial.UnionWith(data.Materials);
        m_knownRecipes.UnionWith(data.Recipes);
        foreach (KeyValuePair<string, int> station in data.Stations) m_knownStations[station.Key] = station.Value;
        foreach (KeyValuePair<string, string> pair in data.CustomData) m_customData[pair.Key] = pair.Value;
        foreach (string prefab in data.Inventory)
        {
            GameObject item = ObjectDB.instance.GetItemPrefab(prefab);
            if (item != null) m_inventory.AddItem(item.GetComponent<ItemDrop>().m_itemData);
        }
    }

    internal PlayerProfile.Data Save() => new PlayerProfile.Data
    {
        Materials = m_knownMaterial.OrderBy(m => m).ToList(),
        Recipes = m_knownRecipes.OrderBy(r => r).ToList(),
        Stations = new Dictionary<string, int>(m_knownStations),
        CustomData = new Dictionary<string, string>(m_customData),
        Inventory = m_inventory.GetAllItems().Select(i => i.m_dropPrefab.name).ToList()
    };
}

/// <summary>A character and its save file under the data folder's characters/.</summary>
public sealed class PlayerProfile
{
    public sealed class Data
    {
        public List<string> Materials { get; set; } = new List<string>();
        public List<string> Recipes { get; set; } = new List<string>();
        public Dictionary<string, int> Stations { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, string> CustomData { get; set; } = new Dictionary<string, string>();
        public List<string> Inventory { get; set; } = new List<string>();
    }

    private readonly string _name;
    private readonly string _path;

    public PlayerProfile(string name, string folder)
    {
        _name = name;
        _path = Path.Combine(folder, "characters", name + ".json");
    }

    public string GetName() => _name;

    /// <summary>
    /// The game keeps its character profile in a binary file, but this stub reads indented JSON. A
    /// missing file gives an empty Data, so a new character starts knowing nothing.
    /// </summary>
    internal Data Load() => File.Exists(_path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(_path)) : new Data();

    internal void Save(Data data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path));
        File.WriteAllText(_path, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        GameOutput.Print("Game", "Character " + _name + " saved.");
    }
}

/// <summary>The game session: the local character's profile, its spawn, saving, logout and quit.</summary>
public sealed class Game : MonoBehaviour
{
    public static Game instance;
    internal PlayerProfile m_profile;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_profile;

    /// <summary>Spawns the local character from its save, then runs the game's OnSpawned.</summary>
    public Player SpawnPlayer()
    {
        var go = new GameObject("Player");
        Player player = go.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.Load(m_profile.Load());
        player.OnSpawned();
        return player;
    }

    public void SavePlayerProfile()
    {
        if (Player.m_localPlayer != null) m_profile.Save(Player.m_localPlayer.Save());
    }

    /// <summary>Logging out: the character is saved, and the world session ends.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        SavePlayerProfile();
        GameOutput.Print("Game", "Logged out.");
        Session.EndWorld();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnApplicationQuit() => GameOutput.Print("Game", "Quitting.");

    internal void Quit() => OnApplicationQuit();
}

public sealed class UserInfo
{
    public struct PlatformUserID
    {
        public string m_userID;
    }

    public PlatformUserID UserId;

    /// <summary>The platform id the program was started with.</summary>
    public static string LocalPlatformId { get; set; } = "0";

    public static UserInfo GetLocalUser() => new UserInfo { UserId = new PlatformUserID { m_userID = LocalPlatformId } };
}
