// Stand-in for the game the plug-in is loaded into: its scene and prefab table, networked views and
// their data, containers and inventories, loose items, pieces, the player, localization, the HUD and
// the open states of its chat, console, menu, text input and map. Game.SpawnPlayer and the few
// members marked "host" are what the host (example/ and tests/) needs to play it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using Object = UnityEngine.Object;

public static class StringExtensionMethods
{
    /// <summary>FNV-1a over the characters: the same in every process, unlike string.GetHashCode.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            var hash = 2166136261;
            foreach (var c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>An instance's name without the "(Clone)" that Instantiate adds.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        var name = gameObject.name;
        var cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        ["piece_chest_wood"] = "Wood chest", ["item_wood"] = "Wood", ["item_stone"] = "Stone",
        ["item_meat_raw"] = "Raw meat", ["item_leatherscraps"] = "Leather scraps", ["item_wolfpelt"] = "Wolf pelt",
        ["item_hammer"] = "Hammer",
    };

    /// <summary>
    /// Only the listed tokens translate in this stub, to fixed English words, and any other $token
    /// stays unchanged; the game translates from the table of the chosen language.
    /// </summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out var word) ? word : m.Value);
}

public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
    private long m_owner;

    public ZDO(long owner) { m_owner = owner; }

    /// <summary>Goes up with every write of data.</summary>
    public uint DataRevision { get; private set; }

    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZNet.GetUID();
    public void Set(int hash, bool value) => Write(hash, value);
    public void Set(int hash, int value) => Write(hash, value);
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) ? (bool)v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) ? (int)v : defaultValue;

    private void Write(int hash, object value)
    {
        m_values[hash] = value;
        DataRevision++;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    // A live object gets its data, owned by this peer; a prefab never wakes and stays invalid.
    private void Awake() => m_zdo = new ZDO(ZNet.GetUID());

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private static GameObject[] s_assets;

    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(s_assets ??= MakeAssets());
        foreach (var prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var prefab) ? prefab : null;

    /// <summary>
    /// In this stub only the object goes. The game's ZNetScene.Destroy also drops its networked
    /// data, removing it for every peer when this peer owns it.
    /// </summary>
    public void Destroy(GameObject go) => Object.Destroy(go);

    // The game's assets, made once and kept under an inactive holder so that none of them wakes.
    private static GameObject[] MakeAssets()
    {
        var holder = new GameObject("_GameAssets");
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        GameObject Make(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(holder.transform);
            go.AddComponent<ZNetView>();
            return go;
        }
        ItemDrop Item(string name, string token, int maxStack)
        {
            var drop = Make(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = token, m_maxStackSize = maxStack, m_icons = new[] { new Sprite { name = name } } };
            return drop;
        }

        var wood = Item("Wood", "$item_wood", 50);
        var chest = Make("piece_chest_wood");
        chest.layer = 10;
        var piece = chest.AddComponent<Piece>();
        piece.m_name = "$piece_chest_wood";
        piece.m_category = Piece.PieceCategory.Furniture;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 } };
        var container = chest.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_height = 2;
        var model = new GameObject("New") { layer = 10 };
        model.transform.SetParent(chest.transform);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "chest", bounds = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1.4f, 0.8f, 0.8f)) };
        var renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "woodchest" };
        renderer.sharedMaterial.SetTexture("_MainTex", new Texture2D(4, 4) { name = "woodchest_d" });
        model.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.02f, new Renderer[] { renderer }) });
        var snow = new GameObject("Snow");
        snow.transform.SetParent(chest.transform);
        snow.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        var wear = chest.AddComponent<WearNTear>();
        wear.m_new = wear.m_worn = wear.m_broken = model;
        wear.m_snow = snow.AddComponent<MeshRenderer>();

        var table = Make("_HammerPieceTable").AddComponent<PieceTable>();
        table.m_pieces.Add(chest);
        var hammer = Item("Hammer", "$item_hammer", 1);
        hammer.m_itemData.m_shared.m_buildPieces = table;

        return new[]
        {
            wood.gameObject, Item("Stone", "$item_stone", 50).gameObject, Item("RawMeat", "$item_meat_raw", 20).gameObject,
            Item("LeatherScraps", "$item_leatherscraps", 50).gameObject, Item("WolfPelt", "$item_wolfpelt", 50).gameObject,
            chest, hammer.gameObject,
        };
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width, m_height;

    public Inventory(string name, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public bool ContainsItemByName(string name) => m_inventory.Exists(i => i.m_shared.m_name == name);

    public int CountItems(string name)
    {
        var count = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name) count += i.m_stack;
        return count;
    }

    public int FindFreeStackSpace(string name, int worldLevel)
    {
        var space = 0;
        foreach (var i in m_inventory)
            if (i.m_shared.m_name == name && i.m_worldLevel == worldLevel) space += Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack);
        return space;
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        var emptySlots = m_width * m_height - m_inventory.Count;
        return FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) + emptySlots * item.m_shared.m_maxStackSize >= stack;
    }

    /// <summary>Tops up stacks of the same item, then fills empty slots; what does not fit stays in
    /// item.m_stack and the result is false.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var max = item.m_shared.m_maxStackSize;
        foreach (var slot in m_inventory)
        {
            if (slot.m_shared.m_name != item.m_shared.m_name || slot.m_worldLevel != item.m_worldLevel) continue;
            var n = Math.Min(item.m_stack, Math.Max(0, max - slot.m_stack));
            slot.m_stack += n;
            item.m_stack -= n;
        }
        while (item.m_stack > 0 && HaveEmptySlot())
        {
            var part = item.Clone();
            part.m_stack = Math.Min(item.m_stack, max);
            item.m_stack -= part.m_stack;
            m_inventory.Add(part);
        }
        return item.m_stack == 0;
    }

    // host: adds amount of a prefab's item.
    public bool AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        return AddItem(item);
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public void GetAllPieceTables(List<PieceTable> tables)
    {
        foreach (var i in m_inventory)
            if (i.m_shared.m_buildPieces != null && !tables.Contains(i.m_shared.m_buildPieces)) tables.Add(i.m_shared.m_buildPieces);
    }
}

public class Container : MonoBehaviour
{
    /// <summary>
    /// The game also has a Group setting; this stub has only Private and Public.
    /// </summary>
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public GameObject m_open;
    public GameObject m_closed;
    private ZNetView m_nview;
    private Piece m_piece;
    private Inventory m_inventory;
    private uint m_lastRevision;
    private bool m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || !m_nview.IsValid()) return;
        // The inventory starts empty here, and nothing saves it to the ZDO. The game's container
        // loads its items from its networked data and writes every change back.
        m_inventory = new Inventory(m_name, m_width, m_height);
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview.IsOwner();
    public bool IsInUse() => m_inUse;
    // host: a player opens or closes the chest.
    public void SetInUse(bool inUse) => m_inUse = inUse;

    private bool CheckAccess(long playerID) => m_privacy != PrivacySetting.Private || m_piece == null || m_piece.GetCreator() == playerID;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name);
}

public class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_stackHash = "stack".GetStableHashCode();
    private static readonly int s_pieceHash = "piece".GetStableHashCode();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    // host: whether the item floats in tar, which the game's physics decides.
    public bool m_inTar;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_instances.Add(this);
        if (m_nview.IsValid()) m_nview.GetZDO().Set(s_stackHash, m_itemData.m_stack);
    }

    private void OnDestroy() => s_instances.Remove(this);

    public bool IsPiece() => m_nview.IsValid() && m_nview.GetZDO().GetBool(s_pieceHash);
    // host: the item is placed as a piece.
    public void MakePiece() => m_nview.GetZDO().Set(s_pieceHash, true);
    public bool InTar() => m_inTar;
    /// <summary>
    /// This stub ignores autoPickupDelay; in the game it keeps an item spawned less than half a
    /// second ago from being picked up.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true) => !m_nview.IsValid() || m_nview.IsOwner();

    // The owning peer hands the item over.
    public void RequestOwn()
    {
        if (m_nview.IsValid() && !m_nview.IsOwner()) m_nview.GetZDO().SetOwner(ZNet.GetUID());
    }

    public void Load()
    {
        // Only the stack is read back here. The game's Load also restores durability, quality,
        // variant, crafter, world level and custom data from the ZDO.
        if (m_nview.IsValid()) m_itemData.m_stack = m_nview.GetZDO().GetInt(s_stackHash, m_itemData.m_stack);
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = stack;
        if (m_nview.IsValid()) m_nview.GetZDO().Set(s_stackHash, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerDrop() { }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_worldLevel;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public bool m_questItem;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Furniture }

    public string m_name = "";
    public string m_description = "";
    public string m_dlc = "";
    public bool m_enabled = true;
    public PieceCategory m_category;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public Sprite m_icon;
    private long m_creator;

    public long GetCreator() => m_creator;
    public void SetCreator(long uid) => m_creator = uid;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour { }

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public MeshRenderer m_snow;
}

public class TombStone : MonoBehaviour { }

public class Fish : MonoBehaviour { }

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory("Inventory", 8, 4);
    private readonly HashSet<string> m_knownRecipes = new HashSet<string> { "$piece_chest_wood" };
    private readonly List<Piece> m_buildPieces = new List<Piece>();
    private readonly long m_playerID = new System.Random().NextInt64(1, long.MaxValue);

    public long GetPlayerID() => m_playerID;
    public Inventory GetInventory() => m_inventory;
    public List<Piece> GetBuildPieces() => m_buildPieces;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateKnownRecipesList() => UpdateAvailablePiecesList();

    // What can be built: the enabled pieces of the player's tables whose recipes it knows.
    private void UpdateAvailablePiecesList()
    {
        var tables = new List<PieceTable>();
        m_inventory.GetAllPieceTables(tables);
        m_buildPieces.Clear();
        foreach (var table in tables)
            foreach (var go in table.m_pieces)
            {
                var piece = go != null ? go.GetComponent<Piece>() : null;
                if (piece != null && piece.m_enabled && m_knownRecipes.Contains(piece.m_name) && !m_buildPieces.Contains(piece)) m_buildPieces.Add(piece);
            }
    }

    // host: builds a piece from the build menu; null when the player cannot build it.
    public GameObject PlacePiece(Piece piece, Vector3 position)
    {
        if (!m_buildPieces.Contains(piece)) return null;
        var go = Object.Instantiate(piece.gameObject);
        go.transform.position = position;
        go.GetComponent<Piece>().SetCreator(m_playerID);
        return go;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public static class Game
{
    /// <summary>host: spawns the local player with a Hammer, as entering a world does.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        var go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        var player = go.AddComponent<Player>();
        Player.m_localPlayer = player;
        player.GetInventory().AddItem(ZNetScene.instance.GetPrefab("Hammer"), 1);
        player.UpdateKnownRecipesList();
        return player;
    }
}

public class Chat
{
    public static Chat instance = new Chat();
    public bool m_focused;
    public bool HasFocus() => m_focused;
}

public class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Minimap
{
    public static bool m_open;
    public static bool IsOpen() => m_open;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance = new MessageHud();
    public string m_lastMessage;

    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessage = text;
        System.Console.WriteLine($"[HUD {type}] {text}");
    }
}

public class FejdStartup
{
    public static FejdStartup instance = new FejdStartup();
    public TMPro.TMP_Text m_connectionFailedError = new TMPro.TMP_Text();

    /// <summary>The main menu's text for the status the last connection ended with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError()
    {
        m_connectionFailedError.text = ZNet.GetConnectionStatus() switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorConnectFailed => "Failed to connect",
            _ => "Disconnected",
        };
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text = "";
    }
}
