/*
 * Keeps an optional item gate on each player-built chest. The gate is a flag and a name list
 * stored in the chest's network data, and it is enforced by refusing additions. Attach links a
 * chest's Inventory to its Container and registers the RPC that lets non-owners ask for changes.
 * Refuses can only gate an inventory that has been through Attach. Change either writes directly
 * or sends that RPC to the owner. Harmony prefixes on the AddItem overloads and on
 * InventoryGrid.DropItem consult Refuses. The Free counter suspends refusal while an inventory
 * loads and during moves within one inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SortByQoL
{
  // The chest's optional item gate. One bool and one string sit on each chest's network object: the
  // string is a comma-separated list of item prefab names, and a gated chest with an empty list admits
  // nothing. The state lives entirely in this synced data, so it survives relogs and is seen wherever
  // the chest is loaded.
  //
  // The refuse patches are prefixes reporting failure, so every caller's own rollback handles the item
  // as if the chest were full.
  internal static class ChestFilter
  {
    /// <summary>
    /// The request codes sent as the RPC's int. Off and On switch the gate; Add and Remove edit the
    /// list.
    /// </summary>
    internal const int Off = 0;
    internal const int On = 1;
    internal const int Add = 2;
    internal const int Remove = 3;

    private const string OnKey = "SortByQoL_FilterOn";
    private const string ListKey = "SortByQoL_Filter";

    // One message for both shapes of request: switching the gate, or adding or removing a name.
    private const string Rpc = "SortByQoL_FilterSet";

    // Set when the gate may be used at all.
    internal static bool Active;

    // While above zero the refusal is suspended, for inventory loads and moves within one inventory.
    internal static int Free;

    /// <summary>
    /// Maps an Inventory back to its chest without keeping either alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, Container> boxes =
      new ConditionalWeakTable<Inventory, Container>();

    /// <summary>
    /// Parsed lists keyed by the raw string, so chests with identical lists share one set. Write
    /// copies that set before editing it.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> parsed =
      new Dictionary<string, HashSet<string>>();

    internal static void Attach(Container box)
    {
      Inventory inventory = box.GetInventory();
      if (inventory != null)
      {
        boxes.Remove(inventory);
        // ConditionalWeakTable.Add throws on an existing key, so a repeated Attach first removes
        // the old entry.
        boxes.Add(inventory, box);
      }
      // Unregistering first makes a second Attach of the same chest replace the handler.
      box.m_nview.Unregister(Rpc);
      box.m_nview.Register<int, string>(Rpc, (_, what, prefab) =>
      {
        // Only the owner writes.
        if (box.m_nview.IsOwner())
          Write(box, what, prefab);
      });
    }

    // Player-built chests only: never a player, never a tombstone.
    internal static bool Eligible(Container box)
    {
      if (!Active || !SortByQoLPlugin.ChestFilterOn.Value || box == null || box.m_nview == null
          || !box.m_nview.IsValid())
        return false;
      if (box.m_nview.GetComponent<Player>() != null || box.m_nview.GetComponent<TombStone>() != null
          || box.GetComponent<TombStone>() != null)
        return false;
      // A container without a piece counts as eligible.
      return box.m_piece == null || box.m_piece.IsPlacedByPlayer();
    }

    internal static bool IsOn(Container box)
    {
      return Eligible(box) && box.m_nview.GetZDO().GetBool(OnKey, false);
    }

    internal static string Raw(Container box)
    {
      // A missing value reads as an empty list.
      return box.m_nview.GetZDO().GetString(ListKey, "");
    }

    // Cached on the raw string, so the hot paths below parse once per change instead of per check.
    internal static HashSet<string> List(Container box)
    {
      string raw = Raw(box);
      HashSet<string> names;
      if (!parsed.TryGetValue(raw, out names))
        parsed[raw] = names = new HashSet<string>(raw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
      return names;
    }

    // Matched on the prefab name; an item without a prefab is matched through the catalog by its
    // shared name.
    internal static bool Allows(Container box, ItemDrop.ItemData item)
    {
      // A null item, or a chest whose gate is off, is always admitted.
      if (item == null || !IsOn(box))
        return true;
      HashSet<string> names = List(box);
      if (item.m_dropPrefab != null)
        return names.Contains(Utils.GetPrefabName(item.m_dropPrefab));
      // Each listed name is looked up in the catalog until one has the same shared name.
      foreach (string name in names)
      {
        Loot.CatalogItem catalog = Loot.Catalog.Find(name);
        if (catalog != null && catalog.Data.m_shared.m_name == item.m_shared.m_name)
          return true;
      }
      return false;
    }

    // Shared by the refuse patches. A chest that is loading, or an item already inside, is never refused.
    internal static bool Refuses(Inventory to, ItemDrop.ItemData item)
    {
      if (Free > 0 || to == null || item == null)
        return false;
      Container box;
      // Inventories never attached, such as the player's own, are never gated, and neither is a
      // chest that is still loading.
      if (!boxes.TryGetValue(to, out box) || box == null || box.m_loading)
        return false;
      // An item already in the inventory passes, so merges and re-adds of what is inside are not
      // refused.
      if (to.ContainsItem(item))
        return false;
      return !Allows(box, item);
    }

    // Writes in place where this client owns the chest, otherwise asks the owner.
    internal static void Change(Container box, int what, string prefab)
    {
      if (!Eligible(box))
        return;
      // With no owner, this client claims the chest so that it can write locally.
      if (!box.m_nview.HasOwner())
        box.m_nview.ClaimOwnership();
      if (box.m_nview.IsOwner())
        Write(box, what, prefab);
      else
        box.m_nview.InvokeRPC(Rpc, what, prefab ?? "");
    }

    // ',' separates the names, so a name containing one is never written.
    private static void Write(Container box, int what, string prefab)
    {
      ZDO zdo = box.m_nview.GetZDO();
      // Switching the gate ignores the name entirely.
      if (what == Off || what == On)
      {
        zdo.Set(OnKey, what == On);
        return;
      }
      if (string.IsNullOrEmpty(prefab) || prefab.IndexOf(',') >= 0)
        return;
      // The cached set is copied, so editing does not corrupt the entry other chests share in
      // parsed.
      HashSet<string> names = new HashSet<string>(List(box));
      if (what == Add)
        names.Add(prefab);
      else
        names.Remove(prefab);
      // Sorted, ordinal order means the same set always yields the same string, keeping cache keys
      // stable. Adding Wood to "Stone" gives "Stone,Wood".
      zdo.Set(ListKey, string.Join(",", names.OrderBy(n => n, StringComparer.Ordinal).ToArray()));
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(int), typeof(int),
      typeof(int), typeof(bool))]
    internal static class AddAtPatch
    {
      /// <summary>
      /// Running first lets the refusal stop the call before other patches act. A false result
      /// reads to callers like a full chest.
      /// </summary>
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
      {
        if (!Refuses(__instance, item))
          return true;
        __result = false;
        return false;
      }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData))]
    internal static class AddAnyPatch
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
      {
        if (!Refuses(__instance, item))
          return true;
        __result = false;
        return false;
      }
    }

    [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), typeof(ItemDrop.ItemData), typeof(Vector2i))]
    internal static class AddPosPatch
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
      {
        if (!Refuses(__instance, item))
          return true;
        __result = false;
        return false;
      }
    }

    // Loading an inventory must never be refused: every Load overload declared on Inventory suspends
    // the gate while it runs.
    [HarmonyPatch]
    internal static class LoadPatch
    {
      private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
      {
        return AccessTools.GetDeclaredMethods(typeof(Inventory)).Where(m => m.Name == "Load").Cast<System.Reflection.MethodBase>();
      }

      private static void Prefix()
      {
        ++Free;
      }

      /// <summary>
      /// A finalizer runs even when Load throws, so Free always drops back down.
      /// </summary>
      private static void Finalizer()
      {
        --Free;
      }
    }

    // Grid drops. A move within one inventory is never refused. A drop of a whole stack onto an item
    // it cannot merge with swaps the two, so the displaced item must also be allowed back where the
    // dragged one came from.
    [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
    internal static class DropPatch
    {
      [HarmonyPriority(Priority.First)]
      private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, ItemDrop.ItemData item, int amount,
        Vector2i pos, ref bool __result, out bool __state)
      {
        // Tells Finalizer whether this call raised Free.
        __state = false;
        Inventory to = __instance.GetInventory();
        if (to == null || fromInventory == null || item == null)
          return true;
        if (to == fromInventory)
        {
          ++Free;
          __state = true;
          return true;
        }
        ItemDrop.ItemData destination = to.GetItemAt(pos.x, pos.y);
        // A swap happens only when the whole stack is dropped onto a different item it cannot
        // merge with. That means a different name, a different quality for an item with quality
        // levels, or an unstackable item. For example, dragging all 20 Wood onto Stone swaps them,
        // so Stone must be allowed into fromInventory.
        bool exchange = destination != null && destination != item && item.m_stack == amount
                        && (destination.m_shared.m_name != item.m_shared.m_name
                            || (item.m_shared.m_maxQuality > 1 && destination.m_quality != item.m_quality)
                            || destination.m_shared.m_maxStackSize == 1);
        if (!Refuses(to, item) && (!exchange || !Refuses(fromInventory, destination)))
          return true;
        __result = false;
        return false;
      }

      private static void Finalizer(bool __state)
      {
        // Lowers Free only if the prefix raised it, keeping the counter balanced.
        if (__state)
          --Free;
      }
    }
  }
}
