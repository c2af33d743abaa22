// Stand-in for the game's containers and stations (smelters, fires, cooking stations, the shield):
// plain state kept in their ZDOs as the game keeps it, with the game's rules for adding fuel and ore.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour, Interactable
{
    public ZNetView m_nview;
    public Inventory m_inventory = new Inventory("Chest", null, 5, 2);
    public Vagon m_wagon;
    public Piece m_piece;
    public DropTable m_defaultItems = new DropTable();
    public bool m_checkGuardStone;
    public bool m_loading;
    private bool inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory.m_onChanged += Save;
        if (m_nview == null) return;
        m_nview.Register<long>("RequestTakeAll", RPC_RequestTakeAll);
        m_nview.Register<bool>("TakeAllRespons", RPC_TakeAllRespons);
    }

    /// <summary>Take all goes through the owner, who hands the container over to the asker.</summary>
    public bool TakeAll(Humanoid character)
    {
        m_nview.InvokeRPC("RequestTakeAll", ((Player)character).GetPlayerID());
        return true;
    }

    private void RPC_RequestTakeAll(long uid, long playerID)
    {
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC("TakeAllRespons", true);
    }

    /// <summary>On the asker, now the owner: every item that fits moves into the player's bag.</summary>
    private void RPC_TakeAllRespons(long uid, bool granted)
    {
        if (!granted || Player.m_localPlayer == null) return;
        Load();
        Inventory bag = Player.m_localPlayer.GetInventory();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
            if (bag.AddItem(item)) m_inventory.RemoveItem(item);
    }

    /// <summary>Keeps the items in the ZDO, as the owner does after every change.</summary>
    private void Save()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        saved = pkg.GetBase64();
        m_nview.GetZDO().Set("items", saved);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsOwner() => m_nview != null && m_nview.IsOwner();
    public bool CheckAccess(long playerID) => true;
    private string saved = "";

    /// <summary>Reads the inventory again from the ZDO when another peer has changed it.</summary>
    public bool Load()
    {
        string items = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("items") : "";
        if (items == "" || items == saved) return true;
        saved = items;
        m_loading = true;
        m_inventory.Load(new ZPackage(items));
        m_loading = false;
        return true;
    }

    private void Update() { Load(); }

    /// <summary>Opening the chest shows it in the inventory window.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(this);
        return true;
    }
    public bool IsInUse() => inUse;
    public void SetInUse(bool inUse) { this.inUse = inUse; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_StackResponse(long sender, bool granted) { }
}

public class Vagon : MonoBehaviour
{
    public bool InUse() => false;
}

public class DropTable
{
    public class DropData { public GameObject m_item; public int m_stackMin = 1; public int m_stackMax = 1; }
    public List<DropData> m_drops = new List<DropData>();
}

public class TombStone : MonoBehaviour
{
}

/// <summary>A lever or slot on a station that the player uses to add things: using it runs what
/// the station hands it.</summary>
public class Switch : MonoBehaviour, Interactable
{
    public Func<Humanoid, bool> m_onUse;
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(user);
}

public class Windmill : MonoBehaviour
{
    public float m_power = 1f;
    public float GetPowerOutput() => m_power;
}

/// <summary>Fuel kept in the ZDO; RPC_AddFuel adds one while there is room.</summary>
public abstract class FuelStation : MonoBehaviour
{
    public ZNetView m_nview;

    protected void Setup()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", sender => { if (HasRoom()) m_nview.GetZDO().Set(ZDOVars.s_fuel, GetFuel() + 1f); });
    }

    protected bool HasRoom() => GetFuel() + 1 <= FuelRoom();

    protected abstract float FuelRoom();
    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
}

public class Smelter : FuelStation
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public ItemDrop m_fuelItem;
    public int m_maxFuel = 3;
    public int m_maxOre = 10;
    public int m_fuelPerProduct = 1;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Switch m_addOreSwitch;
    public Switch m_addWoodSwitch;
    public float m_addedOreTime;
    public float m_addOreAnimationDuration;
    public Windmill m_windmill;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Setup();
        m_nview.Register<string, bool>("RPC_AddOre", (sender, name, cheated) =>
        {
            if (IsItemAllowed(name) && GetQueueSize() < m_maxOre) m_nview.GetZDO().Set(ZDOVars.s_queued, GetQueueSize() + 1);
        });
    }

    protected override float FuelRoom() => m_maxFuel;
    public int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0);
    public bool IsItemAllowed(string name) => m_conversion.Any(c => c.m_from != null && c.m_from.gameObject.name == name);
    public void SetAnimation(bool active) { }
}

/// <summary>Using a fire puts one fuel item from the user's inventory in, while there is room.</summary>
public class Fireplace : FuelStation, Interactable
{
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_canRefill = true;
    public bool m_infiniteFuel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { Setup(); }

    protected override float FuelRoom() => m_maxFuel;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (hold || !m_canRefill || !HasRoom() || !user.GetInventory().HaveItem(fuel)) return false;
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }
}

/// <summary>Using a cooking station puts the first item it can cook from the user's inventory on a
/// free slot.</summary>
public class CookingStation : FuelStation, Interactable
{
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_useFuel;
    public bool m_requireFire;
    public Transform[] m_slots = new Transform[0];
    public List<Smelter.ItemConversion> m_conversion = new List<Smelter.ItemConversion>();
    public Switch m_addFoodSwitch;
    public Switch m_addFuelSwitch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        Setup();
        m_nview.Register<string, bool>("RPC_AddItem", (sender, name, cheated) =>
        {
            int slot = GetFreeSlot();
            if (IsItemAllowed(name) && slot >= 0) m_nview.GetZDO().Set("slot" + slot, name);
        });
    }

    protected override float FuelRoom() => m_maxFuel;
    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString("slot" + i, "") == "") return i;
        return -1;
    }
    public bool HaveDoneItem() => false;
    public bool IsFireLit() => !m_requireFire;
    public bool IsItemAllowed(string name) => m_conversion.Any(c => c.m_from != null && c.m_from.gameObject.name == name);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        ItemDrop.ItemData food = user.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && IsItemAllowed(i.m_dropPrefab.name));
        if (hold || food == null || GetFreeSlot() < 0) return false;
        user.GetInventory().RemoveItem(food, 1);
        m_nview.InvokeRPC("RPC_AddItem", food.m_dropPrefab.name, false);
        return true;
    }
}

public class ShieldGenerator : FuelStation
{
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public Switch m_addFuelSwitch;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { Setup(); }

    protected override float FuelRoom() => m_maxFuel;
}
