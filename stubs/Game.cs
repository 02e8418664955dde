// Stand-in for the game's own types that the plugin reads and patches, in the global namespace as in the game.
// The patched methods give the game's plain answers from the player's own inventory, over the scene a host
// sets up; they are not inlined, so that Harmony's patches on them always run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public enum GlobalKeys
{
    NoWorkbench,
    NoBuildCost
}

public class ZoneSystem
{
    public static ZoneSystem instance = new ZoneSystem();

    /// <summary>The world's global keys; the host sets them.</summary>
    public readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class DLCMan
{
    public static DLCMan instance = new DLCMan();

    /// <summary>The installed DLC names; the host sets them.</summary>
    public readonly HashSet<string> m_installedDLC = new HashSet<string>();

    public bool IsDLCInstalled(string name) => m_installedDLC.Contains(name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack;
        public int m_quality = 1;

        public class SharedData
        {
            public string m_name;
            public int m_maxQuality = 1;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>The host's way to put a stack of an item in.</summary>
    public void AddItem(ItemDrop item, int stack, int quality)
    {
        m_inventory.Add(new ItemDrop.ItemData { m_shared = item.m_itemData.m_shared, m_stack = stack, m_quality = quality });
    }

    /// <summary>Quality -1 counts every quality.</summary>
    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        var count = 0;
        foreach (var item in m_inventory)
            if (Matches(item, name, quality))
                count += item.m_stack;
        return count;
    }

    /// <summary>Removes up to amount, as much as the inventory holds.</summary>
    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        foreach (var item in m_inventory)
        {
            if (amount <= 0 || !Matches(item, name, itemQuality))
                continue;
            var take = Mathf.Min(item.m_stack, amount);
            item.m_stack -= take;
            amount -= take;
        }
        m_inventory.RemoveAll(item => item.m_stack <= 0);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);
}

public class Humanoid : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public long m_playerID;
    /// <summary>The station the player is crafting at, or null; the host sets it.</summary>
    public CraftingStation m_currentStation;
    private GameObject m_placementGhost;
    private readonly Dictionary<string, int> m_knownStations = new Dictionary<string, int>();

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public long GetPlayerID() => m_playerID;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    /// <summary>The host's way to start or end placing a piece.</summary>
    public void SetPlacementGhost(GameObject ghost) => m_placementGhost = ghost;

    /// <summary>The host's way to let the player learn a station.</summary>
    public void AddKnownStation(string name) => m_knownStations[name] = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        foreach (var req in piece.m_resources)
            if (req.m_resItem != null && CountOwn(req) < req.GetAmount(qualityLevel) * amount)
                return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (var req in piece.m_resources)
            if (req.m_resItem != null && CountOwn(req) < (mode == RequirementMode.CanAlmostBuild ? 1 : req.m_amount))
                return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        foreach (var req in requirements)
            if (req.m_resItem != null)
                GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier,
                                          itemQuality, true);
    }

    private int CountOwn(Piece.Requirement req) => GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true);
}

public class Container : MonoBehaviour
{
    public PrivacySetting m_privacy = PrivacySetting.Public;
    private readonly Inventory m_inventory = new Inventory();

    public enum PrivacySetting
    {
        Private,
        Group,
        Public
    }

    public Inventory GetInventory() => m_inventory;
}

public class Piece : MonoBehaviour
{
    public CraftingStation m_craftingStation;
    /// <summary>The DLC the piece belongs to; empty for the base game.</summary>
    public string m_dlc = "";
    public Requirement[] m_resources = new Requirement[0];
    private long m_creator;

    public long GetCreator() => m_creator;

    /// <summary>The host's way to record who built the piece.</summary>
    public void SetCreator(long playerId) => m_creator = playerId;

    /// <summary>The global key under which this piece costs nothing.</summary>
    public GlobalKeys FreeBuildKey() => GlobalKeys.NoBuildCost;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        /// <summary>Needed only when upgrading an item at an upgrading station.</summary>
        public bool m_upgraderResource;

        public int GetAmount(int qualityLevel) => m_amount;
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
}

public class CraftingStation : MonoBehaviour
{
    /// <summary>Every built station, until it is destroyed.</summary>
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name;
    public bool m_upgrader;
    public float m_rangeBuild = 20f;
    /// <summary>Whether the range marker shows, for a host to see.</summary>
    public bool m_areaMarkerShown;

    private void Awake() => m_allStations.Add(this);

    private void OnDestroy() => m_allStations.Remove(this);

    public float GetStationBuildRange() => m_rangeBuild;

    public void ShowAreaMarker() => m_areaMarkerShown = true;

    /// <summary>A station of that name whose build range covers the point, else null.</summary>
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (var s in m_allStations)
            if (s.m_name == name && Vector3.Distance(s.transform.position, point) < s.GetStationBuildRange())
                return s;
        return null;
    }
}

public class ZNetView : MonoBehaviour
{
    private bool m_owner;

    public bool IsValid() => true;

    public bool IsOwner() => m_owner;

    /// <summary>The caller becomes the owner.</summary>
    public void ClaimOwnership() => m_owner = true;
}

public class InventoryGui
{
    /// <summary>A crafting panel row: the needed amount, white when the inventory holds it and red when not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality,
                                        int craftMultiplier)
    {
        if (req.m_resItem == null)
            return false;
        var need = req.GetAmount(quality) * craftMultiplier;
        var txt = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        txt.text = need.ToString();
        txt.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name, -1, true) >= need
            ? Color.white
            : Color.red;
        return true;
    }
}

public class Hud
{
    /// <summary>The build panel's rows, each with children res_icon and res_amount.</summary>
    public GameObject[] m_requirementItems;

    /// <summary>The material rows, then the station's row right after them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        var player = Player.m_localPlayer;
        for (var i = 0; i < piece.m_resources.Length; i++)
            InventoryGui.SetupRequirement(m_requirementItems[i].transform, piece.m_resources[i], player, false, 1, 1);
        if (piece.m_craftingStation == null)
            return;
        var inRange = CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, player.transform.position) != null;
        var icon = m_requirementItems[piece.m_resources.Length].transform.Find("res_icon").GetComponent<Image>();
        icon.color = inRange ? Color.white : Color.grey;
    }
}
